/*
 * Holds the lantern lookups shared by the patches: identifying lantern items and recipes, reading
 * whether a light is on, finding the equipped lantern, and copying custom data between items. Each
 * check tries fixed names first, then static methods on the lantern add-on's item type found by
 * reflection, then a scan of its own. Lookup resolves those methods lazily and retries until the
 * type is loaded. All reflected calls share one argument array.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Pelsavex.LanternTrinket
{
    internal static class Lit
    {
        private static MethodInfo _isLantern, _lightOn, _equipped;
        private static bool _lookedUp;
        /// <summary>
        /// A reused argument buffer for the single-parameter reflected calls, refilled before each
        /// Invoke.
        /// </summary>
        private static readonly object[] _one = new object[1];

        public static bool IsLanternRecipe(Recipe recipe)
        {
            if (recipe?.m_item == null) return false;

            // A recipe whose item prefab has this name counts as a lantern without its item data
            // being inspected.
            if (recipe.m_item.name == "HipLantern") return true;

            return IsLantern(recipe.m_item.m_itemData);
        }

        public static Dictionary<string, string> CopyCustom(ItemDrop.ItemData item)
        {
            var copy = new Dictionary<string, string>();
            if (item?.m_customData == null) return copy;

            foreach (var kv in item.m_customData)
            {
                // Entries with empty values are left out of the copy, and a null item yields an
                // empty dictionary.
                if (!string.IsNullOrEmpty(kv.Value))
                    copy[kv.Key] = kv.Value;
            }
            return copy;
        }

        public static void MergeCustom(ItemDrop.ItemData item, Dictionary<string, string> from)
        {
            if (item == null || from == null || from.Count == 0) return;

            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();

            foreach (var kv in from)
            {
                // Existing keys are overwritten by the source values.
                item.m_customData[kv.Key] = kv.Value;
            }
        }

        // Looks at the given grid position first, then for a lantern of the same
        // variant, then for any lantern.
        public static ItemDrop.ItemData FindLanternAt(Inventory inventory, Vector2i pos, int variant)
        {
            if (inventory == null) return null;

            // A negative x skips the grid check; for example, the position (-1, 0) goes straight
            // to the scans.
            if (pos.x >= 0)
            {
                var item = inventory.GetItemAt(pos.x, pos.y);
                if (IsLantern(item)) return item;
            }

            var all = inventory.m_inventory;
            if (all == null) return null;

            // The first pass prefers a lantern of the same variant, and the second pass takes any
            // lantern.
            for (int i = 0; i < all.Count; i++)
            {
                var candidate = all[i];
                if (IsLantern(candidate) && candidate.m_variant == variant)
                    return candidate;
            }

            for (int i = 0; i < all.Count; i++)
            {
                if (IsLantern(all[i])) return all[i];
            }

            return null;
        }

        public static bool IsLantern(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;

            var type = item.m_shared.m_itemType;
            // Ammo types are never lanterns, even if the checks below would match.
            if (type == ItemDrop.ItemData.ItemType.Ammo
                || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                return false;

            if (item.m_shared.m_name == "$item_hiplantern") return true;

            if (item.m_dropPrefab != null && item.m_dropPrefab.name == "HipLantern")
                return true;

            Lookup();
            if (_isLantern == null) return false;

            // The check is invoked as a static method. A missing or throwing check counts as not a
            // lantern.
            try
            {
                _one[0] = item;
                return (bool)_isLantern.Invoke(null, _one);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public static bool LightOn(ItemDrop.ItemData item)
        {
            Lookup();

            // The reflected state is used first when both it and the item exist.
            if (_lightOn != null && item != null)
            {
                try
                {
                    _one[0] = item;
                    return (bool)_lightOn.Invoke(null, _one);
                }
                catch (System.Exception)
                {
                    // Fall through to the save-data read below.
                }
            }

            if (item?.m_customData != null)
            {
                // The first custom-data value that mentions lightEnabled decides the result: the
                // light is on unless that value holds a false setting in either spacing.
                foreach (var kv in item.m_customData)
                {
                    var text = kv.Value;
                    if (string.IsNullOrEmpty(text) || text.IndexOf("lightEnabled", System.StringComparison.Ordinal) < 0)
                        continue;

                    return text.IndexOf("\"lightEnabled\":false", System.StringComparison.Ordinal) < 0
                        && text.IndexOf("\"lightEnabled\": false", System.StringComparison.Ordinal) < 0;
                }
            }

            // With no saved state, a null item reads as on, and an item reads as off only when its
            // variant is 1.
            return item == null || item.m_variant != 1;
        }

        public static ItemDrop.ItemData EquippedLantern(Player player)
        {
            if (player == null) return null;

            Lookup();
            if (_equipped != null)
            {
                try
                {
                    _one[0] = player;
                    // A null result or a non-item result also falls through to the inventory scan.
                    if (_equipped.Invoke(null, _one) is ItemDrop.ItemData bound)
                        return bound;
                }
                catch (System.Exception)
                {
                    // Fall through to our own scan below.
                }
            }

            var inventory = player.GetInventory();
            var all = inventory?.m_inventory;
            if (all == null) return null;

            for (int i = 0; i < all.Count; i++)
            {
                var item = all[i];
                // The first equipped lantern in inventory order is returned.
                if (item != null && item.m_equipped && IsLantern(item)) return item;
            }

            return null;
        }

        public static void ResetMagicTotals(Player player)
        {
            Plugin.ResetMagicTotals(player);
        }

        private static void Lookup()
        {
            if (_lookedUp) return;

            var type = Mods.Type("HipLantern.LanternItem");
            if (type == null) return; // not loaded yet; retry next call

            // Once the type exists the lookup is final, so methods missing from it stay null and
            // are not searched for again.
            _lookedUp = true;
            // An exact signature match is tried before any method with that name.
            _isLantern = AccessTools.Method(type, "IsLanternItem", new[] { typeof(ItemDrop.ItemData) })
                ?? AccessTools.Method(type, "IsLanternItem");
            _lightOn = AccessTools.Method(type, "IsLightEnabled", new[] { typeof(ItemDrop.ItemData) })
                ?? AccessTools.Method(type, "IsLightEnabled");
            _equipped = AccessTools.Method(type, "GetEquippedLantern", new[] { typeof(Player) })
                ?? AccessTools.Method(type, "GetEquippedLantern");
        }
    }
}
