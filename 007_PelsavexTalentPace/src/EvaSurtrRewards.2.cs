/*
 * Intercepts a sale at the trader's store window and, when the selected item's prefab is one of
 * the three shard names, performs the whole sale itself. On the first sale of each shard kind it
 * records a unique key on the player. On every sale it removes one item, pays the configured coins
 * and refreshes the store. Those unique keys are the only state here. EvaCapBonus and
 * EvaGrantedPoints read them back, and BudgetPatch adds the granted points to the talent total.
 * TrySell returns true only when it handled the sale, and the Harmony prefix turns that into
 * skipping the game's own SellItem, so any other item follows the normal sale path.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    // Haldor shard turn-ins (EVA_Surtr custom items): point-cap grants and coin payouts.
    internal static class EvaSurtrRewards
    {
        internal const string PrefabMist = "Pelsavex_EvaSurtr_Mist";
        internal const string PrefabAsh = "Pelsavex_EvaSurtr_Ash";
        internal const string PrefabDeep = "Pelsavex_EvaSurtr_Deep";

        /// <summary>
        /// Presence of each key marks that kind's first-sale reward as claimed for this player, so
        /// both the reward check and the bonus lookups depend on these exact strings.
        /// </summary>
        private const string KeyCapMist = "talentpace_eva_cap_mist";
        private const string KeyCapAsh = "talentpace_eva_cap_ash";
        private const string KeyPointsDeep = "talentpace_eva_points_deep";

        /// <summary>
        /// None is what TryMap leaves for unmatched prefabs; each switch below falls to its default
        /// for it (false, 0, or a generic message).
        /// </summary>
        private enum EvaSurtrKind { None, Mist, Ash, Deep }

        /// <summary>
        /// Resolved by name through reflection on first use and reused afterwards; while it stays
        /// null the lookup is retried on every call.
        /// </summary>
        private static MethodInfo _getSellableItem;

        /// <summary>
        /// Each of the two cap keys adds EvaCapPerBoss separately, so with the default 9 and both
        /// shards claimed the bonus is 18. A null player or a disabled cap gives 0.
        /// </summary>
        internal static int EvaCapBonus(Player player)
        {
            if (player == null || !Plugin.EnableTalentPointCap.Value)
            {
                return 0;
            }
            int add = 0;
            if (player.HaveUniqueKey(KeyCapMist))
            {
                add += Plugin.EvaCapPerBoss.Value;
            }
            if (player.HaveUniqueKey(KeyCapAsh))
            {
                add += Plugin.EvaCapPerBoss.Value;
            }
            return add;
        }

        /// <summary>
        /// A flat grant rather than a cap raise: with the Deep key and the default setting this
        /// returns 15, which BudgetPatch adds to the point total before clamping.
        /// </summary>
        internal static int EvaGrantedPoints(Player player)
        {
            if (player == null || !Plugin.EnableTalentPointCap.Value)
            {
                return 0;
            }
            if (!player.HaveUniqueKey(KeyPointsDeep))
            {
                return 0;
            }
            return Plugin.EvaJotunnPointGrant.Value;
        }

        /// <summary>
        /// Returns false, leaving the sale to the game, whenever the store, local player, selected
        /// item or shard match is missing.
        /// </summary>
        internal static bool TrySell(StoreGui storeGui)
        {
            if (storeGui == null || Player.m_localPlayer == null)
            {
                return false;
            }
            ItemDrop.ItemData sellItem = GetSellableItem(storeGui);
            if (sellItem == null)
            {
                return false;
            }
            EvaSurtrKind kind;
            if (!TryMap(GetPrefabName(sellItem), out kind))
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            // Read before GrantFirstReward adds the key; checking afterwards would make every sale
            // look like a repeat and show the already-claimed message.
            bool first = IsFirstReward(player, kind);
            int coins = CoinsFor(kind);

            if (first)
            {
                GrantFirstReward(player, kind);
            }
            // A false here leaves the store untouched: no coins are paid and the game's own
            // SellItem then runs.
            if (!RemoveOneFromSellSlot(player, sellItem))
            {
                return false;
            }
            if (coins > 0)
            {
                // A kind configured to 0 coins skips payment entirely, while the reward and
                // message still apply.
                AddCoins(storeGui, player, sellItem, coins);
            }

            string message = first
                ? FirstRewardMessage(kind, coins)
                : $"Sold for {coins} coins (talent reward already claimed).";
            player.Message(MessageHud.MessageType.TopLeft, message);
            storeGui.m_sellEffects.Create(
                storeGui.transform.position,
                Quaternion.identity);
            // OnSold is only called when a trader is attached, and FillList redraws the list so
            // the shrunken stack or removed item shows.
            storeGui.m_trader?.OnSold();
            storeGui.FillList();
            return true;
        }

        private static bool IsFirstReward(Player player, EvaSurtrKind kind)
        {
            switch (kind)
            {
                case EvaSurtrKind.Mist: return !player.HaveUniqueKey(KeyCapMist);
                case EvaSurtrKind.Ash: return !player.HaveUniqueKey(KeyCapAsh);
                case EvaSurtrKind.Deep: return !player.HaveUniqueKey(KeyPointsDeep);
                default: return false;
            }
        }

        private static void GrantFirstReward(Player player, EvaSurtrKind kind)
        {
            switch (kind)
            {
                case EvaSurtrKind.Mist:
                    player.AddUniqueKey(KeyCapMist);
                    break;
                case EvaSurtrKind.Ash:
                    player.AddUniqueKey(KeyCapAsh);
                    break;
                case EvaSurtrKind.Deep:
                    player.AddUniqueKey(KeyPointsDeep);
                    break;
            }
            // Shard keys do not contain the boss-key marker that BossKeyPatch filters on, so the
            // Pace caches must be invalidated here for the new cap or points to show at once.
            Pace.InvalidateStage(player);
            Pace.MarkDirty(player);
            Pace.InvalidateHintCache(player);
        }

        private static int CoinsFor(EvaSurtrKind kind)
        {
            switch (kind)
            {
                case EvaSurtrKind.Mist: return Plugin.EvaCoinsMist.Value;
                case EvaSurtrKind.Ash: return Plugin.EvaCoinsAsh.Value;
                case EvaSurtrKind.Deep: return Plugin.EvaCoinsDeep.Value;
                default: return 0;
            }
        }

        private static string FirstRewardMessage(EvaSurtrKind kind, int coins)
        {
            int cap = Plugin.EvaCapPerBoss.Value;
            int points = Plugin.EvaJotunnPointGrant.Value;
            switch (kind)
            {
                case EvaSurtrKind.Mist:
                case EvaSurtrKind.Ash:
                    return $"Haldor accepts the shard: +{cap} talent limit (once per character), {coins} coins.";
                case EvaSurtrKind.Deep:
                    return $"Haldor accepts the shard: +{points} talent points (once per character), {coins} coins.";
                default:
                    return "Shard accepted.";
            }
        }

        private static bool TryMap(string prefab, out EvaSurtrKind kind)
        {
            kind = EvaSurtrKind.None;
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }
            if (prefab == PrefabMist)
            {
                kind = EvaSurtrKind.Mist;
                return true;
            }
            if (prefab == PrefabAsh)
            {
                kind = EvaSurtrKind.Ash;
                return true;
            }
            if (prefab == PrefabDeep)
            {
                kind = EvaSurtrKind.Deep;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The drop prefab name is preferred. Without one it uses the shared item name, and an
        /// empty string, which TryMap rejects.
        /// </summary>
        private static string GetPrefabName(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }
            return item.m_shared?.m_name ?? string.Empty;
        }

        private static ItemDrop.ItemData GetSellableItem(StoreGui storeGui)
        {
            if (_getSellableItem == null)
            {
                _getSellableItem = AccessTools.Method(typeof(StoreGui), "GetSellableItem");
            }
            // If the method was not found this yields null, and TrySell then declines the sale.
            return _getSellableItem?.Invoke(storeGui, null) as ItemDrop.ItemData;
        }

        /// <summary>
        /// A stack of 3 drops to 2 in place, with Changed raised so the inventory refreshes; a
        /// single item is removed outright, and that removal's result is returned.
        /// </summary>
        private static bool RemoveOneFromSellSlot(Player player, ItemDrop.ItemData item)
        {
            if (item.m_stack > 1)
            {
                item.m_stack--;
                player.GetInventory().Changed();
                return true;
            }
            return player.GetInventory().RemoveItem(item);
        }

        /// <summary>
        /// Pays the amount as one AddItem call using the store's coin prefab name, quality and
        /// variant, carrying over the inventory's cheated flag for the sold item's name.
        /// </summary>
        private static void AddCoins(
            StoreGui storeGui,
            Player player,
            ItemDrop.ItemData sold,
            int amount)
        {
            ItemDrop coinDrop = storeGui.m_coinPrefab;
            if (coinDrop == null || amount <= 0)
            {
                return;
            }
            bool cheated = player.GetInventory().ItemCheated(sold.m_shared.m_name);
            player.GetInventory().AddItem(coinDrop.gameObject.name, amount,
                coinDrop.m_itemData.m_quality, coinDrop.m_itemData.m_variant, 0L,
                string.Empty, cheated);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SellItem))]
    internal static class EvaSurtrSellPatch
    {
        /// <summary>
        /// Returning false skips the original SellItem only after TrySell completed the shard sale;
        /// with the feature off or a non-shard item it returns true and the game sells as usual.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(StoreGui __instance)
        {
            if (!Plugin.EnableEvaSurtrRewards.Value)
            {
                return true;
            }
            return !EvaSurtrRewards.TrySell(__instance);
        }
    }
}
