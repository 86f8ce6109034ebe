using Microsoft.Xna.Framework;
using System.Collections;

namespace Celeste.Mod.SS2023Helper.Entities {
    /// <summary>
    /// Locks the player, says the dialog if there is one, fades to white over one second, then
    /// frees the player and moves it to the given room.
    /// </summary>
    public class CS_TeleportFade : CS_DialogCutscene {
        private string room;

        public CS_TeleportFade(string room) : this(room, null, null) {
        }

        protected CS_TeleportFade(string room, string dialog, string flag) : base(dialog, flag) {
            this.room = room;
        }

        protected override IEnumerator Sequence(Level level) {
            yield return base.Sequence(level);
            new FadeWipe(level, wipeIn: false) {
                Duration = 1f
            };
            // The fade-in that TeleportTo starts sets the colour back to black when it completes.
            ScreenWipe.WipeColor = Color.White;
            yield return 1f;
        }

        public override void OnEnd(Level level) {
            base.OnEnd(level);
            SS2023Module.TeleportTo(level, player, room);
        }
    }
}
