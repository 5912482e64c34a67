/*
 * Patches the inventory slot class's four item checks so that a lantern is accepted as a charm or
 * as a key, depending on which option WispSlot reports as chosen. Apply patches all four methods
 * or none of them, and Ready tells callers whether the patching happened.
 */
using HarmonyLib;

namespace Pelsavex.LanternTrinket
{
    // SeneaL's inventory decides what can enter its charm and key slots by calling
    // IsCharm / SlotFor / IsKey / Fits. These postfixes steer a lantern into the
    // slot the player chose.
    /// <summary>
    /// Lantern support for SeneaL inventory slots.
    /// </summary>
    internal static class CountLanternAsCharm
    {
        private static bool _ready;


        public static bool Ready
        {
            get { return _ready; }
        }

        public static void Apply(Harmony harmony)
        {
            if (_ready || harmony == null) return;

            var isCharm = Mods.Method("SeneaLUI.Inv.Slots", "IsCharm");
            var slotFor = Mods.Method("SeneaLUI.Inv.Slots", "SlotFor");
            var isKey = Mods.Method("SeneaLUI.Inv.Slots", "IsKey");
            var fits = Mods.Method("SeneaLUI.Inv.Slots", "Fits");
            // If any of the four methods is missing, nothing is patched and Ready stays false.
            if (isCharm == null || slotFor == null || isKey == null || fits == null) return;

            harmony.Patch(isCharm, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(Postfix)));
            harmony.Patch(slotFor, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(Slot)));
            harmony.Patch(isKey, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(AsKey)));
            harmony.Patch(fits, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(Fits)));
            _ready = true;
        }

        // Only ever turns a refusal into a fit, and only for a lantern.
        public static void Fits(Inventory inv, ItemDrop.ItemData item, int x, int y, ref bool __result)
        {
            if (__result || !Lit.IsLantern(item) || inv == null) return;
            // A lantern fits a cell only when the key option is chosen and WispSlot.DropWaits
            // reports a waiting drop for that cell.
            if (WispSlot.KeyChosen() && WispSlot.DropWaits(inv, x, y)) __result = true;
        }

        public static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // This only ever sets true and never clears a result the original gave.
            if (WispSlot.CharmChosen() && Lit.IsLantern(item)) __result = true;
        }

        public static void AsKey(ItemDrop.ItemData item, ref bool __result)
        {
            if (WispSlot.KeyChosen() && Lit.IsLantern(item)) __result = true;
        }

        public static void Slot(ItemDrop.ItemData item, ref int __result)
        {
            if (!Lit.IsLantern(item)) return;
            // With the key option chosen the result is -1; otherwise WispSlot's slot id replaces
            // the original result.
            if (WispSlot.KeyChosen()) { __result = -1; return; }
            __result = WispSlot.SlotId();
        }
    }
}
