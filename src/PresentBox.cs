/*
 * A solid present box that, when dashed into, plays a hit sound and rumble, squashes its sprite
 * and starts the desert teleport cutscene, then stops the dash as a wall would.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework.Graphics;
using FMOD.Studio;
using MonoMod.Utils;
using FMOD;
using System.IO;

namespace Celeste.Mod.SS2023Helper.Entities
{
    [Tracked(false)]
    [CustomEntity("SS2023/PresentBox")]
    public class PresentBox : Solid
    {
        public Sprite sprite;
        public PresentBox(EntityData data, Vector2 offset) : base(data.Position + offset, 59f, 55f, true)
        {
            Add(sprite = SS2023Module.SpriteBank.Create("presentBox"));
            // Shifts the 59 by 55 hitbox up and left so it surrounds the entity's position instead
            // of extending down and right from it.
            Collider.Position += new Vector2(-29, -23);
            SurfaceSoundIndex = 11;
            OnDashCollide = OnPlayer;
        }
        public DashCollisionResults OnPlayer(Player player, Vector2 dir)
        {
            Audio.Play("event:/new_content/game/10_farewell/fusebox_hit_2", Position);
            Input.Rumble(RumbleStrength.Strong, RumbleLength.Long);
            sprite.Scale.X = 0.8f;
            sprite.Scale.Y = 1.2f;
            Scene.Add(new CS_TeleportDesert(this));
            return DashCollisionResults.NormalCollision;
        }
        public override void Render()
        {
            base.Render();
            if (sprite.Scale.Y != 1)
            {
                // Eases the squash back 10% of the remaining gap per frame, e.g. Y goes 1.2, 1.18,
                // 1.162, toward 1.
                sprite.Scale.X = MathHelper.Lerp(sprite.Scale.X, 1, 0.1f);
                sprite.Scale.Y = MathHelper.Lerp(sprite.Scale.Y, 1, 0.1f);
            }
        }
    }
}
