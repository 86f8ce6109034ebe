/*
 * Says the desert dialog, fades to white, then moves to d-00, setting no flag.
 */
namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_TeleportDesert : CS_TeleportFade {
        public CS_TeleportDesert(PresentBox box) : base("d-00", "SS2023_galvevo_teleport_desert", null) {
        }
    }
}
