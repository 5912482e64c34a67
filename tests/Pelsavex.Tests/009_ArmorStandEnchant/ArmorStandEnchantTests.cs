/*
 * Checks that the armor stand plug-in stores an item's quality, durability, variant, world level,
 * crafter and custom data on the stand's ZDO when the item is hung, and rebuilds them on the
 * pickup when the item is dropped. Stand builds a stand with its own ZNetView. Item adds an iron
 * sword with known values to the local player's inventory. Drop finds the new pickup by comparing
 * the ItemDrops in the scene before and after DropItem. ZDO ownership decides whether the state is
 * saved or restored, and the last ownership test switches owners on purpose.
 */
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
        // The plug-in's ZDO key for slot 0.
        private const int Slot0Key = 1907583116;

        private static ArmorStand Stand() => new GameObject("stand", typeof(ZNetView), typeof(ArmorStand)).GetComponent<ArmorStand>();

        /// <summary>A sword in the local player's inventory.</summary>
        private static ItemDrop.ItemData Item(int quality, float durability, string key, string value)
        {
            // The asserts read these arguments back as variant 2, crafter id 7 and crafter "Ann".
            ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().AddItem("SwordIron", 1, quality, 2, 7, "Ann");
            item.m_durability = durability;
            item.m_worldLevel = 1;
            item.m_customData[key] = value;
            return item;
        }

        /// <summary>Drops the slot's item and returns the new pickup; the stand is destroyed.</summary>
        private static ItemDrop Drop(ArmorStand stand, int slot)
        {
            var before = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            stand.DropItem(slot);
            Object.Destroy(stand.gameObject);
            // Single throws on zero or several new pickups, so it also asserts that exactly one
            // drop appeared.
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
            stand.UseItem(Player.m_localPlayer, Item(3, 42f, "k", "v"));
            // Fields are read in stored order: quality 3, durability 42, variant 2, world level 1,
            // crafter id 7, name "Ann", a custom-data count of 1, then each key and value.
            var pkg = new ZPackage(stand.m_nview.GetZDO().GetByteArray(Slot0Key, null));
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
            stand.UseItem(Player.m_localPlayer, Item(3, 150f, "k", "v"));
            ItemDrop pickup = Drop(stand, 0);
            ItemDrop.ItemData item = pickup.m_itemData;
            // The saved durability of 150 replaces the pickup's own value, and the item no longer
            // counts as equipped.
            Assert.Equal((3, 150f, 2, 1, 7L, "Ann", "v", false), (item.m_quality, item.m_durability, item.m_variant, item.m_worldLevel, item.m_crafterID, item.m_crafterName, item.m_customData["k"], item.m_equipped));
            var saved = new ItemDrop.ItemData();
            // Loading a blank ItemData from the pickup's ZDO shows that the restored state was
            // also written there.
            ItemDrop.LoadFromZDO(-1, saved, pickup.GetComponent<ZNetView>().GetZDO());
            Object.Destroy(pickup.gameObject);
            Assert.Equal(3, saved.m_quality);
            // After a drop the slot's entry is emptied, not removed, so the read gives an empty
            // array rather than null.
            Assert.Empty(zdo.GetByteArray(Slot0Key, null));
        }

        [Fact]
        public void TakeOff_OnlyRaises()
        {
            ArmorStand stand = Stand();
            stand.UseItem(Player.m_localPlayer, Item(3, 42f, "k", "v"));
            ItemDrop pickup = Drop(stand, 0);
            Object.Destroy(pickup.gameObject);
            // The saved durability of 42 is below the pickup's 100, so 100 stays while quality 3
            // is still restored.
            Assert.Equal((3, 100f), (pickup.m_itemData.m_quality, pickup.m_itemData.m_durability));
        }

        [Fact]
        public void NotOwner_NeitherKeepsNorRestores()
        {
            ArmorStand stand = Stand();
            ZDO zdo = stand.m_nview.GetZDO();
            // Owner 2 is another session, so the local peer does not own the stand.
            zdo.SetOwner(2);
            stand.UseItem(Player.m_localPlayer, Item(3, 150f, "k", "v"));
            Assert.Null(zdo.GetByteArray(Slot0Key, null));
            // Taking ownership and calling UpdateAttach is what records the state.
            zdo.SetOwner(ZDOMan.GetSessionID());
            stand.UpdateAttach();
            // Ownership goes back to 2 before the drop, so the restore is skipped: quality stays 1
            // and the stored entry survives.
            zdo.SetOwner(2);
            ItemDrop pickup = Drop(stand, 0);
            Object.Destroy(pickup.gameObject);
            Assert.Equal(1, pickup.m_itemData.m_quality);
            Assert.NotEmpty(zdo.GetByteArray(Slot0Key, null));
        }

        [Fact]
        public void TakeOff_ReloadsEnchantmentAtOnce()
        {
            ArmorStand stand = Stand();
            stand.UseItem(Player.m_localPlayer, Item(1, 100f, EpicLoot.PlayerExtensions.MagicItemKey, "Fire"));
            ItemDrop pickup = Drop(stand, 0);
            Object.Destroy(pickup.gameObject);
            // The enchantment is readable straight from the pickup's item data, without a separate
            // reload.
            Assert.Equal("Fire", pickup.m_itemData.Data().Get<EpicLoot.MagicItemComponent>("").Enchantment);
        }
    }
}
