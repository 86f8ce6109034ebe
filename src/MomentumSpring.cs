using System;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework.Graphics;
using System.Reflection;
using MonoMod;

namespace Celeste.Mod.SS2023Helper.Entities
{
    [Tracked(false)]
    [CustomEntity("SS2023/MomentumSpring")]
    public class MomentumSpring : Spring
    {
        /// <summary>
        /// Each spring keeps its own two values, so a second spring in the room does not shift them
        /// again in the same frame.
        /// </summary>
        private float currPlayerSpeedX = 0;
        private float prevPlayerSpeedX = 0;
        private Player player = null;
        private Level level = null;

        #region Additional Options
        /// <summary>
        /// The base sprite field and the clone method are private, so reflection is used to copy
        /// the custom animations into the spring's own sprite.
        /// </summary>
        private static readonly FieldInfo SpringSprite = typeof(Spring).GetField("sprite", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo SpriteCloneInto = typeof(Sprite).GetMethod("CloneInto", BindingFlags.Instance | BindingFlags.NonPublic);
        #endregion

        public MomentumSpring(Vector2 position, Orientations orientation, string spritePath) : base(position, orientation, true)
        {
            // Check if given sprite path is either empty or null
            if (string.IsNullOrWhiteSpace(spritePath))
            {
                // An empty or whitespace sprite path falls back to the vanilla spring art folder.
                spritePath = "objects/spring/";
            }

            // Check if the given sprite path ends in forward slash as needed
            if (!spritePath.EndsWith("/"))
            {
                spritePath += "/";
            }

            // Create a new custom sprite and add all the needed animations
            Sprite customSprite = new Sprite(GFX.Game, spritePath);
            customSprite.Add("idle", "", 0f);
            // Frame 2 repeats nine times, holding the compressed pose for 0.63 of the 0.07 second
            // frames before the spring releases.
            customSprite.Add("bounce", "", 0.07f, "idle", 0, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 3, 4, 5);
            customSprite.Add("disabled", "white", 0.07f);
            customSprite.Play("idle");
            // The origin sits at the bottom center so the rotation for wall orientations pivots at
            // the mounting point.
            customSprite.Origin.X = customSprite.Width / 2f;
            customSprite.Origin.Y = customSprite.Height;
            if (orientation == Orientations.WallLeft)
            {
                customSprite.Rotation = 1.570796f;
            }
            else if (orientation == Orientations.WallRight)
            {
                customSprite.Rotation = -1.570796f;
            }

            // If the value is null then use vanilla springs.
            // if not then we clone the custom sprite to give us more control.
            if (SpringSprite.GetValue(this) != null)
            {
                // Cloning into the existing sprite keeps the reference the base class already
                // holds, so its bounce and disabled logic drive the custom animations.
                SpriteCloneInto.Invoke(customSprite, new object[] { SpringSprite.GetValue(this) });
            }

        }

        public MomentumSpring(EntityData data, Vector2 offset) : this(data.Position + offset, data.Enum<Orientations>("orientation", Orientations.Floor), data.Attr("sprite", ""))
        { }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            player = Scene.Tracker.GetEntity<Player>();
            level = SceneAs<Level>();
        }

        public static void OnLoad()
        {
            On.Celeste.Spring.OnCollide += MomentumSpringCollideHook;
        }

        public static void OnUnload()
        {
            On.Celeste.Spring.OnCollide -= MomentumSpringCollideHook;
        }

        // Maintains the player's speed when using a momentum spring.
        private static void MomentumSpringCollideHook(On.Celeste.Spring.orig_OnCollide orig, Spring self, Player player)
        {
            // The hook sees every spring, so the exact type check limits the momentum behaviour to
            // this class and not subclasses.
            if (self.GetType() == typeof(MomentumSpring))
            {
                // Ignore the spring while the player is dream dashing.
                if (player.StateMachine.State == Player.StDreamDash)
                {
                    return;
                }

                // Get the X velocity so we can save it for later if we change it.
                float xVel = player.Speed.X;

                // Make sure the xVel is not 0 (default), if so use the previous value held from update.
                if (player.Speed.X == Vector2.Zero.X)
                {
                    // When speed is exactly zero at contact, the value from one frame before the
                    // previous update is used, since the collision may already have cleared it.
                    xVel = ((MomentumSpring)self).prevPlayerSpeedX;
                }

                // Set the player's X velocity before we do anything. This effect lets us maintain our X velocity even in the air, such as bouncing off the side of a spring.
                player.Speed.X = 0;

                // Invokes the original hook function. Which also determines the current direction speed after the jump.
                orig(self, player);

                // If the spring's direction is Up/Floor, retain the previous X velocity.
                if (self.Orientation == Orientations.Floor)
                {
                    player.Speed.X = xVel;
                }
                else if (self.Orientation == Orientations.WallLeft)
                { // If the spring is on the left wall, send the player to the right.
                    // Wall springs keep only the magnitude and force the direction away from the
                    // wall; for example a speed of -90 off a left wall becomes 90.
                    player.Speed.X = Math.Abs(xVel);
                }
                else { // If the spring is on the right wall, send the player to the left.
                    player.Speed.X = -Math.Abs(xVel);
                }

            }
            else
            {
                orig(self, player);
            }
        }

        public override void Update()
        {
            base.Update();
            if (player != null)
            {
                // Get the current player's X velocity held before anything can happen if the player bounces off the spring.
                prevPlayerSpeedX = currPlayerSpeedX;
                currPlayerSpeedX = player.Speed.X;
            }
            else
            {
                // The player may not exist when the spring is added, so it is looked up again
                // until found.
                player = level.Tracker.GetEntity<Player>();
            }
        }
    }
}
