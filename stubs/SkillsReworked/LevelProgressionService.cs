// Working replacement of SkillsReworked's level progression: XP raises the player's level, one level per 100 XP.
using System.Collections.Generic;

namespace SkillsReworked.Systems.Progression
{
    public static class LevelProgressionService
    {
        public const float XpPerLevel = 100f;

        private static readonly Dictionary<long, float> s_xp = new Dictionary<long, float>();

        /// <summary>Adds XP to the owner of the skills; returns the levels gained.</summary>
        public static int AddXp(Skills skills, float xp)
        {
            Player player = skills.m_player;
            s_xp.TryGetValue(player.GetPlayerID(), out float total);
            total += xp;
            int gained = (int)(total / XpPerLevel);
            s_xp[player.GetPlayerID()] = total - gained * XpPerLevel;
            LevelSkillService.SetLevel(player, LevelSkillService.GetLevel(player) + gained);
            return gained;
        }
    }
}
