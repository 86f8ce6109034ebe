/*
 * Drives the mod's enemies and boss through whole frames. Most tests build a map with Host.Start,
 * with the enemy placed in room a-00 over the floor at y 168. They then move, place or dash the
 * player and use Until to run frames until a condition holds within a time limit. Finally they
 * check hit points, player health, logged audio events or which entities remain in the scene.
 * Positions are room-relative because Host.Place adds the level offset. Host.Start resets the
 * shared logger, input, freeze timer and invincible assist, so each test begins from the same
 * static state even though the tests run one after another.
 */
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.SS2023Helper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;
using static SS2023Helper.Tests.Host;

namespace SS2023Helper.Tests {
    public class EnemyTests {
        /// <summary>
        /// Faces the player right at the given spot and presses Dash for exactly one frame. Press
        /// drops Check after that frame, so the dash is a single tap.
        /// </summary>
        private static void DashRight(float x, float y) {
            Place(ThePlayer, x, y);
            ThePlayer.Facing = Facings.Right;
            Press(Input.Dash);
        }

        [Fact]
        public void ADashAttackBouncesRefillsTakesOneHpFlashesRedAndKillsAtZero() {
            // The plant stands at (100, 144) and the dash starts from x 60 on the floor. A first
            // hit must take hp from 5 to 4, push the player back (negative X speed), refill one
            // dash, return the player to the normal state and tint the sprite red.
            Start(Entity("SS2023/VinePlant", 100, 144));
            VinePlant plant = First<VinePlant>();
            DashRight(60, 168);
            Assert.True(Until(() => plant.hp < 5, 0.3f));
            Assert.Equal(4, plant.hp);
            Assert.True(ThePlayer.Speed.X < 0f);
            Assert.Equal(1, ThePlayer.Dashes);
            Assert.Equal(Player.StNormal, ThePlayer.StateMachine.State);
            Assert.Equal(Color.Red, plant.sprite.Color);

            // With hp forced to 1, the next hit reaches zero. The test waits for attackable to
            // turn false, and checks a second later that the plant has left the scene (Scene
            // null), so it is not removed on the same frame as the killing hit.
            plant.hp = 1;
            Seconds(0.5f);
            DashRight(60, 168);
            Assert.True(Until(() => !plant.attackable, 0.3f));
            Seconds(1f);
            Assert.Null(plant.Scene);
        }

        [Fact]
        public void WalkingIntoAnEnemyDoesNoHarmToIt() {
            Start(Entity("SS2023/VinePlant", 100, 144));
            Place(ThePlayer, 60, 168);
            // Walks right for 60 frames, one second, from x 60 into the plant at x 100 without
            // dashing. The plant must keep all 5 hp.
            Hold(1, 60);
            Assert.Equal(5, First<VinePlant>().hp);
        }

        [Fact]
        public void ABomberNoticesDivesAndItsBlastHurtsByTwoAndKillsAnotherBomber() {
            // The solids string starts with a comma because Host.Map appends it after the floor
            // entry inside one JSON array. The platform at (140, 140), 20 wide, holds the second
            // bomber (id 2) at (150, 128).
            Start(Entity("SS2023/BotBomber", 200, 100) + "," + Entity("SS2023/BotBomber", 150, 128, id: 2), solids: ",[140, 140, 20, 4]");
            Place(ThePlayer, 150, 168);
            // Last relies on the entity list keeping map order, so this is the bomber with id 2.
            BotBomber second = Engine.Scene.Entities.OfType<BotBomber>().Last();
            Assert.True(Until(() => Count<BotExplosion>() > 0, 2f));
            Assert.True(Logged("[audio] event:/galvevo/SS2023/SFX/notice"));
            Seconds(0.3f);
            // Health starts at 3, so a value of 1 means the blast took two. The second bomber
            // losing attackable shows the same blast killed it.
            Assert.Equal(1, Health);
            Assert.False(second.attackable);
        }

        [Fact]
        public void AChargerKnightChargesAGroundedPlayerHurtsOnContactAndIsStunnedByAWall() {
            // A wall from x 0 to 8 stands to the player's left. The knight at x 200 charges left
            // through the player at x 100, costing one health (3 to 2), and then reaches the wall.
            Start(Entity("SS2023/ChargerKnight", 200, 144), solids: ",[0, 0, 8, 168]");
            ChargerKnight knight = First<ChargerKnight>();
            Place(ThePlayer, 100, 168);
            Assert.True(Until(() => Health == 2, 3f));
            // State 2 is the state the test name calls stunned; it is read from the knight's state
            // machine.
            Assert.True(Until(() => knight.State.State == 2, 3f));
            Assert.True(Logged("[audio] event:/galvevo/SS2023/SFX/crash"));
        }

        [Fact]
        public void AnArcherThrowsRocksThatHurtAndBreakIntoDebrisAndRunsFromANearPlayer() {
            Start(Entity("SS2023/ForestArcher", 200, 158));
            Place(ThePlayer, 60, 168);
            Assert.True(Until(() => Count<ForestProjectile>() > 0, 2f));
            ForestProjectile rock = First<ForestProjectile>();
            // rock.X and rock.Y are absolute, while Place adds LevelOffset, so the offset is taken
            // off first. The extra 5 on Y puts the player over the rock so the two overlap on the
            // next frames.
            Place(ThePlayer, rock.X - TheLevel.LevelOffset.X, rock.Y + 5f);
            Frames(5);
            Assert.Equal(2, Health);
            // The rock breaking must leave exactly four Debris entities.
            Assert.Equal(4, Count<Debris>());

            // A fresh Start gives a new archer with the player at x 170, close to the archer at x
            // 200. State 2 together with positive X speed means it moves right, away from the
            // player.
            Start(Entity("SS2023/ForestArcher", 200, 158));
            ForestArcher archer = First<ForestArcher>();
            Place(ThePlayer, 170, 168);
            Assert.True(Until(() => archer.State.State == 2, 2.5f));
            Assert.True(archer.Speed.X > 0f);
        }

        [Fact]
        public void APooledRockKeepsOneImage() {
            Start();
            // Init returns the rock itself, so creation and setup chain into one expression.
            ForestProjectile rock = Engine.Pooler.Create<ForestProjectile>().Init(new Vector2(100, 50), Vector2.Zero);
            TheLevel.Add(rock);
            Frames(1);
            // After removal, one frame lets the scene's list update run and hand the rock back to
            // the pooler. Only types marked Pooled are kept.
            rock.RemoveSelf();
            Frames(1);
            ForestProjectile again = Engine.Pooler.Create<ForestProjectile>().Init(new Vector2(100, 50), Vector2.Zero);
            // Assert.Same proves the pooler reused the instance. The single Image check proves
            // that a second Init or Added on a reused rock does not stack another image.
            Assert.Same(rock, again);
            Assert.Single(again.Components.OfType<Image>());
        }

        [Fact]
        public void ATrapperSummonsLightningAtThePlayerThatLaunchesThemUp() {
            Start(Entity("SS2023/BotTrapper", 200, 150));
            Place(ThePlayer, 120, 168);
            // A Y speed of -400 or faster upward within four seconds is what counts as being
            // launched by the lightning.
            Assert.True(Until(() => ThePlayer.Speed.Y <= -400f, 4f));
            Assert.True(Logged("[audio] event:/galvevo/SS2023/SFX/summon"));
        }

        [Fact]
        public void AShooterBeamHurtsThePlayerInItsLineOnly() {
            Start(Entity("SS2023/BotShooter", 220, 140));
            Place(ThePlayer, 100, 168);
            Assert.True(Until(() => Count<EnemyBeam>() > 0, 1f));
            Assert.True(Until(() => Health == 2, 2f));

            // The second run waits for a beam and then 1.1 more seconds before lifting the player
            // to y 110, above the beam's line.
            Start(Entity("SS2023/BotShooter", 220, 140));
            Place(ThePlayer, 100, 168);
            Assert.True(Until(() => Count<EnemyBeam>() > 0, 1f));
            Seconds(1.1f);
            Place(ThePlayer, 100, 110);
            // The dummy state with gravity off keeps the player hanging at y 110. Until then
            // returns false only if health never drops below 3 in 0.6 seconds.
            ThePlayer.StateMachine.State = Player.StDummy;
            ThePlayer.DummyGravity = false;
            Assert.False(Until(() => Health < 3, 0.6f));
        }

        [Fact]
        public void ASentryAimsAndItsShotHurts() {
            Start(Entity("SS2023/SentryLaser", 200, 158));
            Place(ThePlayer, 100, 168);
            Assert.True(Until(() => Count<EnemyShot>() > 0, 2.5f));
            Assert.True(Until(() => Health == 2, 2f));
            // Five frames after the hit, no EnemyShot is left, so the shot leaves the scene once
            // it has hurt the player.
            Frames(5);
            Assert.Equal(0, Count<EnemyShot>());
        }

        [Theory]
        [InlineData(0, 158)]
        [InlineData(1, 156)]
        [InlineData(2, 156)]
        [InlineData(3, 160)]
        public void EachSentryOrientationIsHitWhereItStands(int orientation, float y) {
            // The JSON attrs object sets the orientation. Each orientation gets its own y so that
            // a dash along the floor from x 80 reaches the sentry at x 120, whose hp starts at 10.
            Start(Entity("SS2023/SentryLaser", 120, y, $"{{ \"orientation\": {orientation} }}"));
            DashRight(80, 168);
            Assert.True(Until(() => First<SentryLaser>().hp < 10, 0.4f));
        }

        [Fact]
        public void ASwordKnightTurnsAtALedge() {
            // The knight starts on a platform spanning x 140 to 200 at y 120. Facing left while
            // still short of x 200 shows it turned back at the right edge instead of walking off.
            Start(Entity("SS2023/SwordKnight", 160, 100), solids: ",[140, 120, 60, 8]");
            SwordKnight knight = First<SwordKnight>();
            Place(ThePlayer, 40, 168);
            Assert.True(Until(() => knight.facing == Facings.Left, 3f));
            Assert.True(knight.X < 200f);
        }

        [Fact]
        public void ASwordKnightChasesAndSlashes() {
            Start(Entity("SS2023/SwordKnight", 220, 148));
            Place(ThePlayer, 150, 168);
            Assert.True(Until(() => Health == 2, 3f));
            Assert.True(Logged("[audio] event:/galvevo/SS2023/SFX/swing"));
        }

        [Fact]
        public void TheBossPhaseZeroShootsThenTeleportsToItsNode() {
            Start(Entity("SS2023/ForeBoss", 200, 120, nodes: "[[100, 100]]"));
            ForeBoss boss = First<ForeBoss>();
            // Invincible keeps the player alive through the boss's shots while the test waits up
            // to ten seconds.
            SaveData.Instance.Assists.Invincible = true;
            Seconds(1f);
            Assert.False(boss.Visible);
            // Two frames of walking right follow the check that the boss is still hidden one
            // second in.
            Hold(1, 2);
            Assert.True(Until(() => Count<EnemyShot>() > 0, 2f));
            // The node [100, 100] is room-relative, so the boss's absolute target adds
            // LevelOffset.
            Assert.True(Until(() => boss.Position == TheLevel.LevelOffset + new Vector2(100, 100), 10f));
            Assert.True(Logged("[audio] event:/galvevo/SS2023/SFX/teleport"));
        }

        [Fact]
        public void ThePhaseSevenBossTeleportsWhenApproachedAndAttacksAgainAtTheNextNode() {
            // Phase 7 comes from the attrs object; one node is given as the next teleport target.
            Start(Entity("SS2023/ForeBoss", 200, 140, "{ \"phase\": 7 }", "[[100, 100]]"));
            ForeBoss boss = First<ForeBoss>();
            SaveData.Instance.Assists.Invincible = true;
            Hold(1, 2);
            Assert.True(Until(() => Logged("[audio] event:/char/badeline/boss_laser_charge"), 1f));
            // Putting the player at x 200, right under the boss at (200, 140), is the approach
            // that must make it teleport within two seconds.
            Place(ThePlayer, 200, 168);
            Assert.True(Until(() => boss.Position == TheLevel.LevelOffset + new Vector2(100, 100), 2f));
            // Clearing the log means the following boss_ audio match can only come from a new
            // attack after the teleport.
            Logger.Lines.Clear();
            Assert.True(Until(() => Logged("[audio] event:/char/badeline/boss_"), 3f));
        }

        [Fact]
        public void TheBossFightShowsItsHpAndItsDeathClearsTheArenaAndFadesToEnd() {
            // A phase 9 boss plus a bomber with id 2, so the arena holds another enemy that must
            // also be cleared.
            Start(Entity("SS2023/ForeBoss", 200, 120, "{ \"phase\": 9 }") + "," + Entity("SS2023/BotBomber", 300, 40, id: 2));
            ForeBoss boss = First<ForeBoss>();
            Frames(1);
            // ActiveFont.Drawn is cleared at the start of each scene Render, so it holds only the
            // text drawn on the last frame. After one frame that text is the boss's 50 hp.
            Assert.Contains("50", ActiveFont.Drawn);
            boss.TakeDamage();
            Frames(1);
            Assert.Contains("49", ActiveFont.Drawn);
            Hold(1, 2);
            Seconds(2f);
            // With hp forced to 1, one more TakeDamage kills the boss. Two frames later neither
            // it, any CollidableEnemy subclass such as the bomber, nor the HP display is left.
            boss.hp = 1;
            boss.TakeDamage();
            Frames(2);
            Assert.Null(boss.Scene);
            Assert.Equal(0, Count<CollidableEnemy>() + Count<ForeBossHP>());
            Assert.True(Until(() => TheLevel.Session.Level == "end", 2f));
        }
    }
}
