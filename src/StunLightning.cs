/*
 * A timed lightning strike spawned for an enemy: Start places it, then its sequence waits, snaps
 * over the player unless told not to, plays spawn, strike and finish animations and removes
 * itself. Only during the 0.2 s strike window does touching it launch the player upward and block
 * dashing for 0.6 s while their sideways speed is damped. Destroyed lets other code see that the
 * strike has ended.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.SS2023Helper.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.SS2023Helper.Entities
{
    [Tracked(false)]
    public class StunLightning : Entity
    {
        private Sprite sprite;
        private bool started;
        private CollidableEnemy owner;
        private bool manualPosition;
        public float moveTime;
        private bool ignoreAttackable;
        public bool Destroyed = false;
        public StunLightning(CollidableEnemy enemy)
        {
            owner = enemy;
            // 64 wide and 80 tall, starting 8 pixels below the entity's position.
            Collider = new Hitbox(64, 80f, 0f, 8f);
            Add(new PlayerCollider(this.OnPlayer, this.Collider, null));
            Add(sprite = SS2023Module.SpriteBank.Create("stunLightning"));
            Visible = true;
            Depth = -10000;
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
        }

        public override void Update()
        {
            base.Update();
            // This reduces to: not visible, and either the owner is no longer attackable or
            // attackability is ignored.
            if (!(owner.attackable || ignoreAttackable || Visible) || (ignoreAttackable && !Visible))
            {
                Destroyed = true;
                RemoveSelf();
            }
        }

        public void Start(Vector2 target, bool manual = false, float moveTime = 1f, bool ignoreAttackable = false)
        {
            // Centers the 64-wide box horizontally on target and places its top 40 above it.
            Position.X = target.X - 32;
            Position.Y = target.Y - 40;
            manualPosition = manual;
            this.moveTime = moveTime;
            this.ignoreAttackable = ignoreAttackable;
            Add(new Coroutine(Sequence()));
        }

        private IEnumerator Sequence()
        {
            yield return moveTime;
            Player player = Scene.Tracker.GetEntity<Player>();
            // Unless manual, the strike moves over the player's position as the wait ends rather
            // than staying where Start aimed it; a player at (200, 300) gives (168, 228).
            if (player != null && !manualPosition)
            {
                Position.X = player.Position.X - 32;
                Position.Y = player.Position.Y - 72;
            }
            Visible = true;
            sprite.Play("spawn", false, false);
            Audio.Play("event:/galvevo/SS2023/SFX/summon", Position);
            yield return 1f;
            sprite.Play("start", false, false);
            Audio.Play("event:/galvevo/SS2023/SFX/vine", Position);
            SceneAs<Level>().Shake();
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Short);
            // Only the 0.2 s between these two flag changes counts as a hit; the whole strike
            // lasts moveTime plus 1.95 s.
            started = true;
            yield return 0.2f;
            sprite.Play("idle", false, false);
            started = false;
            yield return 0.5f;
            sprite.Play("finish", false, false);
            yield return 0.25f;
            Destroyed = true;
            Visible = false;
            RemoveSelf();
        }

        public void OnPlayer(Player player)
        {
            if (started && player != null)
            {
                player.Speed.Y = -500f;

                DynData<Player> playerData = new DynData<Player>(player);

                // Sets the player's private dash cooldown by name through DynData, blocking dashes
                // for 0.6 s.
                playerData.Set<float>("dashCooldownTimer", 0.6f);

                Add(new Coroutine(HitRoutine(player, playerData)));
            }
        }

        private IEnumerator HitRoutine(Player player, DynData<Player> playerData)
        {
            if (player != null)
            {
                // Each frame until that cooldown runs out, forces the falling animation and keeps
                // 30% of the horizontal speed, so 200 becomes 60, then 18.
                while (playerData.Get<float>("dashCooldownTimer") > 0f)
                {
                    player.Sprite.Play("bigFall", false, false);
                    player.Speed.X *= 0.3f;
                    yield return null;
                }
            }
            yield return null;
        }
    }
}
