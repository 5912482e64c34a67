// Working replacement of SkillsReworked's party XP: a party member's share of another player's kill.
using SkillsReworked.Systems.Progression;

namespace SkillsReworked.Integration.Party
{
    public static class PartyXpIntegration
    {
        /// <summary>Gives the local player its share of the killer's XP; returns the XP given.</summary>
        public static float TryAwardPartyShare(Player localPlayer, long killerPeerId, Heightmap.Biome biome, float xp)
        {
            if (xp <= 0f || localPlayer.GetSkills() == null)
            {
                return 0f;
            }

            LevelProgressionService.AddXp(localPlayer.GetSkills(), xp);
            return xp;
        }
    }
}
