// Working replacement of SkillsReworked's XP calculator: a player's level, and how much XP a biome still pays it.
using System.Collections.Generic;

namespace SkillsReworked.Systems.Progression
{
    public static class LevelXpCalculator
    {
        /// <summary>The level each biome is meant for.</summary>
        private static readonly Dictionary<Heightmap.Biome, int> s_biomeLevels = new Dictionary<Heightmap.Biome, int>
        {
            { Heightmap.Biome.Meadows, 10 },
            { Heightmap.Biome.BlackForest, 20 },
            { Heightmap.Biome.Swamp, 30 },
            { Heightmap.Biome.Mountain, 40 },
            { Heightmap.Biome.Plains, 50 },
            { Heightmap.Biome.Mistlands, 60 },
            { Heightmap.Biome.AshLands, 70 },
            { Heightmap.Biome.DeepNorth, 80 },
        };

        public static int GetPlayerLevel(Player player)
        {
            return LevelSkillService.GetLevel(player);
        }

        /// <summary>Full XP up to the biome's level; above it, the biome's level over the player's.</summary>
        public static float GetLevelBasedXpFactor(Player player, Heightmap.Biome biome)
        {
            int level = GetPlayerLevel(player);
            s_biomeLevels.TryGetValue(biome, out int biomeLevel);
            return level <= biomeLevel ? 1f : (float)biomeLevel / level;
        }
    }
}
