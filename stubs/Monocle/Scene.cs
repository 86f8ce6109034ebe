// Stand-in for the host engine (Monocle): frame loop, scenes, entity lists, tracker and pooler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod;
using Microsoft.Xna.Framework;

namespace Monocle {
    public static class Engine {
        public const float DeltaTime = 1f / 60f;
        public static int Width = 1920;
        public static int Height = 1080;
        public static Matrix ScreenMatrix = Matrix.Identity;
        public static float FreezeTimer;
        public static Pooler Pooler = new Pooler();
        private static Scene scene;
        private static Scene nextScene;

        public static Scene Scene {
            get => scene;
            set => nextScene = value;
        }

        /// <summary>One frame: pending scene, freeze, lists, update, end of frame, render.</summary>
        public static void Frame() {
            // The pending scene is swapped in at the start of the next Frame, so the old scene
            // still updates nothing more but renders once after Scene is set. Monocle's engine
            // swaps scenes at the end of the update in which the scene was set.
            if (nextScene != null) {
                scene?.End();
                scene = nextScene;
                nextScene = null;
                Logger.Log("scene", scene.GetType().Name);
                scene.Begin();
            }
            if (scene != null) {
                if (FreezeTimer > 0f) {
                    FreezeTimer = Math.Max(FreezeTimer - DeltaTime, 0f);
                } else {
                    scene.BeforeUpdate();
                    scene.Update();
                    scene.AfterUpdate();
                }
                scene.Render();
            }
            Celeste.Input.EndFrame();
        }
    }

    public class Pooler {
        private readonly Dictionary<Type, Stack<Entity>> pools = new Dictionary<Type, Stack<Entity>>();

        public T Create<T>() where T : Entity, new() {
            if (pools.TryGetValue(typeof(T), out Stack<Entity> pool) && pool.Count > 0) {
                return (T)pool.Pop();
            }
            return new T();
        }

        internal void Return(Entity entity) {
            Type type = entity.GetType();
            if (type.GetCustomAttribute<PooledAttribute>() == null) {
                return;
            }
            if (!pools.TryGetValue(type, out Stack<Entity> pool)) {
                pools[type] = pool = new Stack<Entity>();
            }
            if (!pool.Contains(entity)) {
                pool.Push(entity);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackedAttribute : Attribute {
        public bool Inherited;

        public TrackedAttribute(bool inherited = false) {
            Inherited = inherited;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PooledAttribute : Attribute {
    }

    public class Tracker {
        /// <summary>Entity type to the tracker lists it belongs to.</summary>
        private static Dictionary<Type, List<Type>> keysOf = new Dictionary<Type, List<Type>>();
        private static HashSet<Type> trackedTypes = new HashSet<Type>();
        private static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Tracker).Assembly };

        /// <summary>Rebuilds the tracked-type table from the stand-in's and the loaded mods' types.</summary>
        public static void Refresh(Assembly mod = null) {
            if (mod != null && !assemblies.Contains(mod)) {
                assemblies.Add(mod);
            }
            List<Type> types = assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Entity).IsAssignableFrom(t)).ToList();
            keysOf = new Dictionary<Type, List<Type>>();
            trackedTypes = new HashSet<Type>();
            foreach (Type type in types) {
                List<Type> keys = new List<Type>();
                if (type.GetCustomAttribute<TrackedAttribute>(false) != null) {
                    keys.Add(type);
                }
                foreach (Celeste.Mod.Entities.TrackedAsAttribute trackedAs in type.GetCustomAttributes<Celeste.Mod.Entities.TrackedAsAttribute>(false)) {
                    keys.Add(trackedAs.TrackedAsType);
                }
                for (Type parent = type.BaseType; parent != null; parent = parent.BaseType) {
                    TrackedAttribute tracked = parent.GetCustomAttribute<TrackedAttribute>(false);
                    if (tracked != null && tracked.Inherited) {
                        keys.Add(parent);
                    }
                }
                keysOf[type] = keys.Distinct().ToList();
                trackedTypes.UnionWith(keys);
            }
        }

        private readonly Dictionary<Type, List<Entity>> entities = new Dictionary<Type, List<Entity>>();

        private List<Entity> ListOf(Type type) {
            if (!trackedTypes.Contains(type)) {
                throw new Exception("Provided Entity type is not marked with the Tracked attribute: " + type.Name);
            }
            if (!entities.TryGetValue(type, out List<Entity> list)) {
                entities[type] = list = new List<Entity>();
            }
            return list;
        }

        public T GetEntity<T>() where T : Entity {
            List<Entity> list = ListOf(typeof(T));
            return list.Count > 0 ? (T)list[0] : null;
        }

        public List<Entity> GetEntities<T>() where T : Entity {
            return ListOf(typeof(T));
        }

        internal static List<Type> KeysOf(Type type) {
            return keysOf.TryGetValue(type, out List<Type> keys) ? keys : new List<Type>();
        }

        internal void EntityAdded(Entity entity) {
            foreach (Type key in KeysOf(entity.GetType())) {
                ListOf(key).Add(entity);
            }
        }

        internal void EntityRemoved(Entity entity) {
            foreach (Type key in KeysOf(entity.GetType())) {
                ListOf(key).Remove(entity);
            }
        }
    }

    public abstract class Renderer {
    }

    public class RendererList {
        public List<Renderer> Renderers = new List<Renderer>();
        internal List<Renderer> adding = new List<Renderer>();
    }

    public static class RendererListExt {
        public static void UpdateLists(RendererList list) {
            list.Renderers.AddRange(list.adding);
            list.adding.Clear();
        }
    }

    public class Scene {
        public Tracker Tracker = new Tracker();
        public bool Paused;
        public float TimeActive;
        public Action OnEndOfFrame;
        public RendererList RendererList = new RendererList();
        public readonly List<Entity> Entities = new List<Entity>();
        private readonly List<Entity> toAdd = new List<Entity>();
        private readonly List<Entity> toRemove = new List<Entity>();

        public virtual void Begin() {
        }

        public virtual void End() {
        }

        public virtual void BeforeUpdate() {
            if (!Paused) {
                TimeActive += Engine.DeltaTime;
            }
            UpdateLists();
            RendererListExt.UpdateLists(RendererList);
        }

        public virtual void Update() {
            UpdateEntities(e => true);
        }

        protected void UpdateEntities(Func<Entity, bool> which) {
            foreach (Entity entity in Entities.ToList()) {
                if (entity.Active && entity.Scene == this && which(entity)) {
                    entity.Update();
                }
            }
        }

        public virtual void AfterUpdate() {
            Action action = OnEndOfFrame;
            OnEndOfFrame = null;
            action?.Invoke();
        }

        /// <summary>
        /// Draws entities directly, higher Depth first. Renderers added with Add(Renderer) are kept
        /// in the list but never drawn, unlike Monocle, whose Scene.Render draws through its
        /// renderer list.
        /// </summary>
        public virtual void Render() {
            Celeste.ActiveFont.Drawn.Clear();
            foreach (Entity entity in Entities.OrderByDescending(e => e.Depth).ToList()) {
                if (entity.Visible) {
                    entity.Render();
                }
            }
        }

        public void Add(Entity entity) {
            if (toRemove.Remove(entity) || Entities.Contains(entity) || toAdd.Contains(entity)) {
                return;
            }
            toAdd.Add(entity);
        }

        public void Remove(Entity entity) {
            if (toAdd.Remove(entity) || !Entities.Contains(entity) || toRemove.Contains(entity)) {
                return;
            }
            toRemove.Add(entity);
        }

        public void Add(Renderer renderer) {
            RendererList.adding.Add(renderer);
        }

        /// <summary>Applies pending removes, then adds (Added for each, then Awake), until none are left.</summary>
        public void UpdateLists() {
            while (toAdd.Count > 0 || toRemove.Count > 0) {
                List<Entity> removing = toRemove.ToList();
                toRemove.Clear();
                foreach (Entity entity in removing) {
                    Entities.Remove(entity);
                    Tracker.EntityRemoved(entity);
                    entity.Removed(this);
                    Engine.Pooler.Return(entity);
                }
                List<Entity> adding = toAdd.ToList();
                toAdd.Clear();
                foreach (Entity entity in adding) {
                    Entities.Add(entity);
                    Tracker.EntityAdded(entity);
                    entity.Added(this);
                }
                foreach (Entity entity in adding) {
                    if (entity.Scene == this) {
                        entity.Awake(this);
                    }
                }
            }
        }

        public bool OnInterval(float interval) {
            return (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);
        }

        /// <summary>Whether the segment crosses a collidable tracked T.</summary>
        public bool CollideCheck<T>(Vector2 from, Vector2 to) where T : Entity {
            foreach (Entity entity in Tracker.GetEntities<T>()) {
                if (entity.Collidable && entity.Collider != null && entity.Collider.Intersects(entity.Position, from, to)) {
                    return true;
                }
            }
            return false;
        }
    }
}
