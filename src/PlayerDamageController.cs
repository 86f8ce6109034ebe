/*
 * Tracks the player's hit points as a global entity, so it survives room changes, and turns each
 * accepted hit into lost health, screen feedback and either a knock-back with a blinking grace
 * period or death. takeDamage is the entry point; it gates hits on a one-second cooldown that
 * Update counts down, and the two coroutines it starts run on this entity rather than on the
 * player. Health is copied once from the module's health bar at construction, and each hit also
 * removes the same number of icons from that bar.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.SS2023Helper.Entities
{
    [Tracked(false)]
    public class PlayerDamageController : Entity
    {
        /// <summary>
        /// Seconds left before another hit is accepted; takeDamage sets it to 1 and Update lowers
        /// it each frame, so it may end slightly below zero.
        /// </summary>
        private float damageCooldown = 0f;
        public int health;
        public PlayerDamageController()
        {
            AddTag(Tags.Global);
            health = SS2023Module.playerHealth.health;
        }

        public void takeDamage(Vector2 damagePos, int amount = 1)
        {
            if (this.damageCooldown <= 0 && !SaveData.Instance.Assists.Invincible)
            {
                Level level = SceneAs<Level>();
                if (!level.InCutscene)
                {
                    damageCooldown = 1f;
                    // Health is lowered before the player lookup below, so a hit counts even when
                    // no player is found, while the HUD icons are only removed when one is.
                    health -= amount;

                    //Set flag
                    if (!level.Session.GetFlag("SS2023_galvevo_damageFlag"))
                    {
                        level.Session.SetFlag("SS2023_galvevo_damageFlag", true);
                        // The hint only appears in rooms whose name starts with "a-0", and only on
                        // the first hit of the session, since the flag guards it.
                        if (level.Session.Level.StartsWith("a-0"))
                        {
                            level.Add(new MiniTextbox("SS2023_galvevo_spike2"));
                        }
                    }
                    //Visuals
                    level.Shake();
                    Input.Rumble(RumbleStrength.Strong, RumbleLength.Long);
                    level.Flash(Color.Red * 0.3f);
                    Player player = level.Tracker.GetEntity<Player>();
                    if (player != null)
                    {
                        //player stagger from HollowKnight
                        if (this.health > 0)
                        {
                            Audio.Play("event:/char/madeline/predeath");
                            Add(new Coroutine(PlayerStaggerCoroutine(player, damagePos)));
                            Add(new Coroutine(PlayerInvulnerableCoroutine(player)));
                        }
                        else
                        {
                            player.Die(damagePos);
                        }
                        if (SS2023Module.playerHealth != null)
                        {
                            // One icon per point of damage, so an amount of 2 removes the last two
                            // icons.
                            for (int hc = 0; hc < amount; hc++)
                            {
                                SS2023Module.playerHealth.DecreaseHealth();
                            }
                        }
                        else { Logger.Log("SS2023GALVEVOMAP", "HP not initialized"); }

                    }
                }
            }
        }
        private IEnumerator PlayerStaggerCoroutine(Player player, Vector2 bounce)
        {
            // A zero vector skips the knock-back entirely; otherwise only the sign of bounce.X is
            // used.
            if(bounce != Vector2.Zero)
            {
                Celeste.Freeze(0.05f);
                yield return null;
                Vector2 from = player.Position;
                // Pushes the player 20 pixels sideways and 5 up; from (100, 50) with bounce.X of
                // -3 the target is (80, 45), and any bounce.X of 0 or more pushes right.
                Vector2 to = new Vector2(from.X + (bounce.X < 0 ? -1 : 1) * 20f, from.Y - 5f);
                Tween shakeTween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeOut, 0.2f, start: true);
                Add(shakeTween);
                shakeTween.OnUpdate = (Tween t) =>
                {
                    Vector2 position = from + (to - from) * t.Eased;
                    player.MoveToX(position.X);
                    player.MoveToY(position.Y);
                    player.Sprite.Rotation = (float)(Math.Floor(t.Eased * 4) * (Math.PI * 2));
                };
                yield return shakeTween.Duration;
                shakeTween.Stop();
            }
        }
        private IEnumerator PlayerInvulnerableCoroutine(Player player)
        {
            int times = 2;
            // Lasts as long as damageCooldown, which takeDamage has just set to 1, so the blinking
            // spans the time new hits are ignored.
            Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeOut, damageCooldown, start: true);
            Add(tween);

            tween.OnUpdate = (Tween t) =>
            {
                // Every 0.02 s the counter advances: two visible steps, then one hidden step,
                // after which it resets to 2.
                if (Scene.OnInterval(0.02f))
                {
                    if (times <= 0)
                    {
                        player.Sprite.Visible = false;
                        player.Hair.Visible = false;
                        times = 2;
                    }
                    else
                    {
                        player.Sprite.Visible = true;
                        player.Hair.Visible = true;
                        times--;
                    }
                }
            };

            yield return tween.Duration;
            tween.Stop();
            // Visibility is restored here in case the tween ended on a hidden step.
            player.Sprite.Visible = true;
            player.Hair.Visible = true;
        }

        public override void Update()
        {
            base.Update();
            if (this.damageCooldown > 0)
                this.damageCooldown -= Engine.DeltaTime;
        }
    }
}
