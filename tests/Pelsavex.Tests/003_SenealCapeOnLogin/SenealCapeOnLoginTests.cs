/*
 * Checks that the cape plugin moves a cape into the separate cape slot after Player.Load,
 * OnSpawned or OnRespawn. Each test builds a local player whose worn shoulder item is a listed
 * backpack and adds cape items to its inventory. It then fires a hook, and steps the engine where
 * retries matter, before reading the static CapeSlot fields. WithBackpackWearer resets every
 * static it touches, so the next test starts clean.
 */
using System;
using HarmonyLib;
using Pelsavex.SenealCapeOnLogin;
using SeneaLUI.Inv;
using SeneaLUI.Mods;
using UnityEngine;
using Xunit;

namespace Pelsavex.Tests.SenealCapeOnLogin
{
    [Collection("Plugins")]
    public class SenealCapeOnLoginTests
    {
        /// <summary>
        /// Adds a Shoulder-type item to the raw inventory list without equipping it. Callers that
        /// want it worn assign it to m_shoulderItem themselves.
        /// </summary>
        private static ItemDrop.ItemData Shoulder(Player player, string name)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            player.GetInventory().GetAllItems().Add(item);
            return item;
        }

        /// <summary>Runs the check with a fresh local player wearing a backpack, then restores what it changed.</summary>
        private static void WithBackpackWearer(Action<Player> check)
        {
            // Kept so the fixture's own local player is put back afterwards.
            Player before = Player.m_localPlayer;
            var player = new GameObject("capeTester", typeof(Player)).GetComponent<Player>();
            Player.m_localPlayer = player;
            // Backpacks on, with the worn item's name listed, is the setup in which the tests
            // expect the cape to go to CapeSlot. The last test shows nothing happens when the worn
            // item is the cape itself.
            Backpacks.On = true;
            Backpacks.Names.Add("$item_backpack");
            player.m_shoulderItem = Shoulder(player, "$item_backpack");
            try
            {
                check(player);
            }
            finally
            {
                // Runs even when an assertion fails. Without it, the statics would leak into later
                // tests in the shared collection.
                Player.m_localPlayer = before;
                Backpacks.On = false;
                Backpacks.Names.Clear();
                CapeSlot.Item = null;
                CapeSlot._owner = null;
                CapeSlot.MovementModifier = 0f;
                UnityEngine.Object.Destroy(player.gameObject);
            }
        }

        [Fact]
        public void Start_PatchesLoadSpawnRespawnAndLogsApiFound()
        {
            // Each of the three Player hooks must carry a postfix owned by this plugin's GUID.
            foreach (string hook in new[] { "Load", "OnSpawned", "OnRespawn" })
            {
                var patches = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Player), hook));
                Assert.Contains(patches.Postfixes, p => p.owner == Plugin.PluginGuid);
            }

            Assert.Contains(PluginsFixture.Log, l => l.Contains("Re-applies SeneaL UI cape slot after load"));
            Assert.DoesNotContain(PluginsFixture.Log, l => l.Contains("CapeSlot API not found"));
        }

        [Fact]
        public void LoadSpawnRespawn_PutCapeBackInSlotAndEquipRow()
        {
            WithBackpackWearer(player =>
            {
                var cape = Shoulder(player, "$item_cape_wolf");
                cape.m_shared.m_movementModifier = 0.05f;
                // All three hooks run against the same cape. Slot, equip flag and grid position
                // are cleared before each call, so every hook has to restore them on its own.
                foreach (Action hook in new Action[] { () => player.Load(new ZPackage()), () => player.OnSpawned(false), player.OnRespawn })
                {
                    CapeSlot.Item = null;
                    cape.m_equipped = false;
                    cape.m_gridPos = default(Vector2i);
                    hook();
                    Assert.Same(cape, CapeSlot.Item);
                    Assert.Same(player, CapeSlot._owner);
                    Assert.True(cape.m_equipped);
                    // The cape's movement modifier (0.05) is copied into CapeSlot.
                    Assert.Equal(0.05f, CapeSlot.MovementModifier);
                    Assert.Equal(Slots.SlotCell(player.GetInventory(), 1), cape.m_gridPos);
                }
            });
        }

        [Fact]
        public void Reapply_RetriesEachFrameUntilBackpacksOn()
        {
            WithBackpackWearer(player =>
            {
                var cape = Shoulder(player, "$item_cape_wolf");
                // Backpacks off at spawn means the first frame cannot apply anything.
                Backpacks.On = false;
                player.OnSpawned(false);
                Engine.Step();
                Assert.Null(CapeSlot.Item);
                // Turning Backpacks on is enough for the next frame to succeed, which shows the
                // spawn hook keeps retrying each frame.
                Backpacks.On = true;
                Engine.Step();
                Assert.Same(cape, CapeSlot.Item);
                Assert.Equal(Slots.SlotCell(player.GetInventory(), 1), cape.m_gridPos);
            });
        }

        [Fact]
        public void Reapply_PrefersEquippedCape_SkipsOtherShoulderItemAndOtherPlayers()
        {
            WithBackpackWearer(player =>
            {
                // The unequipped deer cape is added first, yet the equipped wolf cape wins.
                Shoulder(player, "$item_cape_deer");
                var worn = Shoulder(player, "$item_cape_wolf");
                worn.m_equipped = true;
                player.OnRespawn();
                Assert.Same(worn, CapeSlot.Item);

                CapeSlot.Item = null;
                // A player that is not the local player never fills the slot, even with a backpack
                // on.
                var other = new GameObject("otherPlayer", typeof(Player)).GetComponent<Player>();
                Shoulder(other, "$item_cape_wolf");
                other.m_shoulderItem = Shoulder(other, "$item_backpack");
                other.OnRespawn();
                UnityEngine.Object.Destroy(other.gameObject);
                Assert.Null(CapeSlot.Item);

                // With the cape itself worn on the shoulder there is no backpack, so the slot
                // stays empty even after a frame.
                player.m_shoulderItem = worn;
                player.OnRespawn();
                Engine.Step();
                Assert.Null(CapeSlot.Item);
            });
        }
    }
}
