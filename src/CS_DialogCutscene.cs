using Monocle;
using System.Collections;

namespace Celeste.Mod.SS2023Helper.Entities {
    /// <summary>
    /// Shared body of the NPC cutscenes: finds the player, locks it in state 11, plays the
    /// sequence (by default one dialog), then frees the player, sets the flag and removes the NPC
    /// if one was given.
    /// </summary>
    public abstract class CS_DialogCutscene : CutsceneEntity {
        protected Player player;
        private string dialog;
        private string flag;
        private ForeNPC npc;

        protected CS_DialogCutscene(string dialog, string flag = null, ForeNPC npc = null) : base(true) {
            this.dialog = dialog;
            this.flag = flag;
            this.npc = npc;
        }

        public override void OnBegin(Level level) {
            Add(new Coroutine(Cutscene(level), true));
        }

        private IEnumerator Cutscene(Level level) {
            // The player may not be tracked yet on the first frame, so the search is retried each
            // frame.
            while (player == null) {
                player = Scene.Tracker.GetEntity<Player>();
                if (player != null) break;
                yield return null;
            }
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            yield return Sequence(level);
            EndCutscene(level, true);
        }

        protected virtual IEnumerator Sequence(Level level) {
            if (dialog != null) {
                yield return Textbox.Say(dialog);
            }
        }

        public override void OnEnd(Level level) {
            if (player != null) {
                player.StateMachine.Locked = false;
                player.StateMachine.State = Player.StNormal;
            }
            if (flag != null) {
                level.Session.SetFlag(flag, true);
            }
            if (npc != null) {
                npc.RemoveSelf();
            }
        }
    }
}
