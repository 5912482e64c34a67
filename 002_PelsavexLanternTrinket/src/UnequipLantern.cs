/*
 * Clears the lantern's hidden-magic flag and notifies the hip slot whenever a player unequips a
 * lantern; other humanoids and other items pass through untouched.
 */
using HarmonyLib;

namespace Pelsavex.LanternTrinket
{
    // When a player takes the lantern off, its hidden-magic flag is cleared and
    // the hip slot is told the lantern left, unless equips are instant.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class UnequipLantern
    {
        /// <summary>
        /// Priority.Last makes this postfix run after any other postfixes on UnequipItem.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance is not Player player) return;
            if (!Lit.IsLantern(item)) return;

            Plugin.HideLanternMagic = false;
            if (!Plugin.InstantLanternEquip)
                Pelsavex.LanternTrinket.WispSlot.OnUnequip(player, item);
        }
    }
}
