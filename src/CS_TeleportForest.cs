/*
 * Says its dialog, fades to white, sets a flag, moves to b-00.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_TeleportForest : CS_TeleportFade {
        public CS_TeleportForest() : base("b-00", "SS2023_galvevo_teleport_forest", "ss2023_fore_cutscene_2") {
        }
    }
}
