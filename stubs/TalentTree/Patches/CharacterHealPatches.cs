// Working replacement of Talent Tree's Character.Heal hub: a player's talents add a share to each heal.
using Core;

namespace Patches
{
    public static class CharacterHealPatches
    {
        public static void Postfix(Character __instance, float hp)
        {
            if (__instance is Player player)
            {
                __instance.SetHealth(__instance.GetHealth() + hp * TalentPassivesService.For(player).GetFloat("heal_bonus", 0f));
            }
        }
    }
}
