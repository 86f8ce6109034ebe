/*
 * An enemy driven by a three-state machine. Idle (0) waits until CanSeePlayer is true. Attack (1)
 * runs a coroutine that winds up for 1.5 s, throws a pooled ForestProjectile and pauses 0.2 s. Run
 * (2) flees at 96 px/s for up to one second. Update applies gravity and moves the archer in every
 * state. Die hides the sprite, forces idle and removes the archer once its death effect ends.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;

namespace Celeste.Mod.SS2023Helper.Entities {
    [TrackedAs(typeof(CollidableEnemy))]
    [CustomEntity("SS2023/ForestArcher")]
    public class ForestArcher : CollidableEnemy {
        bool attacking, dead;
        float runTimer;
        /// <summary>
        /// A fixed cycle of offsets added to each throw's speed, so repeated throws at the same
        /// distance land at different points.
        /// </summary>
        float[] variance = new float[] { 40f, -28f, 36f, -34f, -32f, 16f };
        int varianceIndex = 0;
        public ForestArcher(EntityData data, Vector2 offset)
            : base(data.Position + offset, 24f, 20f, 4, "forestArcher", changeBounce: true, faceLeft: data.Bool("left")) {
            State.SetCallbacks(0, IdleUpdate, null, IdleBegin, null);
            State.SetCallbacks(1, AttackUpdate, AttackRoutine, AttackBegin, null);
            State.SetCallbacks(2, RunUpdate, null, RunBegin, null);
            attackable = true;
        }
        public override void Added(Scene scene) {
            base.Added(scene);
            init();
            State.State = 0; // idle
        }
        public override void Update() {
            base.Update();
            // After death the machine is pinned to idle every frame, so no attack or run state can
            // resume.
            if(dead)
                State.State = 0;
            float gravity = 800f;
            // Gravity is halved while vertical speed is within 30 px/s, which gives a floatier
            // apex. Falling speed is capped at 200 px/s.
            if (Math.Abs(Speed.Y) <= 30f)
                gravity *= 0.5f;
            if (!OnGround())
                Speed.Y = Calc.Approach(Speed.Y, 200f, gravity * Engine.DeltaTime);
            MoveH(Speed.X * Engine.DeltaTime);
            MoveV(Speed.Y * Engine.DeltaTime);
        }
        bool canRun(int dir) {
            // Tests for a solid one pixel over in the given direction.
            Solid solid = CollideFirst<Solid>(Position + Vector2.UnitX * dir);
            return solid == null;
        }
        float calculateSpeed() {
            if (player == null) return 0f;
            // The speed scales with straight-line distance. For example, 100 px gives 150 + 40 =
            // 190 on the first throw, and the next throw at that distance gets 150 - 28 = 122. The
            // result is capped at 400.
            float speed = Vector2.Distance(Position, player.Position) * 1.5f + variance[varianceIndex];
            varianceIndex++;
            varianceIndex %= variance.Length;
            if (speed > 400f) return 400f;
            return speed;
        }
        void IdleBegin() {
            sprite.Play("idle");
            Speed.X = 0f;
        }
        int IdleUpdate() {
            if (CanSeePlayer())
                return 1; // attack
            return 0; // idle
        }
        void AttackBegin() {
            Speed.X = 0f;
            attacking = true;
        }
        int AttackUpdate() {
            // These checks only run while attacking is false, that is in the 0.2 s after a throw,
            // so an attack is never cut short mid wind-up.
            if (!attacking) {
                if (!CanSeePlayer())
                    return 0; // idle
                // When the player is within 48 px horizontally, the archer flees away from them,
                // but only if no solid is directly on that side.
                if (Math.Abs(player.Position.X - Position.X) < 48f && canRun((player.Position.X < Position.X) ? 1 : -1))
                    return 2; // escape
            }
            // continue attacking
            return 1;
        }
        IEnumerator AttackRoutine() {
            while (attackable) {
                facing = player.Position.X < Position.X ? Facings.Left : Facings.Right;
                attacking = true;
                sprite.Play("attack");
                yield return 1.5f;
                // Checked again after the wind-up so an archer killed during it doesn't throw.
                if (attackable) {
                    Audio.Play("event:/galvevo/SS2023/SFX/shootRock", Position);
                    // The rock spawns 8 px ahead of the facing direction and 12 px up, launched
                    // upward at 150 px/s.
                    Scene.Add(Engine.Pooler.Create<ForestProjectile>().Init(Position + new Vector2(8 * (int)facing, -12), new Vector2(calculateSpeed() * (int)facing, -150f)));
                }
                attacking = false;
                yield return 0.2f;
                sprite.Play("idle");
            }
        }
        void RunBegin() {
            // The archer faces and runs away from the player.
            facing = player.Position.X < Position.X ? Facings.Right : Facings.Left;
            Speed.X = 96f * ((player.Position.X < Position.X) ? 1f : -1f);
            sprite.Play("run");
            runTimer = 1f;
        }

        int RunUpdate() {
            // Running ends, back to idle, when a solid blocks the way or the one-second timer runs
            // out.
            if (!canRun((Speed.X > 0f ? 1 : -1)) || runTimer <= 0)
                return 0;
            PlayRunSound(0.2f);
            runTimer -= Engine.DeltaTime;
            return 2;
        }

        public override void Die() {
            base.Die();
            dead = true;
            attackable = false;
            Speed.X = 0f;
            Audio.Play("event:/game/05_mirror_temple/seeker_death", Position);
            Add(new DeathEffect(Color.ForestGreen, base.Center - Position) {
                OnEnd = delegate {
                    this.RemoveSelf();
                }
            });
            sprite.Visible = false;
            // Drawn in front of almost everything so the death effect isn't hidden.
            Depth = -1000000;
            AllowPushing = false;
        }
    }
}
