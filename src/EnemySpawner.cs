/*
 * Waits until the player first moves, then runs one scripted wave coroutine chosen by the phase
 * value, which spawns enemies at fixed room positions with timed delays. Each spawned enemy is
 * stored in a list and marked attackable. Once the wave coroutine sets started, Update polls that
 * list every frame and treats the wave as over when no stored enemy is still attackable. A short
 * white fade then plays, and at the end of that frame the player is moved into the room named by
 * nextLevel, keeping dashes, stamina and followers.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Celeste.Mod.SS2023Helper.Entities
{
    [Tracked(false)]
    [CustomEntity("SS2023/EnemySpawner")]
    public class EnemySpawner : Entity
    {
        /// <summary>
        /// Set true only as the last step of a sequence coroutine, so the wave-over check cannot
        /// pass while enemies are still scheduled to spawn.
        /// </summary>
        private bool started = false;
        /// <summary>
        /// Guards StartPhase so that it runs at most once per spawner.
        /// </summary>
        private bool playerMoved = false;
        /// <summary>
        /// Selects the sequence in StartPhase. Values outside 0 to 7 start nothing, so started
        /// never turns true and the spawner stays idle.
        /// </summary>
        private int Phase;
        private Level level;
        private string nextLevel;
        /// <summary>
        /// Enemies are never removed from this list. The wave-over check relies on each enemy's
        /// attackable flag, not on list membership.
        /// </summary>
        private List<CollidableEnemy> enemies;

        public EnemySpawner(EntityData data, Vector2 offset) 
        {
            Phase = data.Int("phase");
            nextLevel = data.Attr("nextLevel", "");
            enemies = new List<CollidableEnemy> { };
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            // Cached here because Update, spawnEnemy and the teleport all read it, and Added runs
            // before the first Update.
            level = SceneAs<Level>();
        }

        public override void Update()
        {
            base.Update();
            Player player = level.Tracker.GetEntity<Player>();
            // The trigger is any nonzero player speed, so the wave does not start while the player
            // stands still.
            if (!playerMoved && player != null && player.Speed != Vector2.Zero)
            {
                StartPhase();
                playerMoved = true;
            }
            if (started && CheckWaveIsOver())
            {
                Add(new Coroutine(NextWave()));
                // Cleared at once so that only one NextWave coroutine is queued, even though the
                // list keeps reporting the wave as over on later frames.
                started = false;
            }
        }

        private void StartPhase()
        {
            switch(Phase)
            {
                case 0:
                    Add(new Coroutine(Sequence0()));
                    break;
                case 1:
                    Add(new Coroutine(Sequence1()));
                    break;
                case 2:
                    Add(new Coroutine(Sequence2()));
                    break;
                case 3:
                    Add(new Coroutine(Sequence3()));
                    break;
                case 4:
                    Add(new Coroutine(Sequence4()));
                    break;
                case 5:
                    Add(new Coroutine(Sequence5()));
                    break;
                case 6:
                    Add(new Coroutine(Sequence6()));
                    break;
                case 7:
                    Add(new Coroutine(Sequence7()));
                    break;
            }
        }
        /// <summary>
        /// Returns true for an empty list. For example, with three archers of which two have
        /// attackable false and one true, the third makes it return false.
        /// </summary>
        private bool CheckWaveIsOver() 
        {
            foreach(CollidableEnemy enemy in enemies)
            {
                if (enemy.attackable) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Timeline: 0.4 s pause, woosh sound, 0.1 s, a 0.1 s fade that covers the screen, then 0.1
        /// s more so the room swap happens while the screen is hidden.
        /// </summary>
        private IEnumerator NextWave()
        {
            yield return 0.4f;
            Audio.Play("event:/galvevo/SS2023/SFX/woosh");
            yield return 0.1f;
            new FadeWipe(this.level, false, null).Duration = 0.1f;
            ScreenWipe.WipeColor = Color.White;
            yield return 0.1f;
            TeleportToEnd();
        }

        /// <summary>
        /// Each sequence yields seconds as floats to the Coroutine between spawns. Setting started
        /// last means Update only begins checking after every enemy of the phase exists.
        /// </summary>
        private IEnumerator Sequence0() 
        {
            spawnEnemy<ForestArcher>(new Vector2(100f, 128f));
            yield return 0.1f;
            spawnEnemy<ForestArcher>(new Vector2(30f, 128f));
            yield return 0.1f;
            spawnEnemy<ForestArcher>(new Vector2(220f, 128f));
            yield return 0.5f;
            spawnEnemy<BotShooter>(new Vector2(160f, 50f));
            started = true;
        }
        private IEnumerator Sequence1() 
        {
            spawnEnemy<ChargerKnight>(new Vector2(80f, 128f));
            yield return 0.1f;
            spawnEnemy<BotTrapper>(new Vector2(120f, 60f));
            yield return 0.1f;
            spawnEnemy<SwordKnight>(new Vector2(220f, 128f));
            yield return 0.1f;
            started = true;
        }
        private IEnumerator Sequence2() 
        {
            spawnEnemy<SentryLaser>(new Vector2(50f, 140f));
            spawnEnemy<SentryLaser>(new Vector2(270f, 140f));
            yield return 0.1f;
            spawnEnemy<BotShooter>(new Vector2(160f, 80f));
            yield return 2f;
            spawnEnemy<BotBomber>(new Vector2(80f, 50f));
            yield return 1f;
            spawnEnemy<BotBomber>(new Vector2(240f, 50f));
            started = true;
        }
        private IEnumerator Sequence3() 
        {
            spawnEnemy<BotBomber>(new Vector2(145f, 70f));
            yield return 2f;
            spawnEnemy<BotBomber>(new Vector2(80f, 90f));
            yield return 1.5f;
            spawnEnemy<BotBomber>(new Vector2(210f, 90f));
            yield return 1f;
            spawnEnemy<BotBomber>(new Vector2(145f, 90f));
            yield return 1f;
            spawnEnemy<BotBomber>(new Vector2(85f, 70f));
            spawnEnemy<BotBomber>(new Vector2(190f, 70f));
            yield return 1.5f;
            spawnEnemy<BotBomber>(new Vector2(70f, 70f));
            spawnEnemy<BotBomber>(new Vector2(220f, 70f));
            started = true;
        }
        private IEnumerator Sequence4() 
        {
            spawnEnemy<SentryLaser>(new Vector2(150f, 140f));
            yield return 0.5f;
            spawnEnemy<BotTrapper>(new Vector2(75f, 70f));
            spawnEnemy<BotShooter>(new Vector2(225f, 70f));
            started = true;
        }
        private IEnumerator Sequence5() 
        {
            spawnEnemy<ForestArcher>(new Vector2(60f, 100f));
            spawnEnemy<ForestArcher>(new Vector2(88f, 100f));
            spawnEnemy<SwordKnight>(new Vector2(250f, 100f));
            spawnEnemy<BotTrapper>(new Vector2(75f, 270f));
            yield return 1f;
            spawnEnemy<BotTrapper>(new Vector2(150f, 270f));
            yield return 1f;
            spawnEnemy<BotTrapper>(new Vector2(225f, 270f));
            started = true;
        }
        private IEnumerator Sequence6() 
        {
            spawnEnemy<ChargerKnight>(new Vector2(60f, 128f));
            spawnEnemy<ChargerKnight>(new Vector2(240f, 128f));
            spawnEnemy<BotShooter>(new Vector2(150f, 100f));
            spawnEnemy<SentryLaser>(new Vector2(152f, 140f));
            yield return 1f;
            // With i running from 1 to 5, five bombers spawn at x = 50, 100, 150, 200 and 250,
            // spaced 1.5 s apart.
            for(int i = 1; i < 6; i++) 
            {
                spawnEnemy<BotBomber>(new Vector2(i * 50, 30f));
                yield return 1.5f;
            }
            started = true;
        }
        private IEnumerator Sequence7() 
        {
            spawnEnemy<ForestArcher>(new Vector2(80f, 128f));
            spawnEnemy<ForestArcher>(new Vector2(200f, 128f));
            spawnEnemy<SwordKnight>(new Vector2(250f, 128f));
            yield return 1f;
            // Sub-waves are awaited inside the coroutine while started stays false, so Update
            // cannot end the phase until the final group has spawned.
            while (!CheckWaveIsOver()) { yield return null; } // wait until all enemies are dead

            spawnEnemy<ChargerKnight>(new Vector2(60f, 128f));
            spawnEnemy<BotShooter>(new Vector2(220f, 128f));
            yield return 1f;
            while (!CheckWaveIsOver()) { yield return null; } // wait until all enemies are dead

            spawnEnemy<BotBomber>(new Vector2(50f, 30f));
            yield return 1f;
            spawnEnemy<BotBomber>(new Vector2(250f, 30f));
            yield return 2f;
            spawnEnemy<BotTrapper>(new Vector2(80f, 80f));
            spawnEnemy<SentryLaser>(new Vector2(60f, 140f));
            spawnEnemy<SentryLaser>(new Vector2(250f, 140f));
            yield return 3f;
            spawnEnemy<BotBomber>(new Vector2(150f, 30f));
            started = true;
        }


        /// <summary>
        /// Builds the enemy through reflection, which requires T to have a constructor taking
        /// (EntityData, Vector2). The given position is room-relative and level.LevelOffset is
        /// passed as the offset.
        /// </summary>
        private void spawnEnemy<T>(Vector2 position) where T : CollidableEnemy
        {
            var data = new EntityData();
            data.Position = position;
            var entity = (T)Activator.CreateInstance(typeof(T), data, level.LevelOffset);
            // Marked attackable so that CheckWaveIsOver counts the enemy until its own code clears
            // the flag.
            entity.attackable = true;
            enemies.Add(entity);
            Scene.Add(entity);
            // The enemy is added to the list and the scene before Flash is called on it.
            entity.Flash();
        }

        private void TeleportToEnd()
        {
            // If no player is found, nothing is scheduled and the spawner stays as it is.
            Player player = Scene.Tracker.GetEntity<Player>();
            LevelData lData = this.level.Session.LevelData;
            if (player != null)
            {
                // The room swap is deferred to the end of the frame so entities are not unloaded
                // in the middle of the scene's update.
                level.OnEndOfFrame += () =>
                {
                    // This absolute position is kept so followers and trail points can later be
                    // shifted by the same delta. For example, an old position of (1000,200) and a
                    // new spawn at (5000,300) give a shift of (4000,100).
                    Vector2 oldPosition = player.Position;
                    player.Position -= lData.Position;
                    level.Camera.Position -= lData.Position;
                    int dashes = player.Dashes;
                    float stamina = player.Stamina;
                    level.Session.Level = nextLevel;
                    Leader leader = player.Get<Leader>();
                    // Followers are tagged Global so UnloadLevel keeps them, and their IDs go into
                    // DoNotLoad so the new room does not load them a second time.
                    foreach (Follower follower in leader.Followers)
                    {
                        if (follower.Entity != null)
                        {
                            follower.Entity.AddTag(Tags.Global);
                            level.Session.DoNotLoad.Add(follower.ParentEntityID);
                        }
                    }
                    // The player is taken out before unloading and re-added afterwards so the same
                    // Player instance survives the swap.
                    level.Remove(player);
                    level.UnloadLevel();
                    level.Add(player);
                    level.LoadLevel(Player.IntroTypes.None);
                    lData = level.Session.LevelData;
                    // Respawn is set to the spawn in the new room nearest a fixed point, and the
                    // player is placed there.
                    level.Session.RespawnPoint = Calc.ClosestTo(level.Session.LevelData.Spawns, new Vector2(-3000f, 690f));
                    player.Position = level.Session.RespawnPoint.Value;
                    player.Dashes = dashes;
                    player.Stamina = stamina;
                    player.Facing = Facings.Right;
                    level.Camera.Position = level.GetFullCameraTargetAt(player, player.Position);
                    // This undoes the earlier step: each follower is moved by the same delta as
                    // the player, loses the Global tag and is allowed to load again.
                    foreach (Follower follower in leader.Followers)
                    {
                        if (follower.Entity != null)
                        {
                            follower.Entity.Position += player.Position - oldPosition;
                            follower.Entity.RemoveTag(Tags.Global);
                            level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                        }
                    }
                    // Trail points are shifted by the same delta so followers keep trailing the
                    // player from the new position instead of flying back.
                    for (int j = 0; j < leader.PastPoints.Count; j++)
                        leader.PastPoints[j] += player.Position - oldPosition;
                    leader.TransferFollowers();
                    var transition = new FadeWipe(level, true, null);
                    transition.Duration = 0.2f;
                    ScreenWipe.WipeColor = Color.White;
                    // The wipe color is reset to black once the fade-in ends, so later screen
                    // wipes use the usual color.
                    transition.OnComplete = () =>
                    {
                        ScreenWipe.WipeColor = Color.Black;
                    };
                };
            }
        }
    }
}
