/*
 * Lets three boss shard items be sold to the trader. Each sale removes one shard and pays
 * configured coins. The first sale of each kind per character also sets a unique key, which
 * EvaCapBonus turns into extra talent limit. TrySell maps the item's prefab to a kind, checks and
 * grants the key, removes the item, adds coins, messages the player and then repeats the store's
 * own post-sale steps. Older prefab names and an older Deep key are still recognised.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// Boss shards that may be sold to Haldor for a one-time talent limit bonus per
    /// character plus coins on every sale. The one-time bonus is tracked with
    /// player unique keys.
    /// </summary>
    internal static class EvaSurtrRewards
    {
        internal const string PrefabMist = "HBC_Shard_MistQueen";
        internal const string PrefabAsh = "HBC_Shard_AshDemon";
        internal const string PrefabDeep = "HBC_Shard_DeepJotunn";

        private const string KeyCapMist = "talentpace_eva_cap_mist";
        private const string KeyCapAsh = "talentpace_eva_cap_ash";
        // Legacy key, honored as the Deep cap bonus.
        private const string LegacyJotunnPointsKey = "talentpace_eva_points_deep";

        /// <summary>
        /// Adds one configured bonus for each claimed key and returns 0 when the cap feature is
        /// disabled. With Mist and Deep claimed, EvaCapPerBoss 5 and EvaJotunnCapBonus 10, the
        /// result is 5 + 10 = 15.
        /// </summary>
        internal static int EvaCapBonus(Player player)
        {
            if (player == null || !Plugin.EnableTalentPointCap.Value)
            {
                return 0;
            }

            int bonus = 0;
            if (player.HaveUniqueKey(KeyCapMist))
            {
                bonus += Plugin.EvaCapPerBoss.Value;
            }
            if (player.HaveUniqueKey(KeyCapAsh))
            {
                bonus += Plugin.EvaCapPerBoss.Value;
            }
            // Either the new or the old Deep key counts, but the Deep bonus is added only once
            // even if both exist.
            if (player.HaveUniqueKey("talentpace_eva_cap_deep") || player.HaveUniqueKey(LegacyJotunnPointsKey))
            {
                bonus += Plugin.EvaJotunnCapBonus.Value;
            }

            return bonus;
        }

        /// <summary>
        /// Returns false without changing anything when an input is null or the item's prefab is
        /// not one of the shards. It returns true once the whole custom sale has completed.
        /// </summary>
        internal static bool TrySell(StoreGui storeGui, ItemDrop.ItemData item)
        {
            if (storeGui == null || Player.m_localPlayer == null || item == null)
            {
                return false;
            }

            if (!TryMap(HaldorShardSell.PrefabName(item), out EvaSurtrKind kind))
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            // Read before GrantFirstReward adds the key, so the message can tell whether this sale
            // claimed the talent bonus.
            bool firstTime = IsFirstReward(player, kind);
            int coins = CoinsFor(kind);

            if (firstTime)
            {
                GrantFirstReward(player, kind);
            }

            // Removes one shard: a stack is reduced by one, while a single item is removed from
            // the inventory.
            if (!RemoveOneFromSellSlot(player, item))
            {
                return false;
            }

            if (coins > 0)
            {
                AddCoins(storeGui, player, item, coins);
            }

            string message = firstTime
                ? FirstRewardMessage(kind, coins)
                : $"Sold for {coins} coins (talent reward already claimed).";
            player.Message(MessageHud.MessageType.TopLeft, message);

            // Mirror StoreGui.Sell bookkeeping only; never run the base sell path for these items.
            storeGui.m_sellEffects.Create(storeGui.transform.position, Quaternion.identity, null, 1f, -1,
                default(ZDOID));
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
                // Either Deep key means the reward is already claimed; a fresh grant writes only
                // the new key.
                case EvaSurtrKind.Deep:
                    return !player.HaveUniqueKey("talentpace_eva_cap_deep")
                        && !player.HaveUniqueKey(LegacyJotunnPointsKey);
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
                    player.AddUniqueKey("talentpace_eva_cap_deep");
                    break;
            }

            // After the key changes, these calls refresh the player's talent-pace state so the
            // raised limit is taken into account.
            Pace.InvalidateStage(player);
            Pace.MarkDirty(player);
            Pace.InvalidateHintCache(player);
        }

        /// <summary>
        /// Coin amounts come from config per kind; an unmapped kind pays nothing, and AddCoins also
        /// ignores amounts of zero or below.
        /// </summary>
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
            switch (kind)
            {
                case EvaSurtrKind.Mist:
                    return $"Haldor accepts the shard: +{Plugin.EvaCapPerBoss.Value} talent limit (once per character), {coins} coins.";
                case EvaSurtrKind.Ash:
                    return $"Haldor accepts the shard: +{Plugin.EvaCapPerBoss.Value} talent limit (once per character), {coins} coins.";
                case EvaSurtrKind.Deep:
                    return $"Haldor accepts the shard: +{Plugin.EvaJotunnCapBonus.Value} talent limit (once per character), {coins} coins.";
                default:
                    return "Shard accepted.";
            }
        }

        /// <summary>
        /// kind stays None whenever this returns false. Each kind matches its current prefab name
        /// or its older stack name.
        /// </summary>
        private static bool TryMap(string prefab, out EvaSurtrKind kind)
        {
            kind = EvaSurtrKind.None;
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }

            // Accept legacy TalentPace stack names while migrating old saves.
            if (prefab == PrefabMist || prefab == "Pelsavex_EvaSurtr_Mist")
            {
                kind = EvaSurtrKind.Mist;
                return true;
            }

            if (prefab == PrefabAsh || prefab == "Pelsavex_EvaSurtr_Ash")
            {
                kind = EvaSurtrKind.Ash;
                return true;
            }

            if (prefab == PrefabDeep || prefab == "Pelsavex_EvaSurtr_Deep")
            {
                kind = EvaSurtrKind.Deep;
                return true;
            }

            return false;
        }

        private static bool RemoveOneFromSellSlot(Player player, ItemDrop.ItemData item)
        {
            if (item.m_stack > 1)
            {
                item.m_stack--;
                // Only the stack count changes here, so the inventory is told directly that its
                // contents changed.
                player.GetInventory().Changed(false, false);
                return true;
            }

            return player.GetInventory().RemoveItem(item);
        }

        private static void AddCoins(StoreGui storeGui, Player player, ItemDrop.ItemData sold, int amount)
        {
            ItemDrop coinPrefab = storeGui.m_coinPrefab;
            if (coinPrefab == null || amount <= 0)
            {
                return;
            }

            // The coins carry over the cheated mark recorded for the sold item's name and take
            // their quality and variant from the coin prefab.
            bool cheated = player.GetInventory().ItemCheated(sold.m_shared.m_name);
            player.GetInventory().AddItem(
                coinPrefab.gameObject.name,
                amount,
                coinPrefab.m_itemData.m_quality,
                coinPrefab.m_itemData.m_variant,
                0L,
                string.Empty,
                cheated);
        }

        /// <summary>
        /// None is only the fallback value TryMap writes when no shard matches.
        /// </summary>
        private enum EvaSurtrKind
        {
            None,
            Mist,
            Ash,
            Deep,
        }
    }
}
