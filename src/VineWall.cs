/*
 * A vine wall that keeps a 16 by 64 invisible barrier centered on its position until a VinePlant
 * with a matching tag dies or its own session flag is set. It then removes the barrier, plays its
 * shrink animation and records in the session that it is gone.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities;

[Tracked(false)]
[CustomEntity("SS2023/VineWall")]
public class VineWall : Entity {
    private Sprite sprite;
    private EntityID eid;
    private InvisibleBarrier barrier;
    private BloomPoint bloom;
    private VertexLight light;
    private string flag;
    private Level level;
    private bool removed = false;

    public VineWall(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset) {
        flag = data.Attr("flag", "");
        Add(sprite = SS2023Module.SpriteBank.Create("vineWall"));
        sprite.Play("idle");
        Visible = true;
        tag = data.Attr("tag", "");
        Depth = -9999;
        eid = id;
    }

    public string tag { get; }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        level = SceneAs<Level>();
        Session session = level.Session;
        // Once the wall is gone, no barrier is created on reload, though the light and bloom below
        // are still added.
        if (session.GetFlag($"vineWall_gone_{eid}")) {
            RemoveSelf();
        }
        else {
            scene.Add(barrier = new InvisibleBarrier(Position + new Vector2(-8, -32), 16, 64));
        }
        Add(light = new VertexLight(Color.White, 1f, 32, 32));
        light.InSolid = true;
        Add(bloom = new BloomPoint(1f, 16f));
    }

    public override void Update() {
        base.Update();
        // removed makes the flag trigger fire only once.
        if (flag.Length > 0 && level.Session.GetFlag(flag) && !removed) {
            RemoveVine();
            removed = true;
        }
    }

    public void RemoveVine() {
        level.Session.SetFlag($"vineWall_gone_{eid}");
        barrier.RemoveSelf();
        sprite.Play("shrink");
    }
}
