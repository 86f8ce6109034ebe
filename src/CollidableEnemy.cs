/*
 * Base type for enemies that the player hurts by dashing into them. The constructor builds a
 * hitbox centred on the position, along with the sprite, the light and the spawn-smoke sprite.
 * init must then be called to attach the state machine and the dash-hit collider. Subclasses read
 * the sight, range and ground helpers and override TakeDamage and Die. Update eases back the red
 * hit flash and the squashed scale that TakeDamage sets, and fades the glow once hp reaches zero.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities {
    [Tracked(false)]

    public class CollidableEnemy : Actor {
        public StateMachine State;

        public Sprite sprite;

        public int hp;

        public Level level;

        public Player player;

        public PlayerCollider attackableCollider;

        public bool attackable;

        public bool changeBounce;

        public Facings facing;

        public Vector2 Speed;

        private BloomPoint bloom;

        private VertexLight light;

        private bool metal;

        private Sprite spawnSmoke;

        public bool specialSpawn;

        private Color currRed;

        /// <summary>
        /// The hitbox offset of minus half the width and height puts Position at the hitbox centre,
        /// so a 16 by 16 enemy spans 8 pixels each way.
        /// </summary>
        public CollidableEnemy(Vector2 position, float width, float height, int hp, string spriteName, bool changeBounce, bool faceLeft, bool metal = false) : base(position) {
            base.Depth = 100;
            this.metal = metal;
            facing = (faceLeft ? Facings.Left : Facings.Right);
            base.Collider = new Hitbox(width, height, width / -2f, height / -2f);
            this.hp = hp;
            this.changeBounce = changeBounce;
            // The state machine is created with room for 10 states, but it only runs after init
            // adds it as a component.
            State = new StateMachine(10);
            sprite = SS2023Module.SpriteBank.Create(spriteName);
            Add(bloom = new BloomPoint(1f, width));
            Add(light = new VertexLight(Color.White, 1f, (int) width, (int) width));
            Add(sprite);
            Add(spawnSmoke = SS2023Module.SpriteBank.Create("spawnSmoke"));
            spawnSmoke.Visible = false;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
        }

        public override void Awake(Scene scene) {
            base.Awake(scene);
            player = level.Tracker.GetEntity<Player>();
        }

        /// <summary>
        /// Until this runs the enemy has no PlayerCollider, so dashing into it does nothing.
        /// </summary>
        public void init() {
            Add(State);
            Add(attackableCollider = new PlayerCollider(OnPlayerAttack, Collider));
            attackable = true;
        }

        public bool CanSeePlayer(bool fullRoom = false) {
            if (player == null || (!fullRoom && !InView())) {
                return false;
            }
            // This is a 2-pixel vector at right angles to the line toward the player. The check
            // then casts two parallel rays, one on each side, so a gap narrower than about 4
            // pixels does not count as sight.
            Vector2 sideOffset = Calc.SafeNormalize(Calc.Perpendicular(player.Center - base.Center), 2f);
            if (!base.Scene.CollideCheck<Solid>(base.Center + sideOffset, player.Center + sideOffset) && !base.Scene.CollideCheck<Solid>(base.Center - sideOffset, player.Center - sideOffset)) {
                return true;
            }
            return false;
        }

        public bool CanSeeOneSidePlayer(bool fullRoom = false) {
            if (player == null || (!fullRoom && !InView())) {
                return false;
            }
            Vector2 sideOffset = Calc.SafeNormalize(Calc.Perpendicular(player.Center - base.Center), 2f);
            if (!base.Scene.CollideCheck<Solid>(base.Center + sideOffset, player.Center + sideOffset)) {

                // The player must be on the side the enemy faces, comparing positions. Only then
                // is the second ray cast.
                if (facing == Facings.Right && player.Position.X > Position.X || (facing == Facings.Left) && (player.Position.X < Position.X)) {

                    if (!base.Scene.CollideCheck<Solid>(base.Center - sideOffset, player.Center - sideOffset)) {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool CanSeePlayerGrounded(float maxHeight = 16, bool fullRoom = false) {
            if (player == null || (!fullRoom && !InView())) {
                return false;
            }
            Vector2 sideOffset = Calc.SafeNormalize(Calc.Perpendicular(player.Center - base.Center), 2f);
            if (!base.Scene.CollideCheck<Solid>(base.Center + sideOffset, player.Center + sideOffset)) {
                // The player must be within maxHeight vertically. With the default 16, an enemy at
                // Y 100 sees players from Y 84 through 116.
                if (player.Position.Y >= Position.Y - maxHeight && player.Position.Y <= Position.Y + maxHeight) {
                    if (!base.Scene.CollideCheck<Solid>(base.Center - sideOffset, player.Center - sideOffset)) {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool OnGroundCheck(int dir = 1) {
            // The probe point is one full body width ahead in direction dir and 1 pixel down, so
            // it tests for ground ahead of the enemy, not under it. For a width of 16 and dir -1,
            // it tests 16 pixels left. Either a Solid or a JumpThru there counts as ground.
            if (!CollideCheck<Solid>(Position + new Vector2(dir * base.Width, 1f))) {
                if (!CollideCheck<JumpThru>(Position + new Vector2(dir * base.Width, 1f))) {
                    return false;
                }
            }
            return true;
        }

        public bool PlayerInRange(float range) {
            if (player != null) {
                // Distance is measured between positions, but line of sight is a single ray
                // between centres, not the two-ray test the sight helpers use.
                if (Vector2.Distance(Position, player.Position) <= range) {
                    if (!base.Scene.CollideCheck<Solid>(base.Center, player.Center)) {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool InView() {
            Camera camera = level.Camera;
            // The test compares against a 320 by 180 camera view grown by 16 pixels on every side.
            // For example, X = camera.X - 20 with Width 8 gives -12, which passes the -16 bound.
            if (base.X + base.Width > camera.X - 16f && base.Y + base.Height > camera.Y - 16f && base.X < camera.X + 320f + 16f && base.Y < camera.Y + 180f + 16f) {
                return true;
            }
            return false;
        }

        public void OnPlayerAttack(Player player) {
            // Reacts only while the player is dashing, moving, and the enemy is attackable.
            if (player.StateMachine.State != Player.StDash || !attackable || player.Speed == Vector2.Zero) {
                return;
            }
            bool bounced = false;
            // A horizontal dash reverses the player's horizontal speed.
            if (player.DashDir.X != 0f) {
                player.Speed.X *= -1f;
                bounced = true;
            }
            if (player.DashDir.Y != 0f) {
                // With changeBounce set, a downward dash reverses vertical speed, while an upward
                // dash uses the game's standard bounce instead.
                if (changeBounce) {
                    if (player.DashDir.Y > 0f) {
                        player.Speed.Y *= -1f;
                    }
                    else {
                        player.Bounce(player.Position.Y);
                    }
                }
                else {
                    player.Speed.Y *= -1f;
                }
                bounced = true;
            }
            // A hit needs a nonzero dash direction; it returns the player to the normal state,
            // refills the dash and deals one damage.
            if (bounced) {
                player.StateMachine.State = Player.StNormal;
                player.UseRefill(twoDashesOnBounce: false);
                TakeDamage();
            }
        }

        public virtual void TakeDamage() {
            if (metal) {
                Audio.Play("event:/galvevo/FightSFX/metal_hit");
            } else {
                Audio.Play("event:/galvevo/SS2023/SFX/enemy_hit");
            }
            sprite.SetColor(Color.Red);
            // The sprite is stretched to 1.1 times its width, keeping the sign of facing. Update
            // then eases it back to the normal scale.
            sprite.Scale = new Vector2(1.1f * (int) facing, 1f);
            currRed = Color.Red;
            hp--;
            if (hp <= 0) {
                Die();
            }
        }

        /// <summary>
        /// Here this only stops further hits. Subclasses are expected to add removal or animation.
        /// </summary>
        public virtual void Die() {
            attackable = false;
        }

        public void PlayRunSound(float interval = 0.2f) {
            // The footstep plays at most once per interval, and only while moving horizontally on
            // the ground. The sound's surface index comes from the platform 1 pixel below.
            if (base.Scene.OnInterval(interval) && Speed.X != 0f && OnGround()) {
                Platform platformByPriority = SurfaceIndex.GetPlatformByPriority(base.CollideAll<Platform>(Position + Vector2.UnitY));
                if (platformByPriority != null) {
                    Audio.Play("event:/char/madeline/footstep", "surface_index", platformByPriority.GetStepSoundIndex(this));
                }
            }
        }

        /// <summary>
        /// Being crushed kills the enemy at once, whatever hp remains.
        /// </summary>
        protected override void OnSquish(CollisionData data) {
            Die();
        }

        public void Flash() {
            spawnSmoke.Visible = true;
            spawnSmoke.Play("spawn", false, false);
            Audio.Play("event:/galvevo/SS2023/SFX/poof", Position);
            specialSpawn = true;
        }

        public override void Update() {
            base.Update();
            if (sprite.Color != Color.White) {
                // Each frame the tint moves 20 percent of the way from the current red back to
                // white.
                sprite.SetColor(currRed = Color.Lerp(currRed, Color.White, 0.2f));
            }
            if (sprite.Scale.X != (int)facing)
            {
                sprite.Scale.X = MathHelper.Lerp(sprite.Scale.X, (int)facing, 0.1f);
                sprite.Scale.Y = MathHelper.Lerp(sprite.Scale.Y, 1, 0.1f);
            }
            if (hp <= 0) {
                // At 4 per second, the light fades from full alpha to zero in a quarter second.
                // The bloom copies the light's alpha.
                light.Alpha = Calc.Approach(light.Alpha, 0f, 4f * Engine.DeltaTime);
                bloom.Alpha = light.Alpha;
            }
            // If easing leaves the scale pointing the opposite way to facing, it is snapped to
            // facing. For example, turning to Left from 1.1 lerps to 0.89, and since -1 times 0.89
            // is below zero, the scale snaps to -1.
            if ((int)facing * sprite.Scale.X < 0)
            {
                sprite.Scale.X = (int)facing;
            }
        }
    }
}
