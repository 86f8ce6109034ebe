namespace Celeste.Mod.SS2023Helper.Entities {
    public class CS_DesertEnd : CS_DialogCutscene {
        public CS_DesertEnd() : base("SS2023_galvevo_desert_end", "ss2023_fore_cutscene_4") {
        }

        public override void OnEnd(Level level) {
            base.OnEnd(level);
            // TumbleweedManager waits for this flag to clear the weeds.
            level.Session.SetFlag("c-02_desert_end", true);
        }
    }
}
