/*
 * Handles selling the five heroic boss shards at the trader, along with the one-time talent limit
 * bonus they give. TrySell maps the item's prefab name to a boss kind and checks for a
 * per-character unique key. On the first sale it grants that key, then it removes one shard from
 * the sold stack and pays the configured coins. MlzCapBonus reads the same keys back to total the
 * bonus limit, so the key is the only record that a reward was claimed. Coin amounts and bonuses
 * come from Plugin config entries, which are read at call time.
 */
using UnityEngine;

namespace Pelsavex.TalentPace
{
    internal static class MlzHeroicRewards
    {
        /// <summary>
        /// Shard prefab ids. TryMap also accepts a Pelsavex_MLZShard_ alias for each one.
        /// </summary>
        internal const string PrefabFrigga = "HBC_Shard_Frigga";
        internal const string PrefabBalder = "HBC_Shard_Balder";
        internal const string PrefabKraken = "HBC_Shard_Kraken";
        internal const string PrefabSurtr = "HBC_Shard_Surtr";
        internal const string PrefabAshQueen = "HBC_Shard_AshQueen";

        /// <summary>
        /// Unique keys stored on the player. Holding one means that boss's first-sale reward has
        /// already been granted.
        /// </summary>
        private const string KeyFrigga = "talentpace_mlz_cap_frigga";
        private const string KeyBalder = "talentpace_mlz_cap_balder";
        private const string KeyKraken = "talentpace_mlz_cap_kraken";
        private const string KeySurtr = "talentpace_mlz_cap_surtr";
        private const string KeyAshQueen = "talentpace_mlz_cap_ashqueen";

        /// <summary>
        /// Adds up the configured bonus for every key the player holds; for example, Frigga and
        /// Kraken keys with bonuses 2 and 3 give 5. Returns 0 for a null player, or when the talent
        /// point cap option is off, even if keys are held.
        /// </summary>
        internal static int MlzCapBonus(Player player)
        {
            if (player == null || !Plugin.EnableTalentPointCap.Value)
                return 0;
            var bonus = 0;
            if (player.HaveUniqueKey(KeyFrigga))
                bonus += Plugin.MlzFriggaCapBonus.Value;
            if (player.HaveUniqueKey(KeyBalder))
                bonus += Plugin.MlzBalderCapBonus.Value;
            if (player.HaveUniqueKey(KeyKraken))
                bonus += Plugin.MlzKrakenCapBonus.Value;
            if (player.HaveUniqueKey(KeySurtr))
                bonus += Plugin.MlzSurtrCapBonus.Value;
            if (player.HaveUniqueKey(KeyAshQueen))
                bonus += Plugin.MlzAshQueenCapBonus.Value;
            return bonus;
        }

        internal static bool TrySell(StoreGui storeGui, ItemDrop.ItemData item)
        {
            // Returning false leaves the sale to the next handler or to the original store code.
            if (storeGui == null || Player.m_localPlayer == null || item == null)
                return false;

            var prefab = HaldorShardSell.PrefabName(item);
            if (!TryMap(prefab, out var kind))
                return false;

            var player = Player.m_localPlayer;
            // Read before GrantFirstReward adds the key. If these two steps were swapped, every
            // sale would show the repeat message.
            var first = IsFirstReward(player, kind);
            var coins = CoinsFor(kind);

            if (first)
                GrantFirstReward(player, kind);

            // If the shard can't be removed, this stops before any coins, messages or effects.
            if (!RemoveOneFromSellSlot(player, item))
                return false;

            if (coins > 0)
                AddCoins(storeGui, player, item, coins);

            // Repeat sales still pay the full coin amount; only the limit bonus is given once.
            var message = first
                ? FirstRewardMessage(kind, coins)
                : $"Sold for {coins} coins (talent reward already claimed).";
            player.Message(MessageHud.MessageType.TopLeft, message);
            // The sale effect, the trader reaction and the list refresh happen here, because the
            // original SellItem is skipped once true is returned.
            storeGui.m_sellEffects.Create(storeGui.transform.position, Quaternion.identity);
            storeGui.m_trader?.OnSold();
            storeGui.FillList();
            return true;
        }

        private static bool IsFirstReward(Player player, MlzHeroicKind kind)
        {
            // For None this would check an empty key, but TryMap never returns true with None, so
            // TrySell never asks about it.
            return !player.HaveUniqueKey(UniqueKeyFor(kind));
        }

        private static string UniqueKeyFor(MlzHeroicKind kind)
        {
            switch (kind)
            {
                case MlzHeroicKind.Frigga:
                    return KeyFrigga;
                case MlzHeroicKind.Balder:
                    return KeyBalder;
                case MlzHeroicKind.Kraken:
                    return KeyKraken;
                case MlzHeroicKind.Surtr:
                    return KeySurtr;
                case MlzHeroicKind.AshQueen:
                    return KeyAshQueen;
                default:
                    // None has no key, and GrantFirstReward skips adding an empty one.
                    return string.Empty;
            }
        }

        private static void GrantFirstReward(Player player, MlzHeroicKind kind)
        {
            var key = UniqueKeyFor(kind);
            if (!string.IsNullOrEmpty(key))
                player.AddUniqueKey(key);
            // These Pace calls come after AddUniqueKey and run even when no key was added.
            Pace.InvalidateStage(player);
            Pace.MarkDirty(player);
            Pace.InvalidateHintCache(player);
        }

        /// <summary>
        /// Supplies the configured bonus for the message only; the bonus actually counted comes
        /// from MlzCapBonus.
        /// </summary>
        private static int CapFor(MlzHeroicKind kind)
        {
            switch (kind)
            {
                case MlzHeroicKind.Frigga:
                    return Plugin.MlzFriggaCapBonus.Value;
                case MlzHeroicKind.Balder:
                    return Plugin.MlzBalderCapBonus.Value;
                case MlzHeroicKind.Kraken:
                    return Plugin.MlzKrakenCapBonus.Value;
                case MlzHeroicKind.Surtr:
                    return Plugin.MlzSurtrCapBonus.Value;
                case MlzHeroicKind.AshQueen:
                    return Plugin.MlzAshQueenCapBonus.Value;
                default:
                    return 0;
            }
        }

        private static int CoinsFor(MlzHeroicKind kind)
        {
            switch (kind)
            {
                case MlzHeroicKind.Frigga:
                    return Plugin.MlzFriggaCoins.Value;
                case MlzHeroicKind.Balder:
                    return Plugin.MlzBalderCoins.Value;
                case MlzHeroicKind.Kraken:
                    return Plugin.MlzKrakenCoins.Value;
                case MlzHeroicKind.Surtr:
                    return Plugin.MlzSurtrCoins.Value;
                case MlzHeroicKind.AshQueen:
                    return Plugin.MlzAshQueenCoins.Value;
                default:
                    return 0;
            }
        }

        private static string FirstRewardMessage(MlzHeroicKind kind, int coins)
        {
            var cap = CapFor(kind);
            var label = BossLabel(kind);
            // For example, Kraken with a cap of 3 and 500 coins gives "Haldor accepts the Kraken
            // shard: +3 talent limit (once per character), 500 coins."
            return $"Haldor accepts the {label} shard: +{cap} talent limit (once per character), {coins} coins.";
        }

        private static string BossLabel(MlzHeroicKind kind)
        {
            switch (kind)
            {
                case MlzHeroicKind.Frigga:
                    return "Frigga";
                case MlzHeroicKind.Balder:
                    return "Balder";
                case MlzHeroicKind.Kraken:
                    return "Kraken";
                case MlzHeroicKind.Surtr:
                    return "Surtr";
                case MlzHeroicKind.AshQueen:
                    return "Ash Huldra Queen";
                default:
                    return "heroic";
            }
        }

        /// <summary>
        /// Compares the exact string against both spellings of each id. Kind is None whenever false
        /// is returned.
        /// </summary>
        private static bool TryMap(string prefab, out MlzHeroicKind kind)
        {
            kind = MlzHeroicKind.None;
            if (string.IsNullOrEmpty(prefab))
                return false;
            if (prefab == PrefabFrigga || prefab == "Pelsavex_MLZShard_Frigga")
            {
                kind = MlzHeroicKind.Frigga;
                return true;
            }
            if (prefab == PrefabBalder || prefab == "Pelsavex_MLZShard_Balder")
            {
                kind = MlzHeroicKind.Balder;
                return true;
            }
            if (prefab == PrefabKraken || prefab == "Pelsavex_MLZShard_Kraken")
            {
                kind = MlzHeroicKind.Kraken;
                return true;
            }
            if (prefab == PrefabSurtr || prefab == "Pelsavex_MLZShard_Surtr")
            {
                kind = MlzHeroicKind.Surtr;
                return true;
            }
            if (prefab == PrefabAshQueen || prefab == "Pelsavex_MLZShard_AshQueen")
            {
                kind = MlzHeroicKind.AshQueen;
                return true;
            }
            return false;
        }

        private enum MlzHeroicKind
        {
            None,
            Frigga,
            Balder,
            Kraken,
            Surtr,
            AshQueen
        }

        /// <summary>
        /// Takes exactly one unit. A stack of 3 becomes 2 and the inventory is marked changed; a
        /// single item is removed outright, and RemoveItem's result decides whether the sale
        /// continues.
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
        /// Does nothing when there is no coin prefab or the amount isn't positive. Coins use the
        /// coin prefab's quality and variant, and the ItemCheated result for the sold item's name
        /// is passed along to them.
        /// </summary>
        private static void AddCoins(StoreGui storeGui, Player player, ItemDrop.ItemData sold, int amount)
        {
            var coinPrefab = storeGui.m_coinPrefab;
            if (coinPrefab == null || amount <= 0)
                return;
            var cheated = player.GetInventory().ItemCheated(sold.m_shared.m_name);
            player.GetInventory().AddItem(
                coinPrefab.gameObject.name,
                amount,
                coinPrefab.m_itemData.m_quality,
                coinPrefab.m_itemData.m_variant,
                0L,
                string.Empty,
                cheated,
                false
            );
        }
    }
}
