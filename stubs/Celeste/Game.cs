// Stand-in for the host game: cutscenes, dialog, menus, wipes, audio, input, content and the small vanilla objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public class Celeste {
        public enum PlayModes { Normal, Event }

        public static PlayModes PlayMode = PlayModes.Normal;

        public static void Freeze(float time) {
            Engine.FreezeTimer = Math.Max(Engine.FreezeTimer, time);
        }
    }

    public abstract class CutsceneEntity : Entity {
        public Level Level;

        /// <summary>
        /// Both arguments are ignored here; the game uses them for skipping the cutscene and for
        /// ending the chapter afterwards.
        /// </summary>
        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false) {
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            Level = scene as Level;
            Level.StartCutscene();
            Logger.Log("cutscene", GetType().Name);
            OnBegin(Level);
        }

        public abstract void OnBegin(Level level);

        public abstract void OnEnd(Level level);

        public void EndCutscene(Level level, bool removeSelf = true) {
            OnEnd(level);
            level.EndCutscene();
            if (removeSelf) {
                RemoveSelf();
            }
        }
    }

    public static class Dialog {
        private static readonly Dictionary<string, string> lines = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>KEY= then the text up to the next key; # starts a comment.</summary>
        public static void Load(string text) {
            string key = null;
            foreach (string raw in text.Split('\n')) {
                string line = raw.TrimEnd('\r');
                Match match = Regex.Match(line, "^([\\w]+)=\\s*(.*)$");
                if (line.TrimStart().StartsWith("#")) {
                    continue;
                }
                if (match.Success) {
                    key = match.Groups[1].Value;
                    lines[key] = match.Groups[2].Value;
                } else if (key != null && line.Trim().Length > 0) {
                    lines[key] = (lines[key] + "\n" + line.Trim()).Trim('\n');
                }
            }
        }

        public static string Get(string key) => lines.TryGetValue(key, out string text) ? text : "[" + key + "]";

        public static string Strip(string text) => Regex.Replace(text, "\\{[^}]*\\}|\\[[^\\]]*\\]", "").Trim();

        public static string Clean(string key) => lines.ContainsKey(key) ? Strip(Get(key)) : Get(key);
    }

    public static class Textbox {
        /// <summary>Logs the dialog a page (line) at a time, a second a page, running the triggers the text names.</summary>
        public static IEnumerator Say(string dialog, params Func<IEnumerator>[] events) {
            foreach (string page in Dialog.Get(dialog).Split('\n')) {
                foreach (Match trigger in Regex.Matches(page, "\\{trigger (\\d+)[^}]*\\}")) {
                    int index = int.Parse(trigger.Groups[1].Value);
                    if (index < events.Length) {
                        yield return events[index]();
                    }
                }
                string text = Dialog.Strip(page);
                if (text.Length > 0) {
                    Logger.Log("dialog", dialog + ": " + text);
                    yield return 1f;
                }
            }
        }
    }

    public class MiniTextbox : Entity {
        private float timer = 3f;

        public MiniTextbox(string dialogId) {
            Tag = Tags.HUD;
            Logger.Log("dialog", dialogId + ": " + Dialog.Strip(Dialog.Get(dialogId)).Replace("\n", " "));
        }

        public override void Update() {
            base.Update();
            timer -= Engine.DeltaTime;
            if (timer <= 0f) {
                RemoveSelf();
            }
        }
    }

    public class TextMenu : Entity {
        public abstract class Item {
            public bool Selectable;
            public bool Disabled;
            public Action OnPressed;

            public Item Pressed(Action action) {
                OnPressed = action;
                return this;
            }

            public abstract string Text { get; }
        }

        public class Button : Item {
            public string Label;

            public Button(string label) {
                Label = label;
                Selectable = true;
            }

            public override string Text => Label;
        }

        public class Header : Item {
            public string Title;

            public Header(string title) {
                Title = title;
            }

            public override string Text => Title;
        }

        public List<Item> Items = new List<Item>();
        public int Selection = -1;
        public bool AutoScroll = true;
        public Action OnPause;
        public Action OnESC;
        public Action OnCancel;

        public TextMenu() {
            Tag = Tags.HUD | Tags.PauseUpdate;
        }

        public TextMenu Add(Item item) {
            Items.Add(item);
            if (Selection == -1 && item.Selectable) {
                Selection = Items.Count - 1;
            }
            return this;
        }

        public void Insert(int index, Item item) {
            Items.Insert(index, item);
            if (Selection >= index) {
                Selection++;
            } else if (Selection == -1 && item.Selectable) {
                Selection = index;
            }
        }

        public void Remove(Item item) {
            int index = Items.IndexOf(item);
            Items.RemoveAt(index);
            if (Selection > index) {
                Selection--;
            }
        }

        public List<Item> GetItems() => Items;

        public string Describe() => string.Join(" | ", Items.Select((item, i) => (i == Selection ? "> " : "") + item.Text + (item.Disabled ? " (disabled)" : "")));

        public override void Added(Scene scene) {
            base.Added(scene);
            Logger.Log("menu", Describe());
        }

        public override void Update() {
            base.Update();
            if (Input.MenuUp.Pressed || Input.MenuDown.Pressed) {
                int step = Input.MenuUp.Pressed ? -1 : 1;
                for (int i = Selection + step; i >= 0 && i < Items.Count; i += step) {
                    if (Items[i].Selectable && !Items[i].Disabled) {
                        Selection = i;
                        break;
                    }
                }
            } else if (Input.MenuConfirm.Pressed && Selection >= 0 && !Items[Selection].Disabled) {
                Items[Selection].OnPressed?.Invoke();
            } else if (Input.MenuCancel.Pressed) {
                OnCancel?.Invoke();
            } else if (Input.Pause.Pressed) {
                Input.Pause.ConsumeBuffer();
                OnPause?.Invoke();
            } else if (Input.ESC.Pressed) {
                OnESC?.Invoke();
            }
        }
    }

    /// <summary>
    /// Draws nothing, unlike the game's wipes: it only logs, counts up to Duration, removes itself
    /// and calls OnComplete.
    /// </summary>
    public class ScreenWipe : Entity {
        public static Color WipeColor = Color.Black;
        public bool WipeIn;
        public float Duration = 0.5f;
        public Action OnComplete;
        private float time;

        public ScreenWipe(Scene scene, bool wipeIn, Action onComplete = null) {
            WipeIn = wipeIn;
            OnComplete = onComplete;
            Tag = Tags.HUD | Tags.Global | Tags.PauseUpdate;
            scene.Add(this);
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            Logger.Log("wipe", (WipeIn ? "in " : "out ") + (WipeColor == Color.White ? "white" : "black") + " " + Duration + "s");
        }

        public override void Update() {
            base.Update();
            time += Engine.DeltaTime;
            if (time >= Duration) {
                RemoveSelf();
                OnComplete?.Invoke();
            }
        }
    }

    public class FadeWipe : ScreenWipe {
        public FadeWipe(Scene scene, bool wipeIn, Action onComplete = null) : base(scene, wipeIn, onComplete) {
        }
    }

    public class DeathEffect : Component {
        public Action OnEnd;
        private float percent;

        public DeathEffect(Color color, Vector2? offset = null) : base(true, true) {
        }

        public override void Update() {
            percent += Engine.DeltaTime / 0.8f;
            if (percent >= 1f) {
                RemoveSelf();
                OnEnd?.Invoke();
            }
        }
    }

    public static class Audio {
        /// <summary>
        /// Logs the path and returns an object holding it, where the game would start the sound
        /// through FMOD; the position and parameter overloads drop those arguments.
        /// </summary>
        public static FMOD.Studio.EventInstance Play(string path) {
            Logger.Log("audio", path);
            return new FMOD.Studio.EventInstance(path);
        }

        public static FMOD.Studio.EventInstance Play(string path, Vector2 position) => Play(path);

        public static FMOD.Studio.EventInstance Play(string path, string param, float value) => Play(path);

        public static void SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true) {
            Logger.Log("audio", "music " + path);
        }
    }

    public class SoundSource : Component {
        public bool Playing;

        public SoundSource() : base(true, false) {
        }

        public SoundSource Play(string path, string param = null, float value = 0f) {
            Audio.Play(path);
            Playing = true;
            return this;
        }

        public SoundSource Stop(bool allowFadeout = true) {
            Playing = false;
            return this;
        }

        public SoundSource Param(string param, float value) => this;

        public void UpdateSfxPosition() {
        }
    }

    public enum RumbleStrength { Light, Medium, Strong }

    public enum RumbleLength { Short, Medium, Long }

    public class VirtualButton {
        public bool Check;
        public bool Pressed;

        public void ConsumeBuffer() {
            Pressed = false;
        }
    }

    /// <summary>Set by the start or a test; a press lasts one frame.</summary>
    public static class Input {
        public static VirtualButton Jump = new VirtualButton(), Dash = new VirtualButton(), Grab = new VirtualButton(), Talk = new VirtualButton(),
            Pause = new VirtualButton(), ESC = new VirtualButton(), MenuConfirm = new VirtualButton(), MenuCancel = new VirtualButton(),
            MenuUp = new VirtualButton(), MenuDown = new VirtualButton();
        public static int MoveX;
        public static int MoveY;

        /// <summary>
        /// Empty here, while the game rumbles the controller.
        /// </summary>
        public static void Rumble(RumbleStrength strength, RumbleLength length) {
        }

        internal static void EndFrame() {
            foreach (VirtualButton button in new[] { Jump, Dash, Grab, Talk, Pause, ESC, MenuConfirm, MenuCancel, MenuUp, MenuDown }) {
                button.Pressed = false;
            }
        }
    }

    public static class ActiveFont {
        /// <summary>The text drawn this frame.</summary>
        public static List<string> Drawn = new List<string>();

        /// <summary>
        /// Records the text instead of rendering it; position, justify, scale and colour are
        /// ignored.
        /// </summary>
        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) {
            Drawn.Add(text);
        }
    }

    public static class GFX {
        public static Atlas Game;
        public static Atlas Gui;
    }

    public class BloomPoint : Component {
        public float Alpha;

        public BloomPoint(float alpha, float radius) : base(false, true) {
            Alpha = alpha;
        }
    }

    public class VertexLight : Component {
        public float Alpha;
        public bool InSolid;

        public VertexLight(Color color, float alpha, int startFade, int endFade) : base(false, true) {
            Alpha = alpha;
        }
    }

    public class WindMover : Component {
        public WindMover() : base(false, false) {
        }
    }

    public class TalkComponent : Component {
        public bool PlayerMustBeFacing = true;
        private readonly Rectangle bounds;
        private readonly Action<Player> onTalk;

        /// <summary>
        /// drawAt is ignored and, unlike the game, PlayerMustBeFacing is never checked and no talk
        /// prompt exists: a Talk press while the player overlaps bounds calls onTalk at once.
        /// </summary>
        public TalkComponent(Rectangle bounds, Vector2 drawAt, Action<Player> onTalk) : base(true, true) {
            this.bounds = bounds;
            this.onTalk = onTalk;
        }

        public override void Update() {
            Player player = Scene?.Tracker.GetEntity<Player>();
            if (player != null && Input.Talk.Pressed && new Hitbox(bounds.Width, bounds.Height, bounds.X, bounds.Y).Overlaps(Entity.Position, player.Collider, player.Position)) {
                onTalk(player);
            }
        }
    }

    public class NPC : Entity {
        public TalkComponent Talker;

        public NPC(Vector2 position) : base(position) {
        }

        public Session Session => SceneAs<Level>()?.Session;
    }

    [Pooled]
    public class Debris : Actor {
        private float life;

        public Debris() : base(Vector2.Zero) {
        }

        public Debris Init(Vector2 position, char tileType) {
            Position = position;
            life = 1f;
            return this;
        }

        /// <summary>
        /// Returns the debris unchanged, while the game's version sends it flying away from the
        /// point.
        /// </summary>
        public Debris BlastFrom(Vector2 from) => this;

        public override void Update() {
            base.Update();
            life -= Engine.DeltaTime;
            if (life <= 0f) {
                RemoveSelf();
            }
        }
    }

    public class Hahaha : Entity {
        public bool Enabled;

        public Hahaha(Vector2 position) : base(position) {
        }
    }

    public class DisperseImage : Entity {
        private float life = 1f;

        public DisperseImage(Vector2 position, Vector2 direction, Vector2 origin, Vector2 scale, MTexture texture) : base(position) {
        }

        public override void Update() {
            base.Update();
            life -= Engine.DeltaTime;
            if (life <= 0f) {
                RemoveSelf();
            }
        }
    }

    public class BadelineDummy : Entity {
        public Sprite Sprite = new Sprite(null, "");

        public BadelineDummy(Vector2 position) : base(position) {
            Add(Sprite);
        }
    }

    public static class TrailManager {
        /// <summary>
        /// Empty here, while the game adds an afterimage of the entity.
        /// </summary>
        public static void Add(Entity entity, Color color, float duration = 1f, bool frozenUpdate = false, bool useRawDeltaTime = false) {
        }
    }

    public class TheoCrystal {
        public static ParticleType P_Impact = new ParticleType();
    }

    public class HudRenderer : Renderer {
        public float BackgroundFade;
    }

    public class HiresSnow : Renderer {
    }

    public class SaveData {
        public class AssistsData {
            public bool Invincible;
        }

        public class AreaModeStats {
            public bool Completed;
        }

        public class AreaStats {
            public AreaModeStats[] Modes = { new AreaModeStats(), new AreaModeStats(), new AreaModeStats() };
        }

        public static SaveData Instance = new SaveData();
        public AssistsData Assists = new AssistsData();
        public List<AreaStats> Areas_Safe = new List<AreaStats> { new AreaStats() };
    }
}

namespace FMOD.Studio {
    public class EventInstance {
        public string Path;

        public EventInstance(string path) {
            Path = path;
        }
    }
}
