/*
 * Intercepts item drops so that a lantern whose slot reports a pending drop is moved into the bag
 * instead of being spawned on the ground.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.LanternTrinket
{
    // Refuses to drop the lantern on the ground while its slot says the drop
    // should wait; the lantern is parked in the bag instead, keeping its stack
    // and charge.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    internal static class KeepLanternInBag
    {
        private static bool Prefix(Inventory inventory, ItemDrop.ItemData item)
        {
            // Non-lanterns, a null inventory, and a cell with no waiting drop all fall through to
            // the game's own DropItem.
            if (!Lit.IsLantern(item) || inventory == null) return true;

            if (!Pelsavex.LanternTrinket.WispSlot.DropWaits(
                    inventory, item.m_gridPos.x, item.m_gridPos.y)) return true;

            Pelsavex.LanternTrinket.WispSlot.ParkInBag(inventory, item);
            Plugin.Log.LogWarning("Stopped SeneaL from dumping the hip lantern on the ground. It stays in your inventory.");
            // Returning false makes Harmony skip the original DropItem, so nothing reaches the
            // ground.
            return false;
        }
    }
}
