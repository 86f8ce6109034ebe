using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities {
    /// <summary>
    /// Laser fired by BotShooter and ForeBoss. The aim follows the player until half a second
    /// before chargeTime, holds for that half second, then the beam is active for 0.15 s and hurts
    /// a player whose hitbox its line crosses.
    /// </summary>
    [Pooled]
    public class EnemyBeam : Entity {
        private const float HoldTime = 0.5f;
        private const float ActiveTime = 0.15f;

        private CollidableEnemy owner;
        private Vector2 target;
        private float chargeTime;
        private float timer;
        private Level level;

        public EnemyBeam() {
            Depth = -1000000;
        }

        public EnemyBeam Init(CollidableEnemy owner, Vector2 origin, Vector2 target, float chargeTime) {
            this.owner = owner;
            Position = origin;
            this.target = target;
            this.chargeTime = chargeTime;
            timer = 0f;
            return this;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
        }

        public override void Update() {
            base.Update();
            Player player = level.Tracker.GetEntity<Player>();
            if (timer < chargeTime - HoldTime) {
                if (player != null) {
                    target = player.Center;
                }
            } else if (timer >= chargeTime) {
                if (player != null && player.Collider.Intersects(player.Position, Position, End)) {
                    SS2023Module.PlayerTakesDamage((target - Position).SafeNormalize(), 1);
                }
            }
            timer += Engine.DeltaTime;
            if (timer >= chargeTime + ActiveTime) {
                RemoveSelf();
            }
        }

        // The line runs from the origin past the room's far corner, so it always reaches the room's
        // edge.
        private Vector2 End => Position + (target - Position).SafeNormalize() * (level.Bounds.Width + level.Bounds.Height);

        public override void Render() {
            // Thin and faint while aiming and holding, thick once active.
            bool active = timer >= chargeTime;
            Draw.Line(Position, End, active ? Color.Red : Color.Red * 0.4f, active ? 3f : 1f);
        }
    }
}
