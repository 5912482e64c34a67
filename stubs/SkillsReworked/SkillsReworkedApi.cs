// Working replacement of SkillsReworked's public APIs: a player's level, as the level up shout reads it, and the
// number of different bosses the player has defeated, as the boss cap reads it.
using SkillsReworked.Persistence;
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

namespace SkillsReworked.PublicApi
{
    public static class SkillsReworkedApi
    {
        public static int GetDefeatedBossCount(Player player)
        {
            return PlayerProgressionStore.GetDefeatedBosses(player).Count;
        }
    }
}
