// Stand-in for the host game: the player, moved by Input, with dash, grab, death and respawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>
    /// Imitates the player with only normal, dash and dummy states, single-dash refills and a plain
    /// death.
    /// </summary>
    public enum Facings { Right = 1, Left = -1 }

    [Tracked]
    public class Player : Actor {
        public enum IntroTypes { Transition, Respawn, None }

        public const int StNormal = 0;
        public const int StDash = 2;
        public const int StDummy = 11;
        public static int StDreamDash = 9;

        public Vector2 Speed;
        public Vector2 DashDir;
        public int Dashes = 1;
        public float Stamina = 110f;
        public Facings Facing = Facings.Right;
        public Holdable Holding;
        public bool DummyAutoAnimate = true;
        public bool DummyGravity = true;
        public bool Dead;
        public StateMachine StateMachine;
        public Sprite Sprite;
        public PlayerHair Hair;
        public Leader Leader;
        private float dashCooldownTimer;
        private float dashTimer;

        public Player(Vector2 position) : base(position) {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Add(Sprite = new Sprite(GFX.Game, "characters/player/"));
            foreach (string animation in new[] { "idle", "bigFall" }) {
                Sprite.Add(animation, animation, 0.1f);
            }
            Sprite.Play("idle");
            Add(Hair = new PlayerHair());
            Add(Leader = new Leader());
            StateMachine = new StateMachine(26);
            StateMachine.SetCallbacks(StNormal, NormalUpdate);
            StateMachine.SetCallbacks(StDash, DashUpdate, null, DashBegin);
            StateMachine.SetCallbacks(StDummy, DummyUpdate);
            Add(StateMachine);
        }

        public bool DashAttacking => StateMachine.State == StDash;

        public override void Update() {
            On.Celeste.Player.Run(self => self.UpdateBody(), this);
        }

        private void UpdateBody() {
            base.Update();
            Level level = SceneAs<Level>();
            if (dashCooldownTimer > 0f) {
                dashCooldownTimer -= Engine.DeltaTime;
            }
            if (StateMachine.State != StDash && OnGround() && Speed.Y >= 0f && Dashes < 1) {
                // Refills to one dash, unlike Celeste, which refills to the player's maximum dash
                // count.
                Dashes = 1;
            }
            MoveH(Speed.X * Engine.DeltaTime, OnCollideH);
            MoveV(Speed.Y * Engine.DeltaTime, OnCollideV);
            if (Holding != null) {
                Holding.Entity.Position = Position + new Vector2(0f, -12f);
            }
            foreach (Entity entity in Scene.Entities.ToList()) {
                foreach (PlayerCollider collider in entity.Components.OfType<PlayerCollider>().ToList()) {
                    if (Scene == null) {
                        return;
                    }
                    if (collider.Active && collider.Entity == entity && entity.Scene == Scene) {
                        collider.Check(this);
                    }
                }
            }
            if (level != null && !Dead && Top > level.Bounds.Bottom + 4) {
                Die(Vector2.Zero);
            }
        }

        private int NormalUpdate() {
            if (Input.MoveX != 0) {
                Facing = (Facings)Math.Sign(Input.MoveX);
            }
            Speed.X = Calc.Approach(Speed.X, 90f * Input.MoveX, 1000f * Engine.DeltaTime);
            bool onGround = OnGround();
            if (!onGround) {
                Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * Engine.DeltaTime);
            }
            if (Input.Jump.Pressed && onGround) {
                Speed.Y = -105f;
            }
            if (Input.Grab.Pressed) {
                if (Holding != null) {
                    Holding.Holder = null;
                    Holding = null;
                } else {
                    Holdable holdable = Scene.Entities.Select(e => e.Get<Holdable>()).FirstOrDefault(h => h != null && CollideCheck(h.Entity));
                    if (holdable != null) {
                        Pickup(holdable);
                    }
                }
            }
            if (Input.Dash.Pressed && Dashes > 0 && dashCooldownTimer <= 0f) {
                return StDash;
            }
            return StNormal;
        }

        private void DashBegin() {
            Dashes--;
            dashTimer = 0.15f;
            dashCooldownTimer = 0.2f;
            Vector2 aim = new Vector2(Input.MoveX, Input.MoveY);
            DashDir = aim == Vector2.Zero ? new Vector2((int)Facing, 0f) : Vector2.Normalize(aim);
            Speed = DashDir * 240f;
        }

        private int DashUpdate() {
            dashTimer -= Engine.DeltaTime;
            return dashTimer <= 0f ? StNormal : StDash;
        }

        private int DummyUpdate() {
            if (DummyGravity && !OnGround()) {
                Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * Engine.DeltaTime);
            }
            Speed.X = Calc.Approach(Speed.X, 0f, 1000f * Engine.DeltaTime);
            return StDummy;
        }

        private void OnCollideH(CollisionData data) {
            DashCollide(data);
            Speed.X = 0f;
        }

        private void OnCollideV(CollisionData data) {
            DashCollide(data);
            Speed.Y = 0f;
        }

        private void DashCollide(CollisionData data) {
            if (StateMachine.State == StDash && data.Hit is Solid solid) {
                solid.OnDashCollide?.Invoke(this, data.Direction);
            }
        }

        public bool Pickup(Holdable pickup) {
            return On.Celeste.Player.RunPickup((self, hold) => {
                self.Holding = hold;
                hold.Holder = self;
                return true;
            }, this, pickup);
        }

        /// <summary>
        /// direction, evenIfInvincible and registerDeathInStats are ignored; Celeste uses them for
        /// the dead body's knockback, the invincibility assist and the death count.
        /// </summary>
        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) {
            return On.Celeste.Player.RunDie((self, dir, invincible, stats) => {
                if (self.Dead || self.Scene == null) {
                    return null;
                }
                self.Dead = true;
                Mod.Logger.Log("player", "died");
                Level level = self.SceneAs<Level>();
                PlayerDeadBody body = new PlayerDeadBody(self.Position);
                self.RemoveSelf();
                level.Add(body);
                return body;
            }, this, direction, evenIfInvincible, registerDeathInStats);
        }

        /// <summary>
        /// fromY is ignored; Celeste first moves the player's bottom to it before the bounce.
        /// </summary>
        public void Bounce(float fromY) {
            StateMachine.State = StNormal;
            Speed.Y = -140f;
        }

        public void PointBounce(Vector2 from) {
            StateMachine.State = StNormal;
            Speed = (Center - from).SafeNormalize(220f);
            Dashes = Math.Max(Dashes, 1);
        }

        /// <summary>
        /// twoDashesOnBounce and stamina are ignored; Celeste refills to two dashes when it is set
        /// and also grants a refill when stamina is low.
        /// </summary>
        public bool UseRefill(bool twoDashesOnBounce) {
            if (Dashes >= 1) {
                return false;
            }
            Dashes = 1;
            return true;
        }
    }

    public class PlayerHair : Component {
        public PlayerHair() : base(false, true) {
        }
    }

    public class PlayerDeadBody : Entity {
        private float timer = 1f;

        public PlayerDeadBody(Vector2 position) : base(position) {
        }

        public override void Update() {
            base.Update();
            timer -= Engine.DeltaTime;
            if (timer <= 0f && Scene is Level level) {
                RemoveSelf();
                level.Reload();
            }
        }
    }

    public class Leader : Component {
        public List<Follower> Followers = new List<Follower>();
        public List<Vector2> PastPoints = new List<Vector2>();

        public Leader() : base(false, false) {
        }

        public void TransferFollowers() {
        }
    }

    public class Follower : Component {
        public EntityID ParentEntityID;

        public Follower() : base(false, false) {
        }
    }
}
