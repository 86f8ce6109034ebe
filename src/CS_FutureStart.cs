/*
 * Says the future start dialog, sets its flag, removes the NPC.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_FutureStart : CS_DialogCutscene {
        public CS_FutureStart(ForeNPC npc) : base("SS2023_galvevo_future_start", "ss2023_fore_cutscene_5", npc) {
        }
    }
}
