// The start: does the host's part. Loads the mod from the current folder, a map file, then plays
// the commands read from standard input, printing the log as it goes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

public static class Program {
    private const string Usage = "usage: wait N | hold KEY... N | press KEY | at X Y | state  (keys: left right up down jump dash grab talk pause esc confirm cancel)";

    /// <summary>
    /// Maps command words to the buttons Frames drives; left and right are absent because they only
    /// go through Input.MoveX, while up and down are menu buttons here and also feed MoveY in
    /// Frames.
    /// </summary>
    private static readonly Dictionary<string, VirtualButton> Buttons = new Dictionary<string, VirtualButton> {
        ["jump"] = Input.Jump, ["dash"] = Input.Dash, ["grab"] = Input.Grab, ["talk"] = Input.Talk,
        ["pause"] = Input.Pause, ["esc"] = Input.ESC, ["confirm"] = Input.MenuConfirm, ["cancel"] = Input.MenuCancel,
        ["up"] = Input.MenuUp, ["down"] = Input.MenuDown
    };

    /// <summary>
    /// Needs the map path, with room and mode optional; returns 1 when it is missing, otherwise 0
    /// once standard input ends.
    /// </summary>
    public static int Main(string[] args) {
        if (args.Length < 1) {
            Console.WriteLine("usage: dotnet run --project example -- MAP.json [ROOM] [MODE]");
            return 1;
        }
        Logger.OnLog = Console.WriteLine;
        Everest.LoadMod(Directory.GetCurrentDirectory());
        MapData map = MapData.Load(File.ReadAllText(args[0]));
        // The mode name is matched ignoring case, so "bside" gives AreaMode.BSide; an unknown name
        // makes Enum.Parse throw.
        AreaMode mode = args.Length > 2 ? Enum.Parse<AreaMode>(args[2], true) : AreaMode.Normal;
        // With only a map path the session counts as started from the beginning and sits in the
        // map's first room, which the Session constructor picks; a room argument clears that flag
        // and replaces the room below.
        Session session = new Session(new AreaKey(map.SID, mode), map) { StartedFromBeginning = args.Length < 2 };
        if (args.Length > 1) {
            session.Level = args[1];
        }
        // Sets Engine.Scene to a LevelLoader through the hook in LevelEnter.Go; the level itself
        // is built when that loader begins.
        LevelEnter.Go(session, false);
        string line;
        while ((line = Console.ReadLine()) != null) {
            // Commands are lowercased and split on runs of spaces, so "Hold  RIGHT 5" becomes
            // hold, right, 5.
            string[] words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) {
                continue;
            }
            if (!Run(words)) {
                Console.WriteLine(Usage);
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns false for an unknown command or bad arguments, which makes Main print the usage.
    /// </summary>
    private static bool Run(string[] words) {
        int count;
        switch (words[0]) {
            case "wait" when words.Length == 2 && int.TryParse(words[1], out count):
                Frames(count, new string[0]);
                return true;
            // The keys sit between the command and the frame count: "hold right jump 10" holds
            // right and jump for 10 frames, with jump pressed only on the first.
            case "hold" when words.Length > 2 && int.TryParse(words[^1], out count) && words[1..^1].All(Known):
                Frames(count, words[1..^1]);
                return true;
            case "press" when words.Length == 2 && Known(words[1]):
                Frames(1, words[1..]);
                return true;
            // Coordinates are room-relative, as PrintState prints them; with no level or player
            // nothing moves, yet the command still counts as valid.
            case "at" when words.Length == 3 && float.TryParse(words[1], out float x) && float.TryParse(words[2], out float y):
                if (Engine.Scene is Level level && level.Tracker.GetEntity<Player>() is Player player) {
                    player.Position = level.LevelOffset + new Vector2(x, y);
                    player.Speed = Vector2.Zero;
                }
                return true;
            case "state" when words.Length == 1:
                PrintState();
                return true;
        }
        return false;
    }

    private static bool Known(string key) => Buttons.ContainsKey(key) || key is "left" or "right";

    /// <summary>Runs frames holding the keys: buttons count as pressed on the first frame only.</summary>
    private static void Frames(int count, string[] keys) {
        for (int i = 0; i < count; i++) {
            // Right minus left: holding both gives 0 and holding only left gives -1; down and up
            // give MoveY the same way.
            Input.MoveX = (keys.Contains("right") ? 1 : 0) - (keys.Contains("left") ? 1 : 0);
            Input.MoveY = (keys.Contains("down") ? 1 : 0) - (keys.Contains("up") ? 1 : 0);
            foreach (KeyValuePair<string, VirtualButton> button in Buttons) {
                button.Value.Check = keys.Contains(button.Key);
                // Check stays on for every frame but Pressed is set only on frame 0, so a held
                // button counts as a single press.
                button.Value.Pressed = button.Value.Check && i == 0;
            }
            Engine.Frame();
        }
        // Releases the movement and every button's Check after the last frame; a count of zero or
        // less runs no frame and only does this.
        Input.MoveX = Input.MoveY = 0;
        foreach (VirtualButton button in Buttons.Values) {
            button.Check = false;
        }
    }

    private static void PrintState() {
        Scene scene = Engine.Scene;
        Console.WriteLine("scene: " + (scene?.GetType().Name ?? "none"));
        if (scene is Level level) {
            Console.WriteLine("room: " + level.Session.Level + (level.Paused ? " (paused)" : "") + (level.InCutscene ? " (cutscene)" : ""));
            Player player = level.Tracker.GetEntity<Player>();
            if (player != null) {
                Vector2 at = player.Position - level.LevelOffset;
                Console.WriteLine($"player: at {at.X:0},{at.Y:0} speed {player.Speed.X:0},{player.Speed.Y:0} state {player.StateMachine.State} dashes {player.Dashes} holding {player.Holding?.Entity.GetType().Name ?? "nothing"}");
            }
            Console.WriteLine("flags: " + string.Join(", ", level.Session.Flags));
        }
        if (scene != null) {
            // Every entity is listed, grouped by type name with the groups sorted by name, each
            // shown as its rounded position.
            foreach (IGrouping<string, Entity> group in scene.Entities.GroupBy(e => e.GetType().Name).OrderBy(g => g.Key)) {
                Console.WriteLine($"  {group.Key}: " + string.Join(" ", group.Select(e => $"({e.X:0},{e.Y:0})")));
            }
            // Only the last TextMenu in the entity list is described, so the one added most
            // recently wins.
            TextMenu menu = scene.Entities.OfType<TextMenu>().LastOrDefault();
            if (menu != null) {
                Console.WriteLine("menu: " + menu.Describe());
            }
            Console.WriteLine("hud: " + string.Join(" | ", ActiveFont.Drawn));
        }
    }
}
