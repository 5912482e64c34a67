// Working replacement of Talent Tree's Bulwark Ironclad talent: more health from food.
using Core;

namespace Talents.Bulwark
{
    public static class BulwarkIroncladPatch
    {
        /// <summary>Player.GetTotalFoodValue postfix.</summary>
        public static void OnPlayerGetTotalFoodValuePostfix(Player __instance, ref float hp)
        {
            hp += TalentPassivesService.For(__instance).GetFloat("bulwark_ironclad_hp", 0f);
        }
    }
}
