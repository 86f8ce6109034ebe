using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities
{
     /// <summary>
     /// Scripted scene that locks the player and fades the screen to white, then frees the player
     /// in OnEnd and moves it to room end.
     /// </summary>
     public class CS_TeleportHouse : CutsceneEntity
     {
        private Level level;

        private Player player;

        private bool shake;

        private SoundSource shakeSfx;

        private SoundSource shakeSfx2;

        private FadeWipe fade;

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = SceneAs<Level>();
            Add(shakeSfx = new SoundSource());
            Add(shakeSfx2 = new SoundSource());
        }

        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene()));
        }

        private IEnumerator Cutscene()
        {
            // Polls each frame until the tracker returns a Player, since the state lock below
            // needs one.
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();
                if (player != null)
                {
                    break;
                }
                yield return null;
            }
            // With the machine locked, the player stays in the dummy state until OnEnd unlocks it.
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            yield return 0.2f;
            yield return FadeOutLevel();
            EndCutscene(level);
        }

        private IEnumerator FadeOutLevel()
        {
            fade = new FadeWipe(Level, wipeIn: false)
            {
                Duration = 1f
            };
            // WipeColor is static, so the white stays until TeleportTo's fade-in sets it back to black.
            ScreenWipe.WipeColor = Color.White;
            // Waits out the 1 second wipe before the scene ends.
            yield return 1f;
        }

        private void TeleportToEnd()
        {
            SS2023Module.TeleportTo(level, player);
        }

        public override void OnEnd(Level level)
        {
            if (player != null)
            {
                player.StateMachine.Locked = false;
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
                // Raises the player one pixel at a time until clear of solids, so it is not left
                // inside terrain when freed.
                while (player.CollideCheck<Solid>())
                {
                    player.Y--;
                }
                player.DummyAutoAnimate = true;
                player.DummyGravity = true;
            }
            TeleportToEnd();
            level.ResetZoom();
        }
    }

}
