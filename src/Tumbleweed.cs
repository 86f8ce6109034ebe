/*
 * Tumbleweeds enter from the upper right of the camera, bounce along the ground and break when
 * they touch the player, hurting them unless the player is dash attacking. TumbleweedManager
 * starts spawning once the player first moves. It adds one every 10 seconds while fewer than 5
 * exist, and once a set session flag is found it breaks them all and removes itself. Each
 * tumbleweed also breaks when it loses most of its horizontal speed or leaves the camera's
 * vertical range.
 */
using System;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities;

[Tracked]
public class Tumbleweed : Actor {
    private Vector2 Speed;
    private Image image;
    private Level level;

    public Tumbleweed() : base(Vector2.Zero) {
        Depth = -12500;
        Add(image = new Image(GFX.Game["objects/tumbleweed/SS2023/galvevo/tumbleweed"]));
        image.CenterOrigin();
        Collider = new Hitbox(26f, 26f, -13f, -13f);
        Add(new PlayerCollider(OnHitPlayer, Collider));
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        level = SceneAs<Level>();
        Player entity = level.Tracker.GetEntity<Player>();
        // It only appears while the player's right edge is more than 64 units short of the level's
        // right bound; otherwise it removes itself at once.
        if (entity != null && entity.Right < level.Bounds.Right - 64) {
            Collidable = Visible = true;
            X = level.Camera.Right + 20;
            Y = level.Camera.Top + 20;
        } else {
            RemoveSelf();
        }
        Speed.X = -50;
    }

    private void OnHitPlayer(Player player) {
        if (!(player is null) && !player.DashAttacking) {
            SS2023Module.PlayerTakesDamage(Calc.SafeNormalize(player.Center - Position));
        }
        Destroy();
    }

    public override void Update() {
        base.Update();
        // The spin follows horizontal speed: at -50 it turns -2.5 radians per second.
        image.Rotation += Speed.X * 0.05f * Engine.DeltaTime;

        float gravity = 100f;
        // Gravity is halved near the top of a bounce, and falling speed approaches 80.
        if (Math.Abs(Speed.Y) <= 30f) {
            gravity *= 0.5f;
        }
        if (!base.OnGround()) {
            Speed.Y = Calc.Approach(Speed.Y, 80f, gravity * Engine.DeltaTime);
        } else {
            // Each grounded frame slows it by 1 toward zero; it breaks once under 5.
            Speed.X = Calc.Approach(Speed.X, 0f, 1f);
        }

        // Only leaving the camera vertically counts here; slowing under 5 also breaks it.
        if (OutOfBounds() || Math.Abs(Speed.X) < 5f) {
            Destroy();
        }

        MoveH(Speed.X * Engine.DeltaTime, onCollideH);
        MoveV(Speed.Y * Engine.DeltaTime, onCollideV);
    }

    private bool OutOfBounds() {
        return Top > level.Camera.Bottom || Bottom < level.Camera.Top;
    }

    private void onCollideH(CollisionData data) {
        Audio.Play("event:/galvevo/SS2023/SFX/weedBounce", Position);
        // A wall reverses and halves horizontal speed, so -50 becomes 25.
        Speed.X *= -0.5f;
    }

    private void onCollideV(CollisionData data) {
        Audio.Play("event:/galvevo/SS2023/SFX/weedBounce", Position);
        // A bounce keeps 80% of vertical speed: landing at 80 leaves at -64.
        Speed.Y *= -0.8f;
    }

    public static ParticleType P_Destroy1 = new ParticleType {
        Color = "422813".HexToColor(),
        Size = 1f,
        FadeMode = ParticleType.FadeModes.Late,
        SpeedMin = 15f,
        SpeedMax = 30f,
        DirectionRange = (float) Math.PI / 3f,
        LifeMin = 0.3f,
        LifeMax = 0.6f,
    };
    public static ParticleType P_Destroy2 = new ParticleType {
        Color = "2d1a0b".HexToColor(),
        Size = 1f,
        FadeMode = ParticleType.FadeModes.Late,
        SpeedMin = 15f,
        SpeedMax = 30f,
        DirectionRange = (float) Math.PI / 3f,
        LifeMin = 0.3f,
        LifeMax = 0.6f,
    };

    public void Destroy() {
        Visible = false;
        Audio.Play("event:/galvevo/SS2023/SFX/weedDie", Position);
        // Five random angles each emit 5 particles of both colors, 50 in all, starting 8 units out
        // along that angle and moving along it.
        for (int i = 0; i < 5; i++) {
            float angle = Calc.NextAngle(Calc.Random);
            level.Particles.Emit(P_Destroy1, 5, Position + Calc.AngleToVector(angle, 8f), Vector2.One * 10f, angle);
            level.Particles.Emit(P_Destroy2, 5, Position + Calc.AngleToVector(angle, 8f), Vector2.One * 10f, angle);
        }
        RemoveSelf();
    }
}

[Tracked(false)]
[CustomEntity("SS2023/TumbleweedManager")]
public class TumbleweedManager : Entity {
    private float cooldownTimer = 0f;
    private bool moved = false;

    public override void Update() {
        base.Update();

        Player player = Scene.Tracker.GetEntity<Player>();
        if (player != null && player.Speed != Vector2.Zero) {
            moved = true;
        }

        if (moved) {
            // The cooldown only runs after the first movement; with 5 live tumbleweeds, a finished
            // cooldown waits until one breaks.
            if (cooldownTimer <= 0f && Scene.Tracker.GetEntities<Tumbleweed>().Count < 5) {
                Scene.Add(new Tumbleweed());
                cooldownTimer = 10;
            }
            else if (cooldownTimer > 0) {
                cooldownTimer -= Engine.DeltaTime;
            }
        }

        if (SceneAs<Level>().Session.GetFlag("c-02_desert_end")) {
            foreach (Tumbleweed weed in Scene.Tracker.GetEntities<Tumbleweed>()) {
                weed.Destroy();
            }
            RemoveSelf();
        }
    }
}
