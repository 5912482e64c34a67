// Working replacement of Talent Tree's minor stat talents: small health and stamina gains from food.
using Core;

namespace Talents.Shared
{
    public static class MinorStatPatches
    {
        /// <summary>Player.GetTotalFoodValue postfix.</summary>
        public static void OnPlayerGetTotalFoodValuePostfix(Player __instance, ref float hp, ref float stamina)
        {
            TalentCache cache = TalentPassivesService.For(__instance);
            hp += cache.GetFloat("minor_health", 0f);
            stamina += cache.GetFloat("minor_stamina", 0f);
        }
    }
}
