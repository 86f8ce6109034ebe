/*
 * Shows a boss's hp as large text on the HUD layer, tinted by a public color that can be changed
 * from outside and then eases back to white.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.SS2023Helper.Entities {
    public class ForeBossHP : Entity {
        ForeBoss boss;
        Level level;
        public Color color;
        public ForeBossHP(ForeBoss boss) {
            this.boss = boss;
            Tag = Tags.HUD;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            color = Color.White;
        }

        public override void Update() {
            base.Update();
            // Each frame closes 10% of the remaining gap to white, so a color assigned elsewhere
            // fades out over a few dozen frames.
            if (color != Color.White)
                color = Color.Lerp(color, Color.White, 0.1f);
        }

        public override void Render() {
            base.Render();
            // The text is centred on (1750, 1000) in HUD space, near the bottom-right corner, at
            // double scale.
            ActiveFont.Draw(boss.hp.ToString(), new Vector2(1750, 1000), new Vector2(0.5f), Vector2.One * 2f, color);
        }
    }
}
