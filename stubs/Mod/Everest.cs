// Stand-in for the host's mod loader (Everest): loading a mod through everest.yaml, custom entities, events and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod {
    /// <summary>
    /// Imitates the mod loader: reads everest.yaml, registers CustomEntity types and keeps log
    /// lines in memory.
    /// </summary>
    public abstract class EverestModule {
        public virtual void Load() {
        }

        public virtual void Unload() {
        }

        public virtual void LoadContent(bool firstLoad) {
        }
    }

    public static class Logger {
        /// <summary>Every line logged; the start echoes them as they come.</summary>
        public static List<string> Lines = new List<string>();
        public static Action<string> OnLog;

        /// <summary>
        /// Keeps the line in memory and hands it to OnLog, where Everest writes it, with its level,
        /// to the log file.
        /// </summary>
        public static void Log(string tag, string message) {
            string line = "[" + tag + "] " + message;
            Lines.Add(line);
            OnLog?.Invoke(line);
        }
    }

    public static class Everest {
        public static string ModDirectory;
        public static EverestModule Module;
        private static readonly Dictionary<string, Func<EntityData, Vector2, EntityID, Entity>> entities = new Dictionary<string, Func<EntityData, Vector2, EntityID, Entity>> {
            ["seekerBarrier"] = (data, offset, id) => new SeekerBarrier(data, offset),
            ["jumpThru"] = (data, offset, id) => new JumpThru(data.Position + offset, data.Width),
            ["invisibleBarrier"] = (data, offset, id) => new InvisibleBarrier(data.Position + offset, data.Width, data.Height),
            ["glider"] = (data, offset, id) => new Glider(data, offset),
            ["spikes"] = (data, offset, id) => new Spikes(data, offset)
        };

        public static class Events {
            public static class Level {
                public delegate void CreatePauseMenuButtonsHandler(global::Celeste.Level level, TextMenu menu, bool minimal);

                public static event CreatePauseMenuButtonsHandler OnCreatePauseMenuButtons;

                internal static void CreatePauseMenuButtons(global::Celeste.Level level, TextMenu menu, bool minimal) {
                    OnCreatePauseMenuButtons?.Invoke(level, menu, minimal);
                }
            }
        }

        /// <summary>Reads everest.yaml, takes the mod's assembly, registers its entities, loads it and its content.</summary>
        public static EverestModule LoadMod(string modDirectory) {
            ModDirectory = modDirectory;
            Dictionary<string, string> meta = File.ReadAllLines(Path.Combine(modDirectory, "everest.yaml"))
                .Select(l => l.Trim().TrimStart('-').Trim().Split(':', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            Assembly assembly;
            try {
                assembly = Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(meta["DLL"])));
            } catch (FileNotFoundException) {
                assembly = Assembly.LoadFrom(Path.Combine(modDirectory, meta["DLL"]));
            }
            Tracker.Refresh(assembly);
            foreach (Type type in assembly.GetTypes()) {
                foreach (CustomEntityAttribute attribute in type.GetCustomAttributes<CustomEntityAttribute>()) {
                    // Each ID is used whole; Everest also splits an ID of the form name = method
                    // and calls that static generator.
                    foreach (string name in attribute.IDs) {
                        entities[name] = Constructor(type);
                    }
                }
            }
            Module = (EverestModule)Activator.CreateInstance(assembly.GetTypes().First(t => typeof(EverestModule).IsAssignableFrom(t)));
            Module.Load();
            GFX.Game = new Atlas(Path.Combine(modDirectory, "Graphics", "Atlases", "Gameplay"));
            GFX.Gui = new Atlas(Path.Combine(modDirectory, "Graphics", "Atlases", "Gui"));
            using (StreamReader host = new StreamReader(typeof(Everest).Assembly.GetManifestResourceStream("HostDialog.txt"))) {
                Dialog.Load(host.ReadToEnd());
            }
            Dialog.Load(File.ReadAllText(Path.Combine(modDirectory, "Dialog", "English.txt")));
            Module.LoadContent(true);
            Logger.Log("everest", "loaded " + meta["Name"]);
            return Module;
        }

        private static Func<EntityData, Vector2, EntityID, Entity> Constructor(Type type) {
            if (type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) }) != null) {
                return (data, offset, id) => (Entity)Activator.CreateInstance(type, data, offset, id);
            }
            if (type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) }) != null) {
                return (data, offset, id) => (Entity)Activator.CreateInstance(type, data, offset);
            }
            return (data, offset, id) => (Entity)Activator.CreateInstance(type);
        }

        public static Entity CreateEntity(EntityData data, Vector2 offset, EntityID id) {
            if (entities.TryGetValue(data.Name, out Func<EntityData, Vector2, EntityID, Entity> create)) {
                try {
                    return create(data, offset, id);
                } catch (TargetInvocationException e) {
                    throw e.InnerException;
                }
            }
            Logger.Log("level", "unknown entity " + data.Name);
            return null;
        }
    }
}

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids) {
            IDs = ids;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackedAsAttribute : Attribute {
        public Type TrackedAsType;

        public TrackedAsAttribute(Type trackedAsType) {
            TrackedAsType = trackedAsType;
        }
    }
}

namespace MonoMod.Utils {
    /// <summary>Private fields of an object by name, through reflection.</summary>
    public class DynData<TTarget> where TTarget : class {
        private readonly TTarget target;

        public DynData(TTarget target) {
            this.target = target;
        }

        private FieldInfo Field(string name) {
            for (Type type = target.GetType(); type != null; type = type.BaseType) {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) {
                    return field;
                }
            }
            // Throws for a name that is no field; MonoMod's DynData instead keeps such names as
            // extra values it stores itself.
            throw new MissingFieldException(typeof(TTarget).Name, name);
        }

        public T Get<T>(string name) => (T)Field(name).GetValue(target);

        public void Set<T>(string name, T value) => Field(name).SetValue(target, value);
    }
}
