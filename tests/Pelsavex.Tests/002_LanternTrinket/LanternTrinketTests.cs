/*
 * Tests a plugin that puts the hip lantern into a SeneaL equipment cell chosen by a setting, moves
 * items that don't belong out of the doll cells, counts EpicLoot enchants on the lantern only
 * while it is lit, adds a bright mode that scales light and fuel use, and adds a wisplight orb
 * hotkey. All tests share the local player, its inventory and the static settings: each adds its
 * items straight into the inventory list, then removes them and puts the settings back in finally.
 * The plugin is driven through game calls (EquipItem, UnequipItem, DropItem, SetLightEnabled) and
 * through Engine.Run and Engine.Step, which advance time so the plugin's per-tick work runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using HipLantern;
using Plugin = Pelsavex.LanternTrinket.Plugin;
using SeneaLUI.Hud;
using SeneaLUI.Inv;
using UnityEngine;
using Xunit;

namespace Pelsavex.Tests.LanternTrinket
{
    [Collection("Plugins")]
    public class LanternTrinketTests
    {
        public LanternTrinketTests()
        {
            // xUnit builds a new instance for each test, so every test begins after one more
            // engine second.
            Engine.Run(1f); // the setup ticks have run
        }

        private static Player LocalPlayer => Player.m_localPlayer;

        /// <summary>
        /// Adding to the raw list skips the inventory's own placement, so a test can put an item in
        /// any cell, including the equipment doll rows.
        /// </summary>
        private static ItemDrop.ItemData Item(Player owner, string name, int x, int y, bool equipped = false)
        {
            var item = new ItemDrop.ItemData { m_gridPos = new Vector2i(x, y), m_equipped = equipped };
            item.m_shared.m_name = name;
            owner.GetInventory().m_inventory.Add(item);
            return item;
        }

        /// <summary>
        /// The plugin recognises the lantern by this shared name, not by its item type.
        /// </summary>
        private static ItemDrop.ItemData Lantern(int x, int y, bool equipped = false) => Item(LocalPlayer, "$item_hiplantern", x, y, equipped);

        /// <summary>
        /// Removes by reference, so only the exact items the test made are taken out.
        /// </summary>
        private static void Remove(params ItemDrop.ItemData[] items) => LocalPlayer.GetInventory().m_inventory.RemoveAll(items.Contains);

        private static bool InKeyCell(ItemDrop.ItemData item) => Slots.IsKeyCell(LocalPlayer.GetInventory(), item.m_gridPos.x, item.m_gridPos.y);

        /// <summary>
        /// Main rows run from row 1 up to, but not including, the doll row; row 0 and the doll and
        /// key rows don't count.
        /// </summary>
        private static bool InMainRows(ItemDrop.ItemData item) => item.m_gridPos.y >= 1 && item.m_gridPos.y < Slots.EqRow(LocalPlayer.GetInventory());

        /// <summary>
        /// Both keys are held for exactly one engine step and then released, so the next call is
        /// seen as a fresh press.
        /// </summary>
        private static void PressWisplightKey()
        {
            Input.SetKey(KeyCode.LeftAlt, true);
            Input.SetKey(KeyCode.W, true);
            Engine.Step();
            Input.SetKey(KeyCode.W, false);
            Input.SetKey(KeyCode.LeftAlt, false);
        }

        [Fact]
        public void Start_BindsSettingsAndPatchesGameAndMods()
        {
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "pelsavex.LanternTrinket.cfg"));
            // These lines are the defaults as written to the plugin's config file on disk.
            foreach (string line in new[] { "EnchantsOnlyWhileLit = true", "Lantern cell = Key", "Bright intensity scale = 1.5", "Bright range scale = 1.35", "Bright fuel scale = 2", "Toggle wisplight shortcut = W + LeftAlt" })
            {
                Assert.Contains(line, cfg);
            }

            foreach (var target in new[] { AccessTools.Method(typeof(Humanoid), "EquipItem"), AccessTools.Method(typeof(Slots), "IsCharm"), AccessTools.Method(typeof(PlayerExtensions), "GetMagicEquipment"), AccessTools.Method(typeof(LanternItem), "PatchLanternItemOnConfigChange") })
            {
                Assert.Contains(Harmony.GetPatchInfo(target).Postfixes, p => p.owner == Plugin.PluginGuid);
            }

            Assert.Contains(PluginsFixture.Log, l => l.Contains("Hip lantern slot comes from the SeneaL slot config."));
        }

        [Fact]
        public void Setup_SwitchesUtilitySlotOff_KeepsCustomType_AndMovesWornLanternIntoKeyCell()
        {
            var lantern = Lantern(0, 0, true);
            HipLantern.HipLantern.itemSlotUtility.Value = true;
            // Clearing these private statics makes the plugin run its one-time setup again during
            // the next engine second.
            AccessTools.Field(typeof(Plugin), "_setupFinished").SetValue(null, false);
            AccessTools.Field(typeof(Plugin), "_setupTicks").SetValue(null, 0);
            AccessTools.Field(typeof(Plugin), "_wispPatched").SetValue(null, false);
            AccessTools.Field(typeof(Plugin).Assembly.GetType("Pelsavex.LanternTrinket.WispSlot"), "_layoutReady").SetValue(null, false);
            try
            {
                Engine.Run(1f);
                // Setup turns the add-on's utility slot option off, moves the already equipped
                // lantern from (0, 0) into the key cell and gives it the Misc type.
                Assert.False(HipLantern.HipLantern.itemSlotUtility.Value);
                Assert.True(InKeyCell(lantern));
                Assert.Equal(ItemDrop.ItemData.ItemType.Misc, lantern.m_shared.m_itemType);
                HipLantern.HipLantern.itemSlotUtility.Value = true; // the add-on's own re-apply keeps the custom type too
                Assert.Equal(ItemDrop.ItemData.ItemType.Misc, lantern.m_shared.m_itemType);
            }
            finally
            {
                HipLantern.HipLantern.itemSlotUtility.Value = false;
                Remove(lantern);
            }
        }

        [Fact]
        public void Repair_NewPlayer_MovesMisfitsOutWithOneWarning_AndUnequippedLanternLeavesKeyCell()
        {
            Player old = LocalPlayer;
            // A fresh player has not been repaired yet, so one step lets the plugin check its
            // inventory for the first time.
            Player.m_localPlayer = new GameObject("Player2", typeof(Player)).GetComponent<Player>();
            try
            {
                int row = Slots.EqRow(LocalPlayer.GetInventory());
                var helmet = Item(LocalPlayer, "$item_helmet_bronze", 1, row);
                helmet.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
                var chest = Item(LocalPlayer, "$item_chest_bronze", 2, row);
                chest.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
                var lantern = Lantern(0, row + 1);
                lantern.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                Engine.Step();
                // The helmet at column 1 of the doll row and the unequipped lantern in the key row
                // are both moved out, and the lantern's Utility type becomes Misc, while the chest
                // piece at column 2 is left in place.
                Assert.True(InMainRows(helmet));
                Assert.True(InMainRows(lantern));
                Assert.Equal(ItemDrop.ItemData.ItemType.Misc, lantern.m_shared.m_itemType);
                Assert.Equal(new Vector2i(2, row), chest.m_gridPos);
                var cape = Item(LocalPlayer, "$item_cape_deerhide", 0, row);
                cape.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
                // The cape is added after the first repair; 2.1 seconds is enough for the repair
                // to run again and move it.
                Engine.Run(2.1f);
                Assert.True(InMainRows(cape));
                // Only one log line carries the full warning text although items were moved on two
                // passes.
                Assert.Single(PluginsFixture.Log, l => l.Contains("item(s) out of the SeneaL equipment doll cells"));
                Assert.Contains(PluginsFixture.Log, l => l.Contains("Moved 1 item(s)"));
            }
            finally
            {
                Object.Destroy(LocalPlayer.gameObject);
                Player.m_localPlayer = old;
            }
        }

        [Fact]
        public void CellSteering_AnswersForTheLanternAsLanternCellSays()
        {
            var lantern = new ItemDrop.ItemData();
            lantern.m_shared.m_name = "$item_hiplantern";
            Inventory inv = LocalPlayer.GetInventory();
            int keyRow = Slots.EqRow(inv) + 1;
            try
            {
                // With Lantern cell set to Key the lantern has no doll slot (-1) and fits column 1
                // of the row below the doll row.
                Assert.True(Slots.IsKey(lantern));
                Assert.False(Slots.IsCharm(lantern));
                Assert.Equal(-1, Slots.SlotFor(lantern));
                Assert.True(Slots.Fits(inv, lantern, 1, keyRow));
                // Charm makes the lantern a charm with the charm slot, and the key cell no longer
                // fits it.
                Plugin.SeneaLSlot.Value = "Charm";
                Assert.True(Slots.IsCharm(lantern));
                Assert.False(Slots.IsKey(lantern));
                Assert.Equal(Slots.CharmSlot, Slots.SlotFor(lantern));
                Assert.False(Slots.Fits(inv, lantern, 1, keyRow));
                Plugin.SeneaLSlot.Value = "Belt";
                // Belt maps to column 3 of the doll row itself.
                Assert.Equal(3, Slots.SlotFor(lantern));
                Assert.True(Slots.Fits(inv, lantern, 3, Slots.EqRow(inv)));
            }
            finally
            {
                Plugin.SeneaLSlot.Value = "Key";
            }
        }

        [Fact]
        public void Equip_MovesLanternToItsCell_StartsDark_ResetsBrightness_ShowsHint()
        {
            var lantern = Lantern(1, 1);
            // A brightness left over from before must be cleared when the lantern is equipped.
            lantern.m_customData["LanternTrinketBrightness"] = "2";
            var vis = LocalPlayer.gameObject.AddComponent<VisEquipment>();
            try
            {
                // Equipping moves the lantern from (1, 1) into the key cell and leaves it unlit,
                // both on the item and on the VisEquipment.
                Assert.True(LocalPlayer.EquipItem(lantern));
                Assert.True(InKeyCell(lantern));
                Assert.False(LanternItem.IsLightEnabled(lantern));
                Assert.False(VisEquipmentExtension.Lit[vis]);
                Assert.False(lantern.m_customData.ContainsKey("LanternTrinketBrightness"));
                Assert.Equal("Lantern equipped dark — press the lantern light key for light", LocalPlayer.m_messages.Last());
                Plugin.SeneaLSlot.Value = "Belt";
                var other = Lantern(2, 1);
                LocalPlayer.EquipItem(other);
                // With Belt set, equipping a second lantern sends it to column 3 of the doll row.
                Assert.Equal(new Vector2i(3, Slots.EqRow(LocalPlayer.GetInventory())), other.m_gridPos);
                Remove(other);
            }
            finally
            {
                Plugin.SeneaLSlot.Value = "Key";
                Object.Destroy(vis);
                Remove(lantern);
            }
        }

        [Fact]
        public void Unequip_SendsLanternOutOfKeyCell_OrEvictsIt()
        {
            int row = Slots.EqRow(LocalPlayer.GetInventory());
            var keyed = Lantern(1, row + 1, true);
            var charm = Lantern(Slots.CharmSlot, row, true);
            try
            {
                // Unequipping a lantern sends it out of its cell into the main rows, for the key
                // cell and, with Charm set, for the charm cell alike.
                LocalPlayer.UnequipItem(keyed);
                Assert.True(InMainRows(keyed));
                Plugin.SeneaLSlot.Value = "Charm";
                LocalPlayer.UnequipItem(charm);
                Assert.True(InMainRows(charm));
            }
            finally
            {
                Plugin.SeneaLSlot.Value = "Key";
                Remove(keyed, charm);
            }
        }

        [Fact]
        public void Drop_FromWaitingCell_ParksLanternInBag_ElsewhereDrops()
        {
            Inventory inv = LocalPlayer.GetInventory();
            var waiting = Lantern(1, Slots.EqRow(inv) + 1);
            var loose = Lantern(3, 1);
            try
            {
                // A drop from the key row is refused (false) and the lantern is put into the main
                // rows instead, with a log line.
                Assert.False(LocalPlayer.DropItem(inv, waiting, 1));
                Assert.Contains(waiting, inv.m_inventory);
                Assert.True(InMainRows(waiting));
                Assert.Contains(PluginsFixture.Log, l => l.Contains("Stopped SeneaL from dumping the hip lantern on the ground"));
                // A lantern anywhere else drops normally and leaves the inventory.
                Assert.True(LocalPlayer.DropItem(inv, loose, 1));
                Assert.DoesNotContain(loose, inv.m_inventory);
            }
            finally
            {
                Remove(waiting, loose);
            }
        }

        [Fact]
        public void Enchants_CountOnlyWhileLit_LightChangesResetCacheAndTell()
        {
            var lantern = Lantern(1, 1);
            lantern.m_customData[PlayerExtensions.MagicItemKey] = "fire";
            try
            {
                LocalPlayer.EquipItem(lantern);
                // While dark the lantern's enchant is left out of the magic equipment.
                Assert.DoesNotContain(lantern, LocalPlayer.GetMagicEquipment());
                // Seeding a cache entry shows that a light change throws the player's cached
                // effect list away.
                EquipmentEffectCache.Items[LocalPlayer] = new List<ItemDrop.ItemData>();
                LanternItem.SetLightEnabled(lantern, true);
                Assert.False(EquipmentEffectCache.Items.ContainsKey(LocalPlayer));
                Assert.Contains(lantern, LocalPlayer.GetMagicEquipment());
                Assert.Equal("Lantern low (EpicLoot active)", LocalPlayer.m_messages.Last());
                // Two calls are needed to reach off: the first moves the lit lantern from low to
                // bright, the second from bright to off.
                LanternItem.SetLightEnabled(lantern, false);
                LanternItem.SetLightEnabled(lantern, false);
                Assert.DoesNotContain(lantern, LocalPlayer.GetMagicEquipment());
                Assert.Equal("Lantern off — press the lantern light key for light", LocalPlayer.m_messages.Last());
                // With the setting off the enchant counts even while the lantern is dark.
                Plugin.EnchantsOnlyWhileLit.Value = false;
                Assert.Contains(lantern, LocalPlayer.GetMagicEquipment());
            }
            finally
            {
                Plugin.EnchantsOnlyWhileLit.Value = true;
                LocalPlayer.UnequipItem(lantern);
                Remove(lantern);
            }
        }

        [Fact]
        public void Bright_SecondSwitchMakesLitLanternBright_ScalesLightAndFuel_ThirdTurnsOff()
        {
            var lantern = Lantern(1, 1);
            var controller = new GameObject("lantern light", typeof(LanternLightController)).GetComponent<LanternLightController>();
            controller.m_mainLight = controller.gameObject.AddComponent<Light>();
            controller.m_character = LocalPlayer;
            try
            {
                LocalPlayer.EquipItem(lantern);
                LanternItem.SetLightEnabled(lantern, true);
                // One step lets the controller apply the light state: plain lit gives intensity 1.
                Engine.Step();
                Assert.Equal(1f, controller.m_mainLight.intensity);
                // Switching off a low lantern returns true and makes it bright instead of dark.
                Assert.True(LanternItem.SetLightEnabled(lantern, false));
                Assert.True(LanternItem.IsLightEnabled(lantern));
                Assert.Equal("Lantern bright (EpicLoot active)", LocalPlayer.m_messages.Last());
                Engine.Step();
                // Bright multiplies intensity by 1.5 (1 → 1.5) and range by 1.35, giving 13.5,
                // which means a base range of 10.
                Assert.Equal(1.5f, controller.m_mainLight.intensity, 3);
                Assert.Equal(13.5f, controller.m_mainLight.range, 3);
                // Bright doubles fuel use, so a drain of 1 takes 2 durability; after the third
                // switch turns the light off, a drain of 1 takes 1.
                LocalPlayer.DrainEquipedItemDurability(lantern, 1f);
                Assert.Equal(98f, lantern.m_durability);
                LanternLightController.PublishSwitchEffect(LocalPlayer, 1); // played as 0, the quiet cue
                // -1 shows the quiet cue is not recorded as the add-on's switch effect.
                Assert.Equal(-1, controller.m_lastSwitchEffect);
                LanternItem.SetLightEnabled(lantern, false);
                Assert.False(LanternItem.IsLightEnabled(lantern));
                LocalPlayer.DrainEquipedItemDurability(lantern, 1f);
                Assert.Equal(97f, lantern.m_durability);
            }
            finally
            {
                Object.Destroy(controller.gameObject);
                LocalPlayer.UnequipItem(lantern);
                Remove(lantern);
            }
        }

        [Fact]
        public void QuietCue_Variants0And2PlayQuietSound_OthersKeepTheAddOnCue()
        {
            ZNetScene before = ZNetScene.instance;
            var scene = new GameObject("_ZNetScene", typeof(ZNetScene)).GetComponent<ZNetScene>();
            scene.m_prefabs.Add(new GameObject("sfx_gui_craft", typeof(ZSFX)));
            var controller = new GameObject("lantern light", typeof(LanternLightController)).GetComponent<LanternLightController>();
            try
            {
                controller.EmitSwitchEffect(2);
                Assert.Equal(-1, controller.m_lastSwitchEffect);
                // Exactly one clone must exist, played at 0.35 volume.
                ZSFX cue = Object.FindObjectsOfType<ZSFX>().Single(z => z.name == "sfx_gui_craft(Clone)");
                Assert.Equal(0.35f, cue.m_volumeModifier);
                controller.EmitSwitchEffect(1);
                // Variant 1 is left to the add-on and recorded as its last switch effect.
                Assert.Equal(1, controller.m_lastSwitchEffect);
                Object.Destroy(cue.gameObject);
            }
            finally
            {
                ZNetScene.instance = before;
                Object.Destroy(scene.m_prefabs[0]);
                Object.Destroy(scene.gameObject);
                Object.Destroy(controller.gameObject);
            }
        }

        [Fact]
        public void WisplightHotkey_TogglesOrb_RemembersIt_Notifies_IgnoredWhileConsoleOrChatOpen()
        {
            var se = new SE_Demister();
            se.Setup(LocalPlayer);
            LocalPlayer.GetSEMan().GetStatusEffects().Add(se);
            var chat = new GameObject("chat", typeof(Chat)).GetComponent<Chat>();
            try
            {
                // The first press hides the orb, stores "1" under the player's custom data key and
                // posts a notice.
                PressWisplightKey();
                Assert.False(se.m_ballInstance.activeSelf);
                Assert.Equal("1", LocalPlayer.m_customData["pelsavex.LanternTrinket+wisp_hidden"]);
                Assert.Equal("Wisplight: Off", Notices.Lines.Last());
                se.m_ballInstance.SetActive(true);
                // The stored flag makes a status effect update hide the orb again after something
                // else shows it.
                se.UpdateStatusEffect(0.1f);
                Assert.False(se.m_ballInstance.activeSelf);
                // Presses while the console is visible or the chat is focused are ignored, so the
                // orb stays hidden.
                global::Console.visible = true;
                PressWisplightKey();
                global::Console.visible = false;
                chat.m_focused = true;
                Chat.instance = chat;
                PressWisplightKey();
                Chat.instance = null;
                Assert.False(se.m_ballInstance.activeSelf);
                // The next press shows the orb and removes the stored flag.
                PressWisplightKey();
                Assert.True(se.m_ballInstance.activeSelf);
                Assert.False(LocalPlayer.m_customData.ContainsKey("pelsavex.LanternTrinket+wisp_hidden"));
                Assert.Equal("Wisplight: On", Notices.Lines.Last());
                LocalPlayer.GetSEMan().GetStatusEffects().Remove(se);
                // Without the demister status effect a press only reports that no wisplight is
                // equipped.
                PressWisplightKey();
                Assert.Equal("Wisplight: No wisplight equipped", Notices.Lines.Last());
            }
            finally
            {
                global::Console.visible = false;
                Chat.instance = null;
                LocalPlayer.GetSEMan().GetStatusEffects().Remove(se);
                Object.Destroy(se.m_ballInstance);
                Object.Destroy(chat.gameObject);
            }
        }

        [Fact]
        public void WisplightTooltip_NamesTheHotkey_OnlyOnWisplightsWithABoundKey()
        {
            var wisp = new ItemDrop.ItemData();
            wisp.m_shared.m_name = "$item_demister";
            // An item counts as a wisplight through its SE_Demister equip effect; the torch has
            // none and keeps its plain tooltip.
            wisp.m_shared.m_equipStatusEffect = new SE_Demister();
            var torch = new ItemDrop.ItemData();
            torch.m_shared.m_name = "$item_torch";
            try
            {
                Assert.Contains("Press W + LeftAlt to toggle wisplight orb", ItemDrop.ItemData.GetTooltip(wisp, 1, false, 0f));
                Assert.Equal("$item_torch", ItemDrop.ItemData.GetTooltip(torch, 1, false, 0f));
                // With no shortcut bound the hotkey line is left out of the wisplight tooltip too.
                Plugin.ToggleWisplight.Value = KeyboardShortcut.Empty;
                Assert.Equal("$item_demister", ItemDrop.ItemData.GetTooltip(wisp, 1, false, 0f));
            }
            finally
            {
                Plugin.ToggleWisplight.Value = new KeyboardShortcut(KeyCode.W, KeyCode.LeftAlt);
            }
        }
    }
}
