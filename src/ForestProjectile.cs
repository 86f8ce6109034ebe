/*
 * A pooled thrown rock. After the pooler creates it, Init must set its position, velocity and spin
 * direction. It falls under the same gravity rule as the archer and breaks into debris when it
 * hits any solid or the player.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using System;

namespace Celeste.Mod.SS2023Helper.Entities
{
    [Pooled]
    [Tracked]
    public class ForestProjectile : Actor
    {
        Image image;
        Vector2 Speed;
        Collision collide;
        int rotateSign;
        /// <summary>
        /// A pooled instance may be reused, so per-throw state is set in Init rather than here.
        /// </summary>
        public ForestProjectile()
            : base(Vector2.Zero)
        {
            Collider = new Hitbox(16, 16, -8, -8);
            Add(new PlayerCollider(OnHitPlayer, Collider));
            collide = new Collision(onCollide);
            Depth = -10000;
            Add(image = new Image(GFX.Game["objects/forestProjectile/SS2023/galvevo/idle_0"]));
            image.CenterOrigin();
        }
        public ForestProjectile Init(Vector2 pos, Vector2 initSpeed) {
            Position = pos;
            Speed = initSpeed;
            rotateSign = Calc.Choose(Calc.Random, 1, -1);
            return this;
        }
        public override void Update() {
            base.Update();
            // Spin scales with horizontal speed: at 200 px/s it turns 10 radians per second.
            image.Rotation += Math.Abs(Speed.X) * 0.05f * rotateSign * Engine.DeltaTime;
            float gravity = 800f;
            if (Math.Abs(Speed.Y) <= 30f)
                gravity *= 0.5f;
            if (!OnGround())
                Speed.Y = Calc.Approach(Speed.Y, 200f, gravity * Engine.DeltaTime);
            MoveH(Speed.X * Engine.DeltaTime, collide);
            MoveV(Speed.Y * Engine.DeltaTime, collide);
        }
        void Destroy() {
            Audio.Play("event:/game/general/wall_break_dirt", Position);
            // The 16 by 16 hitbox yields a 2 by 2 grid of debris at offsets 4 and 12.
            for (int i = 0; i < Width / 8f; i++)
                for (int j = 0; j < Height / 8f; j++)
                    Scene.Add(Engine.Pooler.Create<Debris>().Init(Position + new Vector2(4 + i * 8, 4 + j * 8), 'a').BlastFrom(Position));
            RemoveSelf();
        }
        private void onCollide(CollisionData data) {
            Destroy();
        }

        void OnHitPlayer(Player player) {
            if (player != null) {
                // Knockback points from the rock toward the player.
                SS2023Module.PlayerTakesDamage((player.Position - Position).SafeNormalize(), 1);
                Destroy();
            }
        }
    }
}
