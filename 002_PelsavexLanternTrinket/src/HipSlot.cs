/*
 * The lantern add-on's own slot. With its utility slot off, the add-on gives the lantern the item
 * type its itemSlotType setting names, and SeneaL's lantern cell takes it from there. Bind takes
 * the add-on's type, KeepCustomType reads that custom type once the utility slot is off, and
 * RewriteItems writes it into every lantern the local player carries. Apply runs RewriteItems
 * after each of the add-on's own re-applies, so a re-apply never hands the lantern back to the
 * utility slot.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Pelsavex.LanternTrinket
{
    internal static class HipSlot
    {
        private static bool _applied;
        private static FieldInfo _slotType;                     // the add-on's itemSlotType entry
        private static ItemDrop.ItemData.ItemType? _customType; // null until KeepCustomType has read it

        public static void Apply(Harmony harmony)
        {
            if (_applied || harmony == null) return;

            var reapply = Mods.Method("HipLantern.LanternItem", "PatchLanternItemOnConfigChange");
            if (reapply == null) return;

            harmony.Patch(reapply, postfix: new HarmonyMethod(typeof(HipSlot), nameof(RewriteItems)));
            _applied = true;
        }

        public static void Bind(Type hip)
        {
            _slotType = AccessTools.Field(hip, "itemSlotType");
        }

        public static void KeepCustomType()
        {
            var entry = _slotType?.GetValue(null);
            if (entry?.GetType().GetProperty("Value")?.GetValue(entry, null) is ItemDrop.ItemData.ItemType type)
                _customType = type;
        }

        public static void RewriteItems()
        {
            var player = Player.m_localPlayer;
            var items = _customType == null || player == null ? null : player.GetInventory()?.m_inventory;
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                if (Lit.IsLantern(items[i])) items[i].m_shared.m_itemType = _customType.Value;
            }
        }
    }
}
