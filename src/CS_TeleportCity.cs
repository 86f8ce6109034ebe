/*
 * Says its dialog, fades to white, sets a flag, moves to c-00.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_TeleportCity : CS_TeleportFade {
        public CS_TeleportCity() : base("c-00", "SS2023_galvevo_teleport_city", "ss2023_fore_cutscene_3") {
        }
    }
}
