// Working replacement of Talent Tree's Humanoid.BlockAttack hub: a player's talents heal on each block.
using Core;

namespace Patches
{
    public static class HumanoidBlockAttackPatches
    {
        public static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && __instance is Player player)
            {
                __instance.SetHealth(__instance.GetHealth() + TalentPassivesService.For(player).GetFloat("block_heal", 0f));
            }
        }
    }
}
