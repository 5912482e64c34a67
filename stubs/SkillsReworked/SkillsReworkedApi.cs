// Working replacement of SkillsReworked's public API: a player's level, as the level up shout reads it.
using SkillsReworked.Systems.Progression;

namespace SkillsReworked.Api
{
    public static class SkillsReworkedApi
    {
        public static int GetLevel(Player player)
        {
            return LevelSkillService.GetLevel(player);
        }
    }
}
