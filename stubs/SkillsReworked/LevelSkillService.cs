// Working replacement of SkillsReworked's level service: the level each player has reached.
using System.Collections.Generic;

namespace SkillsReworked.Systems.Progression
{
    public static class LevelSkillService
    {
        private static readonly Dictionary<long, int> s_levels = new Dictionary<long, int>();

        /// <summary>A player starts at level 0.</summary>
        public static int GetLevel(Player p)
        {
            return p != null && s_levels.TryGetValue(p.GetPlayerID(), out int level) ? level : 0;
        }

        public static void SetLevel(Player p, int level)
        {
            s_levels[p.GetPlayerID()] = level;
        }
    }
}
