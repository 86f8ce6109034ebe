using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities {
    /// <summary>
    /// Bullet fired by SentryLaser and ForeBoss. It flies in a straight line toward the target it
    /// was given, hurts the player on touch and leaves when it hits or leaves the room.
    /// </summary>
    [Pooled]
    [Tracked]
    public class EnemyShot : Entity {
        private const float Speed = 120f;

        private CollidableEnemy owner;
        private Vector2 velocity;
        private Color color;
        private Level level;

        public EnemyShot() {
            Collider = new Hitbox(6f, 6f, -3f, -3f);
            Add(new PlayerCollider(OnPlayer));
            Depth = -1000000;
        }

        public EnemyShot Init(CollidableEnemy owner, Vector2 from, Vector2 target, Color color) {
            this.owner = owner;
            this.color = color;
            Position = from;
            velocity = (target - from).SafeNormalize(Speed);
            return this;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
        }

        public override void Update() {
            base.Update();
            Position += velocity * Engine.DeltaTime;
            if (!level.Bounds.Contains(Position)) {
                RemoveSelf();
            }
        }

        private void OnPlayer(Player player) {
            SS2023Module.PlayerTakesDamage(velocity.SafeNormalize(), 1);
            RemoveSelf();
        }

        public override void Render() {
            Draw.Rect(Left, Top, Width, Height, color);
        }
    }
}
