/*
 * Says the intro drunk dialog, then sets its cutscene flag.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_IntroDrunk : CS_DialogCutscene {
        public CS_IntroDrunk() : base("SS2023_galvevo_intro_drunk", "ss2023_fore_cutscene_0") {
        }
    }
}
