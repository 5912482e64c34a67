/*
 * Tests for the talent-pace plugin's shard sales at the trader and its item and damage tooltips.
 * The constructor builds a seller at level 200 and a store whose coin prefab is named "Coins", so
 * the Coins property can total the payouts. It also turns boss-tier caps off, so the talent limit
 * starts at 100. Items are added straight into the inventory with Give and chosen as the panel's
 * selection with Pick. Each sale is then checked against unique keys, the talent limit, coins and
 * messages. Dispose and finally blocks put back every setting, static and instance a test changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Core;
using EpicLoot;
using HarmonyLib;
using SkillsReworked.Systems.Progression;
using TradersExtended;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Pelsavex.Tests.TalentPace
{
    /// <summary>
    /// Tests sharing this collection run one at a time, since they switch the same static local
    /// player and plugin config.
    /// </summary>
    [Collection("Plugins")]
    public class ShardSaleTests : IDisposable
    {
        private readonly Player _local = Player.m_localPlayer;
        private readonly Player _player = new GameObject("seller", typeof(Player), typeof(Skills)).GetComponent<Player>();
        /// <summary>
        /// The store and its Trader share one object, and the constructor links them.
        /// </summary>
        private readonly StoreGui _store = new GameObject("store", typeof(StoreGui), typeof(Trader)).GetComponent<StoreGui>();
        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly ConfigEntry<bool> _tiersOn = Entry<bool>("Caps", "Enable boss-tier caps");

        public ShardSaleTests()
        {
            Player.m_localPlayer = _player;
            _store.m_trader = _store.GetComponent<Trader>();
            _store.m_coinPrefab = Made(new GameObject("Coins", typeof(ItemDrop))).GetComponent<ItemDrop>();
            // Level 200 earns more points than any cap, so Limit reads the cap itself.
            LevelSkillService.SetLevel(_player, 200);
            _tiersOn.Value = false;
        }

        public void Dispose()
        {
            _tiersOn.Value = true;
            Player.m_localPlayer = _local;
            StorePanel.selectedItem = null;
            _made.ForEach(Object.Destroy);
            Object.Destroy(_player.gameObject);
            Object.Destroy(_store.gameObject);
        }

        /// <summary>
        /// Looks up an entry in the plugin's live config by section and key. TryGetEntry leaves the
        /// result null when no entry matches.
        /// </summary>
        private static ConfigEntry<T> Entry<T>(string section, string key)
        {
            Chainloader.PluginInfos["pelsavex.talentpace"].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry;
        }

        private GameObject Made(GameObject go)
        {
            _made.Add(go);
            return go;
        }

        private ItemDrop.ItemData Give(string prefab, int stack, int value = 0)
        {
            // Each item gets its own drop prefab named as given, and the sale code reads that
            // name. The value is per unit, so 3 resin at 5 pays 15.
            var item = new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = Made(new GameObject(prefab)) };
            item.m_shared.m_value = value;
            _player.GetInventory().GetAllItems().Add(item);
            return item;
        }

        /// <summary>
        /// Puts the item into the trader panel's static selection, which Dispose clears.
        /// </summary>
        private static ItemDrop.ItemData Pick(ItemDrop.ItemData item)
        {
            StorePanel.selectedItem = new StorePanel.ItemToSell { item = item };
            return item;
        }

        private bool Holds(ItemDrop.ItemData item) => _player.GetInventory().ContainsItem(item);

        /// <summary>
        /// Adds up the stacks of every inventory item named "Coins", so repeated payouts add
        /// together.
        /// </summary>
        private int Coins => _player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "Coins").Sum(i => i.m_stack);

        /// <summary>Level 200 earns more points than any cap, so this is the talent limit (boss tiers off: 100 + bonuses).</summary>
        private int Limit => TalentPointBudgetService.GetTotalPoints(_player, TalentRuntimeService.Get(_player));

        [Fact]
        public void ShardSale_GoesToReward_OnPanelAndStore_OtherItemsSellAsBefore()
        {
            // Selling through the panel sets the Mist unique key, takes the shard, leaves the
            // selection set and pays 1500.
            ItemDrop.ItemData shard = Pick(Give("HBC_Shard_MistQueen", 1));
            StorePanel.SellSelectedItem(_store);
            Assert.True(_player.HaveUniqueKey("talentpace_eva_cap_mist"));
            Assert.False(Holds(shard));
            Assert.NotNull(StorePanel.selectedItem);
            Assert.Equal(1500, Coins);

            StorePanel.selectedItem = null;
            // Non-shard items still sell at their value: 3 × 5 = 15, so 1500 + 15 = 1515.
            ItemDrop.ItemData resin = Give("Resin", 3, 5);
            _store.SellItem();
            Assert.False(Holds(resin));
            Assert.Equal(1515, Coins);

            // Without the panel the store's own sellable item is the one looked at.
            FieldInfo panel = AccessTools.Field(AccessTools.TypeByName("Pelsavex.TalentPace.HaldorShardSell"), "TradersExtendedPatched");
            panel.SetValue(null, false);
            try
            {
                Give("HBC_Shard_Frigga", 1, 7);
                _store.SellItem();
                Assert.True(_player.HaveUniqueKey("talentpace_mlz_cap_frigga"));
                // The Frigga shard's listed value of 7 is ignored; it pays 800 (2315 − 1515) and
                // sets its MLZ key.
                Assert.Equal(2315, Coins);
            }
            finally
            {
                panel.SetValue(null, true);
            }
        }

        [Fact]
        public void EvaShard_FirstSaleRaisesLimitOnce_EverySalePaysCoins()
        {
            Assert.Equal(100, Limit);
            // The shard stack of 2 is sold one at a time. The first sale lifts the limit from 100
            // to 124, and the second only pays, for 15000 × 2 = 30000.
            ItemDrop.ItemData shard = Pick(Give("HBC_Shard_DeepJotunn", 2));
            _store.SellItem();
            Assert.Equal(124, Limit);
            Assert.Equal(1, shard.m_stack);
            Assert.Equal("Haldor accepts the shard: +24 talent limit (once per character), 15000 coins.", _player.m_messages.Last());

            _store.SellItem();
            Assert.Equal(124, Limit);
            Assert.False(Holds(shard));
            Assert.Equal(30000, Coins);
            Assert.Equal("Sold for 15000 coins (talent reward already claimed).", _player.m_messages.Last());
        }

        [Fact]
        public void MlzShard_FirstSaleRaisesLimitOnce_SellsPlainWhenSwitchedOff()
        {
            ConfigEntry<bool> mlzOn = Entry<bool>("MLZ heroic shards", "Enable Haldor MLZ heroic rewards");
            // The Kraken shard adds 8 (100 to 108) only once. Each sale pays 1500 whatever the
            // item value of 4, giving 3000.
            Pick(Give("Pelsavex_MLZShard_Kraken", 2, 4));
            _store.SellItem();
            Assert.Equal(108, Limit);
            Assert.Equal("Haldor accepts the Kraken shard: +8 talent limit (once per character), 1500 coins.", _player.m_messages.Last());
            _store.SellItem();
            Assert.Equal(108, Limit);
            Assert.Equal("Sold for 1500 coins (talent reward already claimed).", _player.m_messages.Last());
            Assert.Equal(3000, Coins);

            // With MLZ rewards off, the Surtr shard sells at its plain value of 4 (3004 coins) and
            // the limit stays at 108.
            mlzOn.Value = false;
            try
            {
                Pick(Give("HBC_Shard_Surtr", 1, 4));
                _store.SellItem();
                Assert.Equal(3004, Coins);
                Assert.Equal(108, Limit);
            }
            finally
            {
                mlzOn.Value = true;
            }
        }

        [Fact]
        public void ShardDescriptions_StateCapAndCoins_AndFollowTheSettings()
        {
            // The current singletons are saved because new ObjectDB and ZNetScene objects are made
            // for this test, and finally puts them back.
            ObjectDB oldDb = ObjectDB.instance;
            ZNetScene oldScene = ZNetScene.instance;
            ConfigEntry<int> coins = Entry<int>("MLZ heroic shards", "Balder shard coins");
            ObjectDB db = Made(new GameObject("db", typeof(ObjectDB))).GetComponent<ObjectDB>();
            GameObject balder = Made(new GameObject("HBC_Shard_Balder", typeof(ItemDrop)));
            db.m_items.Add(balder);
            Made(new GameObject("scene", typeof(ZNetScene)));
            try
            {
                ItemDrop.ItemData.SharedData shared = balder.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal("Sell to Haldor. First sale per character raises your talent limit by +8 and pays 1000 coins. Extra shards sell for 1000 coins. Does not sell boss trophies.", shared.m_description);
                // The description follows the coin setting without being rebuilt: changing 1000 to
                // 50 shows up in the same shared data.
                coins.Value = 50;
                Assert.Contains("pays 50 coins. Extra shards sell for 50 coins.", shared.m_description);
            }
            finally
            {
                coins.Value = 1000;
                ObjectDB.instance = oldDb;
                ZNetScene.instance = oldScene;
            }
        }

        [Fact]
        public void ShieldTooltip_ShowsBaseBlockAndForce_AlsoInAugaRows()
        {
            ConfigEntry<bool> restore = Entry<bool>("Tooltips", "Restore vanilla item tooltips");
            var shield = new ItemDrop.ItemData { m_quality = 2 };
            shield.m_shared.m_name = "$item_shield";
            shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            shield.m_shared.m_blockPower = 10f;
            // At quality 2 the block is 10 + 5.4 = 15.4. The restored tooltip rounds it to 15 with
            // a yellow (15), and rounds force 20.4 to 20. With the third argument false it shows
            // the plain text.
            shield.m_shared.m_blockPowerPerLevel = 5.4f;
            shield.m_shared.m_deflectionForce = 20.4f;
            const string plain = "$item_shield\n$item_blockarmor: <color=orange>15.4</color>\n$item_blockforce: <color=orange>20.4</color>";

            Assert.Equal("$item_shield\n$item_blockarmor: <color=orange>15</color> <color=yellow>(15)</color>\n$item_blockforce: <color=orange>20</color>",
                ItemDrop.ItemData.GetTooltip(shield, 2, true));
            Assert.Equal(plain, ItemDrop.ItemData.GetTooltip(shield, 2, false));
            // The Auga stat rows get the same rounded block and force. Stats the plugin does not
            // handle, such as weight, keep the value passed in.
            Assert.Equal(Tuple.Create("$item_blockarmor", "15"), AugaTooltip.PreprocessTooltipStat(shield, "$item_blockarmor", "99"));
            Assert.Equal("99", AugaTooltip.PreprocessTooltipStat(shield, "$item_weight", "99").Item2);
            Assert.Equal("20", AugaTooltip.PreprocessTooltipStat(shield, "$item_blockforce", "99").Item2);

            // With restore off, both tooltip paths return the unmodified text and value.
            restore.Value = false;
            try
            {
                Assert.Equal(plain, ItemDrop.ItemData.GetTooltip(shield, 2, true));
                Assert.Equal("99", AugaTooltip.PreprocessTooltipStat(shield, "$item_blockarmor", "99").Item2);
            }
            finally
            {
                restore.Value = true;
            }
        }

        [Fact]
        public void WeaponTooltip_ShowsSkillScaledDamageBesideListed()
        {
            // The skill level is 50. The bracketed 11 and 3 both fit one factor of 0.55 on 20 and
            // 5 (2.75 rounds to 3).
            _player.GetComponent<Skills>().m_skillData[Skills.SkillType.None] = 50f;
            var damage = new HitData.DamageTypes { m_slash = 20f, m_fire = 5f };
            Assert.Equal("$inventory_slash: <color=orange>20</color> <color=yellow>(11)</color>\n$inventory_fire: <color=orange>5</color> <color=yellow>(3)</color>",
                damage.GetTooltipString(Skills.SkillType.None));
        }
    }
}
