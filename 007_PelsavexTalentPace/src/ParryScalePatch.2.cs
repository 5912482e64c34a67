/*
 * Runs after SEMan.ModifyTimedBlockBonus at last priority and passes the timed block bonus by
 * reference to Plugin.ScaleTimedBlockBonus.
 */
using HarmonyLib;

namespace Pelsavex.TalentPace
{
    [HarmonyPatch(typeof(SEMan), "ModifyTimedBlockBonus")]
    [HarmonyPriority(Priority.Last)]
    internal static class ParryScalePatch
    {
        private static void Postfix(ref float timedBlockBonus)
        {
            Plugin.ScaleTimedBlockBonus(ref timedBlockBonus);
        }
    }
}
