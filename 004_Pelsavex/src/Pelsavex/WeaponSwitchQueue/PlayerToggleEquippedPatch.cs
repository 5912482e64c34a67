/*
 * Harmony postfix on the game's equip toggle. When queuing is enabled, the toggle returned true
 * for an equipable item, and the local player is mid-attack, it hands the item to WeaponQueue to
 * apply later.
 */
using HarmonyLib;

namespace Pelsavex.WeaponSwitchQueue
{
    [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped), new[] { typeof(ItemDrop.ItemData) })]
    internal static class PlayerToggleEquippedPatch
    {
        private static void Postfix(Player __instance, bool __result, ItemDrop.ItemData item)
        {
            if (!Plugin.QueueWeaponChanges.Value || __instance != Player.m_localPlayer)
            {
                return;
            }

            if (!__result || item == null || !item.IsEquipable())
            {
                return;
            }

            if (!__instance.InAttack())
            {
                return;
            }

            // Replaces any earlier pending item.
            WeaponQueue.Enqueue(__instance, item);
        }
    }
}
