// Working replacement of SkillsReworked's settings: the cost of a Rebirth.
namespace SkillsReworked.Bootstrap
{
    public enum RebirthCostMode
    {
        LevelOnly,
        ItemOnly,
        Both,
    }

    public static class ModConfig
    {
        public static bool RebirthCostEnabled { get; set; } = true;

        public static RebirthCostMode RebirthCostModeSetting { get; set; } = RebirthCostMode.Both;

        public static int RebirthLevelLoss { get; set; } = 1;

        public static string RebirthItemName { get; set; } = "Coins";

        public static int RebirthItemAmount { get; set; } = 1000;
    }
}
