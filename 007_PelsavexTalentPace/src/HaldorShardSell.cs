/*
 * Intercepts trader sales so that boss shards go to the shard reward handlers instead of the
 * normal sale. Harmony prefixes on the store's SellItem, and on the extended trader panel's
 * SellSelectedItem when that panel is present, both resolve the selected item and pass it to
 * TrySellSelected. A prefix returns false, which cancels the original sale, only when a handler
 * took the item. A postfix on GetSellableItem makes the store report the panel's selection as
 * well. PrefabName turns an item into a shard id that the handlers map to rewards.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    internal static class HaldorShardSell
    {
        /// <summary>
        /// Static field on the panel type, read with a null target. It stays null when the panel
        /// type is absent, and then GetTeSelectedItem returns null.
        /// </summary>
        private static FieldInfo _teSelectedItem;
        /// <summary>
        /// Looked up from the runtime type of the first non-null selection and reused for every
        /// later read.
        /// </summary>
        private static FieldInfo _teItemField;
        /// <summary>
        /// Set once the panel patch is in place. From then on the vanilla prefix and the postfix
        /// read the panel selection instead of the store's own.
        /// </summary>
        internal static bool TradersExtendedPatched;

        private static Harmony _harmony;

        internal static void Apply(Harmony harmony)
        {
            // Kept so that RetryTePatch can patch the panel later, if its type loads after Apply.
            _harmony = harmony;
            var sellItem = AccessTools.Method(typeof(StoreGui), "SellItem");
            // Priority.First makes this prefix run ahead of other prefixes on SellItem, so a shard
            // sale is taken over before other sale logic sees it.
            harmony.Patch(
                sellItem,
                prefix: new HarmonyMethod(typeof(HaldorShardSell), nameof(VanillaSellPrefix)) { priority = Priority.First }
            );
            harmony.Patch(
                AccessTools.Method(typeof(StoreGui), "GetSellableItem"),
                postfix: new HarmonyMethod(typeof(HaldorShardSell), nameof(GetSellableItemPostfix))
            );
            PatchTradersExtended(harmony);
        }

        internal static void PatchTradersExtended(Harmony harmony)
        {
            // Prevents the same method from being patched twice when both Apply and RetryTePatch
            // reach this point.
            if (TradersExtendedPatched)
                return;

            var storePanel = AccessTools.TypeByName("TradersExtended.StorePanel");
            // A missing type means the panel is not loaded. Nothing is logged, so later retries
            // stay quiet.
            if (storePanel == null)
                return;

            var sellMethod = AccessTools.Method(storePanel, "SellSelectedItem", new[] { typeof(StoreGui) });
            if (sellMethod == null)
            {
                Plugin.Log("TradersExtended StorePanel.SellSelectedItem not found.");
                return;
            }

            _teSelectedItem = AccessTools.Field(storePanel, "selectedItem");
            harmony.Patch(
                sellMethod,
                prefix: new HarmonyMethod(typeof(HaldorShardSell), nameof(TeSellPrefix))
            );
            TradersExtendedPatched = true;
            Plugin.Log("Patched TradersExtended Haldor sell for HBC talent shards.");
        }

        internal static void RetryTePatch()
        {
            if (_harmony != null)
                PatchTradersExtended(_harmony);
        }

        private static bool TeSellPrefix(StoreGui storeGui)
        {
            var item = GetTeSelectedItem();
            // In a Harmony prefix, returning false skips the original, so the panel's own sale
            // runs only when no handler sold the item.
            return !TrySellSelected(storeGui, item);
        }

        private static bool VanillaSellPrefix(StoreGui __instance)
        {
            // Once the panel is patched, its selection is used even on the vanilla path; a null
            // selection there means no shard handling happens.
            var item = TradersExtendedPatched
                ? GetTeSelectedItem()
                : ResolveVanillaItem(__instance);
            return !TrySellSelected(__instance, item);
        }

        private static void GetSellableItemPostfix(ref ItemDrop.ItemData __result)
        {
            if (!TradersExtendedPatched)
                return;
            // The vanilla result is left untouched when the panel has nothing selected.
            var teItem = GetTeSelectedItem();
            if (teItem != null)
                __result = teItem;
        }

        private static bool TrySellSelected(StoreGui storeGui, ItemDrop.ItemData item)
        {
            if (item == null)
                return false;
            // Order matters here: the EvaSurtr handler gets the item first, and the heroic handler
            // sees it only when that handler declines or is disabled. A false result lets the
            // original sale run.
            if (Plugin.EnableEvaSurtrRewards.Value && EvaSurtrRewards.TrySell(storeGui, item))
                return true;
            if (Plugin.EnableMlzHeroicRewards.Value && MlzHeroicRewards.TrySell(storeGui, item))
                return true;
            return false;
        }

        internal static ItemDrop.ItemData GetTeSelectedItem()
        {
            if (_teSelectedItem == null)
                return null;
            var selected = _teSelectedItem.GetValue(null);
            if (selected == null)
                return null;
            if (_teItemField == null)
                _teItemField = AccessTools.Field(selected.GetType(), "item");
            return _teItemField?.GetValue(selected) as ItemDrop.ItemData;
        }

        private static ItemDrop.ItemData ResolveVanillaItem(StoreGui storeGui)
        {
            // Called through reflection. The GetSellableItemPostfix still runs on this call, but
            // it returns early because this path is taken only when the panel is not patched.
            var getSellable = AccessTools.Method(typeof(StoreGui), "GetSellableItem");
            return getSellable?.Invoke(storeGui, null) as ItemDrop.ItemData;
        }

        /// <summary>
        /// Tries sources in order: a drop prefab whose name is a known shard id, then the known
        /// shard prefab in ObjectDB that shares the same m_shared data, then the drop prefab name
        /// as is, then the shared display name. A null item gives an empty string. For example, an
        /// item with no drop prefab but with the same shared data as the HBC_Shard_Kraken prefab
        /// resolves to "HBC_Shard_Kraken".
        /// </summary>
        internal static string PrefabName(ItemDrop.ItemData item)
        {
            if (item == null)
                return string.Empty;

            if (item.m_dropPrefab != null)
            {
                var dropName = item.m_dropPrefab.name;
                if (IsKnownShardId(dropName))
                    return dropName;
            }

            var dbName = MatchObjectDbShared(item);
            if (!string.IsNullOrEmpty(dbName))
                return dbName;

            if (item.m_dropPrefab != null)
                return item.m_dropPrefab.name;

            return item.m_shared?.m_name ?? string.Empty;
        }

        /// <summary>
        /// Uses exact, case-sensitive matches, and accepts both the HBC_Shard_ and the Pelsavex_
        /// spellings.
        /// </summary>
        internal static bool IsKnownShardId(string prefab)
        {
            return prefab == EvaSurtrRewards.PrefabMist
                   || prefab == EvaSurtrRewards.PrefabAsh
                   || prefab == EvaSurtrRewards.PrefabDeep
                   || prefab == MlzHeroicRewards.PrefabFrigga
                   || prefab == MlzHeroicRewards.PrefabBalder
                   || prefab == MlzHeroicRewards.PrefabKraken
                   || prefab == MlzHeroicRewards.PrefabSurtr
                   || prefab == MlzHeroicRewards.PrefabAshQueen
                   || prefab == "Pelsavex_EvaSurtr_Mist"
                   || prefab == "Pelsavex_EvaSurtr_Ash"
                   || prefab == "Pelsavex_EvaSurtr_Deep"
                   || prefab == "Pelsavex_MLZShard_Frigga"
                   || prefab == "Pelsavex_MLZShard_Balder"
                   || prefab == "Pelsavex_MLZShard_Kraken"
                   || prefab == "Pelsavex_MLZShard_Surtr"
                   || prefab == "Pelsavex_MLZShard_AshQueen";
        }

        /// <summary>
        /// Compares m_shared by reference, so an item matches only when it uses that prefab's own
        /// shared data. Returns the first known shard prefab that matches, or null.
        /// </summary>
        private static string MatchObjectDbShared(ItemDrop.ItemData item)
        {
            if (item.m_shared == null || ObjectDB.instance == null)
                return null;

            var items = ObjectDB.instance.m_items;
            if (items == null)
                return null;

            for (var i = 0; i < items.Count; i++)
            {
                var prefab = items[i];
                if (prefab == null || !IsKnownShardId(prefab.name))
                    continue;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared == item.m_shared)
                    return prefab.name;
            }

            return null;
        }
    }
}
