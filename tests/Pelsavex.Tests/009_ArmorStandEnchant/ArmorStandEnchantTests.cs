using System.Linq;
using EpicLoot.Data;
using HarmonyLib;
using Pelsavex.ArmorStandEnchant;
using UnityEngine;
using Xunit;

namespace Pelsavex.Tests.ArmorStandEnchant
{
    [Collection("Plugins")]
    public class ArmorStandEnchantTests
    {
        // The plug-in's ZDO key for slot 1.
        private const int Slot1Key = 1907583117;

        private static ArmorStand Stand() => new GameObject("stand", typeof(ZNetView), typeof(ArmorStand)).GetComponent<ArmorStand>();

        private static ItemDrop.ItemData Item(int quality, float durability, string key, string value)
        {
            var item = new ItemDrop.ItemData { m_quality = quality, m_durability = durability, m_variant = 2, m_worldLevel = 1, m_crafterID = 7, m_crafterName = "Ann" };
            item.m_customData[key] = value;
            return item;
        }

        private static void Hang(ArmorStand stand, ItemDrop.ItemData item, int slot)
        {
            Traverse.Create(stand).Field("m_queuedItem").SetValue(item);
            Traverse.Create(stand).Field("m_queuedSlot").SetValue(slot);
            stand.UpdateAttach();
        }

        /// <summary>Drops the slot's item and returns the new pickup; the stand is destroyed.</summary>
        private static ItemDrop Drop(ArmorStand stand, int slot)
        {
            var before = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            stand.DropItem(slot);
            Object.Destroy(stand.gameObject);
            return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Except(before).Single();
        }

        [Fact]
        public void Start_PatchesAndLogs()
        {
            foreach (var method in new[] { AccessTools.Method(typeof(ArmorStand), "UpdateAttach"), AccessTools.Method(typeof(ArmorStand), "DropItem"), AccessTools.Method(typeof(ItemDrop), "LoadFromZDO") })
            {
                Assert.Contains(Harmony.GetPatchInfo(method).Postfixes, p => p.owner == Plugin.PluginGuid);
            }
            Assert.Contains(PluginsFixture.Log, l => l.Contains("Armor stand items keep the enchantment, quality, and durability they had when they were placed."));
        }

        [Fact]
        public void Hang_KeepsItemStateOnStand()
        {
            ArmorStand stand = Stand();
            Hang(stand, Item(3, 42f, "k", "v"), 1);
            var pkg = new ZPackage(stand.m_nview.GetZDO().GetByteArray(Slot1Key, null));
            Object.Destroy(stand.gameObject);
            Assert.Equal(3, pkg.ReadInt());
            Assert.Equal(42f, pkg.ReadSingle());
            Assert.Equal(2, pkg.ReadInt());
            Assert.Equal(1, pkg.ReadInt());
            Assert.Equal(7L, pkg.ReadLong());
            Assert.Equal("Ann", pkg.ReadString());
            Assert.Equal(1, pkg.ReadInt());
            Assert.Equal("k", pkg.ReadString());
            Assert.Equal("v", pkg.ReadString());
        }

        [Fact]
        public void TakeOff_RestoresSavesPickupAndClears()
        {
            ArmorStand stand = Stand();
            ZDO zdo = stand.m_nview.GetZDO();
            Hang(stand, Item(3, 150f, "k", "v"), 1);
            ItemDrop pickup = Drop(stand, 1);
            ItemDrop.ItemData item = pickup.m_itemData;
            Assert.Equal((3, 150f, 2, 1, 7L, "Ann", "v", false), (item.m_quality, item.m_durability, item.m_variant, item.m_worldLevel, item.m_crafterID, item.m_crafterName, item.m_customData["k"], item.m_equipped));
            var saved = new ItemDrop.ItemData();
            ItemDrop.LoadFromZDO(-1, saved, pickup.GetComponent<ZNetView>().GetZDO());
            Object.Destroy(pickup.gameObject);
            Assert.Equal(3, saved.m_quality);
            Assert.Empty(zdo.GetByteArray(Slot1Key, null));
        }

        [Fact]
        public void TakeOff_OnlyRaisesAndFillsEmpty()
        {
            ArmorStand stand = Stand();
            // The stand keeps its own save of the item: quality 5, another crafter, and "k" set.
            ItemDrop kept = new GameObject("kept", typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
            kept.m_itemData = Item(5, 100f, "k", "old");
            kept.m_itemData.m_crafterID = 9;
            kept.m_itemData.m_customData["e"] = "";
            kept.Save();
            stand.m_nview.GetZDO().Set(1, kept.GetComponent<ZNetView>().GetZDO().GetByteArray(-1, null));
            Object.Destroy(kept.gameObject);
            ItemDrop.ItemData hung = Item(3, 42f, "k", "new");
            hung.m_customData["e"] = "x";
            Hang(stand, hung, 1);
            ItemDrop pickup = Drop(stand, 1);
            ItemDrop.ItemData item = pickup.m_itemData;
            Object.Destroy(pickup.gameObject);
            Assert.Equal((5, 100f, 9L, "old", "x"), (item.m_quality, item.m_durability, item.m_crafterID, item.m_customData["k"], item.m_customData["e"]));
        }

        [Fact]
        public void NotOwner_NeitherKeepsNorRestores()
        {
            ArmorStand stand = Stand();
            ZDO zdo = stand.m_nview.GetZDO();
            zdo.SetOwner(2);
            Hang(stand, Item(3, 150f, "k", "v"), 0);
            Assert.Null(zdo.GetByteArray(Slot1Key - 1, null));
            zdo.SetOwner(ZDOMan.GetSessionID());
            Hang(stand, Item(3, 150f, "k", "v"), 1);
            zdo.SetOwner(2);
            ItemDrop pickup = Drop(stand, 1);
            Object.Destroy(pickup.gameObject);
            Assert.Equal(1, pickup.m_itemData.m_quality);
            Assert.NotEmpty(zdo.GetByteArray(Slot1Key, null));
        }

        [Fact]
        public void TakeOff_ReloadsEnchantmentAtOnce()
        {
            ArmorStand stand = Stand();
            Hang(stand, Item(1, 100f, typeof(EpicLoot.MagicItemComponent).FullName, "Fire"), 1);
            ItemDrop pickup = Drop(stand, 1);
            Object.Destroy(pickup.gameObject);
            Assert.Equal("Fire", pickup.m_itemData.Data().Get<EpicLoot.MagicItemComponent>("").Enchantment);
        }
    }
}
