// Working replacement of Talent Tree's Berserker Execution talent: more damage on creatures below 30% health.
using Core;

namespace Talents.Berserker.Patches
{
    public static class BerserkerExecutionPatch
    {
        /// <summary>Run by the Character.Damage hub before the hit lands on the character.</summary>
        public static void OnCharacterDamagePrefix(Character instance, HitData hit)
        {
            if (!(hit.GetAttacker() is Player attacker) || instance.IsPlayer() || instance.GetHealthPercentage() >= 0.3f)
            {
                return;
            }

            TalentCache cache = TalentPassivesService.For(attacker);
            if (cache.HasFlag("berserker_execution"))
            {
                hit.ApplyModifier(1f + cache.GetFloat("berserker_execution_dmg_pct", 0f));
            }
        }
    }
}
