/*
 * Checks the module's hooks in play: health and the on-screen icons, deaths turned into hits, the
 * pause-menu button in d-boss, the opening vignette, a seeker barrier with a held JellyTheo, and
 * momentum springs. The tests call SS2023Module's static entry points directly and judge results
 * by health, icon and menu counts and by Logger lines. One test unloads the module and reloads it
 * in a finally block, because the mod is loaded only once for the whole run and later tests depend
 * on its hooks.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.SS2023Helper;
using Celeste.Mod.SS2023Helper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using static SS2023Helper.Tests.Host;

namespace SS2023Helper.Tests {
    public class ModuleTests {
        /// <summary>
        /// Matches by type name, so any entity type named StrawberryIcon is counted.
        /// </summary>
        private static int Icons => Engine.Scene.Entities.Count(e => e.GetType().Name == "StrawberryIcon");

        [Fact]
        public void LoadingAttachesTheHooksAndBuildsBothBanksUnloadingDetachesThem() {
            // The banks are checked before any Start because the host loaded the mod in its static
            // constructor.
            Assert.Equal("idle", SS2023Module.SpriteBank.Create("botBomber").CurrentAnimationID);
            Assert.NotNull(SS2023Module.GuiBank.Create("strawberryIcon"));
            Start(room: "d-boss");
            Assert.Equal(3, Icons);
            // With health left, a death becomes a hit, taking health from 3 to 2.
            ThePlayer.Die(Vector2.UnitX);
            Assert.Equal(2, Health);
            Press(Input.Pause);
            Frames(1);
            Assert.Contains(First<TextMenu>().Items, i => i.Text == "Return to the Start");

            // After Unload, a d-boss start must show no health bar and a pause menu with a single
            // item.
            SS2023Module.Instance.Unload();
            try {
                Start(room: "d-boss");
                Assert.Equal(0, Count<PlayerHealthBar>());
                Press(Input.Pause);
                Frames(1);
                Assert.Single(First<TextMenu>().Items);
            } finally {
                // Reloads even if an assert failed, so the other tests still find the hooks
                // attached.
                SS2023Module.Instance.Load();
            }
        }

        [Fact]
        public void AHitCostsHealthAndAnIconWithACooldownFlashAndTheFirstHitHint() {
            Start();
            SS2023Module.PlayerTakesDamage(-Vector2.UnitX);
            // A second hit right after the first costs nothing, so health is 2, not 1.
            SS2023Module.PlayerTakesDamage(-Vector2.UnitX);
            Assert.Equal(2, Health);
            Assert.True(Logged("[level] flash"));
            Assert.True(Logged("[flag] SS2023_galvevo_damageFlag = true"));
            Assert.True(Logged("[dialog] SS2023_galvevo_spike2"));
            // After 1.1 seconds the cooldown is over: the icons show 2, and the next hit takes
            // health to 1.
            Seconds(1.1f);
            Assert.Equal(2, Icons);
            SS2023Module.PlayerTakesDamage(-Vector2.UnitX);
            Assert.Equal(1, Health);
        }

        [Fact]
        public void TheHintShowsOnlyInAnA0RoomAndOnlyOnTheFirstHit() {
            // Room b-00 still sets the damage flag on the first hit but shows no spike2 hint.
            Start(room: "b-00");
            SS2023Module.PlayerTakesDamage(Vector2.UnitX);
            Assert.True(Logged("[flag] SS2023_galvevo_damageFlag = true"));
            Assert.False(Logged("spike2"));
        }

        [Fact]
        public void ADeathWithHealthLeftIsAHitAndAtNoHealthARealDeathRespawnsWithThreeIcons() {
            Start();
            // Die returns null when the death was turned into a hit, and nothing logs a real
            // death.
            Assert.Null(ThePlayer.Die(Vector2.UnitX));
            Assert.Equal(2, Health);
            Assert.False(Logged("[player] died"));
            // At zero health, Die returns a body and logs the death. About 1.2 seconds later a new
            // player exists with health and icons back at 3.
            SS2023Module.playerDamageController.health = 0;
            Assert.NotNull(ThePlayer.Die(Vector2.UnitX));
            Assert.True(Logged("[player] died"));
            Seconds(1.2f);
            Assert.NotNull(ThePlayer);
            Assert.Equal(3, Health);
            Assert.Equal(3, Icons);
        }

        [Fact]
        public void OffScreenAndInvincibleDeathsAreRealAndCutscenesTakeNoDamage() {
            Start();
            // y 200 is below the 184-high room, so this death is real even with full health.
            Place(ThePlayer, 40, 200);
            Assert.NotNull(ThePlayer.Die(Vector2.UnitY));

            Start();
            SaveData.Instance.Assists.Invincible = true;
            SS2023Module.PlayerTakesDamage(Vector2.UnitX);
            Assert.Equal(3, Health);
            SaveData.Instance.Assists.Invincible = false;

            // Inside a cutscene, hits leave health at 3.
            TheLevel.StartCutscene();
            SS2023Module.PlayerTakesDamage(Vector2.UnitX);
            Assert.Equal(3, Health);
        }

        [Fact]
        public void NoBarOutsideTheMapOrInABSide() {
            // On another map there is no controller at all, so Health would read -1. A B-side of
            // this map only lacks the bar.
            Start(sid: "Other/map");
            Assert.Equal(0, Count<PlayerHealthBar>());
            Assert.Null(SS2023Module.playerDamageController);
            Start(mode: AreaMode.BSide);
            Assert.Equal(0, Count<PlayerHealthBar>());
        }

        [Fact]
        public void ATeleportRefillsHealth() {
            Start();
            SS2023Module.PlayerTakesDamage(Vector2.UnitX);
            Seconds(1.1f);
            Assert.Equal(2, Icons);
            // Teleporting after one hit must bring both health and icons back to 3.
            SS2023Module.TeleportTo(TheLevel, ThePlayer, "b-00");
            Frames(2);
            Assert.Equal("b-00", TheLevel.Session.Level);
            Assert.Equal(3, Health);
            Assert.Equal(3, Icons);
        }

        [Fact]
        public void AFreshNormalStartShowsTheVignetteThenTheLevel() {
            // A fresh normal start returns the vignette scene. The dialog appears by 2.5 seconds,
            // the laugh and the switch to the Level by 7.5.
            Assert.IsType<GrannyLaughVignette>(Start(fresh: true));
            Seconds(2.5f);
            Assert.True(Logged("[dialog] SS2023_galvevo_vignette"));
            Seconds(5f);
            Assert.True(Logged("[audio] event:/char/granny/laugh_oneha"));
            Assert.IsType<Level>(Engine.Scene);

            // Starting from a save, or on the B-side, skips the vignette.
            Assert.IsType<Level>(Start(fresh: true, fromSave: true));
            Assert.IsType<Level>(Start(fresh: true, mode: AreaMode.BSide));
        }

        [Fact]
        public void TheVignettePauseMenuResumesSkipsAndReturnsToTheMap() {
            Start(fresh: true);
            Press(Input.Pause);
            Frames(1);
            // The logged menu marks the selected item with ">", here Resume.
            Assert.True(Logged("[menu] > Resume | Skip | Return to Map"));
            Press(Input.MenuConfirm);
            Frames(1);
            Assert.Equal(0, Count<TextMenu>());

            // Two steps down select the third item, Return to Map, which leads to the overworld
            // loader.
            Press(Input.Pause);
            Press(Input.MenuDown);
            Press(Input.MenuDown);
            Press(Input.MenuConfirm);
            Seconds(0.6f);
            Assert.IsType<OverworldLoader>(Engine.Scene);
        }

        [Fact]
        public void TheReturnButtonInDBossConfirmsAndTeleportsToEndWithAWhiteFade() {
            Start(room: "d-boss");
            Press(Input.Pause);
            // One step down selects Return to the Start. Confirming opens a dialog with Continue
            // selected, and confirming again goes to "end" with a white wipe and the level
            // unpaused.
            Press(Input.MenuDown);
            Press(Input.MenuConfirm);
            Frames(1);
            Assert.True(Logged("[menu] Leave the fight? | > Continue | Cancel"));
            Press(Input.MenuConfirm);
            Seconds(0.6f);
            Assert.Equal("end", TheLevel.Session.Level);
            Assert.True(Logged("[wipe] in white"));
            Assert.False(TheLevel.Paused);
        }

        [Fact]
        public void CancellingTheConfirmReopensThePauseMenuAtTheOldItemAndOtherRoomsHaveNoButton() {
            Start(room: "d-boss");
            Press(Input.Pause);
            Press(Input.MenuDown);
            Press(Input.MenuConfirm);
            // Cancelling the confirm dialog brings back the pause menu with Return to the Start
            // still selected, and the level stays paused.
            Press(Input.MenuCancel);
            Frames(1);
            Assert.True(Logged("[menu] Resume | > Return to the Start"));
            Assert.True(TheLevel.Paused);

            Start();
            Press(Input.Pause);
            Frames(1);
            // In a-00 the pause menu has only Resume.
            Assert.True(Logged("[menu] > Resume"));
            Assert.False(Logged("Return to the Start"));
        }

        [Fact]
        public void HoldingJellyTheoASeekerBarrierBouncesThePlayerAndPickupInsideOneFails() {
            // The barrier spans x 100 to 116 and y 120 to 168. Walking right for 30 frames while
            // holding Theo must log a reflect and keep the player's right edge at or left of 101.
            Start(Entity("SS2023/JellyTheo", 60, 166) + "," + Entity("seekerBarrier", 100, 120, id: 2, width: 16, height: 48));
            Place(ThePlayer, 60, 168);
            Press(Input.Grab);
            Assert.IsType<JellyTheo>(ThePlayer.Holding.Entity);
            Hold(1, 30);
            Assert.True(Logged("[seekerBarrier] reflect"));
            Assert.True(ThePlayer.Right <= 101);

            // Theo placed at x 108 is inside the barrier, so the grab fails and nothing is held.
            Start(Entity("SS2023/JellyTheo", 108, 166) + "," + Entity("seekerBarrier", 100, 120, id: 2, width: 16, height: 48));
            Place(ThePlayer, 108, 168);
            Press(Input.Grab);
            Assert.Null(ThePlayer.Holding);
        }

        [Fact]
        public void MomentumSpringsKeepTheSpeedAndIgnoreADreamDash() {
            Start(Entity("SS2023/MomentumSpring", 160, 168) + "," + Entity("SS2023/MomentumSpring", 300, 140, "{ \"orientation\": \"WallRight\" }", id: 2));
            Place(ThePlayer, 140, 168);
            Input.MoveX = 1;
            float bounceSpeedX = 0f;
            // Records Speed.X on the first frame the player moves up faster than 150 and keeps
            // that value afterwards. The expected 90 is the walking speed carried through the
            // floor spring's bounce.
            Frames(30, () => bounceSpeedX = ThePlayer.Speed.Y < -150f && bounceSpeedX == 0f ? ThePlayer.Speed.X : bounceSpeedX);
            Assert.Equal(90f, bounceSpeedX);

            // MoveX is still 1 here. Running at 90 into the wall spring must flip the speed to
            // -90.
            Place(ThePlayer, 292, 150);
            ThePlayer.Speed.X = 90f;
            Frames(1);
            Input.MoveX = 0;
            Assert.Equal(-90f, ThePlayer.Speed.X);

            Place(ThePlayer, 140, 168);
            // In a dream dash the floor spring must not bounce, so Y speed stays 0.
            ThePlayer.StateMachine.State = Player.StDreamDash;
            ThePlayer.Speed.X = 200f;
            Frames(10);
            Assert.Equal(0f, ThePlayer.Speed.Y);
        }
    }
}
