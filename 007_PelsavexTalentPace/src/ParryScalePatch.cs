/*
 * Runs last among the patches on SEMan.ModifyTimedBlockBonus and passes the resulting timed block
 * bonus by reference to Plugin.ScaleTimedBlockBonus.
 */
using HarmonyLib;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// Scales the timed block (parry) bonus after every other patch has run.
    /// </summary>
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
