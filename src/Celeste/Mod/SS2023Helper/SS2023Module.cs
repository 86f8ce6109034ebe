/*
 * Everest module that wires the helper into the game: it loads the sprite banks, hooks level
 * loading, level entry, player death, pickup and update, and adds a pause menu button. On one map,
 * player death becomes damage handled by a controller while health remains. While the player
 * carries a JellyTheo, seeker barriers become solid around the vanilla update so the player
 * bounces off them, and picking up a JellyTheo inside a barrier is refused. From the boss room, a
 * confirmed pause menu choice teleports the player to the end room with dashes, stamina and
 * followers carried over.
 */
using Celeste.Mod.SS2023Helper.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.SS2023Helper {
    /// <summary>
    /// Everest module for the helper. Hooks are attached in Load and detached in Unload; the static
    /// health state is shared by every level and is reset whenever a level outside the galvevo map
    /// loads.
    /// </summary>
    public class SS2023Module : EverestModule {
        public static SS2023Module Instance;

        public static SpriteBank SpriteBank;

        public static SpriteBank GuiBank;

        /// <summary>
        /// Static fields hold a single health bar and damage controller. They are null outside the
        /// galvevo map, and modifyHealth treats a null controller as "die normally".
        /// </summary>
        public static PlayerHealthBar playerHealth;

        public static PlayerDamageController playerDamageController;

        public SS2023Module() {
            Instance = this;
        }

        public override void LoadContent(bool firstLoad) {
            base.LoadContent(firstLoad);
            SpriteBank = new SpriteBank(GFX.Game, "Graphics/SS2023xmls/helper/CustomSprites.xml");
            GuiBank = new SpriteBank(GFX.Gui, "Graphics/SS2023xmls/helper/CustomGUISprites.xml");
        }

        public override void Load() {
            MomentumSpring.OnLoad();
            On.Celeste.Level.LoadLevel += initPlayerHealth;
            On.Celeste.LevelEnter.Go += initCutscene;
            On.Celeste.Player.Die += modifyHealth;
            On.Celeste.Player.Pickup += playerOnPickup;
            On.Celeste.Player.Update += playerOnUpdate;
            Everest.Events.Level.OnCreatePauseMenuButtons += onCreatePauseMenuButtons;
        }

        public override void Unload() {
            MomentumSpring.OnUnload();
            On.Celeste.Level.LoadLevel -= initPlayerHealth;
            On.Celeste.LevelEnter.Go -= initCutscene;
            On.Celeste.Player.Die -= modifyHealth;
            On.Celeste.Player.Pickup -= playerOnPickup;
            On.Celeste.Player.Update -= playerOnUpdate;
            Everest.Events.Level.OnCreatePauseMenuButtons -= onCreatePauseMenuButtons;
        }

        private static void playerOnUpdate(On.Celeste.Player.orig_Update orig, Player self) {
            List<Entity> barriers = self.Scene.Tracker.GetEntities<SeekerBarrier>();
            // Barriers are made solid only when no wind acts on the player and the held item is a
            // JellyTheo outside hot core mode. The four probes check one pixel right, left and up,
            // and three pixels down.
            if (self.SceneAs<Level>().Wind == Vector2.Zero || self.Get<WindMover>() == null) {
                if (self.Holding?.Entity is JellyTheo && self.SceneAs<Level>().CoreMode != Session.CoreModes.Hot) {
                    barriers.ForEach(delegate (Entity entity) {
                        entity.Collidable = true;
                    });
                    CollideCheckOutside(self, Vector2.UnitX);
                    CollideCheckOutside(self, -Vector2.UnitX);
                    CollideCheckOutside(self, Vector2.UnitY * 3);
                    CollideCheckOutside(self, -Vector2.UnitY);
                }

            }
            orig(self);
            // Barriers are set back to non-solid after the vanilla update, so they are solid only
            // during this player's update.
            barriers.ForEach(delegate (Entity entity) {
                entity.Collidable = false;
            });

        }
        private static bool CollideCheckOutside(Player player, Vector2 direction) {
            // First looks for a barrier the probe would touch but the player does not already
            // overlap. Failing that, an overlapping barrier is resolved by its side of least
            // penetration.
            SeekerBarrier barrier = player.CollideFirstOutside<SeekerBarrier>(player.Position + direction);
            if (barrier == null) {
                barrier = player.CollideFirst<SeekerBarrier>();
                if (barrier == null) {
                    return false;
                }
                // A negative depth means no overlap on that side, so it becomes MaxValue to stay
                // out of the minimum.
                float rightDepth = player.Right - barrier.Left;
                if (rightDepth < 0f) {
                    rightDepth = float.MaxValue;
                }
                float leftDepth = barrier.Right - player.Left;
                if (leftDepth < 0f) {
                    leftDepth = float.MaxValue;
                }
                float bottomDepth = player.Bottom - barrier.Top;
                if (bottomDepth < 0f) {
                    bottomDepth = float.MaxValue;
                }
                float topDepth = barrier.Bottom - player.Top;
                if (topDepth < 0f) {
                    topDepth = float.MaxValue;
                }
                float minDepth = Math.Min(rightDepth, leftDepth);
                minDepth = Math.Min(minDepth, bottomDepth);
                minDepth = Math.Min(minDepth, topDepth);
                // Ties within 0.01 are settled in the order right, left, bottom, top. Example:
                // player right 105, barrier left 100, barrier right 150 and player left 97 give
                // depths 5 and 53, so the direction is +X, toward the barrier.
                direction = ((Math.Abs(minDepth - rightDepth) < 0.01f) ? Vector2.UnitX : ((Math.Abs(minDepth - leftDepth) < 0.01f) ? (-Vector2.UnitX) : ((!(Math.Abs(minDepth - bottomDepth) < 0.01f)) ? (-Vector2.UnitY) : (Vector2.UnitY * 3))));
            }
            if (Calc.Abs(direction).Y > 0f) {
                // Vertical hits are lengthened tenfold and tilted against the facing: a downward
                // probe of (0, 3) while facing right becomes (-1, 30).
                direction = 10f * direction - Vector2.UnitX * (float)player.Facing;
            }
            if (direction.Y > 0f) {
                // PointBounce sends the player away from a point on the barrier's side, which
                // gives the rebound.
                player.PointBounce(player.Center + direction);
            }
            else {
                player.PointBounce(player.Center + direction);
            }
            Audio.Play("event:/game/general/crystalheart_bounce", player.Center + direction);
            Input.Rumble(RumbleStrength.Light, RumbleLength.Short);
            // Triggers the barrier's own reaction, as when a seeker bounces off it.
            barrier.OnReflectSeeker();
            return true;
        }

        private static bool playerOnPickup(On.Celeste.Player.orig_Pickup orig, Player self, Holdable pickup) {
            // Barriers are made solid only long enough to test overlap, then reset. Touching one
            // while picking up a JellyTheo makes the pickup fail without calling the vanilla
            // method.
            List<Entity> barriers = self.Scene.Tracker.GetEntities<SeekerBarrier>().ToList();
            barriers.ForEach(delegate (Entity entity) {
                entity.Collidable = true;
            });
            bool touchingBarrier = self.CollideCheck<SeekerBarrier>();
            barriers.ForEach(delegate (Entity entity) {
                entity.Collidable = false;
            });
            if (touchingBarrier && pickup.Entity is JellyTheo) {
                return false;
            }
            return orig(self, pickup);
        }

        /// <summary>
        /// Runs after the vanilla level load. The health bar exists only in Normal mode of the
        /// galvevo map. A load with a real intro (a respawn) rebuilds both components, while a None
        /// intro (a teleport) keeps them and refills health to 3.
        /// </summary>
        private static void initPlayerHealth(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader = false) {
            // The vanilla load runs first, so the room's entities and player are in place before
            // the health parts are added.
            orig(self, playerIntro, isFromLoader);

            // Leaving the map clears both statics, which makes modifyHealth and PlayerTakesDamage
            // fall back to vanilla behaviour.
            if (self.Session.Area.GetSID() != "SecretSanta2023/1-Easy/galvevo") {
                playerDamageController = null;
                playerHealth = null;
                return;
            }

            if (playerIntro != Player.IntroTypes.None && playerHealth != null) {
                self.Remove(playerHealth);
                playerHealth = null;
                if (playerDamageController != null) {
                    self.Remove(playerDamageController);
                    playerDamageController = null;
                }
            }
            if (self.Session.Area.Mode == AreaMode.Normal && playerHealth == null) {
                playerHealth = new PlayerHealthBar(3);
                self.Add(playerHealth);
                if (playerDamageController == null) {
                    playerDamageController = new PlayerDamageController();
                    self.Add(playerDamageController);
                }
            }
            if (playerIntro == Player.IntroTypes.None && playerDamageController != null && playerHealth != null) {
                playerDamageController.health = 3;
                playerHealth.RefillHealth();
            }
            // After every load on the map, the player's sprite and hair are forced visible.
            Player player = Engine.Scene.Tracker.GetEntity<Player>();
            if (player != null) {
                player.Sprite.Visible = true;
                player.Hair.Visible = true;
            }
        }

        private static void initCutscene(On.Celeste.LevelEnter.orig_Go orig, Session session, bool fromSaveData) {
            orig(session, fromSaveData);
            // The vignette replaces the scene the vanilla method set only on a fresh Normal-mode
            // start of the map, not on a resume from save data.
            if (!fromSaveData && session.StartedFromBeginning && session.Area.GetSID() == "SecretSanta2023/1-Easy/galvevo" && session.Area.Mode == AreaMode.Normal) {
                Engine.Scene = new GrannyLaughVignette(session);
            }
        }

        private static PlayerDeadBody modifyHealth(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) {
            // Vanilla death still happens when there is no controller, when health is zero or
            // below, when the player is judged offscreen, or when death is forced through
            // invincibility. Otherwise the death becomes one point of damage and no dead body is
            // returned.
            if (playerDamageController == null || playerDamageController.health <= 0 || playerIsOffscreen(self) || evenIfInvincible) {
                return orig(self, direction, evenIfInvincible, registerDeathInStats);
            } else {
                PlayerTakesDamage(direction);
                return null;
            }
        }
        private static bool playerIsOffscreen(Player player) {
            if (player == null) {
                return false;
            }
            Level level = player.SceneAs<Level>();
            if (level == null) {
                return false;
            }
            Rectangle bounds = level.Bounds;
            // The camera view is taken as the fixed 320 by 180 game screen.
            Rectangle camera = new Rectangle((int)level.Camera.Left, (int)level.Camera.Top, 320, 180);
            // The && group binds first. It is true when the camera is locked, its bottom sits more
            // than 4 pixels above the level bottom, and the player's top is below it. It is also
            // true when the player's top is over 4 pixels below the level. With a level bottom of
            // 200, a player top of 205 counts as offscreen.
            return level.CameraLockMode != Level.CameraLockModes.None && camera.Bottom < bounds.Bottom - 4 && player.Top > camera.Bottom || player.Top > bounds.Bottom + 4;
        }

        public static void PlayerTakesDamage(Vector2 damagePos, int amount = 1) {
            // Does nothing outside the map, because the controller is null there.
            playerDamageController?.takeDamage(damagePos, amount);
        }

        private void onCreatePauseMenuButtons(Level level, TextMenu menu, bool minimal) {
            // Looks for an already added return button by type and localised label, so repeated
            // menu builds don't stack copies.
            int idx = menu.GetItems().FindIndex(item => item.GetType() == typeof(TextMenu.Button) && ((TextMenu.Button)item).Label == Dialog.Clean("SS2023_galvevo_return_menu"));
            // Added only in the d-boss room of the map; anywhere else a leftover button is
            // removed.
            if (level.Session.Area.GetSID() == "SecretSanta2023/1-Easy/galvevo" && level.Session.Level == "d-boss" && idx == -1) {
                TextMenu.Button button = new TextMenu.Button(Dialog.Clean("SS2023_galvevo_return_menu"));
                button.Pressed(delegate {
                    level.PauseMainMenuOpen = false;
                    menu.RemoveSelf();
                    // The pause menu's selection is passed on so that cancelling reopens it on the
                    // same item.
                    confirmExit(level, menu.Selection);
                });
                // Disabled when the level has no player, since the teleport moves that player.
                button.Disabled = level.Tracker.GetEntity<Player>() == null;
                menu.Insert(menu.GetItems().Count, button);
            } else if (idx != -1) {
                menu.Remove(menu.Items[idx]);
            }
        }

        private void confirmExit(Level level, int returnIndex) {
            level.Paused = true;
            TextMenu textMenu = new TextMenu();
            textMenu.AutoScroll = false;
            textMenu.Position = new Vector2(Engine.Width / 2f, Engine.Height / 2f - 100f);
            textMenu.Add(new TextMenu.Header(Dialog.Clean("SS2023_galvevo_return_menu_title")));
            textMenu.Add(new TextMenu.Button(Dialog.Clean("MENU_RETURN_CONTINUE")).Pressed(delegate {
                textMenu.RemoveSelf();
                Player player = level.Tracker.GetEntity<Player>();
                if (player != null) {
                    // The teleport runs in the wipe's completion callback, and the game stays
                    // paused until then.
                    level.DoScreenWipe(false, delegate {
                        TeleportTo(level, player);
                        level.Paused = false;
                    });
                }
            }));
            textMenu.Add(new TextMenu.Button(Dialog.Clean("MENU_RETURN_CANCEL")).Pressed(delegate {
                textMenu.OnCancel();
            }));
            // Pause or Escape closes the dialog and resumes play after a short freeze, without
            // going back to the pause menu.
            textMenu.OnPause = textMenu.OnESC = delegate {
                textMenu.RemoveSelf();
                level.Paused = false;
                Engine.FreezeTimer = 0.15f;
                Audio.Play("event:/ui/game/unpause");
            };
            textMenu.OnCancel = delegate {
                Audio.Play("event:/ui/main/button_back");
                textMenu.RemoveSelf();
                level.Pause(returnIndex, false, false);
            };
            level.Add(textMenu);
        }

        public static void TeleportTo(Level level, Player player, string room = "end") {
            LevelData leveldata = level.Session.LevelData;
            // Deferred to the end of the frame so the room swap does not happen in the middle of
            // entity updates.
            level.OnEndOfFrame += delegate {
                Vector2 position = player.Position;
                // Player and camera are made relative to the old room's origin before the unload,
                // while position keeps the absolute point that the follower shift is measured
                // from.
                player.Position -= leveldata.Position;
                level.Camera.Position -= leveldata.Position;
                int dashCount = player.Dashes;
                float stamina = player.Stamina;
                level.Session.Level = room;
                Leader leader = player.Get<Leader>();
                foreach (Follower follower in leader.Followers) {
                    if (follower.Entity != null) {
                        // Followers are made global so the unload keeps them, and their IDs go
                        // into DoNotLoad so the new room doesn't spawn second copies. Both steps
                        // are undone after the move.
                        follower.Entity.AddTag(Tags.Global);
                        level.Session.DoNotLoad.Add(follower.ParentEntityID);
                    }
                }
                // The player is removed before the unload and added back before loading, so the
                // same instance enters the new room.
                level.Remove(player);
                level.UnloadLevel();
                level.Add(player);
                // An intro of None also makes initPlayerHealth keep the health parts and refill
                // health to 3.
                level.LoadLevel(Player.IntroTypes.None);
                leveldata = level.Session.LevelData;
                // Respawns at the spawn in the new room closest to (-3000, 690). Followers and their
                // past trail points are shifted by the same delta as the player.
                level.Session.RespawnPoint = level.Session.LevelData.Spawns.ClosestTo(new Vector2(-3000, 690));
                player.Position = level.Session.RespawnPoint.Value;
                // Dashes and stamina saved before the reload are put back.
                player.Dashes = dashCount;
                player.Stamina = stamina;
                player.Facing = Facings.Right;
                level.Camera.Position = level.GetFullCameraTargetAt(player, player.Position);
                foreach (Follower follower in leader.Followers) {
                    if (follower.Entity != null) {
                        follower.Entity.Position += player.Position - position;
                        follower.Entity.RemoveTag(Tags.Global);
                        level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                    }
                }
                for (int i = 0; i < leader.PastPoints.Count; i++) {
                    leader.PastPoints[i] += player.Position - position;
                }
                leader.TransferFollowers();
                FadeWipe wipe = new FadeWipe(level, wipeIn: true) {
                    Duration = 4.0f
                };
                // WipeColor is static, so white is set only for this 4 second fade and black is
                // restored when it completes.
                ScreenWipe.WipeColor = Color.White;
                wipe.OnComplete += delegate {
                    ScreenWipe.WipeColor = Color.Black;
                };
            };
        }
    }
}
