// Stand-in for the host game: platforms, actors that move pixel by pixel, and the vanilla objects the mod builds on.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>
    /// Imitates the game's platforms, pixel-stepping actors and a few vanilla objects, with
    /// simplified bodies.
    /// </summary>
    public enum DashCollisionResults { NormalCollision, Rebound, Bounce, Ignore }

    public delegate DashCollisionResults DashCollision(Player player, Vector2 direction);

    public delegate void Collision(CollisionData data);

    public struct CollisionData {
        public Vector2 Direction;
        public Entity Hit;
    }

    [Tracked(true)]
    public abstract class Platform : Entity {
        public int SurfaceSoundIndex = 8;

        public Platform(Vector2 position) : base(position) {
        }

        public int GetStepSoundIndex(Entity entity) => SurfaceSoundIndex;
    }

    public static class SurfaceIndex {
        public static Platform GetPlatformByPriority(List<Entity> platforms) {
            // Returns the first entry, unlike Celeste, which picks the platform with the highest
            // SurfaceSoundPriority.
            return platforms.Count > 0 ? (Platform)platforms[0] : null;
        }
    }

    [Tracked(true)]
    public class Solid : Platform {
        public DashCollision OnDashCollide;

        /// <summary>
        /// The safe argument is ignored here, whereas Celeste stores it in the solid's Safe field.
        /// </summary>
        public Solid(Vector2 position, float width, float height, bool safe) : base(position) {
            Collider = new Hitbox(width, height);
        }
    }

    [Tracked(true)]
    public class JumpThru : Platform {
        public JumpThru(Vector2 position, int width) : base(position) {
            Collider = new Hitbox(width, 5f);
        }
    }

    [Tracked]
    public class InvisibleBarrier : Solid {
        public InvisibleBarrier(Vector2 position, float width, float height) : base(position, width, height, true) {
        }
    }

    [Tracked]
    public class SeekerBarrier : Solid {
        public SeekerBarrier(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false) {
            Collidable = false;
        }

        /// <summary>
        /// Only logs a line, where Celeste's barrier animates a flash when a seeker is reflected.
        /// </summary>
        public void OnReflectSeeker() {
            Mod.Logger.Log("seekerBarrier", "reflect");
        }
    }

    /// <summary>The game's plain hazard: touching it kills the player, sent away from it.</summary>
    public class Spikes : Entity {
        public Spikes(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
            Add(new PlayerCollider(OnCollide));
        }

        /// <summary>
        /// Kills on any touch, unlike Celeste's spikes, which face one direction and only kill a
        /// player moving into them.
        /// </summary>
        private void OnCollide(Player player) {
            player.Die((player.Center - Center).SafeNormalize());
        }
    }

    public class Actor : Entity {
        public bool AllowPushing = true;
        private Vector2 movementCounter;

        public Actor(Vector2 position) : base(position) {
        }

        public bool OnGround(int downCheck = 1) {
            Vector2 below = Position + Vector2.UnitY * downCheck;
            return CollideCheck<Solid>(below) || CollideFirstOutside<JumpThru>(below) != null;
        }

        public bool MoveH(float moveH, Collision onCollide = null, Solid pusher = null) {
            movementCounter.X += moveH;
            int move = (int)Math.Round(movementCounter.X);
            movementCounter.X -= move;
            return MoveExact(Vector2.UnitX, move, onCollide);
        }

        public bool MoveV(float moveV, Collision onCollide = null, Solid pusher = null) {
            movementCounter.Y += moveV;
            int move = (int)Math.Round(movementCounter.Y);
            movementCounter.Y -= move;
            return MoveExact(Vector2.UnitY, move, onCollide);
        }

        private bool MoveExact(Vector2 axis, int move, Collision onCollide) {
            Vector2 step = axis * Math.Sign(move);
            for (int i = Math.Abs(move); i > 0; i--) {
                Entity hit = CollideFirst<Solid>(Position + step);
                if (hit == null && step.Y > 0f) {
                    hit = CollideFirstOutside<JumpThru>(Position + step);
                }
                if (hit != null) {
                    movementCounter -= axis * Vector2.Dot(movementCounter, axis);
                    onCollide?.Invoke(new CollisionData { Direction = step, Hit = hit });
                    return true;
                }
                Position += step;
            }
            return false;
        }

        public void MoveToX(float toX) => MoveH(toX - (X + movementCounter.X));

        public void MoveToY(float toY) => MoveV(toY - (Y + movementCounter.Y));

        /// <summary>
        /// Empty here, while Celeste's Actor removes itself when it cannot wiggle out of the
        /// squish.
        /// </summary>
        protected virtual void OnSquish(CollisionData data) {
        }
    }

    public class PlayerCollider : Component {
        public Action<Player> OnCollide;
        public Collider Collider;

        /// <summary>
        /// featherCollider is ignored; Celeste checks it instead of the main collider while the
        /// player flies as a feather.
        /// </summary>
        public PlayerCollider(Action<Player> onCollide, Collider collider = null, Collider featherCollider = null) : base(true, false) {
            OnCollide = onCollide;
            Collider = collider;
        }

        internal bool Check(Player player) {
            Collider own = Collider ?? Entity.Collider;
            if (own == null || !Entity.Collidable || player.Collider == null || !own.Overlaps(Entity.Position, player.Collider, player.Position)) {
                return false;
            }
            OnCollide?.Invoke(player);
            return true;
        }
    }

    public class Holdable : Component {
        public Player Holder;

        public Holdable() : base(true, false) {
        }
    }

    public class Glider : Actor {
        public Holdable Hold;
        private float fallSpeed;

        public Glider(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(8f, 10f, -4f, -10f);
            Add(Hold = new Holdable());
        }

        public override void Update() {
            base.Update();
            if (Hold.Holder != null) {
                fallSpeed = 0f;
                Position = Hold.Holder.Position + new Vector2(0f, -12f);
            } else if (!OnGround()) {
                fallSpeed = Calc.Approach(fallSpeed, 40f, 240f * Engine.DeltaTime);
                MoveV(fallSpeed * Engine.DeltaTime);
            }
        }
    }

    public class Spring : Entity {
        public enum Orientations { Floor, WallLeft, WallRight }

        private readonly Sprite sprite;

        public Spring(Vector2 position, Orientations orientation, bool playerCanUse) : base(position) {
            Orientation = orientation;
            Add(sprite = new Sprite(GFX.Game, "objects/spring/"));
            sprite.Add("idle", "", 0f);
            sprite.Add("bounce", "", 0.07f);
            sprite.Play("idle");
            Collider = orientation == Orientations.Floor ? new Hitbox(16f, 6f, -8f, -6f)
                : orientation == Orientations.WallLeft ? new Hitbox(6f, 16f, 0f, -8f) : new Hitbox(6f, 16f, -6f, -8f);
            if (playerCanUse) {
                Add(new PlayerCollider(OnCollide));
            }
        }

        public Orientations Orientation { get; }

        private void OnCollide(Player player) {
            On.Celeste.Spring.Run((self, p) => self.Bounce(p), this, player);
        }

        private void Bounce(Player player) {
            sprite.Play("bounce", true);
            player.StateMachine.State = Player.StNormal;
            if (Orientation == Orientations.Floor) {
                player.Speed.Y = -185f;
            } else {
                player.Speed.X = Orientation == Orientations.WallLeft ? 240f : -240f;
                player.Speed.Y = -140f;
            }
        }
    }
}
