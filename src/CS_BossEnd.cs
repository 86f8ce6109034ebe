/*
 * Plays the scene that follows the boss fight. It waits for the player to exist and to land, locks
 * them in the dummy state, zooms in and runs a dialog whose trigger dissolves the NPC and then
 * spawns a Badeline dummy, and finally wipes to white. OnEnd restores control, removes the
 * Badeline dummy, resets the zoom and sets a session flag. It then queues the move to the room
 * "end", which fades back in from white, and adds the next cutscene. The fade field is shared:
 * Fade stores the fade-out there, and TeleportToEnd replaces it with the fade-in.
 */
using Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod.SS2023Helper.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_BossEnd : CutsceneEntity {
        private Level level;
        private Player player;
        private ForeNPC npc;
        private bool shake = false;
        private FadeWipe fade;
        private BadelineDummy badeline;
        public CS_BossEnd(ForeNPC npc) : base(true) {
            this.npc = npc;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            this.level = base.SceneAs<Level>();
        }

        public override void OnBegin(Level level) {
            Add(new Coroutine(Cutscene(), true));
        }

        private IEnumerator Cutscene() {
            // Polls the tracker once per frame until a Player exists; the break skips the extra
            // frame of waiting once one is found.
            while (player == null) {
                player = Scene.Tracker.GetEntity<Player>();
                if (player != null) break;
                yield return null;
            }

            // The dummy state with Locked keeps player input from changing the state during the
            // cutscene.
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            // Waits until the player is grounded and not rising (negative Speed.Y is upward), so
            // the zoom starts with the player standing.
            while (!player.OnGround() || player.Speed.Y < 0) {
                yield return null;
            }

            // Zooms to screen point (190, 100) at 1.25x over 2 seconds; yielding the coroutine
            // waits for the zoom to finish.
            yield return level.ZoomTo(new Vector2(190f, 100f), 1.25f, 2f);
            // Trigger markers in the dialog text call these functions by index, so foreDeath is
            // trigger 0.
            yield return Textbox.Say("SS2023_galvevo_future_boss_end", new Func<IEnumerator>[] {
                foreDeath
            });
            
            // In a Monocle coroutine, yielding a float waits that many seconds.
            yield return 1f;
            yield return Fade();
            
            EndCutscene(level, true);
        }

        private IEnumerator foreDeath() {
            Audio.Play("event:/new_content/char/granny/dissipate", npc.Position);
            // Grabs the frame the NPC is showing right now, so the dispersing copy matches its
            // current pose.
            MTexture frame = npc.sprite.GetFrame(npc.sprite.CurrentAnimationID,npc.sprite.CurrentAnimationFrame);
            Scene.Add(new DisperseImage(npc.Position, new Vector2(1f, -0.1f), npc.sprite.Origin, npc.sprite.Scale, frame));
            // Waits one frame before hiding the NPC, so the dispersal image is already in the
            // scene when the sprite disappears.
            yield return null;
            npc.Visible = false;
            yield return 5f;
            yield return badelineAppears();
        }
        private IEnumerator badelineAppears() {
            // Places Badeline 32 px to the right of the player and 10 px above.
            Vector2 position = player.Position + new Vector2(32f, -10f);
            this.Level.Displacement.AddBurst(position, 0.5f, 8f, 32f, 0.5f, null,null);
            Scene.Add(badeline = new BadelineDummy(position));
            Audio.Play("event:/char/badeline/maddy_split", position);
            badeline.Sprite.Scale.X = -1f;
            yield return 0.5f;
        }

        private IEnumerator Fade() {
            // A 3-second fade-out, since the false argument means wiping out rather than in,
            // followed by a wait of the same 3 seconds, so EndCutscene runs only once the screen
            // is fully white. WipeColor is static; the fade-in's OnComplete in TeleportToEnd sets
            // it back to black.
            this.fade = new FadeWipe(Level, false, null) {
                Duration = 3f
            };
            ScreenWipe.WipeColor = Color.White;
            yield return 3f;
        }

        /// <summary>
        /// Nudges the camera by a fixed 11-step pattern each frame while shake is true. Each column
        /// of the pattern sums to zero, so after every full cycle of 11 frames the camera is back
        /// where it started.
        /// </summary>
        private IEnumerator ShakeLevel() {
            List<int> directionsX = new List<int>() { 1, 0, -1, 2, -1, -1, 0, 2, -2, 1, -1 };
            List<int> directionsY = new List<int>() { 0, 3, -1, 2, -2, -1, -1, -1, -2, 2, 1 };
            int i = 0;
            while (shake) {
                level.Camera.X += (directionsX[i % 11]);
                level.Camera.Y += (directionsY[i % 11]);
                i++;
                yield return null;
            }
        }

        /// <summary>
        /// Moves the player to the room "end" while keeping their dashes, stamina and followers.
        /// The work runs at the end of the frame, so the room is not unloaded while entities are
        /// still being updated.
        /// </summary>
        private void TeleportToEnd() {
            LevelData leveldata = level.Session.LevelData;
            
            Scene.OnEndOfFrame += () =>
            {
                // playerPos keeps the old world position, so followers and trail points can later
                // be shifted by the same distance as the player.
                Vector2 playerPos = this.player.Position;
                this.player.Position -= leveldata.Position;
                level.Camera.Position -= leveldata.Position;
                int dashes = this.player.Dashes;
                float stamina = this.player.Stamina;
                level.Session.Level = "end";
                Leader leader = this.player.Get<Leader>();
                foreach (Follower follower in leader.Followers)
                {
                    if (follower.Entity != null)
                    {
                        // Tagging followers Global keeps them alive through UnloadLevel. DoNotLoad
                        // stops the new room from spawning copies of them. Both are undone after
                        // the load.
                        follower.Entity.AddTag(Tags.Global);
                        level.Session.DoNotLoad.Add(follower.ParentEntityID);
                    }
                }
                // The player is taken out before the unload and added back afterwards, so it is
                // not unloaded along with the old room.
                Scene.Remove(this.player);
                level.UnloadLevel();
                Scene.Add(this.player);

                level.LoadLevel(Player.IntroTypes.Transition);
                leveldata = level.Session.LevelData;
                // The respawn point is the new room's spawn closest to (-3000, 690), and the
                // player is placed on it.
                level.Session.RespawnPoint = Calc.ClosestTo(level.Session.LevelData.Spawns, new Vector2(-3000f, 690));
                this.player.Position = level.Session.RespawnPoint.Value;
                this.player.Dashes = dashes;
                this.player.Stamina = stamina;
                this.player.Facing = Facings.Right;
                level.Camera.Position = level.GetFullCameraTargetAt(this.player, this.player.Position);
                foreach (Follower follower in leader.Followers)
                {
                    if (follower.Entity != null)
                    {
                        // Followers move by the player's displacement, so they keep their offsets
                        // from the player. The loop below does the same for the trail points they
                        // follow.
                        follower.Entity.Position += this.player.Position - playerPos;
                        follower.Entity.RemoveTag(Tags.Global);
                        level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                    }
                }
                for (int i = 0; i < leader.PastPoints.Count; i++)
                {
                    leader.PastPoints[i] += this.player.Position - playerPos;
                }
                leader.TransferFollowers();
                // A 3-second fade-in from white. Its OnComplete restores black as the color for
                // later wipes.
                this.fade = new FadeWipe(level, true, null)
                {
                    Duration = 3f
                };
                ScreenWipe.WipeColor = Color.White;
                this.fade.OnComplete = delegate()
                {
                    ScreenWipe.WipeColor = Color.Black;
                };
            };
        }
        public override void OnEnd(Level level)
        {
            // Player can still be null if the cutscene ends before the polling loop finds one.
            if (player != null) {
                player.StateMachine.Locked = false;
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
                // Lifts the player one pixel at a time until they no longer overlap a Solid.
                while (player.CollideCheck<Solid>()) {
                    player.Y--;
                }
                player.DummyAutoAnimate = true;
                player.DummyGravity = true;
            }
            
            if (badeline != null) {
                badeline.RemoveSelf();
            }
            level.ResetZoom();
            level.Session.SetFlag("ss2023_fore_cutscene_8",true);
            TeleportToEnd();
            shake = false;
            // The next cutscene is added right away, while the teleport itself still waits for the
            // end of the frame.
            base.Scene.Add(new CS_GrannyEnding());
        }
    }
}
