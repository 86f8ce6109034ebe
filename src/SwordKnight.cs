/*
 * A ground enemy run by a four-state machine. It patrols, charges a player it spots, stops to
 * swing a brief hitbox, and rests before patrolling again. Update applies gravity and movement
 * every frame, while the state callbacks only set Speed.X, facing and animations. cooldownTime is
 * set after resting and counts down only while patrolling, so the knight cannot charge again
 * straight away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities;

[CustomEntity("SS2023/SwordKnight")]
[TrackedAs(typeof(CollidableEnemy))]
public class SwordKnight : CollidableEnemy {
    private enum States {
        Patrol,
        Chase,
        Attack,
        Idle
    }

    public static ParticleType P_Impact = TheoCrystal.P_Impact;

    private float patrolTime;
    private float cooldownTime;
    private bool waiting;
    private bool dead;

    public SwordKnight(EntityData data, Vector2 offset) : base(data.Position + offset, 16, 32, 5, "swordKnight", true, data.Bool("left")) {
        Visible = true;
        // Each state gets an update that returns the next state, an optional coroutine and a begin
        // action; Attack and Idle hand their exits to their coroutines.
        State.SetCallbacks((int) States.Patrol,
            PatrolUpdate,
            null,
            PatrolBegin
        );
        State.SetCallbacks((int) States.Chase,
            ChaseUpdate,
            null,
            ChaseBegin
        );
        State.SetCallbacks((int) States.Attack,
            AttackUpdate,
            AttackRoutine,
            AttackBegin
        );
        State.SetCallbacks((int) States.Idle,
            IdleUpdate,
            IdleRoutine,
            IdleBegin
        );
        // offset art
        Collider.Position.Y += 4;
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        init();
        State.State = (int) States.Patrol;
    }

    public override void Update() {
        base.Update();
        float gravity = 800f;
        // This runs every frame, so a dead knight is pushed back to Idle whenever its states would
        // move on.
        if (dead) {
            State.State = (int) States.Idle;
        }
        // Gravity is halved near the top of a jump, when vertical speed is within 30, and fall
        // speed approaches 200.
        if (Math.Abs(Speed.Y) <= 30f) {
            gravity *= 0.5f;
        }
        if (!base.OnGround()) {
            Speed.Y = Calc.Approach(Speed.Y, 200f, gravity * Engine.DeltaTime);
        }
        MoveH(Speed.X * Engine.DeltaTime, OnCollideH);
        MoveV(Speed.Y * Engine.DeltaTime, null);
    }

    /// <summary>
    /// Any horizontal collision, even mid-charge, drops the knight back to Patrol.
    /// </summary>
    private void OnCollideH(CollisionData data) {
        sprite.Play("idle");
        State.State = (int) States.Patrol;
    }

    private void PatrolBegin() {
        patrolTime = 5f;
        Speed.X = 15f;
        sprite.Play("walk");
        facing = Facings.Right;
    }

    private int PatrolUpdate() {
        // With no ground ahead in the facing direction the leg ends at once, so the knight turns
        // at ledges.
        if (!OnGroundCheck((int) facing)) {
            patrolTime = 0f;
        }
        if (patrolTime <= 0f) {
            patrolTime = 5f;
            facing = (int) facing == -1 ? Facings.Right : Facings.Left;
            Speed.X *= -1;
            sprite.Play("walk");
        }
        // Chase only starts once the cooldown set by IdleRoutine has run out, and cooldownTime is
        // decremented nowhere else.
        if (CanSeePlayerGrounded(24) && cooldownTime <= 0) {
            return (int) States.Chase;
        }

        PlayRunSound();
        patrolTime -= Engine.DeltaTime;
        cooldownTime -= Engine.DeltaTime;
        return (int) States.Patrol;
    }

    private void ChaseBegin() {
        sprite.Play("charge");
        facing = player.Position.X < Position.X ? Facings.Left : Facings.Right;
        Speed.X = 100 * (int) facing;
    }

    private int ChaseUpdate() {
        if (PlayerInRange(24)) {
            return (int) States.Attack;
        }

        // Running out of ground ahead ends the charge in Idle instead of carrying the knight off a
        // ledge.
        if (!OnGroundCheck((int) facing)) {
            return (int) States.Idle;
        }

        if (Scene.OnInterval(0.06f)) {
            TrailManager.Add(this, Color.SteelBlue, 0.5f, false, false);
        }
        if (OnGround()) {
            ImpactParticles();
        }
        return (int) States.Chase;
    }

    private void AttackBegin() {
        Speed.X = 0;
    }

    /// <summary>
    /// The state stays Attack; AttackRoutine alone leaves it, by setting Chase at its end.
    /// </summary>
    private int AttackUpdate() {
        return (int) States.Attack;
    }

    private IEnumerator AttackRoutine() {
        Audio.Play("event:/galvevo/SS2023/SFX/ding", Position);
        sprite.Play("blink");
        // The timeline is a 0.36 s wind-up, a 0.1 s swing, a 0.05 s live hitbox, then about 1 s of
        // recovery before chasing again, about 1.5 s in all.
        yield return 0.36f;

        Audio.Play("event:/galvevo/SS2023/SFX/swing", Position);
        sprite.Play("attack");
        yield return 0.1f;

        float xpos = facing == Facings.Right ? 0 : -18;
        PlayerCollider attackCollider = new PlayerCollider(OnHitPlayer, new Hitbox(18, 30, xpos, -10));
        Add(attackCollider);

        yield return 0.05f;

        Remove(attackCollider);

        yield return 0.49f;

        sprite.Play("idle");

        yield return 0.5f;

        State.State = (int) States.Chase;
    }

    private void OnHitPlayer(Player player) {
        // Damage is skipped while attackable is false; the direction passed points from the knight
        // to the player.
        if (!(player is null) && attackable) {
            SS2023Module.PlayerTakesDamage(Calc.SafeNormalize(player.Position - Position));
        }
    }

    private void IdleBegin() {
        waiting = true;
        Speed.X = 0;
    }

    private int IdleUpdate() {
        if (waiting) {
            return (int) States.Idle;
        }

        return (int) States.Patrol;
    }
    
    private IEnumerator IdleRoutine() {
        sprite.Play("idle");
        yield return 2f;
        cooldownTime = 1;
        waiting = false;
    }

    private void ImpactParticles() {
        float direction = -(float) Math.PI / 2;
        // Dust comes from the trailing edge at the feet: moving right at 100 uses Left and emits
        // 100/20 = 5 particles upward, spread 6 units sideways.
        Vector2 position = new Vector2(Speed.X > 0 ? base.Left : base.Right, base.Bottom + 1f);
        Vector2 positionRange = Vector2.UnitX * 6f;
        level.Particles.Emit(P_Impact, (int) Math.Abs(Speed.X / 20), position, positionRange, direction);
    }

    public override void Die() {
        base.Die();
        // Setting dead makes Update force Idle from the next frame, and the end of the death
        // effect removes the entity.
        dead = true;
        Speed.X = 0;
        Audio.Play("event:/game/05_mirror_temple/seeker_death", Position);
        Add(new DeathEffect(Color.SteelBlue, Center - Position) {
            OnEnd = delegate { RemoveSelf(); }
        });
        sprite.Visible = false;
        Depth = -1000000;
        AllowPushing = false;
    }
}
