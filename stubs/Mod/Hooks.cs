// Stand-in for the host's hook library (MonoMod's On.Celeste events): each hooked method runs its chain, last hook outermost.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace On.Celeste {
    /// <summary>
    /// Records hooks added to each event in a list and runs them only when a Run method is called
    /// with the body to wrap, whereas MonoMod detours the game method as soon as a hook is added.
    /// Compose wraps the body in each hook in adding order, over a snapshot of the list, so the
    /// last hook added is called first.
    /// </summary>
    internal static class Chain {
        internal static TOrig Compose<TOrig, THook>(List<THook> hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) {
            foreach (THook hook in hooks.ToArray()) {
                body = wrap(hook, body);
            }
            return body;
        }
    }

    public static class Level {
        public delegate void orig_LoadLevel(global::Celeste.Level self, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, global::Celeste.Level self, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader);
        private static readonly List<hook_LoadLevel> loadLevel = new List<hook_LoadLevel>();

        public static event hook_LoadLevel LoadLevel { add => loadLevel.Add(value); remove => loadLevel.Remove(value); }

        internal static void Run(orig_LoadLevel body, global::Celeste.Level self, global::Celeste.Player.IntroTypes intro, bool fromLoader) {
            Chain.Compose(loadLevel, body, (h, o) => (s, i, f) => h(o, s, i, f))(self, intro, fromLoader);
        }
    }

    public static class LevelEnter {
        public delegate void orig_Go(global::Celeste.Session session, bool fromSaveData);
        public delegate void hook_Go(orig_Go orig, global::Celeste.Session session, bool fromSaveData);
        private static readonly List<hook_Go> go = new List<hook_Go>();

        public static event hook_Go Go { add => go.Add(value); remove => go.Remove(value); }

        internal static void Run(orig_Go body, global::Celeste.Session session, bool fromSaveData) {
            Chain.Compose(go, body, (h, o) => (s, f) => h(o, s, f))(session, fromSaveData);
        }
    }

    public static class Player {
        public delegate global::Celeste.PlayerDeadBody orig_Die(global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate global::Celeste.PlayerDeadBody hook_Die(orig_Die orig, global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate bool orig_Pickup(global::Celeste.Player self, global::Celeste.Holdable pickup);
        public delegate bool hook_Pickup(orig_Pickup orig, global::Celeste.Player self, global::Celeste.Holdable pickup);
        public delegate void orig_Update(global::Celeste.Player self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.Player self);
        private static readonly List<hook_Die> die = new List<hook_Die>();
        private static readonly List<hook_Pickup> pickup = new List<hook_Pickup>();
        private static readonly List<hook_Update> update = new List<hook_Update>();

        public static event hook_Die Die { add => die.Add(value); remove => die.Remove(value); }
        public static event hook_Pickup Pickup { add => pickup.Add(value); remove => pickup.Remove(value); }
        public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }

        internal static global::Celeste.PlayerDeadBody RunDie(orig_Die body, global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
            return Chain.Compose(die, body, (h, o) => (s, d, e, r) => h(o, s, d, e, r))(self, direction, evenIfInvincible, registerDeathInStats);
        }

        internal static bool RunPickup(orig_Pickup body, global::Celeste.Player self, global::Celeste.Holdable holdable) {
            return Chain.Compose(pickup, body, (h, o) => (s, p) => h(o, s, p))(self, holdable);
        }

        internal static void Run(orig_Update body, global::Celeste.Player self) {
            Chain.Compose(update, body, (h, o) => s => h(o, s))(self);
        }
    }

    public static class Spring {
        public delegate void orig_OnCollide(global::Celeste.Spring self, global::Celeste.Player player);
        public delegate void hook_OnCollide(orig_OnCollide orig, global::Celeste.Spring self, global::Celeste.Player player);
        private static readonly List<hook_OnCollide> onCollide = new List<hook_OnCollide>();

        public static event hook_OnCollide OnCollide { add => onCollide.Add(value); remove => onCollide.Remove(value); }

        internal static void Run(orig_OnCollide body, global::Celeste.Spring self, global::Celeste.Player player) {
            Chain.Compose(onCollide, body, (h, o) => (s, p) => h(o, s, p))(self, player);
        }
    }
}
