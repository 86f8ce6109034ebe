// Stand-in for the host game: the level scene, its session, the JSON map that replaces a binary map, and loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>
    /// Plain int bits in this stub; the game's tags are BitTag objects.
    /// </summary>
    public static class Tags {
        public static int HUD = 1;
        public static int Global = 2;
        public static int PauseUpdate = 4;
    }

    public enum AreaMode { Normal, BSide, CSide }

    public struct AreaKey {
        public string SID;
        public AreaMode Mode;

        public AreaKey(string sid, AreaMode mode = AreaMode.Normal) {
            SID = sid;
            Mode = mode;
        }
    }

    public static class AreaKeyExt {
        public static string GetSID(this AreaKey area) => area.SID;
    }

    public struct EntityID {
        public string Level;
        public int ID;

        public EntityID(string level, int id) {
            Level = level;
            ID = id;
        }

        public override string ToString() => Level + ":" + ID;
    }

    public class EntityData {
        public string Name;
        public int ID;
        public LevelData Level;
        public Vector2 Position;
        public int Width;
        public int Height;
        public Vector2[] Nodes;
        public Dictionary<string, object> Values;

        private bool TryGet(string key, out object value) {
            value = null;
            return Values != null && Values.TryGetValue(key, out value);
        }

        public string Attr(string key, string defaultValue = "") => TryGet(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;

        public int Int(string key, int defaultValue = 0) => TryGet(key, out object value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : defaultValue;

        public bool Bool(string key, bool defaultValue = false) => TryGet(key, out object value) ? Convert.ToBoolean(value, CultureInfo.InvariantCulture) : defaultValue;

        public T Enum<T>(string key, T defaultValue) where T : struct => TryGet(key, out object value) && System.Enum.TryParse(value.ToString(), true, out T parsed) ? parsed : defaultValue;

        public Vector2[] NodesOffset(Vector2 offset) => Nodes?.Select(n => n + offset).ToArray();
    }

    public class LevelData {
        public string Name;
        public Vector2 Position;
        public int Width;
        public int Height;
        public List<Rectangle> Solids = new List<Rectangle>();
        public List<Vector2> Spawns = new List<Vector2>();
        public List<EntityData> Entities = new List<EntityData>();

        public Rectangle Bounds => new Rectangle((int)Position.X, (int)Position.Y, Width, Height);
    }

    public class MapData {
        public string SID;
        public List<LevelData> Levels = new List<LevelData>();

        public LevelData Get(string name) => Levels.First(l => l.Name == name);

        /// <summary>Reads the map file: rooms with solids, spawns and entities, in room-relative coordinates.</summary>
        public static MapData Load(string json) {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            MapData map = new MapData { SID = root.GetProperty("sid").GetString() };
            foreach (JsonElement room in root.GetProperty("rooms").EnumerateArray()) {
                LevelData level = new LevelData {
                    Name = room.GetProperty("name").GetString(),
                    Position = new Vector2(Number(room, "x"), Number(room, "y")),
                    Width = (int)Number(room, "width"),
                    Height = (int)Number(room, "height")
                };
                foreach (float[] s in Arrays(room, "solids")) {
                    level.Solids.Add(new Rectangle((int)s[0], (int)s[1], (int)s[2], (int)s[3]));
                }
                level.Spawns.AddRange(Arrays(room, "spawns").Select(s => level.Position + new Vector2(s[0], s[1])));
                if (room.TryGetProperty("entities", out JsonElement entities)) {
                    foreach (JsonElement e in entities.EnumerateArray()) {
                        EntityData data = new EntityData {
                            Name = e.GetProperty("name").GetString(),
                            ID = (int)Number(e, "id"),
                            Level = level,
                            Position = new Vector2(Number(e, "x"), Number(e, "y")),
                            Width = (int)Number(e, "width"),
                            Height = (int)Number(e, "height")
                        };
                        List<float[]> nodes = Arrays(e, "nodes");
                        data.Nodes = nodes.Count == 0 ? null : nodes.Select(n => new Vector2(n[0], n[1])).ToArray();
                        if (e.TryGetProperty("attrs", out JsonElement attrs)) {
                            data.Values = attrs.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind switch {
                                JsonValueKind.True => true,
                                JsonValueKind.False => false,
                                JsonValueKind.Number => (object)p.Value.GetDouble(),
                                _ => p.Value.GetString()
                            });
                        }
                        level.Entities.Add(data);
                    }
                }
                map.Levels.Add(level);
            }
            return map;
        }

        private static float Number(JsonElement element, string name) => element.TryGetProperty(name, out JsonElement value) ? value.GetSingle() : 0f;

        private static List<float[]> Arrays(JsonElement element, string name) {
            return element.TryGetProperty(name, out JsonElement value) ? value.EnumerateArray().Select(a => a.EnumerateArray().Select(n => n.GetSingle()).ToArray()).ToList() : new List<float[]>();
        }
    }

    public class Session {
        public enum CoreModes { None, Hot, Cold }

        public AreaKey Area;
        public MapData MapData;
        public string Level;
        public Vector2? RespawnPoint;
        public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();
        public HashSet<string> Flags = new HashSet<string>();
        public bool StartedFromBeginning;
        public long Time;

        public Session(AreaKey area, MapData map) {
            Area = area;
            MapData = map;
            Level = map.Levels[0].Name;
        }

        public LevelData LevelData => MapData.Get(Level);

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true) {
            if (setTo ? Flags.Add(flag) : Flags.Remove(flag)) {
                Logger.Log("flag", flag + " = " + setTo.ToString().ToLowerInvariant());
            }
        }
    }

    public class ParticleSystem {
        public int Count;

        /// <summary>
        /// Only adds to Count; unlike the game, no particle is made or drawn.
        /// </summary>
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) {
            Count += amount;
        }
    }

    public class DisplacementRenderer {
        /// <summary>
        /// Empty and returns nothing here, while the game's AddBurst adds a displacement burst and
        /// returns it.
        /// </summary>
        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha = 1f, Ease.Easer alphaEaser = null, Ease.Easer radiusEaser = null) {
        }
    }

    public class Level : Scene {
        public enum CameraLockModes { None, BoostSequence }

        public Session Session;
        public Camera Camera = new Camera();
        public Rectangle Bounds;
        public ParticleSystem Particles = new ParticleSystem();
        public DisplacementRenderer Displacement = new DisplacementRenderer();
        public bool InCutscene;
        public bool PauseMainMenuOpen;
        public Vector2 Wind;
        public Session.CoreModes CoreMode;
        public CameraLockModes CameraLockMode;
        public float Zoom = 1f;

        public Level(Session session) {
            Session = session;
        }

        public Vector2 LevelOffset => Session.LevelData.Position;

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
            On.Celeste.Level.Run((self, intro, fromLoader) => self.LoadLevelBody(intro), this, playerIntro, isFromLoader);
        }

        private void LoadLevelBody(Player.IntroTypes playerIntro) {
            UpdateLists();
            LevelData data = Session.LevelData;
            Bounds = data.Bounds;
            foreach (Rectangle solid in data.Solids) {
                Add(new Solid(data.Position + new Vector2(solid.X, solid.Y), solid.Width, solid.Height, true));
            }
            foreach (EntityData entity in data.Entities) {
                EntityID id = new EntityID(data.Name, entity.ID);
                if (!Session.DoNotLoad.Contains(id)) {
                    Entity made = Everest.CreateEntity(entity, data.Position, id);
                    if (made != null) {
                        Add(made);
                    }
                }
            }
            if (Session.RespawnPoint == null || !Bounds.Contains(Session.RespawnPoint.Value)) {
                Session.RespawnPoint = data.Spawns.Count > 0 ? data.Spawns[0] : data.Position;
            }
            Player player = Tracker.GetEntity<Player>();
            if (player == null) {
                Add(player = new Player(Session.RespawnPoint.Value));
            }
            UpdateLists();
            Camera.Position = GetFullCameraTargetAt(player, player.Position);
            Logger.Log("level", Session.Level + " (" + playerIntro + ")");
        }

        public void UnloadLevel() {
            foreach (Entity entity in Entities.ToList()) {
                if (!entity.TagCheck(Tags.Global)) {
                    Remove(entity);
                }
            }
        }

        public void Reload() {
            UnloadLevel();
            LoadLevel(Player.IntroTypes.Respawn);
        }

        /// <summary>
        /// A fixed 320 by 180 view centred on the point and clamped to the room; the game's version
        /// also applies camera offsets, anchors and locks.
        /// </summary>
        public Vector2 GetFullCameraTargetAt(Player player, Vector2 at) {
            return new Vector2(MathHelper.Clamp(at.X - 160f, Bounds.Left, Math.Max(Bounds.Left, Bounds.Right - 320)),
                MathHelper.Clamp(at.Y - 90f, Bounds.Top, Math.Max(Bounds.Top, Bounds.Bottom - 180)));
        }

        public override void Update() {
            if (!Paused && !InCutscene && Input.Pause.Pressed) {
                Input.Pause.ConsumeBuffer();
                Pause(0, false, false);
            }
            if (Paused) {
                UpdateEntities(e => e.TagCheck(Tags.PauseUpdate));
                return;
            }
            base.Update();
            Session.Time += TimeSpan.FromSeconds(Engine.DeltaTime).Ticks;
            Player player = Tracker.GetEntity<Player>();
            if (player != null) {
                Camera.Position = GetFullCameraTargetAt(player, player.Position);
            }
        }

        /// <summary>The pause menu: the game's resume item, then the loader's pause-menu event.</summary>
        public void Pause(int startIndex = 0, bool minimal = false, bool quickReset = false) {
            Paused = true;
            PauseMainMenuOpen = true;
            TextMenu menu = new TextMenu();
            Action resume = () => {
                menu.RemoveSelf();
                Paused = false;
                PauseMainMenuOpen = false;
            };
            menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_resume")).Pressed(resume));
            menu.OnPause = menu.OnESC = menu.OnCancel = resume;
            Everest.Events.Level.CreatePauseMenuButtons(this, menu, minimal);
            if (startIndex >= 0 && startIndex < menu.Items.Count && menu.Items[startIndex].Selectable) {
                menu.Selection = startIndex;
            }
            Add(menu);
        }

        public void StartCutscene() {
            InCutscene = true;
        }

        public void EndCutscene() {
            InCutscene = false;
        }

        /// <summary>
        /// Only logs; the game shakes the camera for the given time.
        /// </summary>
        public void Shake(float time = 0.3f) {
            Logger.Log("level", "shake");
        }

        /// <summary>
        /// Only logs the colour; the game flashes the screen.
        /// </summary>
        public void Flash(Color color, bool drawPlayerOver = false) {
            Logger.Log("level", "flash " + color.R + "," + color.G + "," + color.B);
        }

        /// <summary>
        /// Waits the whole duration and then sets Zoom at once, ignoring the focus point, where the
        /// game eases the zoom toward it.
        /// </summary>
        public IEnumerator ZoomTo(Vector2 screenSpaceFocusPoint, float zoom, float duration) {
            yield return duration;
            Zoom = zoom;
        }

        public void ResetZoom() {
            Zoom = 1f;
        }

        public void DoScreenWipe(bool wipeIn, Action onComplete = null) {
            new FadeWipe(this, wipeIn, onComplete);
        }
    }

    public static class LevelEnter {
        public static void Go(Session session, bool fromSaveData) {
            On.Celeste.LevelEnter.Run((s, fromSave) => Engine.Scene = new LevelLoader(s), session, fromSaveData);
        }
    }

    public class LevelLoader : Scene {
        public Level Level;

        /// <summary>
        /// startPosition is ignored here, while the game starts the player there.
        /// </summary>
        public LevelLoader(Session session, Vector2? startPosition = null) {
            Level = new Level(session);
        }

        /// <summary>
        /// Loads the level at once and switches the scene in the same call, where the game loads on
        /// a background thread first.
        /// </summary>
        public override void Begin() {
            Level.LoadLevel(Player.IntroTypes.Respawn, true);
            Engine.Scene = Level;
        }
    }

    public class Overworld {
        public enum StartMode { Titlescreen, AreaQuit }
    }

    public class OverworldLoader : Scene {
        public Overworld.StartMode StartMode;

        public OverworldLoader(Overworld.StartMode startMode) {
            StartMode = startMode;
        }
    }
}
