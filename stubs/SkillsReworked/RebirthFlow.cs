// Working replacement of SkillsReworked's Rebirth: the player pays its level cost.
using SkillsReworked.Bootstrap;
using SkillsReworked.Systems.Progression;

namespace SkillsReworked.Systems.Rebirth
{
    public class RebirthResult
    {
        public RebirthResult(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }

    public static class RebirthFlow
    {
        /// <summary>Fails when the player has fewer levels than the Rebirth costs.</summary>
        public static RebirthResult Execute(Player player)
        {
            int cost = ModConfig.RebirthCostEnabled && ModConfig.RebirthCostModeSetting != RebirthCostMode.ItemOnly
                ? ModConfig.RebirthLevelLoss
                : 0;
            int level = LevelSkillService.GetLevel(player);
            if (player == null || level < cost)
            {
                return new RebirthResult(false);
            }

            LevelSkillService.SetLevel(player, level - cost);
            return new RebirthResult(true);
        }
    }
}
