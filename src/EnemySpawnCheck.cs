/*
 * Watches the room for tracked CollidableEnemy entities and, the first frame none are left, plays
 * a jingle, removes every VineWall's vines and sets the optional session flag. The removed field
 * makes this happen only once. If the room never held tracked enemies, it fires on the first
 * update.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using Celeste.Mod.Entities;

namespace Celeste.Mod.SS2023Helper.Entities
{
    [Tracked(false)]
    [CustomEntity("SS2023/EnemySpawnCheck")]
    public class EnemySpawnCheck : Entity
    {
        private bool removed;
        private string flag;

        public EnemySpawnCheck(EntityData data, Vector2 offset)
        {
            flag = data.Attr("flag", "");
        }

        public override void Update()
        {
            base.Update();
            if (!removed)
            {
                if (Scene.Tracker.GetEntities<CollidableEnemy>().Count == 0)
                {
                    Audio.Play("event:/new_content/game/10_farewell/pico8_flag");
                    foreach (VineWall entity in Scene.Tracker.GetEntities<VineWall>())
                    {
                        entity.RemoveVine();
                    }
                    removed = true;
                    // A missing, empty or whitespace-only flag attribute skips setting a flag.
                    if (!String.IsNullOrWhiteSpace(flag))
                    {
                        SceneAs<Level>().Session.SetFlag(flag);
                    }
                }
            }
        }
    }

}
