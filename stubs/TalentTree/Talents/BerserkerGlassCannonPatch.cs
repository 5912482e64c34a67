// Working replacement of Talent Tree's Berserker Glass Cannon talent: more damage on every hit the berserker deals.
using Core;

namespace Talents.Berserker.Patches
{
    public static class BerserkerGlassCannonPatch
    {
        /// <summary>Run by the Character.Damage hub before the hit lands on the character.</summary>
        public static void OnCharacterDamagePrefix(Character instance, HitData hit)
        {
            if (!(hit.GetAttacker() is Player attacker))
            {
                return;
            }

            TalentCache cache = TalentPassivesService.For(attacker);
            if (cache.HasFlag("berserker_glass_cannon"))
            {
                hit.ApplyModifier(1f + cache.GetFloat("berserker_glass_cannon_dmg_pct", 0f));
            }
        }
    }
}
