using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SS2023Helper.Entities {
    /// <summary>
    /// Holdable jelly. While the player holds it, SeekerBarriers bounce the player off (see
    /// SS2023Module.playerOnUpdate).
    /// </summary>
    [CustomEntity("SS2023/JellyTheo")]
    public class JellyTheo : Glider {
        public JellyTheo(EntityData data, Vector2 offset) : base(data, offset) {
        }
    }
}
