/*
 * Runs a ground enemy that charges. In state 0 it stands idle until it sees the grounded player
 * within 48 px. In state 1 it plays a notice animation for 1 second, then adds a front hitbox and
 * runs toward the side the player was on, until a Solid blocks the next pixel. In state 2 it
 * crashes, is knocked back and up, stays down about 2 seconds and returns to idle. Update applies
 * gravity, moves the knight by Speed every frame, and keeps a dead knight in state 0.
 */
using Celeste;
using System;
using Monocle;
using Celeste.Mod.Entities;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SS2023Helper.Entities {

    [CustomEntity("SS2023/ChargerKnight")]
    [TrackedAs(typeof(CollidableEnemy))]
    public class ChargerKnight : CollidableEnemy {
        private bool attacking = false;
        private bool dead = false;
        private int dir = 0;
        private float downTimer = 0f;

        private PlayerCollider playerCollider;
        private SoundSource chargeSfx;

        public ChargerKnight(EntityData data, Vector2 offset) : 
            base(data.Position + offset, 40f, 40f, 12, "chargerKnight", true, data.Bool("left"), false)
        {
            Add(chargeSfx = new SoundSource());

            // Each state gets an update, coroutine and begin callback; the update's return value
            // is the state for the next frame.
            State.SetCallbacks(0, IdleUpdate, null, IdleBegin);
            State.SetCallbacks(1, ChargeUpdate, ChargeRoutine, ChargeBegin);
            State.SetCallbacks(2, DownUpdate, null, DownBegin);
            // Shifts the hitbox 4 px down from where the base constructor placed it.
            Collider.Position.Y += 4f;
        }

        float waitTimer = 0f;

        public override void Added(Scene scene)
        {
            base.Added(scene);
            init();

            if (specialSpawn)
            {
                // A special spawn ignores the player for 1 second; waitTimer counts down in Update
                // and IdleUpdate checks it.
                waitTimer = 1f;
            }
        }

        public override void Update()
        {
            base.Update();
            if (dead)
            {
                // Forcing state 0 every frame stops a dead knight from charging or staying down
                // while its death effect plays.
                State.State = 0;
            }
            // Gravity is 800 px/s², halved to 400 near the top of a jump (|Speed.Y| ≤ 30), and
            // falling is capped at 200 px/s. At 60 fps and 800 px/s², Speed.Y grows by about 13.3
            // per frame.
            float gravity = 800f;
            if (System.Math.Abs(Speed.Y) <= 30f)
            {
                gravity *= 0.5f;
            }
            if (!OnGround(1))
            {
                Speed.Y = Calc.Approach(Speed.Y, 200f, gravity * Engine.DeltaTime);
            }
            chargeSfx.UpdateSfxPosition();
            if (waitTimer > 0f)
            {
                waitTimer -= Engine.DeltaTime;
            }

            MoveH(Speed.X * Engine.DeltaTime, null, null);
            MoveV(Speed.Y * Engine.DeltaTime, null, null);
        }

        public override void Render()
        {
            base.Render();
        }

        private bool canMove(int dir)
        {
            // Tests one pixel ahead in the given direction; any Solid there counts as blocked.
            Solid solid = CollideFirst<Solid>(Position + Vector2.UnitX * dir);
            return solid == null;
        }

        private void IdleBegin()
        {
            sprite.Play("idle");
            Speed.X = 0;
        }
        private int IdleUpdate()
        {
            if (CanSeePlayerGrounded(48f) && waitTimer <= 0) return 1;
            return 0;
        }

        private void ChargeBegin()
        {
            // The direction is fixed once, when the charge begins; the knight does not turn during
            // the charge.
            dir = (player.Position.X < Position.X) ? -1 : 1;
            facing = dir == 1 ? Facings.Right : Facings.Left;
        }

        private int ChargeUpdate()
        {
            if (attacking)
            {
                // Speed.X moves 10 toward ±250 each frame, not scaled by DeltaTime, so reaching
                // full speed from rest takes 25 frames.
                Speed.X = Calc.Approach(Speed.X, 250 * dir, 10);
                if (!canMove(dir))
                {
                    chargeSfx.Stop(true);
                    return 2;
                }
                else if (OnGround()) ImpactParticles();
            }
            PlayRunSound(0.2f);
            return 1;
        }

        private IEnumerator ChargeRoutine()
        {
            sprite.Play("notice");
            yield return 1f;
            // The hitbox sits 12 px to the right when facing right and 24 px to the left
            // otherwise; it is 12 px wide, so it covers the leading edge.
            float xpos = facing == Facings.Right ? 12 : -24; 
            playerCollider = new PlayerCollider(OnHitPlayer, new Hitbox(12f, 40f, xpos, -16f));
            Add(playerCollider);
            attacking = true;
            chargeSfx.Play("event:/galvevo/SS2023/SFX/groan");
            sprite.Play("charge");
        }

        private void DownBegin()
        {
            Audio.Play("event:/galvevo/SS2023/SFX/crash", Position);
            level.Shake(0.3f);
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            attacking = false;
            // The hitbox is removed, so the knight does no damage while it is down.
            Remove(playerCollider);
            // Reverses and halves the charge speed and adds an upward hop: 250 becomes -125, with
            // Speed.Y at -150.
            Speed.X *= -0.5f;
            Speed.Y = -150f;
            downTimer = 2f;
            sprite.Play("down");
        }

        private int DownUpdate()
        {
            // Horizontal speed decays by 2 per frame, with dust while the knight slides on the
            // ground.
            Speed.X = Calc.Approach(Speed.X, 0, 2f);
            if (OnGround() && Speed.X != 0)
            {
                ImpactParticles();
            }

            // The timer is checked before it is decremented, so the down state lasts until
            // downTimer drops below zero: 2 seconds plus one frame.
            if (downTimer < 0) return 0;
            downTimer -= Engine.DeltaTime;
            return 2;
        }

        private void ImpactParticles()
        {
            // Particles fly straight up (-π/2), tilted 0.8 rad away from the direction of motion.
            // They spawn at the leading bottom corner over a 6 px range, and their count is
            // |Speed.X|/20, so a full 250 px/s charge gives 12.
            float to = -(float)Math.PI/2f + 0.8f * ((Speed.X > 0f) ? -1f : 1f);
            Vector2 position = new Vector2(Speed.X > 0f ? base.Right : base.Left, base.Bottom + 1);
            Vector2 positionRange = Vector2.UnitX * 6f;
            level.Particles.Emit(P_Impact, (int)Math.Abs(Speed.X / 20f), position, positionRange, to);
        }

        private void OnHitPlayer(Player player) {
            if(player != null && attackable) {
                // The damage direction points from the knight to the player.
                SS2023Module.PlayerTakesDamage(Calc.SafeNormalize(player.Position - Position), 1);
            }
        }

        public override void Die() {
            base.Die();
            chargeSfx.Stop();
            attackable = false;
            dead = true;
            Audio.Play("event:/game/05_mirror_temple/seeker_death", Position);
            Add(new DeathEffect(Color.Maroon, base.Center-Position) {
                OnEnd = delegate () {
                    RemoveSelf();
                }
            });
            sprite.Visible = false;
            // The very low depth draws the death effect above nearly everything else.
            base.Depth = -1000000;
            AllowPushing = false;
        }

        public static ParticleType P_Impact = TheoCrystal.P_Impact;
    }
}
