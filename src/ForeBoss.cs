/*
 * Drives a boss enemy through a three-state machine. State 0 keeps it hidden until the player
 * first moves, state 1 glides it to its next spot, and state 2 runs an attack coroutine, after
 * which control returns to state 1. For phase values 0 to 8, each attack is a fixed scripted
 * sequence: the boss cycles through the map nodes and uses subPhase to rotate between variants.
 * Phase 9 instead picks a pseudo-random attack and a matching position on every move, shows an HP
 * bar, and moves faster with shorter rests as hp falls. Die either sends the boss flying
 * off-screen or, in phase 9, clears the arena and starts the ending fade.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.SS2023Helper;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.SS2023Helper.Entities {
    [CustomEntity("SS2023/ForeBoss")]
    [Tracked(false)]
    public class ForeBoss : CollidableEnemy {
        /// <summary>
        /// Room nodes followed by the spawn position. MoveBegin visits them in order and wraps
        /// around.
        /// </summary>
        private List<Vector2> nodes;
        /// <summary>
        /// Count of moves made so far. Taken modulo nodes.Count, so it can grow without bound.
        /// </summary>
        private int index;
        /// <summary>
        /// Progress of the current glide from 0 to 1. MoveUpdate eases it and clamps it.
        /// </summary>
        private float at;
        private Vector2 endNode;
        private Vector2 startNode;
        /// <summary>
        /// Set once the player is seen with non-zero speed. Ends WaitRoutine.
        /// </summary>
        private bool moved;
        /// <summary>
        /// True while MoveUpdate is interpolating. MoveRoutine polls it to know when the glide has
        /// arrived.
        /// </summary>
        private bool moving;
        /// <summary>
        /// Set by Die so the next MoveBegin aims off-screen and MoveRoutine removes the boss
        /// instead of attacking.
        /// </summary>
        private bool dead;

        /// <summary>
        /// Full hp in phase 9. Dividing hp by it gives the 0 to 1 fraction that scales glide speed
        /// and rest times.
        /// </summary>
        private readonly float maxHP = 50f;

        /// <summary>
        /// Scripted sequence chosen from the phase value. Only phases 0 to 8 assign it, and phase 9
        /// uses FightAttackRoutine instead.
        /// </summary>
        private Func<IEnumerator> attackRoutine;
        private int phase;
        /// <summary>
        /// Counts finished runs of a sequence. Taken modulo 2, 3 or 10, it alternates the variants.
        /// </summary>
        private int subPhase;
        private SoundSource chargeShotSfx;
        private SoundSource laserSfx;
        private PlayerCollider hurtCollider;
        private Sprite slashSprite;

        /// <summary>
        /// Angle for UpdateCircle. AttackBegin resets it to pi/2 so each orbit starts from the same
        /// point.
        /// </summary>
        private float timer;
        /// <summary>
        /// Orbit growth from 0 to 1, so the circle widens smoothly instead of jumping.
        /// </summary>
        private float dist;
        /// <summary>
        /// Set by AttackUpdate in phase 7 when the player gets close. Sequence7 loops until it is
        /// set.
        /// </summary>
        private bool stopAttack;

        /// <summary>
        /// While true in phases 8 and 9, AttackUpdate keeps the boss orbiting during volleys.
        /// </summary>
        private bool finalPhaseFloat;
        /// <summary>
        /// Horizontal launch speeds for Sequence3 rocks, used in turn. Eleven entries against nine
        /// rocks per run means consecutive runs start at different entries.
        /// </summary>
        private readonly List<int> Seq3RockSpeeds = new List<int>{100, -80, 5, 70, -50, -100, -5, 60, 90, -40, 0};
        /// <summary>
        /// Persists across runs of Sequence3. After the first run it is 9, so the second run throws
        /// entries 9, 10, 0, 1 and so on.
        /// </summary>
        private int seq3Index = 0;

        private ForeBossHP bossHPGui;

        /// <summary>
        /// Reuses the crystal impact particle for the dust kicked up when a Spike lands.
        /// </summary>
        public static ParticleType P_Impact = TheoCrystal.P_Impact;

        private FightAttackSequence currentAttackSequence;
        /// <summary>
        /// Session time at Added. randomNextInt subtracts it to get elapsed time.
        /// </summary>
        private long startTime;
        /// <summary>
        /// Last value from randomNextInt. It feeds the next call, so picks depend on call order.
        /// </summary>
        private float previousSeed;
        /// <summary>
        /// Room offset. Phase 9 positions are room-relative and get shifted by it.
        /// </summary>
        private Vector2 offset;
        /// <summary>
        /// True while SpawnBotsSlowly or SpawnTrapsSlowly runs in the background. Attacks 7 and 8
        /// are suppressed meanwhile so they do not overlap.
        /// </summary>
        private bool onGoingRoutine;

        /// <summary>
        /// One phase 9 pick: the attack number from 0 to 9 and where the boss glides before
        /// performing it.
        /// </summary>
        private struct FightAttackSequence {
            public int attackType;
            public Vector2 position;
        }

        public ForeBoss(EntityData data, Vector2 offset) : base(data.Position + offset, 24f, 32f, 20, "foreBoss", false, true, false) {
            // Without nodes the list starts empty, and the spawn position added below becomes its
            // only entry.
            if (data.NodesOffset(offset) == null) {
                this.nodes = new List<Vector2>();
            } else {
                this.nodes = new List<Vector2>(data.NodesOffset(offset));
            }

            this.offset = offset;
            // Appending the spawn point makes MoveBegin return there after the last node. With two
            // nodes the targets run node0, node1, spawn, node0 and so on.
            this.nodes.Add(this.Position);
            this.index = 0;
            Add(this.chargeShotSfx = new SoundSource());
            Add(this.laserSfx = new SoundSource());
            Add(this.slashSprite = SS2023Module.SpriteBank.Create("foreSlash"));

            this.phase = data.Int("phase", 0);
            this.subPhase = 0;
            // Starting angle pi/2 makes sin 1 and cos 0, and dist is 0, so UpdateCircle begins
            // exactly at startNode.
            this.timer = (float)Math.PI / 2;
            this.dist = 0;
            this.previousSeed = 0;

            switch (this.phase) {
                case 0:
                    this.attackRoutine = Sequence0;
                    break;
                case 1:
                    this.attackRoutine = Sequence1;
                    break;
                case 2:
                    this.attackRoutine = Sequence2;
                    break;
                case 3:
                    this.attackRoutine = Sequence3;
                    break;
                case 4:
                    this.attackRoutine = Sequence4;
                    break;
                case 5:
                    this.attackRoutine = Sequence5;
                    break;
                case 6:
                    this.attackRoutine = Sequence6;
                    break;
                case 7:
                    this.attackRoutine = Sequence7;
                    break;
                case 8:
                    this.attackRoutine = Sequence8;
                    break;
            }

            // Phase 9 replaces the node-cycling move with FightMoveBegin, which picks the next
            // attack before choosing the destination. Its attack coroutine runs whatever that pick
            // was.
            if (this.phase == 9) {
                this.State.SetCallbacks(0, WaitUpdate, WaitRoutine, WaitBegin);
                this.State.SetCallbacks(1, MoveUpdate, MoveRoutine, FightMoveBegin);
                this.State.SetCallbacks(2, AttackUpdate, FightAttackRoutine, AttackBegin);

                // Only phase 9 sets hp from maxHP, which gives 50 hits for the HP bar.
                this.hp = (int)this.maxHP;
            } else {
                this.State.SetCallbacks(0, WaitUpdate, WaitRoutine, WaitBegin);
                this.State.SetCallbacks(1, MoveUpdate, MoveRoutine, MoveBegin);
                this.State.SetCallbacks(2, AttackUpdate, this.attackRoutine, AttackBegin);
            }

        }
        public override void Added(Monocle.Scene scene) {
            base.Added(scene);

            if (this.phase == 9) {
                // The HP bar exists only in phase 9. TakeDamage and Die guard against it being
                // null in the other phases.
                scene.Add(this.bossHPGui = new ForeBossHP(this));
            }

            // Captured after base.Added, because level is read through the base class once the
            // entity is in the scene.
            this.startTime = this.level.Session.Time;
            this.init();
        }

        private void WaitBegin() {
            // The boss stays hidden and cannot be hit until WaitRoutine reveals it.
            this.Visible = false;
            this.attackable = false;
        }

        /// <summary>
        /// Always stays in state 0. Leaving is handled by WaitRoutine once moved is set.
        /// </summary>
        private int WaitUpdate() {
            Player entity = this.Scene.Tracker.GetEntity<Player>();
            if (entity != null && entity.Speed != Vector2.Zero) {
                this.moved = true;
            }

            return 0;
        }

        private IEnumerator WaitRoutine() {
            while (!this.moved) {
                yield return null;
            }

            this.Visible = true;
            this.sprite.Play("appear");
            Audio.Play("event:/galvevo/SS2023/SFX/transform");
            yield return 0.2f;

            // Phase 9 moves first so that FightMoveBegin can pick an attack. Scripted phases
            // attack straight from the spawn point.
            if (this.phase == 9) {
                this.State.State = 1;
            } else {
                this.State.State = 2;
            }
        }

        private int MoveUpdate() {
            if (this.moving) {
                // The position is set before at is advanced. On the frame after at reaches 1,
                // SineInOut(1) places the boss exactly on endNode, and only then does moving
                // clear.
                this.Position = Vector2.Lerp(this.startNode, this.endNode, Ease.SineInOut(this.at));

                this.facing = (this.endNode.X > this.startNode.X) ? Facings.Right : Facings.Left;

                if (this.at >= 1f) {
                    this.moving = false;
                }

                if (this.phase == 9) {
                    // Glide rate rises as hp falls. At 50 hp it is 3 per second, about 0.33 s per
                    // move; at 25 hp it is 4.5; near 0 hp it approaches 6.
                    this.at = Calc.Clamp(this.at + (3 + 3f * (1 - (this.hp / maxHP))) * Engine.DeltaTime, 0f, 1f);
                } else {
                    this.at = Calc.Clamp(this.at + (3f * Engine.DeltaTime), 0f, 1f);
                }

                if (this.Scene.OnInterval(0.05f)) {
                    TrailManager.Add(this, Color.White, 1f, false, false);
                }
            }

            // Stays in state 1. MoveRoutine switches to the attack state when the glide ends.
            return 1;
        }

        private void MoveBegin() {
            this.moving = false;
            this.attackable = false;
            this.at = 0f;
            // The glide starts from wherever the last attack left the boss, which may be off its
            // node after a Spike or a Slash lunge.
            this.startNode = this.Position;
            if (this.dead) {
                // A dead boss glides 200 px past the camera's right edge at its current height,
                // and MoveRoutine then removes it.
                this.endNode = new Vector2(this.level.Camera.Right + 200, this.Position.Y);
            } else {
                // The constructor always appends the spawn position, so the list has at least one
                // entry here.
                this.endNode = (this.nodes.Count > 0) ? this.nodes[this.index % this.nodes.Count] : this.Position;
            }
            this.index++;
        }

        /// <summary>
        /// Plays the vanish effect and waits 0.27 s before setting moving, so MoveUpdate only
        /// starts interpolating once the disappear animation has had time to play.
        /// </summary>
        private IEnumerator MoveRoutine() {
            this.sprite.Play("disappear");
            Audio.Play("event:/galvevo/SS2023/SFX/teleport");
            this.level.Displacement.AddBurst(this.Position, 0.2f, 8f, 32f, 1f, null, null);
            yield return 0.27f;

            this.moving = true;
            while (this.moving) {
                yield return null;
            }

            if (this.dead) {
                // After the death exit, every tracked InvisibleBarrier in the level is removed
                // along with the boss.
                foreach (InvisibleBarrier roof in this.level.Tracker.GetEntities<InvisibleBarrier>()) {
                    roof.RemoveSelf();
                }

                this.RemoveSelf();
            } else {
                this.sprite.Play("appear");
                Audio.Play("event:/galvevo/SS2023/SFX/transform");
                this.level.Displacement.AddBurst(this.Position, 0.2f, 8f, 32f, 1f, null, null);
                TrailManager.Add(this, Color.White, 1f, false, false);
                yield return 0.18f;

                // Arrival hands over to the attack state. AttackBegin then takes this position as
                // the orbit centre.
                this.State.State = 2;
            }
        }

        private void FightMoveBegin() {
            this.moving = false;
            this.attackable = false;
            this.at = 0f;
            this.startNode = this.Position;
            // Picks the attack first, because the destination depends on it.
            GenerateCurrentAttackSequence();
            this.endNode = currentAttackSequence.position;
        }

        private void AttackBegin() {
            // The boss can only be hit while attacking. MoveBegin and WaitBegin clear this again.
            this.attackable = true;
            this.stopAttack = false;
            this.sprite.Play("idle");
            this.FacePlayer();
            // Orbit centre for UpdateCircle.
            this.startNode = this.Position;
            this.timer = (float)Math.PI / 2;
            this.dist = 0;
        }

        private int AttackUpdate() {
            // Phases 3 and 4 always orbit while attacking. Phases 8 and 9 orbit only while
            // finalPhaseFloat is set.
            if (phase == 3 || phase == 4) {
                this.UpdateCircle();
            } else if (phase == 7 && this.PlayerInRange(40f)) {
                // In phase 7, a player within 40 px ends the attack at once. Returning 1 moves the
                // boss to its next node.
                this.stopAttack = true;
                return 1;
            }
            else if ((phase == 8 || phase == 9) && this.finalPhaseFloat) {
                this.UpdateCircle();
            }

            return 2;
        }

        /// <summary>
        /// Runs the phase 9 attack chosen in FightMoveBegin. Yielding a float waits that many
        /// seconds, so rests of hp/maxHP shrink as the boss is hurt: at 40 hp a rest is 0.8 s, at
        /// 10 hp it is 0.2 s.
        /// </summary>
        private IEnumerator FightAttackRoutine() {
            switch (this.currentAttackSequence.attackType) {
                case 0: {
                    yield return Spike();
                    yield return Slash(this.hp / maxHP);
                    break;
                }
                case 1: {
                    yield return Spike();
                    yield return this.hp / maxHP;
                    break;
                }
                case 2: {
                    // The boss orbits while firing three volleys of three shots, with a rest
                    // scaled by hp after each volley.
                    this.finalPhaseFloat = true;
                    for (int i = 0; i < 3; i++) {
                        this.chargeShotSfx.Play("event:/char/badeline/boss_bullet");
                        yield return 0.5f;
                        this.Shoot(0f);
                        yield return 0.3f;
                        this.Shoot(0f);
                        yield return 0.3f;
                        this.Shoot(0f);
                        yield return this.hp / maxHP;
                    }
                    this.finalPhaseFloat = false;

                    break;
                }
                case 3: {
                    // Same volleys as case 2 but with no rest between them, followed by a beam and
                    // a single hp-scaled rest.
                    this.finalPhaseFloat = true;
                    for (int i = 0; i < 3; i++) {
                        this.chargeShotSfx.Play("event:/char/badeline/boss_bullet");
                        yield return 0.5f;
                        this.Shoot(0f);
                        yield return 0.3f;
                        this.Shoot(0f);
                        yield return 0.3f;
                        this.Shoot(0f);
                    }

                    this.finalPhaseFloat = false;

                    yield return Beam();
                    this.sprite.Play("idle");
                    yield return this.hp / maxHP;

                    break;
                }
                case 4: {
                    // Three lightning strikes at fixed camera-relative spots 72 px above the
                    // camera bottom, then two bombers in the upper corners.
                    this.Stun(new Vector2(this.level.Camera.Left + 32f, this.level.Camera.Bottom - 72f), true, 0f);
                    yield return 0.2f;
                    this.Stun(new Vector2(this.level.Camera.Left + 160f, this.level.Camera.Bottom - 72f), true, 0f);
                    yield return 0.2f;
                    this.Stun(new Vector2(this.level.Camera.Left + 288f, this.level.Camera.Bottom - 72f), true, 0f);
                    yield return 0.5f;
                    this.sprite.Play("raise");
                    this.spawnEnemy<BotBomber>(new Vector2(this.level.Camera.Left + 64f, this.level.Camera.Top + 8f));
                    this.spawnEnemy<BotBomber>(new Vector2(this.level.Camera.Right - 64f, this.level.Camera.Top + 8f));
                    yield return 1f + this.hp / maxHP;
                    break;
                }
                case 5: {
                    this.finalPhaseFloat = true;
                    // Five fans of three rocks that spread wider each time: the horizontal speeds
                    // are 20, 0 and -20 at first and 140, 0 and -140 by the last fan.
                    for (int i = 0; i < 5; i++) {
                        this.Rock(new Vector2(20f + i * 30f, -250f));
                        this.Rock(new Vector2(0f, -250f));
                        this.Rock(new Vector2(-20f - i * 30f, -250f));
                        yield return 0.3f + this.hp / maxHP;
                    }

                    this.finalPhaseFloat = false;

                    yield return 0.5f * (this.hp / maxHP);
                    break;
                }
                case 6: {
                    yield return Slash(0.2f + this.hp / maxHP);
                    break;
                }
                case 7: {
                    this.sprite.Play("raise");
                    // Bots keep spawning in the background while the boss moves on. onGoingRoutine
                    // blocks attacks 7 and 8 until this finishes.
                    this.Add(new Coroutine(this.SpawnBotsSlowly(1.5f, 4), true)); // Doesn't stop entity states :(
                    yield return 1f + this.hp / maxHP;
                    break;
                }
                case 8: {
                    this.Add(new Coroutine(this.SpawnTrapsSlowly(), true)); // Doesn't stop entity states :(
                    yield return 1f + this.hp / maxHP;
                    break;
                }
            }

            // Reached for every attack type, including 9, which has no case and goes straight back
            // to moving.
            this.State.State = 1;
            yield return null;
        }

        private void GenerateCurrentAttackSequence() {
            this.currentAttackSequence = new FightAttackSequence();
            // Picks from 0 to 9. 9 has no attack and only uses the default random position.
            this.currentAttackSequence.attackType = randomNextInt(10);
            // While background spawning from attack 7 or 8 is still running, those two picks
            // become attack 0 instead.
            if (onGoingRoutine && (this.currentAttackSequence.attackType == 7 || this.currentAttackSequence.attackType == 8)) {
                this.currentAttackSequence.attackType = 0;
            }
            this.currentAttackSequence.position = GetAttackPosition(this.currentAttackSequence.attackType);
        }

        /// <summary>
        /// Destinations for attacks other than 2, 3 and 6 are room coordinates shifted by offset.
        /// Attacks 2, 3 and 6 follow the camera.
        /// </summary>
        private Vector2 GetAttackPosition(int attack) {
            switch (attack) {
                // The horizontal spot ranges from 30 to 289 at a fixed height of 28.
                case 0: return this.offset + new Vector2(30 + randomNextInt(260), 28);
                case 1: return this.offset + new Vector2(30 + randomNextInt(260), 28);
                case 2: {
                    // The boss picks the left or right side of the camera view, 100 px below its
                    // top, to shoot from while orbiting.
                    float leftOrRight = randomNextInt(2) == 0? this.level.Camera.Left + 60 : this.level.Camera.Right - 84f;
                    return new Vector2(leftOrRight, this.level.Camera.Top + 100);
                }
                case 3: {
                    float leftOrRight = randomNextInt(2) == 0? this.level.Camera.Left + 60 : this.level.Camera.Right - 84f;
                    return new Vector2(leftOrRight, this.level.Camera.Top + 100);
                }
                case 4: return this.offset + new Vector2(160, 80);
                case 5: return this.offset + new Vector2(160, 90);
                case 6: {
                    if (player != null) {
                        // Lands 20 px to either side of the player, clamped 20 px inside the
                        // camera, at the height used for a floor-level slash.
                        float XOffset = (randomNextInt(2) == 0)? 20 : -20;
                        return new Vector2(Calc.Clamp(player.Position.X+XOffset, this.level.Camera.Left+20f, this.level.Camera.Right-20f), this.level.Camera.Bottom-44f);
                    }
                    break;
                }
                case 7: return this.offset + new Vector2(160, 90);
                case 8: return this.offset + new Vector2(160, 90);
                // Used for 9: a random spot with x from 30 to 289 and y from 20 to 119.
                default: return this.offset + new Vector2(30 + randomNextInt(260), 20 + randomNextInt(100));
            }
            // Only reached when attack 6 finds no player.
            return Vector2.Zero;
        }

        private int randomNextInt(int max) {
            Player player = this.Scene.Tracker.GetEntity<Player>();
            if (player != null) {
                // Deterministic pick in [0, max) built from player X, player Y, the previous
                // result and the elapsed session time divided by 10,000,000. Example with max =
                // 10, X = 123, previousSeed = 4, Y = 57 and elapsed 35,000,000: 3*4 + 7 + 3 = 22,
                // and 22 % 10 = 2. Each result feeds the next call, so the order of calls changes
                // later picks.
                this.previousSeed = (int)(player.X % max * previousSeed + player.Y % max + (this.level.Session.Time - this.startTime) / 10000000L % max) % max;
                return (int)(this.previousSeed);
            }
            else return 0;
        }

        /// <summary>
        /// Moves the boss on an ellipse around startNode. The horizontal radius grows to 41 px (0.5
        /// × 82, eased by CubeOut) and the vertical radius to 40 px as dist reaches 1 over one
        /// second.
        /// </summary>
        private void UpdateCircle() {
            this.dist = Calc.Approach(this.dist, 1f, Engine.DeltaTime);
            float sin = (float)Math.Sin(this.timer);
            float cos = (float)Math.Cos(this.timer);
            float amount = Ease.CubeOut(this.dist) * 82f;

            // Facing mirrors the horizontal direction, so the boss first swings away from the side
            // it faces, since the start angle makes sin 1.
            this.Position = this.startNode - new Vector2((int)this.facing * 0.5f * sin * amount, cos * this.dist * 40f);

            // The angle falls by 0.7 rad per second, so one full orbit takes about 9 s. Wrapping
            // by 2π keeps it positive.
            this.timer -= Engine.DeltaTime * 0.7f;
            if (this.timer <= 0) {
                this.timer += (float)Math.PI * 2;
            }
        }

        /// <summary>
        /// Even runs fire four pairs of shots and odd runs fire three beams, so the two variants
        /// alternate on successive nodes.
        /// </summary>
        private IEnumerator Sequence0() {
            if (this.subPhase % 2 == 0) {
                for (int i = 0; i < 4; i++) {
                    this.FacePlayer();
                    this.chargeShotSfx.Play("event:/char/badeline/boss_bullet");
                    yield return 0.5f;
                    this.Shoot(0f);
                    yield return 0.2f;
                    this.Shoot(0f);
                    yield return 1f;
                }

            } else {
                for (int i = 0; i < 3; i++) {
                    this.FacePlayer();
                    yield return Beam();
                }
            }
            this.subPhase++;
            this.State.State = 1;
        }

        private IEnumerator Sequence1() {
            this.FacePlayer();
            // A bomber appears 48 px above the boss if that spot is free of solids. Otherwise a
            // beam is fired instead.
            Vector2 pos = this.Position + new Vector2(0, -48);
            if (!this.CollideCheck<Solid>(pos)) {
                this.sprite.Play("raise");
                this.spawnEnemy<BotBomber>(pos);
            } else {
                yield return Beam();
            }

            yield return 0.5f;
            this.sprite.Play("idle");
            yield return 3f;

            this.State.State = 1;
        }

        private IEnumerator Sequence2() {
            yield return this.Spike();
            yield return this.Slash();

            this.State.State = 1;
        }

        private IEnumerator Sequence3() {
            for (int i = 0; i < 9; i++) {
                // Speeds come from the shared table through seq3Index, so the rock pattern
                // continues across runs instead of restarting.
                this.Rock(new Vector2(Seq3RockSpeeds[seq3Index % Seq3RockSpeeds.Count], -200));
                seq3Index++;
                yield return 0.5f;

                // Odd runs space the rocks 0.8 s apart. Even runs keep 0.5 s and add three
                // lightning strikes at the player.
                if (this.subPhase % 2 == 1) {
                    yield return 0.3f;
                }
            }

            if (this.subPhase % 2 == 0) {
                for (int i = 0; i < 3; i++) {
                    if (player != null) {
                        this.Stun(player.Position);
                    }
                    yield return 0.5f;
                }
            }

            this.subPhase++;
            this.State.State = 1;
        }

        private IEnumerator Sequence4() {
            if (player != null) {
                float posX = player.Position.X;
                // Three strikes 128 px apart centred on the player's x at the time of the first
                // one, 72 px above the camera bottom.
                this.Stun(new Vector2(posX - 128, this.level.Camera.Bottom - 72f), true);
                yield return 0.2f;
                this.Stun(new Vector2(posX, this.level.Camera.Bottom - 72f), true);
                yield return 0.2f;
                this.Stun(new Vector2(posX + 128, this.level.Camera.Bottom - 72f), true);
            }

            yield return 2f;

            // Runs for i = -1 and i = 1, trying a bomber 48 px to each side and 60 px above the
            // boss. A spot inside a solid is skipped.
            for (int i = -1; i < 2; i += 2) {
                Vector2 pos = this.Position + new Vector2(i * 48f, -60f);
                if (!this.CollideCheck<Solid>(pos)) {
                    this.sprite.Play("raise");
                    this.spawnEnemy<BotBomber>(pos);
                }
                yield return 0.8f;
            }

            this.sprite.Play("idle");
            yield return 1f;

            this.State.State = 1;
        }

        private IEnumerator Sequence5() {
            this.FacePlayer();

            // Rotates through three variants: spike, two double rock volleys thrown in the facing
            // direction, and two beams.
            if (this.subPhase % 3 == 0) {
                yield return this.Spike();

                yield return 1f;

            } else if (this.subPhase % 3 == 1) {
                this.Rock(new Vector2(120 * ((int)this.facing), -130));
                this.Rock(new Vector2(180 * ((int)this.facing), -170));
                this.Rock(new Vector2(60 * ((int)this.facing), -230));

                yield return 1f;

                // Turns again before the second volley, so it follows a player who crossed over
                // during the first.
                this.FacePlayer();
                this.Rock(new Vector2(200 * ((int)this.facing), -150));
                this.Rock(new Vector2(150 * ((int)this.facing), -130));
                this.Rock(new Vector2(80 * ((int)this.facing), -190));

                yield return 1f;

            } else {
                yield return Beam();
                yield return Beam();

                yield return 1f;
            }

            this.subPhase++;
            this.State.State = 1;
        }

        private IEnumerator Sequence6() {
            // Even runs raise two bombers spaced across the camera in the background. Odd runs
            // spike and then slash with a 0.6 s rest.
            if (this.subPhase % 2 == 0) {
                this.sprite.Play("raise");
                yield return 0.5f;

                this.Add(new Coroutine(this.SpawnBotsSlowly(1f, 2), true)); // Doesn't stop entity states :(
                yield return 1f;
            } else {
                yield return Spike();
                yield return Slash(0.6f);
            }

            this.subPhase++;
            this.State.State = 1;
        }

        /// <summary>
        /// Never sets the state itself. It repeats beam or triple-shot volleys, every third volley
        /// a beam, until AttackUpdate switches to the move state.
        /// </summary>
        private IEnumerator Sequence7() {
            while (!this.stopAttack) {
                this.FacePlayer();

                if (this.subPhase % 3 == 0) {
                    yield return this.Beam();
                } else {
                    this.chargeShotSfx.Play("event:/char/badeline/boss_bullet");
                    yield return 0.5f;
                    this.Shoot(0f);
                    yield return 0.3f;
                    this.Shoot(0f);
                    yield return 0.3f;
                    this.Shoot(0f);
                }

                this.subPhase++;
            }
        }

        private IEnumerator Sequence8() {
            // Only remainders 3, 4, 5, 6, 8 and 9 attack. On runs 0, 1, 2 and 7 of every ten, the
            // boss just waits one frame and moves on.
            switch (this.subPhase % 10) {
                case 3: {
                    yield return this.Spike();
                    yield return this.Slash(0.2f);

                    // Spike and Slash moved the boss, so the orbit centre is reset before it
                    // floats while throwing rocks.
                    startNode = this.Position;
                    this.FacePlayer();

                    this.finalPhaseFloat = true;

                    for (int k = 0; k < 2; k++) {
                        this.Rock(new Vector2(140 * ((int)this.facing), -130));
                        this.Rock(new Vector2(170 * ((int)this.facing), -170));
                        this.Rock(new Vector2(90 * ((int)this.facing), -230));

                        yield return 0.8f;
                    }

                    yield return 0.5f;

                    this.finalPhaseFloat = false;
                    break;
                }
                case 4: {
                    this.sprite.Play("raise");
                    yield return 0.5f;

                    this.Add(new Coroutine(this.SpawnBotsSlowly(2f, 3), true));
                    yield return 1f;
                    break;
                }
                case 5: {
                    this.finalPhaseFloat = true;

                    for (int k = 0; k < 3; k++) {
                        this.chargeShotSfx.Play("event:/char/badeline/boss_bullet");
                        yield return 0.5f;
                        this.Shoot(0f);
                        yield return 0.3f;
                        this.Shoot(0f);
                        yield return 0.3f;
                        this.Shoot(0f);
                    }

                    this.finalPhaseFloat = false;

                    yield return this.Beam();
                    this.sprite.Play("idle");
                    yield return 1f;
                    break;
                }
                case 6: {
                    yield return this.Spike();
                    break;
                }
                case 8: {
                    yield return this.Spike();
                    yield return this.Slash(0.5f);
                    break;
                }
                case 9: {
                    if (player != null) {
                        float posX = player.Position.X;
                        this.Stun(new Vector2(posX - 128, this.level.Camera.Bottom - 72f), true);
                        yield return 0.2f;
                        this.Stun(new Vector2(posX, this.level.Camera.Bottom - 72f), true);
                        yield return 0.2f;
                        this.Stun(new Vector2(posX + 128, this.level.Camera.Bottom - 72f), true);
                    }

                    yield return 1.5f;

                    // Rock fans widen by 20 per throw: 140, 0 and -140 first, then 160 and 180
                    // with their negatives.
                    for (int k = 0; k < 3; k++) {
                        this.Rock(new Vector2(140f + k * 20f, -250f));
                        this.Rock(new Vector2(0f, -250f));
                        this.Rock(new Vector2(-140f - k * 20f, -250f));

                        yield return 0.3f;
                    }

                    yield return 1f;
                    break;
                }
            }
            // One-frame yield so that every case, including the empty ones, finishes before the
            // state changes.
            yield return null;

            this.subPhase++;
            this.State.State = 1;
        }

        /// <summary>
        /// Spawns bombers spread evenly across 280 px of the camera, 20 px from its left edge. With
        /// 4 bots the integer spacing is 93, giving offsets 20, 113, 206 and 299.
        /// </summary>
        private IEnumerator SpawnBotsSlowly(float delay, int numBots) {
            // Held for the whole run so that phase 9 does not start a second background spawner.
            this.onGoingRoutine = true;

            float spacing = 280 / (numBots - 1);

            for (int i = 0; i < numBots; i++) {
                this.spawnEnemy<BotBomber>(new Vector2(this.level.Camera.Left + 20 + (i*spacing), this.level.Camera.Top + 8));
                yield return delay;
            }

            this.onGoingRoutine = false;
        }

        /// <summary>
        /// Drops four lightning strikes on the player's position 1.5 s apart while the boss does
        /// other things. No animation is played per strike, and visibility is ignored.
        /// </summary>
        private IEnumerator SpawnTrapsSlowly() {
            this.onGoingRoutine = true;

            this.sprite.Play("glitch");

            for (int i = 0; i < 4; i++) {
                if (this.player != null) {
                    this.Stun(this.player.Position, false, 0f, false, true);
                }

                yield return 1.5f;
            }

            this.onGoingRoutine = false;
        }

        /// <summary>
        /// Spawns one StunLightning aimed at pos. manual, moveTime and ignoreVisibility are passed
        /// unchanged to its Start.
        /// </summary>
        private void Stun(Vector2 pos, bool manual = false, float moveTime = 1f, bool playAnim = true, bool ignoreVisibility = false) {
            if (playAnim) {
                this.sprite.Play("glitch");
                Audio.Play("event:/galvevo/SS2023/SFX/glitch");
            }

            StunLightning stunLightning = new StunLightning(this);
            Scene.Add(stunLightning);
            stunLightning.Start(pos, manual, moveTime, ignoreVisibility);
        }

        private void Rock(Vector2 initSpeed) {
            this.sprite.Play("throw");
            // Rocks are pooled projectiles launched from the boss's top centre with the given
            // velocity. Negative y is upward.
            Scene.Add(Engine.Pooler.Create<ForestProjectile>().Init(TopCenter, initSpeed));
        }

        /// <summary>
        /// Dives at 500 px/s toward the player's x at the camera's bottom edge, with a hurtbox
        /// along the boss's underside. It waits until the boss is on the ground, then slides to a
        /// stop. Without a player it ends immediately.
        /// </summary>
        private IEnumerator Spike() {
            Player player = this.Scene.Tracker.GetEntity<Player>();

            if (player != null) {
                this.FacePlayer();
                this.sprite.Play("spikeTwist");
                Audio.Play("event:/galvevo/SS2023/SFX/twist");
                yield return 0.4f;
                this.sprite.Play("spike");
                Audio.Play("event:/galvevo/SS2023/SFX/spike");
                // The hurtbox is the full width of the boss and 8 px tall, along its bottom edge.
                // It is removed on landing, so only the dive itself hurts.
                this.Add(this.hurtCollider = new PlayerCollider(this.OnHitPlayer, new Hitbox(base.Width, 8f, -base.Width / 2f, base.Height / 2f - 8f), null));

                Vector2 target = new Vector2(player.Position.X, this.level.Camera.Bottom);
                // Tilts the sprite to point along the dive. The π/2 correction suggests the spike
                // art points down at rotation 0.
                this.sprite.Rotation = Calc.Angle(Position, target) - (float)Math.PI/2;
                this.Speed = Calc.SafeNormalize(target - this.Center, 500f);
                while (!this.OnGround(1)) {
                    yield return null;
                }

                this.sprite.Play("spikeLand");
                base.Remove(hurtCollider);
                this.sprite.Rotation = 0f;

                // The horizontal slide slows by 30 px/s each frame, so a 300 px/s slide stops
                // after 10 frames, kicking up dust and footstep sounds as it goes.
                while (Speed.X != 0) {
                    this.Speed.X = Calc.Approach(this.Speed.X, 0, 30f);
                    this.ImpactParticles();
                    this.PlayRunSound(0.05f);
                    yield return null;
                }
                // Clears any leftover vertical speed so Update stops moving the boss.
                Speed = Vector2.Zero;
            }
        }

        /// <summary>
        /// Three hits, each a PlayerCollider added for 0.18 s and then removed, with a short lunge
        /// between them. The offsets are mirrored by facing so each hitbox covers the side the boss
        /// faces. restDur is the wait after the last hit.
        /// </summary>
        private IEnumerator Slash(float restDur = 1f) {
            this.FacePlayer();
            this.sprite.Play("swing");
            this.slashSprite.Visible = true;
            this.slashSprite.FlipX = this.facing == Facings.Left;
            this.slashSprite.Play("slash");

            // The first hurtbox appears only after 0.24 s, giving the swing animation a visible
            // wind-up.
            yield return 0.24f;

            Audio.Play("event:/galvevo/SS2023/SFX/swing", this.Position);
            this.Speed.X = 40 * (int)this.facing;
            float colliderOffset = this.facing == Facings.Right? 4 : -28;
            // The first hit is a 24 by 40 box that reaches up past the boss's top.
            this.Add(this.hurtCollider = new PlayerCollider(this.OnHitPlayer, new Hitbox(24f, 40f, colliderOffset, -this.Height / 2 - 8f), null));

            yield return 0.18f;

            this.Speed.X = 0;
            this.Remove(this.hurtCollider);

            yield return null;

            Audio.Play("event:/galvevo/SS2023/SFX/swing", this.Position);

            this.Speed.X = 40 * (int)this.facing;
            colliderOffset = this.facing == Facings.Right? -8f: -32f;
            // The second hit is a 40 by 16 low sweep along the lower body.
            this.Add(this.hurtCollider = new PlayerCollider(this.OnHitPlayer, new Hitbox(40f, 16f, colliderOffset, this.Height / 2 - 16f), null));

            yield return 0.18f;

            // The boss lunges at 120 px/s for 0.2 s between the second and third hits, carrying
            // the last hit forward.
            this.Speed.X = 120 * (int)this.facing;
            this.Remove(this.hurtCollider);

            yield return 0.2f;

            Audio.Play("event:/galvevo/SS2023/SFX/swing", this.Position);

            this.Speed.X = 0;
            colliderOffset = this.facing == Facings.Right? -8: -28;
            // The third hit is a 36 by 28 box around the upper body, with no movement.
            this.Add(this.hurtCollider = new PlayerCollider(this.OnHitPlayer, new Hitbox(36f, 28f, colliderOffset, -12), null));

            yield return 0.18f;

            this.Remove(this.hurtCollider);

            yield return restDur;
        }

        /// <summary>
        /// Builds the enemy by reflection, passing a bare EntityData and a zero offset, so position
        /// is an absolute level position. T must have a constructor taking those two arguments.
        /// </summary>
        private void spawnEnemy<T>(Vector2 position) where T : CollidableEnemy {
            EntityData data = new EntityData();
            data.Position = position;

            CollidableEnemy enemy = (CollidableEnemy) Activator.CreateInstance(typeof(T), new object[] { data, Vector2.Zero });
            enemy.attackable = true;
            this.Scene.Add(enemy);
            enemy.Flash();
        }

        private void FacePlayer() {
            Player entity = this.Scene.Tracker.GetEntity<Player>();
            if (entity != null) {
                this.facing = ((entity.Position.X < this.Position.X) ? Facings.Left : Facings.Right);
            }
        }

        /// <summary>
        /// Charges for 0.1 s, spawns a pooled beam aimed at the player from the top corner on the
        /// facing side, then waits the same 1.4 s passed to the beam before the fire animation. The
        /// beam and the fire sound are skipped if the boss can no longer be hit, as after Die.
        /// </summary>
        public IEnumerator Beam() {
            this.laserSfx.Play("event:/char/badeline/boss_laser_charge");
            this.sprite.Play("beamCharge");
            yield return 0.1f;
            Player entity = this.level.Tracker.GetEntity<Player>();
            if (entity != null && this.attackable) {
                Vector2 origin = ((int)this.facing == -1) ? this.TopLeft + new Vector2(8f, 3f) : this.TopRight + new Vector2(-8f, 3f);
                this.level.Add(Engine.Pooler.Create<EnemyBeam>().Init(this, origin, entity.Position, 1.4f));
            }
            yield return 1.4f;
            this.laserSfx.Stop(true);
            this.sprite.Play("beamFire");
            if (this.attackable) {
                Audio.Play("event:/char/badeline/boss_laser_fire", this.Position);
            }
            yield return 0.5f;
        }

        /// <summary>
        /// Ends the charge sound: if it is no longer playing, it is restarted with its end
        /// parameter already at 1; otherwise only the parameter is set. The shot leaves the centre
        /// of the facing side toward the player's current position.
        /// </summary>
        private void Shoot(float angleOffset = 0f) {
            this.sprite.Play("shoot");
            if (!this.chargeShotSfx.Playing) {
                this.chargeShotSfx.Play("event:/char/badeline/boss_bullet", "end", 1f);
            } else {
                this.chargeShotSfx.Param("end", 1f);
            }
            if (player != null && this.attackable) {
                this.level.Add(Engine.Pooler.Create<EnemyShot>().Init(this, (int)this.facing == -1 ? CenterLeft : CenterRight, player.Position, Color.Yellow));
            }
        }

        private void OnHitPlayer(Player player) {
            if (player != null && this.attackable) {
                // Knockback points from the boss toward the player, and the hit always deals 1
                // damage.
                SS2023Module.PlayerTakesDamage((player.Position - Position).SafeNormalize(), 1);
            }
        }

        public override void TakeDamage() {
            base.TakeDamage();

            if (this.bossHPGui != null) {
                // Only phase 9 has the HP bar. The hit turns it red.
                this.bossHPGui.color = Color.Red;
            }
        }

        private void ImpactParticles() {
            // Dust goes up, tilted 0.8 rad away from the direction of travel, from the leading
            // bottom corner. The count is |speed|/20, so a 300 px/s slide emits 15 particles per
            // frame.
            float direction = -MathHelper.PiOver2 + 0.8f * ((this.Speed.X > 0f) ? -1 : 1);
            Vector2 position = new Vector2((this.Speed.X > 0f) ? this.Right : this.Left, this.Bottom + 1f);
            Vector2 positionRange = Vector2.UnitX * 6f;

            this.level.Particles.Emit(P_Impact, (int)Math.Abs(this.Speed.X / 20f), position, positionRange, direction);
        }

        /// <summary>
        /// The base update runs the state machine first, so any Speed set by this frame's attack
        /// step is applied in the same frame.
        /// </summary>
        public override void Update() {
            base.Update();
            base.MoveH(this.Speed.X * Engine.DeltaTime, null);
            base.MoveV(this.Speed.Y * Engine.DeltaTime, null);
        }

        public override void Die() {
            base.Die();
            this.level.Flash(Color.White, false);

            if (this.bossHPGui != null) {
                this.bossHPGui.RemoveSelf();
            }

            // In phase 9 the fight ends here: the scene starts fading toward the end, the music
            // stops, and every tracked enemy, projectile, lightning, shot and explosion is removed
            // along with the boss.
            if (this.phase == 9) {
                this.Scene.Add(new CS_TeleportFade("end"));
                Audio.SetMusic("none", true, true);

                foreach (CollidableEnemy enemy in this.level.Tracker.GetEntities<CollidableEnemy>()) {
                    this.level.Remove(enemy);
                    enemy.RemoveSelf();
                }

                foreach (ForestProjectile projectile in this.level.Tracker.GetEntities<ForestProjectile>()) {
                    this.level.Remove(projectile);
                    projectile.RemoveSelf();
                }

                foreach (StunLightning stunLightning in this.level.Tracker.GetEntities<StunLightning>()) {
                    this.level.Remove(stunLightning);
                    stunLightning.RemoveSelf();
                }

                foreach (EnemyShot enemyShot in this.level.Tracker.GetEntities<EnemyShot>()) {
                    this.level.Remove(enemyShot);
                    enemyShot.RemoveSelf();
                }

                foreach (BotExplosion botExplosion in this.level.Tracker.GetEntities<BotExplosion>()) {
                    this.level.Remove(botExplosion);
                    botExplosion.RemoveSelf();
                }

                this.RemoveSelf();
            }
            // Hides the slash, makes the boss unhittable and sets dead before switching to state
            // 1. In the scripted phases, MoveBegin then aims off-screen and MoveRoutine removes
            // the boss.
            this.finalPhaseFloat = false;
            this.slashSprite.Visible = false;
            this.attackable = false;
            this.AllowPushing = false;
            this.dead = true;
            this.State.State = 1;
        }

        private TextMenu.Button giveUpButton;
    }
}
