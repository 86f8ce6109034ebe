/*
 * A turret enemy mounted on a floor, wall or ceiling that watches for the player, slowly swings
 * its aim onto them and fires a single shot after a charge. A three-state machine drives it: idle
 * waits until the player can be seen, aim counts down 1.5 s while the target point creeps toward
 * the player, and shoot plays a charge sound, waits 0.5 s and spawns an EnemyShot before dropping
 * back to idle. Each frame Update points the arm at the target and fades any hit tint and squash
 * back toward normal, and Die swaps the turret images for an explosion with particles.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.SS2023Helper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.SS2023Helper.Entities
{
    [TrackedAs(typeof(CollidableEnemy))]
    [CustomEntity("SS2023/SentryLaser")]
    public class SentryLaser : CollidableEnemy
    {
        private const int StIdle = 0;
        private const int StAim = 1;
        private const int StShoot = 2;

        /// <summary>
        /// Spark particles scattered around the turret while it explodes.
        /// </summary>
        private static ParticleType P_Ambience = new ParticleType
        {
            Source = GFX.Game["particles/rect"],
            Color = Calc.HexToColor("9cb4ff"),
            Color2 = Calc.HexToColor("fff4a1"),
            ColorMode = ParticleType.ColorModes.Blink,
            FadeMode = ParticleType.FadeModes.InAndOut,
            Size = 0.5f,
            SizeRange = 0.2f,
            RotationMode = ParticleType.RotationModes.SameAsDirection,
            LifeMin = 1f,
            LifeMax = 2f,
            SpeedMin = 20f,
            SpeedMax = 40f,
            DirectionRange = 0.5235988f
        };
        private int orientation;
        private Image turretArm;
        private Image turretBase;
        /// <summary>
        /// The arm aims at this point and shots travel toward it; it moves only while aiming, so it
        /// keeps its last value once the state leaves aim.
        /// </summary>
        private Vector2 target;
        private Vector2 shootPos;
        private float aimTimer;
        private SoundSource chargeSfx;
        private bool shooting;
        public SentryLaser(EntityData data, Vector2 offset) : base(data.Position + offset, 24, 16f, 10, "sentryLaser", false, false)
        {
            // Moves the collider down 4 pixels; the wall layouts below replace the collider
            // entirely, so only floor and ceiling keep this shift.
            Collider.Position.Y += 4f;
            Add(this.chargeSfx = new SoundSource());
            this.orientation = data.Int("orientation", 0);
            this.target = Position;
            sprite.Visible = false;

            Add(turretBase = new Image(GFX.Game["objects/sentryLaser/SS2023/galvevo/base"]));
            turretBase.CenterOrigin();

            Add(turretArm = new Image(GFX.Game["objects/sentryLaser/SS2023/galvevo/arm"]));
            turretArm.CenterOrigin();

            // Any other orientation value keeps the floor layout but skips its bounce setting.
            switch (orientation)
            {
                case 0:
                    // Ground
                    this.changeBounce = true;
                    break;
                case 1:
                    // Left Wall
                    turretBase.Rotation = (float)(Math.PI / -2.0);
                    turretArm.Rotation = (float)(Math.PI / -2.0);
                    sprite.Rotation = (float)(Math.PI / -2.0);
                    // Wall layouts use a fresh 16 by 24 hitbox centered vertically on the
                    // position, spanning x -4 to 12 here and -12 to 4 for the right wall.
                    this.Collider = new Hitbox(16f, 24f, -4f, -12f);
                    break;
                case 2:
                    // Right Wall
                    turretBase.Rotation = (float)(Math.PI / 2.0);
                    turretArm.Rotation = (float)(Math.PI / 2.0);
                    sprite.Rotation = (float)(Math.PI / 2.0);
                    this.Collider = new Hitbox(16f, 24f, -12f, -12f);
                    break;
                case 3:
                    // Ceiling
                    turretBase.Rotation = (float)Math.PI;
                    turretArm.Rotation = (float)Math.PI;
                    sprite.Rotation = (float)Math.PI;
                    // Combined with the 4 pixels added earlier, the ceiling hitbox ends up 4
                    // pixels above the default.
                    this.Collider.Position.Y -= 8f;
                    break;
            }

            State.SetCallbacks(StIdle, IdleUpdate, null, null, null);
            State.SetCallbacks(StAim, AimUpdate, null, AimBegin, null);
            State.SetCallbacks(StShoot, ShootUpdate, ShootRoutine, ShootBegin, null);
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            init();
            State.State = StIdle;
        }

        public override void Update()
        {
            base.Update();
            if (turretBase.Color != Color.White)
            {
                // Moves 20% of the way back to white each frame after TakeDamage tints it red.
                turretBase.SetColor(Color.Lerp(turretBase.Color, Color.White, 0.2f));
            }
            if (turretArm.Color != Color.White)
            {
                turretArm.SetColor(Color.Lerp(turretArm.Color, Color.White, 0.2f));
            }
            if (turretBase.Scale.Y != 1)
            {
                turretBase.Scale.X = MathHelper.Lerp(turretBase.Scale.X, 1, 0.1f);
                turretBase.Scale.Y = MathHelper.Lerp(turretBase.Scale.Y, 1, 0.1f);
            }
            if (turretArm.Scale.Y != 1)
            {
                turretArm.Scale.X = MathHelper.Lerp(turretArm.Scale.X, 1, 0.1f);
                turretArm.Scale.Y = MathHelper.Lerp(turretArm.Scale.Y, 1, 0.1f);
            }
            // A target directly to the right gives an angle of 0, so the arm gets a quarter-turn
            // rotation of π/2.
            turretArm.Rotation = Calc.Angle(Position, target) + ((float)Math.PI / 2);
        }

        #region State Functions
        // IDLE
        private int IdleUpdate()
        {
            if (CanSeePlayer())
            {
                return StAim;
            }
            return StIdle;
        }

        // AIM
        private void AimBegin()
        {
            this.aimTimer = 1.5f;
        }
        private int AimUpdate()
        {
            // The timer is checked before sight, so once it runs out the turret fires even if the
            // player has just left view.
            if (this.aimTimer <= 0f)
            {
                return StShoot;
            }
            else if (!CanSeePlayer())
            {
                return StIdle;
            }
            this.aimTimer -= Engine.DeltaTime;
            if (this.player != null)
            {
                // The target moves at most 1 pixel per axis per frame, so during the 1.5 s of
                // aiming it lags behind a fast player.
                this.target.X = Calc.Approach(this.target.X, this.player.Position.X, 1f);
                this.target.Y = Calc.Approach(this.target.Y, this.player.Position.Y, 1f);
            }
            return StAim;
        }

        // SHOOT
        private void ShootBegin()
        {
            float radians = Calc.Angle(Position, target);
            // The muzzle point sits 12 pixels from the center toward the target; a target straight
            // to the right gives Position plus (12, 0).
            shootPos = Position + new Vector2(12 * (float)Math.Cos(radians), 12 * (float)Math.Sin(radians));
            this.shooting = true;
        }
        private IEnumerator ShootRoutine()
        {
            this.chargeSfx.Play("event:/char/badeline/boss_bullet");
            yield return 0.5f;
            this.Shoot(0f);
        }
        private int ShootUpdate()
        {
            // The state stays in shoot until Shoot clears the flag after the 0.5 second charge.
            if (this.shooting)
            {
                return StShoot;
            }
            return StIdle;
        }
        private void Shoot(float angleOffset = 0f)
        {
            // Ends a charge sound that is still playing through its end parameter, or starts it
            // with that parameter if it has stopped.
            if (!this.chargeSfx.Playing)
            {
                this.chargeSfx.Play("event:/char/badeline/boss_bullet", "end");
            }
            else
            {
                this.chargeSfx.Param("end", 1f);
            }

            // No shot spawns without a player or while not attackable, but the flag is still
            // cleared, so the state returns to idle either way.
            if (this.player != null && this.attackable)
            {
                this.level.Add(Engine.Pooler.Create<EnemyShot>().Init(this, shootPos, target, Color.Yellow));
            }
            this.shooting = false;
        }
        #endregion State Functions

        public override void TakeDamage()
        {
            base.TakeDamage();
            turretBase.SetColor(Color.Red);
            // Squashes both images; Update eases them back to normal size.
            turretBase.Scale = new Vector2(1.1f, 0.9f);
            turretArm.SetColor(Color.Red);
            turretArm.Scale = new Vector2(1.1f, 0.9f);
        }

        public override void Die()
        {
            base.Die();
            this.turretBase.RemoveSelf();
            this.turretArm.RemoveSelf();
            base.Add(new Coroutine(DeathRoutine()));
            Audio.Play("event:/game/05_mirror_temple/seeker_death", Position);
            base.Add(new DeathEffect(Color.DarkGray, base.Center - Position)
            {
                OnEnd = delegate ()
                {
                    base.RemoveSelf();
                }
            });
            // The DeathEffect removes the entity when it finishes; the very low depth draws the
            // explosion in front of everything.
            base.Depth = -1000000;
            this.AllowPushing = false;
        }
        private IEnumerator DeathRoutine()
        {
            sprite.Visible = true;
            sprite.Play("explode");
            yield return 0.2f;
            // Emits 5 particles per frame for 20 frames, 100 in all, each 8 pixels from the bottom
            // center in a random direction.
            for (int i = 0; i < 20; i++)
            {
                float angle = Calc.NextAngle(Calc.Random);
                level.Particles.Emit(SentryLaser.P_Ambience, 5, this.BottomCenter + Calc.AngleToVector(angle, 8f), Vector2.One * 2f, angle);
                yield return null;
            }
        }
    }
}
