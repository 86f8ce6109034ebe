/*
 * Says the future mob dialog, sets its flag, removes the NPC.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_FutureMob : CS_DialogCutscene {
        public CS_FutureMob(ForeNPC npc) : base("SS2023_galvevo_future_mob", "ss2023_fore_cutscene_6", npc) {
        }
    }
}
