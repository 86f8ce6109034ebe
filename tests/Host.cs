/*
 * Plays the host for the tests. The static constructor loads the mod once per run, Start builds a
 * map in JSON and enters it, and the other helpers advance Engine.Frame or read the current scene.
 * All of this works on static state (Engine.Scene, Logger.Lines, Input, SaveData), so Start resets
 * that state before each map and tests must not run in parallel. Room coordinates go through
 * Place, which adds the level offset, and Health reads the mod's damage controller, giving -1 when
 * there is none.
 */
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.SS2023Helper;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SS2023Helper.Tests {
    /// <summary>Plays the host's part for the tests: loads the mod once, starts maps and runs frames.</summary>
    public static class Host {
        public const string Galvevo = "SecretSanta2023/1-Easy/galvevo";
        private static readonly string[] Rooms = { "a-00", "b-00", "c-00", "d-00", "d-boss", "end" };

        static Host() {
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder to the first folder holding everest.yaml. If
            // none exists, GetDirectoryName reaches null at the root, Path.Combine throws, and the
            // type initializer fails.
            while (!File.Exists(Path.Combine(root, "everest.yaml"))) {
                root = Path.GetDirectoryName(root);
            }
            Everest.LoadMod(root);
        }

        public static Level TheLevel => Engine.Scene as Level;

        /// <summary>
        /// Null whenever the current scene is not a Level, for example during the vignette.
        /// </summary>
        public static Player ThePlayer => TheLevel?.Tracker.GetEntity<Player>();

        /// <summary>A map of 320x184 rooms side by side, each with a floor at y 168 and a spawn at (40, 160);
        /// the start room also holds the given entities and solids.</summary>
        public static MapData Map(string entities, string room, string solids, string sid) {
            // Rooms sit 400 apart on x, leaving 80-pixel gaps between the 320-wide rooms; "end",
            // at index 5, lands at x 2000. The solids and entities text is pasted only into the
            // chosen room, so solids must begin with a comma and entities must be comma-joined
            // JSON objects.
            string rooms = string.Join(",", Rooms.Select((name, i) => $@"{{ ""name"": ""{name}"", ""x"": {i * 400}, ""y"": 0, ""width"": 320, ""height"": 184,
                ""solids"": [[0, 168, 320, 16]{(name == room ? solids : "")}], ""spawns"": [[40, 168]],
                ""entities"": [{(name == room ? entities : "")}] }}"));
            return MapData.Load($@"{{ ""sid"": ""{sid}"", ""rooms"": [{rooms}] }}");
        }

        /// <summary>Starts the map as the start does and runs frames until the level is up.</summary>
        public static Scene Start(string entities = "", string room = "a-00", string solids = "", string sid = Galvevo,
            AreaMode mode = AreaMode.Normal, bool fresh = false, bool fromSave = false) {
            // Clears the state the previous test may have left: log, freeze, invincibility, wipe
            // colour and movement.
            Logger.Lines.Clear();
            Engine.FreezeTimer = 0f;
            SaveData.Instance.Assists.Invincible = false;
            ScreenWipe.WipeColor = Color.Black;
            Input.MoveX = Input.MoveY = 0;
            // fresh sets StartedFromBeginning, which the vignette tests use to decide between the
            // vignette and a direct level start.
            Session session = new Session(new AreaKey(sid, mode), Map(entities, room, solids, sid)) { Level = room, StartedFromBeginning = fresh };
            LevelEnter.Go(session, fromSave);
            // Two frames let the pending scene switch in and its first entity list update run. The
            // returned scene may be a vignette rather than a Level.
            Frames(2);
            return Engine.Scene;
        }

        public static void Frames(int count, Action eachFrame = null) {
            for (int i = 0; i < count; i++) {
                // The callback runs before each frame, so it sees the state the previous frame
                // left.
                eachFrame?.Invoke();
                Engine.Frame();
            }
        }

        /// <summary>Runs frames until the condition holds, at most the given seconds; returns whether it held.</summary>
        public static bool Until(Func<bool> condition, float seconds) {
            // Checks before each frame and returns at once without running a frame if the
            // condition already holds. Otherwise it runs about seconds × 60 frames and checks once
            // more after the last one.
            for (int i = 0; i < seconds * 60f; i++) {
                if (condition()) {
                    return true;
                }
                Engine.Frame();
            }
            return condition();
        }

        /// <summary>
        /// Rounds up, so 0.5 seconds runs 30 frames and any fraction of a frame costs a whole one.
        /// </summary>
        public static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds * 60f));

        public static void Press(VirtualButton button) {
            // Check is dropped after the one frame, so the button reads as released from the next
            // frame on.
            button.Pressed = button.Check = true;
            Engine.Frame();
            button.Check = false;
        }

        /// <summary>Holds a direction for the frames, then lets go.</summary>
        public static void Hold(int moveX, int frames) {
            Input.MoveX = moveX;
            Frames(frames);
            Input.MoveX = 0;
        }

        public static void Place(Entity entity, float x, float y) {
            entity.Position = TheLevel.LevelOffset + new Vector2(x, y);
            if (entity is Player player) {
                // Zeroing speed keeps momentum from before the move from carrying the player out
                // of the new spot.
                player.Speed = Vector2.Zero;
            }
        }

        public static T First<T>() where T : Entity => Engine.Scene.Entities.OfType<T>().FirstOrDefault();

        public static int Count<T>() where T : Entity => Engine.Scene.Entities.OfType<T>().Count();

        public static bool Logged(string text) => Logger.Lines.Any(l => l.Contains(text));

        /// <summary>
        /// -1 means the module has no damage controller, as happens on another map.
        /// </summary>
        public static int Health => SS2023Module.playerDamageController?.health ?? -1;

        public static string Entity(string name, float x, float y, string attrs = "{}", string nodes = "[]", int id = 1, int width = 0, int height = 0) {
            // attrs and nodes are pasted as raw JSON, so callers pass an object and an array
            // literal. Tests give a second entity in the same room its own id.
            return $@"{{ ""name"": ""{name}"", ""id"": {id}, ""x"": {x}, ""y"": {y}, ""width"": {width}, ""height"": {height}, ""nodes"": {nodes}, ""attrs"": {attrs} }}";
        }
    }
}
