/*
 * Patrolling enemy that eases through its nodes and back to its spawn point with a pause after
 * each leg, and dives at the player once close enough, exploding on impact. A Monocle state
 * machine drives it: 0 waits, 1 patrols, and 2 runs the dive coroutine while AttackUpdate checks
 * for impact. Nothing leads out of state 2.
 */
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod;
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;

namespace Celeste.Mod.SS2023Helper.Entities {
    [TrackedAs(typeof(CollidableEnemy))]
    [CustomEntity("SS2023/BotBomber")]
    public class BotBomber : CollidableEnemy {
        /// <summary>
        /// Patrol targets are the map nodes followed by the spawn position, so with nodes A and B
        /// the bomber visits A, B, home, A, and so on.
        /// </summary>
        private List<Vector2> nodes;
        private int index;
        private float at;
        private Vector2 endNode;
        private Vector2 startNode;
        private float waitTimer = 1f;

        public BotBomber(EntityData data, Vector2 offset)
            : base(data.Position + offset, 24, 24, 3, "botBomber", false, data.Bool("left"), true) {
            if (data.NodesOffset(offset) == null) {
                nodes = new List<Vector2>();
            }
            else {
                nodes = new List<Vector2>(data.NodesOffset(offset));
            }
            nodes.Add(Position);
            index = 0;
            // Callbacks are given as update, coroutine, begin and end; each update returns the
            // next state number.
            State.SetCallbacks(0, WaitUpdate, null, WaitBegin, null);
            State.SetCallbacks(1, IdleUpdate, null, IdleBegin, null);
            State.SetCallbacks(2, AttackUpdate, AttackRoutine, null, null);
        }



        public override void Added(Scene scene) {
            base.Added(scene);
            init();
        }
        private void WaitBegin() {
            sprite.Play("idle");
            waitTimer = 1;

        }

        private int WaitUpdate() {
            // Detection radius is 300 for special spawns and 100 otherwise; spotting the player
            // cuts the 1 second pause short.
            float dist = specialSpawn ? 300f : 100f;
            if (PlayerInRange(dist)) {
                return 2;
            }
            waitTimer -= Engine.DeltaTime;
            if (waitTimer <= 0) {
                return 1;
            }
            return 0;
        }
        private int IdleUpdate() {
            float dist = specialSpawn ? 300f : 100f;
            if (PlayerInRange(dist)) {
                return 2;
            }

            // Position is set before the at >= 1 test, so the last frame lands exactly on endNode.
            // at rises by 0.4 per second, so a leg takes 2.5 seconds, with sine easing at both
            // ends.
            Position = Vector2.Lerp(startNode, endNode, Ease.SineInOut(at));
            facing = (endNode.X > startNode.X) ? Facings.Right : Facings.Left;

            if (at >= 1f) {
                return 0;
            }
            at = MathHelper.Clamp(at + 0.4f * Engine.DeltaTime, 0f, 1f);
            return 1;
        }

        private void IdleBegin() {
            sprite.Play("idle");
            at = 0f;
            startNode = Position;
            // index keeps growing and the modulo wraps it back to the first node.
            endNode = (nodes.Count > 0) ? nodes[index % nodes.Count] : Position;
            index++;
        }

        private int AttackUpdate() {
            if (CollideCheck<Solid>(Position) || CollideCheck<Player>(Position) || CollideCheck<CollidableEnemy>(Position)) {
                Explode();
            }
            return 2;
        }

        private IEnumerator AttackRoutine() {
            at = 0f;
            sprite.Play("seen");
            Audio.Play("event:/galvevo/SS2023/SFX/notice");
            yield return 0.6f;
            sprite.Play("attack");
            Vector2 start = Position;
            Vector2 end = player.Position;
            // Aim is fixed once, from the positions at this moment, and the sprite is turned
            // toward the target, offset by a quarter turn.
            sprite.Rotation = Calc.Angle(start, end) - (float)System.Math.PI/2;
            while (true) {
                if (player != null) {
                    // at grows by 2 per second with no clamp, so the cubic ease reaches the aimed
                    // point after 0.5 seconds and then carries on past it along the same line.
                    Position = Vector2.Lerp(start, end, Ease.CubeIn(at));
                }
                at += 2.0f * Engine.DeltaTime;
                yield return null;
            }

        }

        public void Explode() {
            Scene.Add(new BotExplosion(Position));
            attackable = false;
            RemoveSelf();
        }

        public override void Die() {
            base.Die();
            attackable = false;
            Audio.Play("event:/game/05_mirror_temple/seeker_death", Position);
            // Removal waits for the death effect to end; until then the sprite is hidden and the
            // depth brought to the front so the effect draws over other entities.
            Add(new DeathEffect(Color.Red, Center - Position) {
                OnEnd = delegate {
                    base.RemoveSelf();
                }
            });
            sprite.Visible = false;
            Depth = -1000000;
            AllowPushing = false;
        }
    }
}
