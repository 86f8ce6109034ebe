/*
 * Boss intro cutscene: one dialog, sets a flag, removes the NPC.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_BossIntro : CS_DialogCutscene {
        public CS_BossIntro(ForeNPC npc) : base("SS2023_galvevo_future_boss_intro", "ss2023_fore_cutscene_7", npc) {
        }
    }
}
