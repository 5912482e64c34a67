// Working replacement of Talent Tree's Player.GetTotalFoodValue hub: a player's talents raise the health and stamina food gives.
using Core;

namespace Patches
{
    public static class PlayerGetTotalFoodValuePatches
    {
        public static void Postfix(Player __instance, ref float hp, ref float stamina)
        {
            float bonus = 1f + TalentPassivesService.For(__instance).GetFloat("food_pct", 0f);
            hp *= bonus;
            stamina *= bonus;
        }
    }
}
