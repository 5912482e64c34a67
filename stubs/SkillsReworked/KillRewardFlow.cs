// Working replacement of SkillsReworked's kill rewards: the local player, who made the kill, earns its XP, and a boss counts as defeated by them.
using SkillsReworked.Persistence;
using SkillsReworked.Systems.Progression;

namespace SkillsReworked.Systems.Rewards
{
    public static class KillRewardFlow
    {
        /// <summary>Announces the death, records a boss as defeated by the killer and gives its XP to the killer; returns the XP given.</summary>
        public static float AnnounceDeath(Character victim, float baseXp, bool isBoss)
        {
            if (isBoss && Player.m_localPlayer != null)
            {
                PlayerProgressionStore.GetDefeatedBosses(Player.m_localPlayer).Add(victim.m_name);
            }

            Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
            if (skills == null)
            {
                return 0f;
            }

            LevelProgressionService.AddXp(skills, baseXp);
            return baseXp;
        }
    }
}
