/*
 * Runs two flying enemies that share the same patrol logic. State 0 waits 1 second at a node, and
 * state 1 eases to the next node over 2.5 seconds. Both switch to state 2 whenever CanSeePlayer
 * succeeds. In state 2, BotTrapper keeps launching a StunLightning at the player, waits for it to
 * be destroyed, cools down, and goes back to waiting once it loses sight of the player. BotShooter
 * fires a beam at the player as long as it can see them, turning to face them between shots.
 */
using System.Collections.Generic;
using System;
using Monocle;
using Celeste.Mod.Entities;
using Celeste;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.SS2023Helper.Entities { 
    [CustomEntity("SS2023/BotTrapper")]
    [TrackedAs(typeof(CollidableEnemy))]
    public class BotTrapper : CollidableEnemy {
        private List<Vector2> nodes;
        private int index;
        private float at;
        private Vector2 endNode;
        private Vector2 startNode;
        private float waitTimer = 1f;
        private float cooldownTime = 1f;
        private StunLightning lightning;

        public BotTrapper(EntityData data, Vector2 offset) : 
            base(data.Position + offset, 24f, 24f, 7, "botTrapper", false, data.Bool("left"), true)
        { 

            if (data.NodesOffset(offset) == null)
            {
                nodes = new List<Vector2>();
            }
            else
            {
                nodes = new List<Vector2>(data.NodesOffset(offset));
            }
            // Adds the initial position to the end of the nodes list.
            nodes.Add(Position);
            // Targets are the map nodes in order, then the spawn position. Index modulo the count
            // makes the patrol loop: with nodes A and B, the targets go A, B, spawn, A, and so on.
            index = 0;

            // State 0 -> Wait when at a node.
            State.SetCallbacks(0,
                WaitUpdate,
                null,
                WaitBegin
            );
            // State 1 -> Travel between nodes.
            State.SetCallbacks(1,
                IdleUpdate,
                null,
                IdleBegin
            );
            // State 2 -> idle and attack the player
            State.SetCallbacks(2,
                AttackUpdate,
                AttackRoutine
            );
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            init();
        }

        private void WaitBegin() {
            sprite.Play("idle");
            waitTimer = 1f;
        }

        private int WaitUpdate() {
            if (CanSeePlayer(false)) return 2;

            waitTimer -= Engine.DeltaTime;
            if (waitTimer <= 0f) {
                return 1;
            }
            return 0;
        }

        private int IdleUpdate() {
            // Check for the player
            if (CanSeePlayer(false)) return 2;

            // Actually doing the idle part
            Position = Vector2.Lerp(startNode, endNode, Ease.SineInOut(at));
            
            // at is checked before it advances, so state 1 ends on the frame after Position lands
            // exactly on endNode. At 0.4 per second, each leg takes 2.5 seconds.
            if(at >= 1f) {
                return 0;
            }
            at = MathHelper.Clamp(at + 0.4f * Engine.DeltaTime, 0f, 1f);
            return 1;
        }

        private void IdleBegin()
        {
            sprite.Play("idle");
            at = 0f;
            startNode = Position;
            endNode = (nodes.Count > 0 ) ? nodes[index % nodes.Count] : Position;
            index++;
        }

        private int AttackUpdate()
        {
            // State 2 always returns itself; only AttackRoutine leaves the state, by setting
            // State.State.
            return 2;
        }

        private System.Collections.IEnumerator AttackRoutine() {
            sprite.Play("seen");
            yield return 1f;
            while (true) {
                // A new StunLightning is made each cycle and kept in lightning so the loop can wait
                // for it to be destroyed.
                Scene.Add(lightning = new StunLightning(this));
                level.Displacement.AddBurst(Position, 0.3f, 0f, 24f, 1f, null, null);
                if (player!=null) {
                    sprite.Play("attack");
                    // The lightning aims at where the player is when the cycle starts, not where
                    // they are when it lands.
                    lightning.Start(player.Position, false, 1f);
                }
                while (!lightning.Destroyed) {
                    yield return null;
                }
                sprite.Play("seen");
                // Going back to state 0 runs WaitBegin, which hands control back to the patrol.
                if (!CanSeePlayer(false)) {
                    State.State = 0;
                }
                yield return cooldownTime;
            }
        }

        public override void Die() {
            base.Die();
            attackable = false;
            Audio.Play("event:/game/05_mirror_temple/seeker_death", Position);
            Add(new DeathEffect(Color.Pink, base.Center-Position) {
                OnEnd = delegate () {
                    RemoveSelf();
                }
            });
            sprite.Visible = false;
            // The very low depth draws the death effect above nearly everything else.
            base.Depth = -1000000;
            AllowPushing = false;
        }
    }

    [CustomEntity("SS2023/BotShooter")]
    [TrackedAs(typeof(CollidableEnemy))]
    public class BotShooter : CollidableEnemy {
        private List<Vector2> nodes;
        private int index;
        private float at;
        private Vector2 endNode;
        private Vector2 startNode;
        private float waitTimer = 1f;
        private SoundSource laserSfx;
        private bool attacking = false;

        public BotShooter(EntityData data, Vector2 offset) : 
            base(data.Position + offset, 30f, 30f, 10, "botShooter", false, data.Bool("left"),true)
        { 
            if (data.NodesOffset(offset) == null)
            {
                nodes = new List<Vector2>();
            }
            else
            {
                nodes = new List<Vector2>(data.NodesOffset(offset));
            }
            // Adds the initial position to the end of the nodes list.
            nodes.Add(Position);
            index = 0;
            // State 0 -> Wait when at a node.
            State.SetCallbacks(0, 
                WaitUpdate, 
                null,
                WaitBegin
            );
            // State 1 -> Travel between nodes.
            State.SetCallbacks(1,
                IdleUpdate,
                null,
                IdleBegin
            );
            // State 2 -> idle and attack the player
            State.SetCallbacks(2,
                AttackUpdate,
                AttackRoutine
            );

            Add(laserSfx = new SoundSource());
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            init();
        }

        // Depend on the State.State (current state) to determine which method to call (e.g., WaitUpdate is called when State.State == 0);
        private void WaitBegin()
        {
            sprite.Play("idle");
            waitTimer = 1f;
        }

        private int WaitUpdate()
        {
            if (CanSeePlayer(false)) return 2;

            waitTimer -= Engine.DeltaTime;
            if (waitTimer <= 0f)
            {
                return 1;
            }
            return 0;
        }

        private int IdleUpdate()
        {
            // Check for the player
            if (CanSeePlayer(false)) return 2;

            // Actually doing the idle part
            Position = Vector2.Lerp(startNode, endNode, Ease.SineInOut(at));

            if (at >= 1f)
            {
                return 0;
            }
            at = MathHelper.Clamp(at + 0.4f * Engine.DeltaTime, 0f, 1f);
            return 1;
        }

        private void IdleBegin()
        {
            sprite.Play("idle");
            at = 0f;
            startNode = Position;
            endNode = (nodes.Count > 0) ? nodes[index % nodes.Count] : Position;
            index++;
        }

        private int AttackUpdate()
        {
            // Facing is locked while a beam is active, so the beam origin chosen in Beam stays on
            // the same side for the whole shot.
            if(player != null && !attacking) {
                facing = (player.Position.X < Position.X) ? Facings.Left : Facings.Right;
            }
            return 2;
        }

        private System.Collections.IEnumerator AttackRoutine() {

            yield return 0.2f;
            // Sight is checked before every shot. Shots come about 2.2 seconds apart: 1.5 seconds
            // inside Beam plus 0.7 seconds here.
            while (CanSeePlayer(false)) {
                sprite.Play("seen");
                if(player != null) {
                    yield return Beam(player.Position);
                }
                yield return 0.7f;
            }
            State.State = 0;
            yield return null;
        }

        public System.Collections.IEnumerator Beam(Vector2 target) {
            // Each shot takes 1.5 seconds in all: the charge sound plays for 0.1 seconds before
            // the beam spawns, and the coroutine then waits 0.9 + 0.5 seconds before stopping the
            // charge sound.
            laserSfx.Play("event:/char/badeline/boss_laser_charge", null, 0f);
            yield return 0.1f;
            attacking = true;
            Player playerEntity = level.Tracker.GetEntity<Player>();
            if (playerEntity != null && attackable)
            {
                // The beam starts at the front top corner, 8 px in and 3 px down.
                Vector2 origin = (facing == Facings.Left) ? TopLeft + new Vector2(8f, 3f) : TopRight + new Vector2(-8f, 3f);
                level.Add(Engine.Pooler.Create<EnemyBeam>().Init(this, origin, playerEntity.Position, 1.4f));
            }
            yield return 0.9f;
            yield return 0.5f;
            attacking = false;
            laserSfx.Stop(true);
            // The firing sound plays only if the bot is still alive when the shot completes.
            if (attackable)
            {
                Audio.Play("event:/char/badeline/boss_laser_fire", Position);
            }
        }

        public override void Die()
        {
            base.Die();
            attackable = false;
            Audio.Play("event:/game/05_mirror_temple/seeker_death", Position);
            // The charge sound is stopped here as well, since dying can interrupt a Beam before it
            // stops the sound itself.
            laserSfx.Stop(true);
            Add(new DeathEffect(Color.Orange, base.Center - Position)
            {
                OnEnd = delegate ()
                {
                    RemoveSelf();
                }
            });
            sprite.Visible = false;
            base.Depth = -1000000;
            AllowPushing = false;
        }
    }
}
