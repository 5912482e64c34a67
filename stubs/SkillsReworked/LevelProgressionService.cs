// Working replacement of SkillsReworked's level progression: earned XP fills levels.
using System.Collections.Generic;

namespace SkillsReworked.Systems.Progression
{
    public static class LevelProgressionService
    {
        /// <summary>The XP each level takes.</summary>
        private const float XpPerLevel = 100f;

        private static readonly Dictionary<long, float> s_xp = new Dictionary<long, float>();

        /// <summary>Adds XP to the skills' player; returns the levels it gained.</summary>
        public static int AddXp(Skills skills, float xp)
        {
            Player player = skills.m_player;
            s_xp.TryGetValue(player.GetPlayerID(), out float total);
            total += xp;
            int gained = (int)(total / XpPerLevel);
            s_xp[player.GetPlayerID()] = total - gained * XpPerLevel;
            if (gained > 0)
            {
                LevelSkillService.SetLevel(player, LevelSkillService.GetLevel(player) + gained);
            }

            return gained;
        }
    }
}
