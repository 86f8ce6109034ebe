/*
 * A standalone scene that plays the "SS2023_galvevo_vignette" dialog and eight half-second rounds
 * of laughter, then fades into a LevelLoader for the given session. Pause or Escape opens a menu
 * to resume, skip to the level, or return to the overworld. While the menu is open, the scene
 * update and the text coroutine are frozen. The started and exiting flags keep the scene from
 * starting twice and stop input once a wipe has begun.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System.Collections;

namespace Celeste.Mod.SS2023Helper.Entities {
    public class GrannyLaughVignette : Scene {
        public bool CanPause => menu == null;

        private Session session;
        private HudRenderer hud;
        private Coroutine textCoroutine;
        private TextMenu menu;
        private float fade;
        private float pauseFade;
        private bool started;
        private bool exiting;

        public GrannyLaughVignette(Session session, HiresSnow snow = null) {
            this.session = session;
            Add(hud = new HudRenderer());
            // The coroutine is not added to the scene but updated by hand in Update, which is what
            // lets the menu pause it.
            textCoroutine = new Coroutine(TextSequence());
            RendererListExt.UpdateLists(RendererList);
        }

        private IEnumerator TextSequence() {
            yield return Textbox.Say("SS2023_galvevo_vignette");
            yield return 0.5f;
            // Two laugh sounds start together on each of the eight rounds, about four seconds in
            // total.
            for (int i = 0; i < 8; i++) {
                Audio.Play("event:/char/granny/laugh_oneha");
                Audio.Play("event:/char/granny/laugh_oneha");
                yield return 0.5f;
            }
            // Skips the automatic start if the skip button already started the game.
            if (!started) {
                StartGame();
            }
        }

        public override void Update() {
            // base.Update is skipped while the menu exists, so the menu entity is updated only
            // once, by the explicit menu.Update below.
            if (menu == null) {
                base.Update();
                // base.Update still runs while exiting, so the scene's entities and renderers, the
                // wipe among them, keep advancing.
                if (!exiting) {
                    if (textCoroutine != null && textCoroutine.Active) {
                        textCoroutine.Update();
                    }
                    if (menu == null && (Input.Pause.Pressed || Input.ESC.Pressed)) {
                        Input.Pause.ConsumeBuffer();
                        Input.ESC.ConsumeBuffer();
                        OpenMenu();
                    }
                }
            } else if (!exiting) {
                menu.Update();
            }
            // pauseFade reaches its target in an eighth of a second. The background dims to 0.6 at
            // 3 units per second, which takes 0.2 s.
            pauseFade = Calc.Approach(pauseFade, (menu != null) ? 1f : 0f, Engine.DeltaTime * 8f);
            hud.BackgroundFade = Calc.Approach(hud.BackgroundFade, (menu != null) ? 0.6f : 0f, Engine.DeltaTime * 3f);
            fade = Calc.Approach(fade, 0f, Engine.DeltaTime);
        }

        public void OpenMenu() {
            Audio.Play("event:/ui/game/pause");
            Add(menu = new TextMenu());
            menu.Add(new TextMenu.Button(Dialog.Clean("intro_vignette_resume")).Pressed(CloseMenu));
            menu.Add(new TextMenu.Button(Dialog.Clean("intro_vignette_skip")).Pressed(StartGame));
            menu.Add(new TextMenu.Button(Dialog.Clean("intro_vignette_quit")).Pressed(ReturnToMap));
            // Pause, Escape and Cancel all close the menu the same way.
            menu.OnPause = (menu.OnESC = (menu.OnCancel = CloseMenu));
        }
        private void CloseMenu() {
            Audio.Play("event:/ui/game/unpause");
            if (menu != null) {
                menu.RemoveSelf();
            }
            menu = null;
        }

        private void StartGame() {
            textCoroutine = null;
            if (menu != null) {
                menu.RemoveSelf();
                menu = null;
            }
            // The wipe covers the screen and only then replaces Engine.Scene.
            new FadeWipe(this, wipeIn: false, () => {
                Engine.Scene = new LevelLoader(session);
            });
            started = true;
            exiting = true;
        }

        private void ReturnToMap() {
            menu.RemoveSelf();
            menu = null;
            exiting = true;
            // Players who have completed the first area's first mode, outside event play mode, go
            // back to the overworld's area-quit view. Everyone else goes to the title screen.
            bool toAreaQuit = SaveData.Instance.Areas_Safe[0].Modes[0].Completed && !(Celeste.PlayMode == Celeste.PlayModes.Event);

            new FadeWipe(this, wipeIn: false, () => {
                if (toAreaQuit) {
                    Engine.Scene = new OverworldLoader(Overworld.StartMode.AreaQuit);
                } else {
                    Engine.Scene = new OverworldLoader(Overworld.StartMode.Titlescreen);
                }
            });
            RendererListExt.UpdateLists(RendererList);
        }

        public override void Render() {
            base.Render();
            if (fade > 0f) {
                Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, RasterizerState.CullNone, null, Engine.ScreenMatrix);
                if (fade > 0f) {
                    Draw.Rect(-1f, -1f, 1922f, 1082f, Color.Black * fade);
                }
                Draw.SpriteBatch.End();
            }
        }
    }
}
