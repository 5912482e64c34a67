// Working replacement of Talent Tree's Character.ApplyDamage hub: a player's talents take a share off the damage taken.
using Core;

namespace Patches
{
    public static class CharacterApplyDamagePatches
    {
        /// <summary>False, so the game applies nothing, when the talents take the whole hit.</summary>
        public static bool Prefix(Character __instance, HitData hit)
        {
            if (!(__instance is Player player))
            {
                return true;
            }

            hit.ApplyModifier(1f - TalentPassivesService.For(player).GetFloat("damage_taken_reduction", 0f));
            return hit.GetTotalDamage() > 0f;
        }
    }
}
