/*
 * Drives the weapon switch plugin through the fixture's local player. ToggleEquipped presses and
 * taps of the R hide key made during an attack or dodge are held. A later Engine.Step applies them
 * once the action ends. The helpers add weapons straight into the inventory list, simulate a press
 * in the middle of an attack, and hold R for one frame. Restore clears the player fields the tests
 * change. Settings the tests change are reset in finally blocks so other tests see the defaults.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Pelsavex.WeaponSwitchQueue;
using UnityEngine;
using Xunit;

namespace Pelsavex.Tests.WeaponSwitchQueue
{
    [Collection("Plugins")]
    public class WeaponSwitchQueueTests
    {
        /// <summary>
        /// Reads m_localPlayer on every use, so after a test nulls it, this returns null until the
        /// test puts it back.
        /// </summary>
        private static Player LocalPlayer => Player.m_localPlayer;

        /// <summary>
        /// The weapon sits in the inventory unequipped, so a ToggleEquipped call is what equips it.
        /// </summary>
        private static ItemDrop.ItemData Weapon(string name)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            LocalPlayer.m_inventory.m_inventory.Add(item);
            return item;
        }

        /// <summary>The item is pressed mid-attack, then the attack ends.</summary>
        private static void PressMidAttack(ItemDrop.ItemData item)
        {
            // The press must return true while attacking. The first step runs with the attack
            // still going, so the switch stays queued. The step after the attack ends applies it.
            LocalPlayer.m_inAttack = true;
            Assert.True(LocalPlayer.ToggleEquipped(item));
            Engine.Step();
            LocalPlayer.m_inAttack = false;
            Engine.Step();
        }

        private static void HideKey()
        {
            // R is held for exactly one frame, so the plugin sees a single press.
            Input.SetKey(KeyCode.R, true);
            Engine.Step();
            Input.SetKey(KeyCode.R, false);
        }

        private static void Restore()
        {
            LocalPlayer.m_inAttack = LocalPlayer.m_inDodge = LocalPlayer.m_run = false;
            LocalPlayer.m_rightItem = LocalPlayer.m_leftItem = null;
            LocalPlayer.m_inventory.m_inventory.Clear();
            LocalPlayer.m_hideAnimation = false;
        }

        [Fact]
        public void Start_BindsSettingsPatchesAndLogs()
        {
            // Checks every setting's key and default, in the order they are bound.
            ConfigFile config = Chainloader.PluginInfos[Plugin.PluginGuid].Instance.Config;
            Assert.Equal(new[] { "General.QueueWeaponChanges True", "General.QueueHideWeapons True", "General.HideWithoutAnimation True",
                "General.InstantEquip False", "General.QueueSeconds 3", "General.DebugLogging False" },
                config.Keys.Select(k => k + " " + config[k].DefaultValue));

            // ToggleEquipped is postfixed by this plugin's GUID.
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.ToggleEquipped)));
            Assert.Contains(patches.Postfixes, p => p.owner == Plugin.PluginGuid);
            Assert.Contains(PluginsFixture.Log, l => l.Contains("WeaponSwitchQueue 1.0.3 loaded. Client only."));
        }

        [Fact]
        public void WeaponPressMidAttack_AppliedAfterAttackAndDodge_NoEquipTimeWhenInstantOrRunning()
        {
            ItemDrop.ItemData sword = Weapon("Sword");
            try
            {
                LocalPlayer.m_inAttack = true;
                Assert.True(LocalPlayer.ToggleEquipped(sword));
                Engine.Step();
                LocalPlayer.m_inAttack = false;
                // A dodge that starts as the attack ends still holds the switch. The sword only
                // appears once both flags are clear.
                LocalPlayer.m_inDodge = true;
                Engine.Step();
                Assert.Null(LocalPlayer.GetRightItem());
                LocalPlayer.m_inDodge = false;
                Engine.Step();
                Assert.Same(sword, LocalPlayer.GetRightItem());
                // A normal queued equip keeps the usual equip time of 1.
                Assert.Equal(1f, LocalPlayer.m_lastEquipDuration);

                LocalPlayer.m_rightItem = null;
                // While running, the applied equip takes no time (duration 0). The sword's shared
                // m_equipDuration stays 1, so the shared item data is not rewritten.
                LocalPlayer.m_run = true;
                PressMidAttack(sword);
                Assert.Same(sword, LocalPlayer.GetRightItem());
                Assert.Equal(0f, LocalPlayer.m_lastEquipDuration);
                Assert.Equal(1f, sword.m_shared.m_equipDuration);

                LocalPlayer.m_rightItem = null;
                LocalPlayer.m_run = false;
                // Setting the duration to 1 first proves that the 0 read afterwards comes from
                // InstantEquip on this press.
                LocalPlayer.m_lastEquipDuration = 1f;
                Plugin.InstantEquip.Value = true;
                PressMidAttack(sword);
                Assert.Same(sword, LocalPlayer.GetRightItem());
                Assert.Equal(0f, LocalPlayer.m_lastEquipDuration);
            }
            finally
            {
                Plugin.InstantEquip.Value = false;
                Restore();
            }
        }

        [Fact]
        public void OnlyLatestPressKept_DroppedAfterQueueSecondsOrWhenItemGone()
        {
            ItemDrop.ItemData sword = Weapon("Sword");
            ItemDrop.ItemData axe = Weapon("Axe");
            try
            {
                // Sword, then axe, are pressed during the same attack, and only the axe is
                // applied.
                LocalPlayer.m_inAttack = true;
                LocalPlayer.ToggleEquipped(sword);
                PressMidAttack(axe);
                Assert.Same(axe, LocalPlayer.GetRightItem());

                LocalPlayer.m_rightItem = null;
                LocalPlayer.m_inAttack = true;
                LocalPlayer.ToggleEquipped(sword);
                // Waiting QueueSeconds plus 0.1 (3.1 s by default) before the attack ends drops
                // the queued sword.
                Engine.Run(Plugin.QueueSeconds.Value + 0.1f);
                LocalPlayer.m_inAttack = false;
                Engine.Step();
                Assert.Null(LocalPlayer.GetRightItem());

                LocalPlayer.m_inAttack = true;
                LocalPlayer.ToggleEquipped(sword);
                // The queued sword leaves the inventory before the attack ends, so nothing is
                // equipped.
                LocalPlayer.m_inventory.m_inventory.Remove(sword);
                LocalPlayer.m_inAttack = false;
                Engine.Step();
                Assert.Null(LocalPlayer.GetRightItem());
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public void HideKeyMidAttack_SheathesWhenAttackEnds_AnimationOnlyWhenAsked()
        {
            ItemDrop.ItemData sword = Weapon("Sword");
            try
            {
                // Both settings are tried. The sword stays drawn mid-attack and is sheathed on the
                // step after the attack. m_hideAnimation is set only when HideWithoutAnimation is
                // false.
                foreach (bool withoutAnimation in new[] { true, false })
                {
                    Plugin.HideWithoutAnimation.Value = withoutAnimation;
                    LocalPlayer.m_rightItem = sword;
                    LocalPlayer.m_inAttack = true;
                    HideKey();
                    Engine.Step();
                    Assert.Same(sword, LocalPlayer.GetRightItem());
                    LocalPlayer.m_inAttack = false;
                    Engine.Step();
                    Assert.Null(LocalPlayer.GetRightItem());
                    Assert.Equal(!withoutAnimation, LocalPlayer.m_hideAnimation);
                }
            }
            finally
            {
                Plugin.HideWithoutAnimation.Value = true;
                Restore();
            }
        }

        [Fact]
        public void Upkeep_NoLocalPlayerClearsQueue_NotOwnedIsNotTicked()
        {
            Player player = LocalPlayer;
            ItemDrop.ItemData sword = Weapon("Sword");
            try
            {
                LocalPlayer.m_inAttack = true;
                LocalPlayer.ToggleEquipped(sword);
                // One step without a local player empties the queue, so the sword is not applied
                // after the player returns.
                Player.m_localPlayer = null;
                Engine.Step();
                Player.m_localPlayer = player;
                LocalPlayer.m_inAttack = false;
                Engine.Step();
                Assert.Null(LocalPlayer.GetRightItem());

                // Marking the player's object as owned by another session stops the queue from
                // being processed. The press is kept, though: restoring ownership lets the very
                // next step equip the sword.
                LocalPlayer.m_nview.m_zdo.m_owner = ZDOMan.GetSessionID() + 1;
                PressMidAttack(sword);
                Assert.Null(LocalPlayer.GetRightItem());
                LocalPlayer.m_nview.m_zdo.m_owner = ZDOMan.GetSessionID();
                Engine.Step();
                Assert.Same(sword, LocalPlayer.GetRightItem());
            }
            finally
            {
                Player.m_localPlayer = player;
                LocalPlayer.m_nview.m_zdo.m_owner = ZDOMan.GetSessionID();
                Restore();
            }
        }

        [Fact]
        public void DebugLogging_WritesQueueHideAndTimeoutLines_OnlyWhenOn()
        {
            ItemDrop.ItemData sword = Weapon("Sword");
            // 0.5 s, so the 0.6 s wait below times the queue out.
            Plugin.QueueSeconds.Value = 0.5f;
            try
            {
                foreach (bool on in new[] { true, false })
                {
                    Plugin.DebugLogging.Value = on;
                    int seen = PluginsFixture.Log.Count;
                    // With the sword in the left hand the press is logged as an unequip. The first
                    // hide replaces it, and after 0.6 s that entry times out. The second hide is
                    // applied when the attack ends, giving the five expected lines in order.
                    LocalPlayer.m_rightItem = null;
                    LocalPlayer.m_leftItem = sword;
                    LocalPlayer.m_inAttack = true;
                    LocalPlayer.ToggleEquipped(sword);
                    HideKey();
                    Engine.Run(0.6f);
                    HideKey();
                    LocalPlayer.m_inAttack = false;
                    Engine.Step();
                    // Keeps only new lines tagged with this plugin's source. It strips everything
                    // up to the closing bracket and the space after it.
                    string[] lines = PluginsFixture.Log.Skip(seen).Where(l => l.Contains(":WeaponSwitchQueue]")).ToArray();
                    Assert.Equal(on ? new[] { "Queued unequip: Sword", "Queued hide", "Dropped queued switch (timed out)", "Queued hide",
                        "Applied queued hide" } : new string[0], lines.Select(l => l.Substring(l.IndexOf(']') + 2)));
                }
            }
            finally
            {
                Plugin.DebugLogging.Value = false;
                Plugin.QueueSeconds.Value = 3f;
                Restore();
            }
        }
    }
}
