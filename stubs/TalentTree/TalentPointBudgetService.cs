// Working replacement of Talent Tree's point budget: the points a player earns by level and bosses, and spends on ranks.
using System;
using SkillsReworked.Systems.Progression;

namespace Core
{
    public static class TalentPointBudgetService
    {
        public static int PointsPerLevel = 2;

        public static int PointsPerBoss = 5;

        private static readonly string[] s_bossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader",
        };

        /// <summary>The player's SkillsReworked level.</summary>
        public static int GetLevel(Player player)
        {
            return LevelSkillService.GetLevel(player);
        }

        public static int GetTotalPoints(Player player, TalentRuntime runtime)
        {
            int bosses = Array.FindAll(s_bossKeys, player.HaveUniqueKey).Length;
            return GetLevel(player) * PointsPerLevel + bosses * PointsPerBoss + runtime.State.BonusPoints;
        }

        /// <summary>The cost of the committed ranks and of the draft picks.</summary>
        public static int GetSpentPoints(TalentRuntime runtime)
        {
            int spent = 0;
            foreach (var ranks in new[] { runtime.State.Ranks, runtime.DraftRanks })
            {
                foreach (var pair in ranks)
                {
                    if (TalentRegistry.TryGet(pair.Key, out TalentDefinition def))
                    {
                        spent += pair.Value * def.Cost;
                    }
                }
            }

            return spent;
        }

        public static int GetAvailablePoints(Player player, TalentRuntime runtime)
        {
            return Math.Max(0, GetTotalPoints(player, runtime) - GetSpentPoints(runtime));
        }
    }
}
