// Stand-in for the host engine (Monocle): entities, components and axis-aligned collision.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle {
    /// <summary>
    /// Holds position, a collider box, tags and components, and updates the components in turn.
    /// Overlap is tested against the entities the scene's tracker lists. Collider and Hitbox test
    /// boxes and segments, and Camera gives a view rectangle.
    /// </summary>
    public class Entity {
        public Vector2 Position;
        public Scene Scene;
        public bool Active = true;
        public bool Visible = true;
        public bool Collidable = true;
        public int Depth;
        public int Tag;
        public readonly List<Component> Components = new List<Component>();
        private Collider collider;

        public Entity() {
        }

        public Entity(Vector2 position) {
            Position = position;
        }

        public Collider Collider {
            get => collider;
            set => collider = value;
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => collider?.Width ?? 0f;
        public float Height => collider?.Height ?? 0f;
        public float Left => X + (collider?.Position.X ?? 0f);
        public float Top => Y + (collider?.Position.Y ?? 0f);
        public float Right => Left + Width;
        public float Bottom => Top + Height;
        public Vector2 Center => new Vector2(Left + Width / 2f, Top + Height / 2f);
        public Vector2 TopLeft => new Vector2(Left, Top);
        public Vector2 TopRight => new Vector2(Right, Top);
        public Vector2 TopCenter => new Vector2(Center.X, Top);
        public Vector2 CenterLeft => new Vector2(Left, Center.Y);
        public Vector2 CenterRight => new Vector2(Right, Center.Y);
        public Vector2 BottomCenter => new Vector2(Center.X, Bottom);

        public virtual void Added(Scene scene) {
            Scene = scene;
            foreach (Component component in Components.ToList()) {
                component.EntityAdded(scene);
            }
        }

        /// <summary>
        /// Empty here, while Monocle's Entity.Awake passes the call on to each component's
        /// EntityAwake.
        /// </summary>
        public virtual void Awake(Scene scene) {
        }

        /// <summary>
        /// Only clears Scene here, while Monocle's Entity.Removed first calls EntityRemoved on each
        /// component.
        /// </summary>
        public virtual void Removed(Scene scene) {
            Scene = null;
        }

        public virtual void Update() {
            foreach (Component component in Components.ToList()) {
                if (component.Active && component.Entity == this) {
                    component.Update();
                }
            }
        }

        /// <summary>
        /// Empty here, while Monocle's Entity.Render renders each visible component.
        /// </summary>
        public virtual void Render() {
        }

        public void Add(Component component) {
            Components.Add(component);
            component.Added(this);
        }

        public void Remove(Component component) {
            if (component != null && Components.Remove(component)) {
                component.Removed(this);
            }
        }

        public void RemoveSelf() {
            Scene?.Remove(this);
        }

        public void AddTag(int tag) {
            Tag |= tag;
        }

        public void RemoveTag(int tag) {
            Tag &= ~tag;
        }

        public bool TagCheck(int tag) {
            return (Tag & tag) != 0;
        }

        public T Get<T>() where T : Component {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T SceneAs<T>() where T : Scene {
            return Scene as T;
        }

        public bool CollideCheck(Entity other) {
            return CollideAt(other, Position);
        }

        private bool CollideAt(Entity other, Vector2 at) {
            return other != this && other.Collidable && collider != null && other.Collider != null
                && collider.Overlaps(at, other.Collider, other.Position);
        }

        private IEnumerable<Entity> Colliding<T>(Vector2 at) where T : Entity {
            return Scene == null ? Enumerable.Empty<Entity>() : Scene.Tracker.GetEntities<T>().Where(e => CollideAt(e, at)).ToList();
        }

        public bool CollideCheck<T>() where T : Entity => CollideCheck<T>(Position);

        public bool CollideCheck<T>(Vector2 at) where T : Entity => Colliding<T>(at).Any();

        public T CollideFirst<T>() where T : Entity => CollideFirst<T>(Position);

        public T CollideFirst<T>(Vector2 at) where T : Entity => (T)Colliding<T>(at).FirstOrDefault();

        public T CollideFirstOutside<T>(Vector2 at) where T : Entity {
            return (T)Colliding<T>(at).FirstOrDefault(e => !CollideAt(e, Position));
        }

        public List<Entity> CollideAll<T>(Vector2 at) where T : Entity => Colliding<T>(at).ToList();
    }

    public class Component {
        public Entity Entity;
        public bool Active;
        public bool Visible;

        public Component(bool active = true, bool visible = true) {
            Active = active;
            Visible = visible;
        }

        public Scene Scene => Entity?.Scene;

        public virtual void Added(Entity entity) {
            Entity = entity;
        }

        public virtual void EntityAdded(Scene scene) {
        }

        public virtual void Removed(Entity entity) {
            Entity = null;
        }

        public virtual void Update() {
        }

        public virtual void Render() {
        }

        public void RemoveSelf() {
            Entity?.Remove(this);
        }
    }

    public abstract class Collider {
        public Vector2 Position;
        public float Width;
        public float Height;

        public bool Overlaps(Vector2 at, Collider other, Vector2 otherAt) {
            float left = at.X + Position.X, top = at.Y + Position.Y;
            float otherLeft = otherAt.X + other.Position.X, otherTop = otherAt.Y + other.Position.Y;
            return left < otherLeft + other.Width && otherLeft < left + Width && top < otherTop + other.Height && otherTop < top + Height;
        }

        /// <summary>Segment against the box, by clipping the segment to each axis in turn.</summary>
        public bool Intersects(Vector2 at, Vector2 from, Vector2 to) {
            float t0 = 0f, t1 = 1f;
            Vector2 d = to - from;
            float[] p = { -d.X, d.X, -d.Y, d.Y };
            float left = at.X + Position.X, top = at.Y + Position.Y;
            float[] q = { from.X - left, left + Width - from.X, from.Y - top, top + Height - from.Y };
            for (int i = 0; i < 4; i++) {
                if (p[i] == 0f) {
                    if (q[i] < 0f) {
                        return false;
                    }
                    continue;
                }
                float t = q[i] / p[i];
                if (p[i] < 0f) {
                    t0 = Math.Max(t0, t);
                } else {
                    t1 = Math.Min(t1, t);
                }
                if (t0 > t1) {
                    return false;
                }
            }
            return true;
        }
    }

    public class Hitbox : Collider {
        public Hitbox(float width, float height, float x = 0f, float y = 0f) {
            Width = width;
            Height = height;
            Position = new Vector2(x, y);
        }
    }

    public class Camera {
        public Vector2 Position;
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Left => X;
        /// <summary>
        /// The view size is fixed at 320 by 180 here, while Monocle's Camera derives its edges from
        /// its viewport, zoom and transform.
        /// </summary>
        public float Right => X + 320f;
        public float Top => Y;
        public float Bottom => Y + 180f;
    }
}
