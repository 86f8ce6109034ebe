/*
 * Says the granny ending dialog; no flag is set and no NPC removed.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_GrannyEnding : CS_DialogCutscene {
        public CS_GrannyEnding() : base("SS2023_galvevo_granny_ending") {
        }
    }
}
