/*
 * A stationary 48 by 48 enemy whose death is stored in a session flag keyed by its entity ID, so
 * it stays gone on reload. When it dies it shrinks every VineWall whose tag is among its own
 * comma-separated tags.
 */
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities;

[Tracked(false)]
[CustomEntity("SS2023/VinePlant")]
public class VinePlant : CollidableEnemy {
    private EntityID eid;
    private List<string> tags = new List<string>();

    public VinePlant(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset, 48, 48, 5, "vinePlant", true, false, false) {
        eid = id;
        string[] splits = data.Attr("tags", "").Split(',');
        foreach (string t in splits) {
            tags.Add(t);
        }
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        Session session = SceneAs<Level>().Session;
        // A plant killed earlier removes itself here.
        if (session.GetFlag($"vinePlant_gone_{eid}")) {
            RemoveSelf();
        }
        init();
    }

    public override void Die() {
        base.Die();
        SceneAs<Level>().Session.SetFlag($"vinePlant_gone_{eid}");
        attackable = false;
        Audio.Play("event:/game/05_mirror_temple/seeker_death", Position);
        Add(new DeathEffect(Color.DarkOliveGreen, Center - Position) {
            OnEnd = delegate { RemoveSelf(); }
        });
        sprite.Visible = false;
        Depth = -1000000;
        AllowPushing = false;
        foreach (VineWall w in Scene.Tracker.GetEntities<VineWall>()) {
            // The length check keeps untagged walls from matching the empty tag left by an empty
            // or trailing-comma attribute.
            if (tags.Contains(w.tag) && w.tag.Length > 0) {
                w.RemoveVine();
            }
        }
    }
}
