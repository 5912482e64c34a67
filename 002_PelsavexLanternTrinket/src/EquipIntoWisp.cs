using HarmonyLib;

namespace Pelsavex.LanternTrinket
{
    // After a successful equip by the player, the lantern moves into the chosen cell
    // and starts dark.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EquipIntoWisp
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Failed equips and equips by anything other than a Player are ignored.
            if (!__result || __instance is not Player player) return;
            WispSlot.Move(player, item);
            Plugin.StartDark(player, item);
        }
    }
}
