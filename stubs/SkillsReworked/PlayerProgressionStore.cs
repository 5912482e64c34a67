// Working replacement of SkillsReworked's progression store: each player's Active Skill ranks and spent points.
using System.Collections.Generic;

namespace SkillsReworked.Persistence
{
    public static class PlayerProgressionStore
    {
        private static readonly Dictionary<long, int> s_spent = new Dictionary<long, int>();
        private static readonly Dictionary<long, Dictionary<string, int>> s_activeSkills = new Dictionary<long, Dictionary<string, int>>();

        public static int GetSpentSkillPoints(Player player)
        {
            return player != null && s_spent.TryGetValue(player.GetPlayerID(), out int spent) ? spent : 0;
        }

        public static void SetSpentSkillPoints(Player player, int points)
        {
            s_spent[player.GetPlayerID()] = points;
        }

        /// <summary>The player's rank in each Active Skill (made on first use).</summary>
        public static Dictionary<string, int> GetActiveSkills(Player player)
        {
            if (!s_activeSkills.TryGetValue(player.GetPlayerID(), out Dictionary<string, int> ranks))
            {
                ranks = s_activeSkills[player.GetPlayerID()] = new Dictionary<string, int>();
            }

            return ranks;
        }
    }
}
