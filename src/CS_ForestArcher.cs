/*
 * Locks the player, says the forest archer dialog, then sets its flag.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_ForestArcher : CS_DialogCutscene {
        public CS_ForestArcher() : base("SS2023_galvevo_forest_archer", "ss2023_fore_cutscene_1") {
        }
    }
}
