// Working replacement of SkillsReworked's reset service: clears Active Skill ranks and spent points.
using SkillsReworked.Persistence;

namespace SkillsReworked.Systems.Reset
{
    public static class ProgressionResetService
    {
        public static void ResetActiveSkills(Skills skills)
        {
            PlayerProgressionStore.GetActiveSkills(skills.m_player).Clear();
        }

        public static void ResetSpentPoints(Player player)
        {
            PlayerProgressionStore.SetSpentSkillPoints(player, 0);
        }
    }
}
