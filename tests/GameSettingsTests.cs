/*
 * Checks static game settings and their effects: the trial flag, how difficulty scales damage,
 * which achievements the level stats index, and where the enemy shield stops rays. Tests that
 * change static settings save them first and restore them in `finally`, because other tests read
 * the same statics.
 */
using Microsoft.Xna.Framework;
using Xunit;

namespace Abducted.Tests
{
    public class GameSettingsTests
    {
        /// <summary>
        /// Subclasses `CollisionModel` only to reach its protected `ScaleDamage`, with null for the
        /// constructor argument and for `ScaleDamage`'s first argument.
        /// </summary>
        class DamageProbe : CollisionModel
        {
            public DamageProbe() : base(null) { }
            public int Scale(int damage) { return ScaleDamage(null, damage); }
        }

        [Fact]
        public void TrialMode_IsOnWhileNotBought()
        {
            // In the test environment nothing is bought, so trial mode is expected on.
            Assert.True(GameSettings.TrialMode);
        }

        [Fact]
        public void DifficultyMenuIndex_ScalesDamageDealtToEnemies()
        {
            // DifficultyScreen stores its menu index (Easy, Normal, Hard, Insane) as the difficulty.
            bool arena = GameSettings.ArenaMode;
            GameSettings.Difficulty difficulty = GameSettings.DifficultySelect;
            try
            {
                GameSettings.ArenaMode = true;
                int[] scaled = new int[4];
                for (int i = 0; i < 4; i++)
                {
                    GameSettings.DifficultySelect = (GameSettings.Difficulty)i;
                    scaled[i] = new DamageProbe().Scale(10);
                }
                // A hit of 10 becomes 25, 12, 8 and 6 from Easy to Insane, so lower difficulty
                // indices deal more damage to enemies.
                Assert.Equal(new[] { 25, 12, 8, 6 }, scaled);
            }
            finally
            {
                GameSettings.ArenaMode = arena;
                GameSettings.DifficultySelect = difficulty;
            }
        }

        [Fact]
        public void LevelUnlocks_AreTheLevelCompletionAchievements()
        {
            Assert.Equal("House Cleaning", Achievements.AchievementList[(int)GameSettings.PlayerStats.HAUNTEDHOUSE].Name);
            Assert.Equal("Tomb Raider", Achievements.AchievementList[(int)GameSettings.PlayerStats.CAVE].Name);
        }

        [Fact]
        public void EnemyShield_StopsRaysAtTheShieldBoneOnly()
        {
            // The shield data must be set up before `Intersects` is called.
            EnemyShield.Initialize();
            Matrix bone = Matrix.CreateTranslation(0, 40, 100);
            float distance;
            // The bone sits 100 units ahead along +Z (`Backward`) at the ray's height; a hit at 88
            // puts the shield's facing surface 12 units before the bone's origin.
            Assert.True(EnemyShield.Intersects(EnemyManager.EnemyModelType.Grunt, bone, new Ray(new Vector3(0, 40, 0), Vector3.Backward), out distance));
            Assert.Equal(88f, distance, 3);
            // A ray 40 units higher passes the shield by and reports no hit.
            Assert.False(EnemyShield.Intersects(EnemyManager.EnemyModelType.Grunt, bone, new Ray(new Vector3(0, 80, 0), Vector3.Backward), out distance));
        }
    }
}
