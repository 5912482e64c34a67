// Working replacement of SkillsReworked's progression store: each player's Active Skill ranks, spent points and defeated bosses.
using System.Collections.Generic;

namespace SkillsReworked.Persistence
{
    public static class PlayerProgressionStore
    {
        private static readonly Dictionary<long, int> s_spent = new Dictionary<long, int>();
        private static readonly Dictionary<long, Dictionary<string, int>> s_activeSkills = new Dictionary<long, Dictionary<string, int>>();
        private static readonly Dictionary<long, HashSet<string>> s_defeatedBosses = new Dictionary<long, HashSet<string>>();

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

        /// <summary>The names of the bosses the player has defeated (made on first use).</summary>
        public static HashSet<string> GetDefeatedBosses(Player player)
        {
            if (!s_defeatedBosses.TryGetValue(player.GetPlayerID(), out HashSet<string> bosses))
            {
                bosses = s_defeatedBosses[player.GetPlayerID()] = new HashSet<string>();
            }

            return bosses;
        }
    }
}
