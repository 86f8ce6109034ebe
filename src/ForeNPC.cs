/*
 * Places an NPC whose role is chosen by the map's cutscene number. For values 0 to 8 it checks a
 * matching session flag named ss2023_fore_cutscene_N and, if it is set, removes itself (value 4
 * stays but does nothing). Otherwise it adds the cutscene at once, or starts WatchRoutine to add
 * it when the player comes within a horizontal distance. Value 9 gives a hidden talk prompt that
 * starts a teleport, and value 10 adds a laughing decoration. Other values leave only the idle
 * sprite.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;

namespace Celeste.Mod.SS2023Helper.Entities {
    // 0: CS_IntroDrunk 
    // 1: CS_ForestArcher 
    // 2: CS_TeleportForest
    // 3: CS_TeleportCity
    // 4: CS_DesertEnd
    // 5: CS_FutureStart
    // 6: CS_FutureMob
    // 7: CS_BossIntro
    // 8: CS_BossEnd
    // 9: TalkComponent (car scene)
    // 10: GrannyLaugh (outside the nest)

    [CustomEntity("SS2023/ForeNPC")]
    public class ForeNPC : NPC {
        /// <summary>
        /// Read from the map as "cutscene" with a default of 0, and read again in Update to drive
        /// the value-10 laugh sound.
        /// </summary>
        int cutscene;
        Level level;
        public Sprite sprite;
        Hahaha Hahaha;
        public ForeNPC(EntityData data, Vector2 offset)
            : base(data.Position + offset) {
            cutscene = data.Int("cutscene", 0);
            Add(sprite = SS2023Module.SpriteBank.Create("foreNPC"));
            sprite.Play("idle");
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            // Each cutscene entity is built here, when the NPC is added, even if WatchRoutine only
            // adds it to the scene later.
            switch (cutscene) {
                case 0:
                    if (Session.GetFlag("ss2023_fore_cutscene_0"))
                        RemoveSelf();
                    else
                        Scene.Add(new CS_IntroDrunk());
                    break;
                case 1:
                    if (Session.GetFlag("ss2023_fore_cutscene_1"))
                        RemoveSelf();
                    else
                        Scene.Add(new CS_ForestArcher());
                    break;
                case 2:
                    if (Session.GetFlag("ss2023_fore_cutscene_2"))
                        RemoveSelf();
                    else {
                        sprite.FlipX = true;
                        Add(new Coroutine(WatchRoutine(120f, new CS_TeleportForest())));
                    }
                    break;
                case 3:
                    if (Session.GetFlag("ss2023_fore_cutscene_3"))
                        RemoveSelf();
                    else
                        Add(new Coroutine(WatchRoutine(64f, new CS_TeleportCity())));
                    break;
                case 4:
                    // For value 4 the NPC stays in the room even after its flag is set; only the
                    // watch coroutine is skipped.
                    sprite.FlipX = true;
                    if (Session.GetFlag("ss2023_fore_cutscene_4"))
                        break;
                    Add(new Coroutine(WatchRoutine(120f, new CS_DesertEnd())));
                    break;
                case 5:
                    if (Session.GetFlag("ss2023_fore_cutscene_5"))
                        RemoveSelf();
                    else
                        Scene.Add(new CS_FutureStart(this));
                    break;
                case 6:
                    if (Session.GetFlag("ss2023_fore_cutscene_6"))
                        RemoveSelf();
                    else
                        Add(new Coroutine(WatchRoutine(120f, new CS_FutureMob(this))));
                    break;
                case 7:
                    sprite.FlipX = true;
                    if (Session.GetFlag("ss2023_fore_cutscene_7"))
                        RemoveSelf();
                    else
                        Add(new Coroutine(WatchRoutine(120f, new CS_BossIntro(this))));
                    break;
                case 8:
                    // Mirrors the sprite by negating its X scale rather than through FlipX.
                    sprite.Scale.X *= -1;
                    sprite.Play("down");
                    if (Session.GetFlag("ss2023_fore_cutscene_8"))
                        RemoveSelf();
                    else
                        Add(new Coroutine(WatchRoutine(120f, new CS_BossEnd(this))));
                    break;
                case 9:
                    // The sprite is hidden for this value, so only the talk prompt is visible.
                    sprite.Visible = false;
                    // The talk zone is 40 pixels wide, centred on the NPC, and reaches 16 pixels
                    // down from its position. It uses the Talker field inherited from NPC.
                    Add(Talker = new TalkComponent(new Rectangle(-20, 0, 40, 16), sprite.Position, OnTalk));
                    Talker.PlayerMustBeFacing = false;
                    break;
                case 10:
                    sprite.Play("granny_laugh");
                    sprite.Scale.X *= -1;
                    // Placed 5 pixels right of and 2 pixels above the NPC.
                    scene.Add(this.Hahaha = new Hahaha(this.Position + new Vector2(5f, -2f)));
                    this.Hahaha.Enabled = true;
                    break;
            }
        }

        // Cutscene 9 @TalkComponent
        void OnTalk(Player player) {
            // A new teleport cutscene to "d-boss" is added each time the prompt is used.
            Scene.Add(new CS_TeleportFade("d-boss"));
        }

        public override void Update() {
            base.Update();
            // OnInterval(0.5f) is true once per half second, so the laugh repeats twice a second
            // for as long as the NPC exists.
            if (cutscene == 10 && Scene.OnInterval(0.5f))
                Audio.Play("event:/char/granny/laugh_oneha", Position);
        }

        /// <summary>
        /// Polls once per frame. Only the horizontal gap counts, so the player can be at any
        /// height.
        /// </summary>
        IEnumerator WatchRoutine(float dist, CutsceneEntity scene) {
            Player player = null;
            while (true) {
                // The tracker lookup repeats until a player exists, and after that the found
                // player is kept.
                if (player == null)
                    player = Scene.Tracker.GetEntity<Player>();
                if (player != null && Math.Abs(Position.X - player.Position.X) < dist) {
                    // Breaking out ends the coroutine, so the cutscene is added at most once per
                    // NPC.
                    Scene.Add(scene);
                    break;
                }
                yield return null;
            }
        }
    }
}
