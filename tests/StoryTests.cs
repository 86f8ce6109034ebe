/*
 * Tests that drive a hosted Celeste level through the Host helpers and check the mod's story
 * entities. Each test builds a room from entity strings with Start, then advances simulated time
 * with Frames, Seconds or Until. It moves the player with Place, Press and Hold. It then checks
 * session flags, entity counts, player state, and the "[dialog]", "[audio]" and "[wipe]" lines in
 * the mod logger. TheLevel, ThePlayer, SaveData.Instance and the logger lines are static, so every
 * check follows a Start call.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.SS2023Helper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using static SS2023Helper.Tests.Host;

namespace SS2023Helper.Tests {
    public class StoryTests {
        /// <summary>
        /// Builds a ForeNPC entity with the given cutscene number and id 7. The default y of 168
        /// matches the height where the tests place the player.
        /// </summary>
        private static string Npc(int cutscene, float x, float y = 168) => Entity("SS2023/ForeNPC", x, y, $"{{ \"cutscene\": {cutscene} }}", id: 7);

        [Fact]
        public void AnNpcCutscenePlaysOnceLockingThePlayerAndIsSkippedOnceItsFlagIsSet() {
            Start(Npc(0, 120));
            // Two frames give the NPC time to start its cutscene, which puts the player in
            // StDummy.
            Frames(2);
            Assert.Equal(Player.StDummy, ThePlayer.StateMachine.State);
            Assert.True(TheLevel.InCutscene);
            Seconds(1.5f);
            Assert.True(Logged("[dialog] SS2023_galvevo_intro_drunk"));
            Assert.True(TheLevel.Session.GetFlag("ss2023_fore_cutscene_0"));
            Assert.Equal(Player.StNormal, ThePlayer.StateMachine.State);

            // Empties the logger so the reload starts with no log lines from the first run.
            Logger().Clear();
            // The flag set by the first run is still in the session, so after the reload neither
            // the NPC nor its cutscene comes back.
            TheLevel.Reload();
            Frames(2);
            Assert.Equal(0, Count<ForeNPC>() + Count<CS_IntroDrunk>());
        }

        [Fact]
        public void AWatchingNpcWaitsForThePlayerAndLeavesWithItsCutscene() {
            Start(Npc(6, 250));
            Seconds(0.5f);
            // The NPC stands at x 250 and the player is elsewhere, so half a second passes without
            // the cutscene starting.
            Assert.Equal(0, Count<CS_FutureMob>());
            // Moving the player to x 200, 50 pixels from the NPC, is what lets the cutscene start.
            Place(ThePlayer, 200, 168);
            Seconds(1.5f);
            Assert.True(Logged("[dialog] SS2023_galvevo_future_mob"));
            Assert.True(TheLevel.Session.GetFlag("ss2023_fore_cutscene_6"));
            Assert.Equal(0, Count<ForeNPC>());
        }

        [Fact]
        public void TheDesertEndSetsTheFlagTheTumbleweedsWaitForAndTheNpcStays() {
            Start(Npc(4, 100));
            Seconds(1.5f);
            // Cutscene 4 sets c-02_desert_end, the flag the tumbleweed test below uses to clear
            // its tumbleweeds.
            Assert.True(TheLevel.Session.GetFlag("c-02_desert_end"));
            Assert.True(TheLevel.Session.GetFlag("ss2023_fore_cutscene_4"));
            TheLevel.Reload();
            Seconds(0.5f);
            // After the reload the NPC stays, but its cutscene does not run again.
            Assert.Equal(1, Count<ForeNPC>());
            Assert.Equal(0, Count<CS_DesertEnd>());
        }

        [Fact]
        public void TalkingToTheCarNpcFadesToDBossAndTheLaughingNpcLaughs() {
            // This NPC waits for Talk instead of starting by itself. The player stands 8 pixels
            // below it.
            Start(Npc(9, 120, 160));
            Place(ThePlayer, 120, 168);
            Press(Input.Talk);
            Assert.True(Until(() => TheLevel.Session.Level == "d-boss", 2f));
            Assert.True(Logged("[wipe] out white 1s"));

            // A second Start in the same test loads a fresh room for the laughing NPC.
            Start(Npc(10, 120));
            Seconds(1f);
            Assert.Equal(1, Count<Hahaha>());
            Assert.True(Logged("[audio] event:/char/granny/laugh_oneha"));
        }

        [Fact]
        public void TheBossEndDissolvesTheNpcSetsItsFlagMovesToEndAndStartsTheGrannyEnding() {
            Start(Npc(8, 120));
            ForeNPC npc = First<ForeNPC>();
            // Until returns whether its condition came true within the given seconds, so each long
            // step gets its own time limit.
            Assert.True(Until(() => Count<DisperseImage>() == 1, 6f));
            Frames(2);
            // Two frames after the DisperseImage appears, the NPC is hidden.
            Assert.False(npc.Visible);
            Assert.True(Until(() => TheLevel.Session.Level == "end", 12f));
            Assert.True(TheLevel.Session.GetFlag("ss2023_fore_cutscene_8"));
            Assert.True(Until(() => Logged("[dialog] SS2023_galvevo_granny_ending"), 2f));
            Assert.True(Until(() => !TheLevel.InCutscene, 2f));
            Assert.Equal(Player.StNormal, ThePlayer.StateMachine.State);
        }

        [Fact]
        public void TheBossEndNpcIsGoneOnceItsCutsceneFlagIsSet() {
            Start(Npc(8, 300));
            Frames(2);
            Assert.Equal(1, Count<ForeNPC>());
            // Sets the flag directly, without playing the cutscene, to show that the flag alone
            // removes the NPC.
            TheLevel.Session.SetFlag("ss2023_fore_cutscene_8", true);
            TheLevel.Reload();
            Frames(2);
            Assert.Equal(0, Count<ForeNPC>());
        }

        [Fact]
        public void TheHouseTeleportLocksFadesToWhiteAndFreesThePlayerInEnd() {
            Start();
            // The cutscene is added by hand, with no NPC, to test the house teleport by itself.
            TheLevel.Add(new CS_TeleportHouse());
            Frames(2);
            Assert.True(ThePlayer.StateMachine.Locked);
            Seconds(0.5f);
            Assert.True(Logged("[wipe] out white 1s"));
            Seconds(1f);
            Assert.Equal("end", TheLevel.Session.Level);
            Assert.False(ThePlayer.StateMachine.Locked);
            Assert.Equal(Player.StNormal, ThePlayer.StateMachine.State);
            Assert.False(TheLevel.InCutscene);
            Seconds(4f);
            // Four seconds after the move to end, the wipe color is back to black.
            Assert.Equal(Color.Black, ScreenWipe.WipeColor);
        }

        [Fact]
        public void ADashIntoThePresentSquashesItAndTeleportsToTheDesert() {
            Start(Entity("SS2023/PresentBox", 150, 150));
            PresentBox box = First<PresentBox>();
            Place(ThePlayer, 100, 168);
            Press(Input.Dash);
            Assert.True(Until(() => Count<CS_TeleportDesert>() > 0, 0.5f));
            // A Scale.Y above 1 shows the box sprite was squashed by the dash.
            Assert.True(box.sprite.Scale.Y > 1f);
            Assert.True(Until(() => TheLevel.Session.Level == "d-00", 4f));
            Assert.True(Logged("[dialog] SS2023_galvevo_teleport_desert"));
        }

        [Fact]
        public void TumbleweedsStartWhenThePlayerMovesAndHurtUnlessDashAttacked() {
            Start(Entity("SS2023/TumbleweedManager", 0, 0));
            Seconds(1f);
            Assert.Equal(0, Count<Tumbleweed>());
            // Holding input makes the player move, and the manager waits for that before it sends
            // its first tumbleweed.
            Hold(1, 2);
            Frames(2);
            Assert.Equal(1, Count<Tumbleweed>());
            // Health starts at 3 (see the check further down), so a drop to 2 means a tumbleweed
            // hit the player.
            Assert.True(Until(() => Health == 2, 8f));

            Start(Entity("SS2023/TumbleweedManager", 0, 0));
            Hold(1, 2);
            Frames(2);
            Press(Input.Dash);
            Tumbleweed weed = First<Tumbleweed>();
            // Puts the weed 8 pixels above the player while the dash is active, so the dash attack
            // destroys it and the player takes no damage.
            weed.Position = ThePlayer.Position - new Vector2(0f, 8f);
            Frames(2);
            Assert.DoesNotContain(weed, Engine.Scene.Entities);
            Assert.Equal(3, Health);
        }

        [Fact]
        public void AGroundedTumbleweedSlowsAndBreaks() {
            Start();
            Tumbleweed weed = new Tumbleweed();
            TheLevel.Add(weed);
            Frames(1);
            // Placed at y 155 it is on the ground, where it slows down and breaks by itself within
            // a second.
            Place(weed, 290, 155);
            Assert.True(Until(() => weed.Scene == null, 1f));
            Assert.Equal(3, Health);
        }

        [Fact]
        public void TumbleweedsComeEveryTenSecondsUpToFiveAndStopAtTheDesertEnd() {
            Start(Entity("SS2023/TumbleweedManager", 0, 0));
            // Invincibility keeps the player alive through 20 seconds of tumbleweed hits.
            SaveData.Instance.Assists.Invincible = true;
            Hold(1, 2);
            // At 9 seconds there is no tumbleweed; at 10.1 seconds there is one, which matches a
            // ten-second interval.
            Seconds(9f);
            Assert.Equal(0, Count<Tumbleweed>());
            Seconds(1.1f);
            Assert.Equal(1, Count<Tumbleweed>());
            Seconds(9f);
            // Adding five by hand makes six. At about 20.3 seconds five remain, which shows the
            // cap.
            for (int i = 0; i < 5; i++) {
                TheLevel.Add(new Tumbleweed());
            }
            Seconds(1.2f);
            Assert.Equal(5, Count<Tumbleweed>());
            TheLevel.Session.SetFlag("c-02_desert_end", true);
            Frames(2);
            // Once the desert-end flag is set, the manager and all its tumbleweeds are gone.
            Assert.Equal(0, Count<Tumbleweed>() + Count<TumbleweedManager>());
        }

        [Fact]
        public void KillingAPlantOpensItsTaggedWallsAFlagOpensAWallAndBothStayGone() {
            Start(Entity("SS2023/VinePlant", 100, 144, "{ \"tags\": \"a,b\" }", id: 1)
                + "," + Entity("SS2023/VineWall", 200, 136, "{ \"tag\": \"a\" }", id: 2)
                + "," + Entity("SS2023/VineWall", 240, 136, "{ \"tag\": \"c\" }", id: 3)
                + "," + Entity("SS2023/VineWall", 280, 136, "{ \"flag\": \"open3\" }", id: 4));
            // There is one InvisibleBarrier per VineWall. The plant has tags a and b, so only the
            // wall tagged a depends on it.
            Assert.Equal(3, Count<InvisibleBarrier>());
            VinePlant plant = First<VinePlant>();
            // With hp set to 1, a single TakeDamage kills the plant.
            plant.hp = 1;
            plant.TakeDamage();
            Frames(2);
            Assert.Equal(2, Count<InvisibleBarrier>());
            TheLevel.Session.SetFlag("open3", true);
            Frames(2);
            Assert.Equal(1, Count<InvisibleBarrier>());

            TheLevel.Reload();
            Frames(2);
            // After the reload the plant and the two opened walls stay gone, and only the wall
            // tagged c is left.
            Assert.Equal(1, Count<InvisibleBarrier>());
            Assert.Equal(1, Count<VineWall>());
            Assert.Equal(0, Count<VinePlant>());
        }

        [Theory]
        [InlineData(0, 4)]
        [InlineData(1, 3)]
        [InlineData(2, 5)]
        [InlineData(3, 8)]
        [InlineData(4, 3)]
        [InlineData(5, 6)]
        [InlineData(6, 9)]
        [InlineData(7, 3)]
        public void ASpawnerPhaseSendsItsWaveOnceThePlayerMoves(int phase, int enemies) {
            Start(Entity("SS2023/EnemySpawner", 0, 0, $"{{ \"phase\": {phase}, \"nextLevel\": \"b-00\" }}"));
            SaveData.Instance.Assists.Invincible = true;
            Seconds(1f);
            Assert.Equal(0, Count<CollidableEnemy>());
            Hold(1, 2);
            Seconds(12f);
            // Each enemy plays one poof sound when it spawns, so counting poof lines over 12
            // seconds gives the size of the phase's wave.
            Assert.Equal(enemies, Logger().Count(l => l == "[audio] event:/galvevo/SS2023/SFX/poof"));
        }

        [Fact]
        public void WhenTheWaveIsDeadTheSpawnerMovesOnToItsNextLevel() {
            Start(Entity("SS2023/EnemySpawner", 0, 0, "{ \"phase\": 0, \"nextLevel\": \"b-00\" }"));
            SaveData.Instance.Assists.Invincible = true;
            Hold(1, 2);
            Seconds(1f);
            // ToList copies the tracked enemies first, so Die can remove them while the loop runs.
            foreach (CollidableEnemy enemy in TheLevel.Tracker.GetEntities<CollidableEnemy>().ToList()) {
                enemy.Die();
            }
            Assert.True(Until(() => TheLevel.Session.Level == "b-00", 2f));
        }

        [Fact]
        public void TheSpawnCheckOpensTheWallsAndSetsItsFlagWhenNoEnemyIsLeft() {
            // The wall has no tag or flag, so only the spawn check can open it, and only once the
            // knight is dead.
            Start(Entity("SS2023/EnemySpawnCheck", 0, 0, "{ \"flag\": \"cleared\" }")
                + "," + Entity("SS2023/VineWall", 200, 136, id: 2) + "," + Entity("SS2023/SwordKnight", 300, 148, id: 3));
            Place(ThePlayer, 40, 168);
            Seconds(0.5f);
            Assert.False(TheLevel.Session.GetFlag("cleared"));
            First<SwordKnight>().Die();
            Seconds(1f);
            Assert.True(TheLevel.Session.GetFlag("cleared"));
            Assert.Equal(0, Count<InvisibleBarrier>());
        }

        /// <summary>
        /// Gives the tests the mod logger's line list, which the Logged helper also searches.
        /// </summary>
        private static System.Collections.Generic.List<string> Logger() => Celeste.Mod.Logger.Lines;
    }
}
