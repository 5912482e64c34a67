// Working replacement of SkillsReworked's skill point budget: one Active Skill point per level.
namespace SkillsReworked.Systems.Progression
{
    public static class SkillPointService
    {
        public static int GetTotalPoints(Player player)
        {
            return LevelSkillService.GetLevel(player);
        }
    }
}
