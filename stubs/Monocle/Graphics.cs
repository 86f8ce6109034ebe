// Stand-in for the host engine (Monocle): atlases of PNG files, images, animated sprites and the sprite XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    /// <summary>
    /// Keeps only each texture's path and size, read from PNG files on disk. Sprites are built from
    /// an XML file, and their animations step through frames by elapsed time. Drawing calls do
    /// nothing.
    /// </summary>
    public class MTexture {
        public string AtlasPath;
        public int Width;
        public int Height;

        public MTexture(string path, int width, int height) {
            AtlasPath = path;
            Width = width;
            Height = height;
        }
    }

    public class Atlas {
        private readonly Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every PNG under the folder; the key is its path without extension, its size read from the header.</summary>
        public Atlas(string directory) {
            if (!Directory.Exists(directory)) {
                return;
            }
            foreach (string file in Directory.GetFiles(directory, "*.png", SearchOption.AllDirectories)) {
                // Bytes 16 to 23 of a PNG file hold the IHDR width and height, each a big-endian
                // 32-bit number, which ReadInt puts together. No pixels are loaded, unlike
                // Monocle's Atlas, which reads packed atlas images.
                byte[] header = new byte[24];
                using (FileStream stream = File.OpenRead(file)) {
                    stream.ReadExactly(header, 0, 24);
                }
                string key = Path.ChangeExtension(Path.GetRelativePath(directory, file), null).Replace('\\', '/');
                textures[key] = new MTexture(key, ReadInt(header, 16), ReadInt(header, 20));
            }
        }

        private static int ReadInt(byte[] bytes, int at) => (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];

        public MTexture this[string key] {
            get {
                if (textures.TryGetValue(key, out MTexture texture)) {
                    return texture;
                }
                Logger.Log("GFX", "missing texture " + key);
                return new MTexture(key, 0, 0);
            }
        }

        /// <summary>The textures named key followed by digits, in number order.</summary>
        public List<MTexture> GetAtlasSubtextures(string key) {
            Regex frame = new Regex("^" + Regex.Escape(key) + "(\\d+)$", RegexOptions.IgnoreCase);
            return textures.Values.Select(t => (t, m: frame.Match(t.AtlasPath))).Where(x => x.m.Success)
                .OrderBy(x => int.Parse(x.m.Groups[1].Value)).Select(x => x.t).ToList();
        }
    }

    public class GraphicsComponent : Component {
        public Vector2 Position;
        public Vector2 Origin;
        public Vector2 Scale = Vector2.One;
        public float Rotation;
        public bool FlipX;
        private Color color = Color.White;

        public GraphicsComponent(bool active) : base(active, true) {
        }

        public Color Color => color;

        public void SetColor(Color color) {
            this.color = color;
        }
    }

    public class Image : GraphicsComponent {
        public MTexture Texture;

        public Image(MTexture texture) : base(false) {
            Texture = texture;
        }

        public virtual float Width => Texture?.Width ?? 0;
        public virtual float Height => Texture?.Height ?? 0;

        public void CenterOrigin() {
            Origin = new Vector2(Width / 2f, Height / 2f);
        }
    }

    public class Sprite : Image {
        public class Animation {
            public float Delay;
            public MTexture[] Frames;
            public string Goto;
        }

        public string CurrentAnimationID = "";
        public int CurrentAnimationFrame;
        private Atlas atlas;
        private string path;
        private Dictionary<string, Animation> animations = new Dictionary<string, Animation>(StringComparer.OrdinalIgnoreCase);
        private float animationTimer;

        public Sprite(Atlas atlas, string path) : base(null) {
            Active = true;
            this.atlas = atlas;
            this.path = path;
        }

        public override float Width => animations.Values.SelectMany(a => a.Frames).FirstOrDefault()?.Width ?? 0;
        public override float Height => animations.Values.SelectMany(a => a.Frames).FirstOrDefault()?.Height ?? 0;

        public void Add(string id, string path, float delay) {
            animations[id] = new Animation { Delay = delay, Frames = atlas?.GetAtlasSubtextures(this.path + path).ToArray() ?? new MTexture[0] };
        }

        public void Add(string id, string path, float delay, string into, params int[] frames) {
            List<MTexture> all = atlas?.GetAtlasSubtextures(this.path + path) ?? new List<MTexture>();
            animations[id] = new Animation { Delay = delay, Goto = into, Frames = frames.Where(f => f < all.Count).Select(f => all[f]).ToArray() };
        }

        internal void AddAnim(string id, string path, float delay, string into, int[] frames) {
            if (frames == null) {
                Add(id, path, delay);
                animations[id].Goto = into;
            } else {
                Add(id, path, delay, into, frames);
            }
        }

        /// <summary>
        /// randomizeFrame is ignored here, while Monocle starts at a random frame when it is true.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false) {
            if (!animations.TryGetValue(id, out Animation animation)) {
                throw new Exception("No Animation defined for ID: " + id);
            }
            if (CurrentAnimationID != id || restart) {
                CurrentAnimationID = id;
                CurrentAnimationFrame = 0;
                animationTimer = 0f;
                Texture = animation.Frames.FirstOrDefault();
            }
        }

        public MTexture GetFrame(string animation, int frame) {
            return animations[animation].Frames[frame];
        }

        public override void Update() {
            if (!animations.TryGetValue(CurrentAnimationID, out Animation animation) || animation.Delay <= 0f) {
                return;
            }
            animationTimer += Engine.DeltaTime;
            if (animationTimer < animation.Delay) {
                return;
            }
            animationTimer -= animation.Delay;
            if (CurrentAnimationFrame + 1 < animation.Frames.Length) {
                Texture = animation.Frames[++CurrentAnimationFrame];
            } else if (animation.Goto != null) {
                Play(animation.Goto, true);
            }
        }

        private void CloneInto(Sprite target) {
            target.atlas = atlas;
            target.path = path;
            target.animations = new Dictionary<string, Animation>(animations, StringComparer.OrdinalIgnoreCase);
            target.Position = Position;
            target.Origin = Origin;
            target.Scale = Scale;
            target.Rotation = Rotation;
            target.SetColor(Color);
            target.CurrentAnimationID = "";
            if (CurrentAnimationID != "") {
                target.Play(CurrentAnimationID);
            }
        }

        internal Sprite CreateClone() {
            Sprite sprite = new Sprite(atlas, path);
            CloneInto(sprite);
            return sprite;
        }
    }

    public class SpriteBank {
        private readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads the sprite XML from the loaded mod's folder.</summary>
        public SpriteBank(Atlas atlas, string xmlPath) {
            XmlDocument xml = new XmlDocument();
            // The XML is read from the mod folder on disk, not through the game's content loader
            // as in Monocle.
            xml.Load(Path.Combine(Everest.ModDirectory, xmlPath));
            foreach (XmlElement element in xml.DocumentElement.ChildNodes.OfType<XmlElement>()) {
                Sprite sprite = new Sprite(atlas, element.GetAttribute("path"));
                foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>()) {
                    string id = child.GetAttribute("id");
                    float delay = child.HasAttribute("delay") ? float.Parse(child.GetAttribute("delay"), CultureInfo.InvariantCulture) : 0f;
                    int[] frames = child.HasAttribute("frames") ? ParseFrames(child.GetAttribute("frames")) : null;
                    switch (child.Name) {
                        case "Loop":
                            sprite.AddAnim(id, child.GetAttribute("path"), delay, id, frames);
                            break;
                        case "Anim":
                            sprite.AddAnim(id, child.GetAttribute("path"), delay, child.HasAttribute("goto") ? child.GetAttribute("goto") : null, frames);
                            break;
                        case "Center":
                            sprite.Origin = new Vector2(sprite.Width / 2f, sprite.Height / 2f);
                            break;
                        case "Justify":
                            sprite.Origin = new Vector2(sprite.Width * Attr(child, "x"), sprite.Height * Attr(child, "y"));
                            break;
                        case "Origin":
                            sprite.Origin = new Vector2(Attr(child, "x"), Attr(child, "y"));
                            break;
                    }
                }
                if (element.HasAttribute("start")) {
                    sprite.Play(element.GetAttribute("start"));
                }
                sprites[element.Name] = sprite;
            }
        }

        private static float Attr(XmlElement element, string name) {
            return element.HasAttribute(name) ? float.Parse(element.GetAttribute(name), CultureInfo.InvariantCulture) : 0f;
        }

        private static int[] ParseFrames(string text) {
            List<int> frames = new List<int>();
            foreach (string part in text.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                string[] range = part.Split('-');
                int from = int.Parse(range[0]), to = range.Length > 1 ? int.Parse(range[1]) : from;
                for (int i = from; i <= to; i++) {
                    frames.Add(i);
                }
            }
            return frames.ToArray();
        }

        public Sprite Create(string id) {
            if (!sprites.TryGetValue(id, out Sprite sprite)) {
                throw new Exception("Missing sprite: " + id);
            }
            return sprite.CreateClone();
        }
    }

    public class ParticleType {
        public enum ColorModes { Static, Blink }
        public enum FadeModes { None, Linear, Late, InAndOut }
        public enum RotationModes { None, Random, SameAsDirection }

        public MTexture Source;
        public Color Color;
        public Color Color2;
        public ColorModes ColorMode;
        public FadeModes FadeMode;
        public RotationModes RotationMode;
        public float Size;
        public float SizeRange;
        public float LifeMin;
        public float LifeMax;
        public float SpeedMin;
        public float SpeedMax;
        public float DirectionRange;
    }

    public static class Draw {
        /// <summary>Nothing is drawn: the stand-in has no graphics device.</summary>
        public class Batch {
            public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformMatrix) {
            }

            public void End() {
            }
        }

        public static Batch SpriteBatch = new Batch();

        public static void Rect(float x, float y, float width, float height, Color color) {
        }

        public static void Line(Vector2 start, Vector2 end, Color color, float thickness) {
        }
    }
}
