/*
 * Short-lived blast spawned by a bomber. It plays its sprite, sound, shake, rumble and particles
 * at once. After 0.04 seconds it opens a 0.16 second window in which it hurts the player and kills
 * overlapping attackable enemies, then removes itself one second after the window closes. The
 * coroutine owns this timeline by setting explodeActive, and Update and the player collider act
 * only while that flag is set.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;
using Celeste;

namespace Celeste.Mod.SS2023Helper.Entities {
    [Tracked(false)]
    public class BotExplosion : Entity {

        /// <summary>
        /// The two particle types differ only in colour; each sprays within a 60 degree cone around
        /// its emit angle.
        /// </summary>
        public static ParticleType P_Dissipate = new ParticleType {
            Color = Color.Orange,
            Size = 1f,
            FadeMode = ParticleType.FadeModes.Late,
            SpeedMin = 30, 
            SpeedMax = 60,
            DirectionRange = (float)System.Math.PI / 3,
            LifeMin = 1,
            LifeMax = 2
        };
        public static ParticleType P_Dissipate2 = new ParticleType {
            Color = Color.Yellow,
            Size = 1f,
            FadeMode = ParticleType.FadeModes.Late,
            SpeedMin = 30,
            SpeedMax = 60,
            DirectionRange = (float)System.Math.PI / 3,
            LifeMin = 1,
            LifeMax = 2
        };


        Sprite sprite;
        bool explodeActive;
        Level level;
        private BloomPoint bloom;
        public BotExplosion(Vector2 pos) : base(pos) {
            Add(sprite = SS2023Module.SpriteBank.Create("botExplosion"));
            // An 80 by 48 box centred on the spawn point, shared with the player collider below.
            Collider = new Hitbox(80f, 48, -40f, -24f);
            Add(new PlayerCollider(OnPlayerCollide, Collider));
            Add(bloom = new BloomPoint(0.5f, 40f));
            // Stays hidden until ExplosionRoutine takes its first step.
            Visible = false;
        }

        public override void Added(Scene scene) {
            base.Added(scene);

            // The level is fetched here because Scene is not yet set in the constructor, and the
            // routine and particles need it.
            level = SceneAs<Level>();

            Add(new Coroutine(ExplosionRoutine()));
        }

        public override void Update() {
            base.Update();
            if (explodeActive) {
                foreach (CollidableEnemy enemy in Scene.Tracker.GetEntities<CollidableEnemy>()) {
                    if (CollideCheck(enemy) && enemy.attackable) {
                        enemy.Die();
                    }
                }
                // The bloom fades only while the blast is live, so from 0.5 it drops to about 0.34
                // and holds there for the last second.
                bloom.Alpha = Calc.Clamp(bloom.Alpha - Engine.DeltaTime, 0, 1f);
            }
        }

        private IEnumerator ExplosionRoutine() {
            Visible = true;
            sprite.Play("explode");
            Audio.Play("event:/galvevo/SS2023/SFX/explode", Position);
            level.Shake(0.5f);
            level.Displacement.AddBurst(Center, 0.5f, 10f, 50f);
            Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
            AddImpactParticles();

            yield return 0.04f;
            
            explodeActive = true;
            yield return 0.16f;
            explodeActive = false;

            yield return 1f;
            RemoveSelf();
        }

        private void OnPlayerCollide(Player player) {
            if (player != null && explodeActive) {
                // Knockback points from the blast centre toward the player, with two points of
                // damage, requested on every frame of overlap during the window.
                SS2023Module.PlayerTakesDamage(Calc.SafeNormalize(player.Position - Position), 2);
            }
        }

        private void AddImpactParticles() {
            // Each loop emits 25 bursts of 5 particles, starting 8 pixels out along a random angle
            // and moving outward along it, for 250 particles in all.
            for (int i = 0; i < 25; i++) {
                float angle = Calc.NextAngle(Calc.Random);
                level.Particles.Emit(P_Dissipate, 5, Position + Calc.AngleToVector(angle, 8), Vector2.One * 10, angle);
            }
            for (int i = 0; i < 25; i++) {
                float angle = Calc.NextAngle(Calc.Random);
                level.Particles.Emit(P_Dissipate2, 5, Position + Calc.AngleToVector(angle, 8), Vector2.One * 10, angle);
            }
        }
    }
}
