/*
 * Hides or shows the local player's wisplight orb by switching the active state of the demister
 * effect's ball object, and keeps that choice per player in custom data. Apply hooks the
 * demister's Setup and update methods so that a new or running effect follows the choice.
 * SyncLocal reloads the choice when the local player changes, and Tick handles the hotkey. _hidden
 * is the shared state that all of these read. IsWisplight and AppendTooltip add the hotkey hint to
 * the item tooltip.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.LanternTrinket
{
    // A hotkey hides or shows the local player's wisplight orb while it stays
    // equipped. The choice is saved in the player's custom data.
    /// <summary>
    /// Hotkey toggle for the wisplight orb.
    /// </summary>
    internal static class WispLight
    {
        /// <summary>
        /// This tag is also a substring of the appended hint, so a tooltip that already carries the
        /// hint is not extended a second time.
        /// </summary>
        private const string TooltipTag = "toggle wisplight orb";
        /// <summary>
        /// Stored as "1" while hidden and removed while shown, so a missing key means the orb is
        /// visible.
        /// </summary>
        private const string HiddenSaveKey = "pelsavex.LanternTrinket+wisp_hidden";
        private static bool _applied;
        private static bool _hidden;
        /// <summary>
        /// The player whose saved choice _hidden currently reflects.
        /// </summary>
        private static Player _trackedPlayer;

        public static void Apply(Harmony harmony)
        {
            if (_applied || harmony == null) return;

            var tick = AccessTools.DeclaredMethod(typeof(SE_Demister), "UpdateStatusEffect");
            // The update hook is required; the Setup hook is added only when it is found.
            if (tick == null) return;

            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(WispLight), nameof(AfterTick)));

            var setup = AccessTools.DeclaredMethod(typeof(SE_Demister), "Setup");
            if (setup != null)
                harmony.Patch(setup, postfix: new HarmonyMethod(typeof(WispLight), nameof(AfterSetup)));

            // The item tooltip names the hotkey on a wisplight.
            var tooltip = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int) });
            if (tooltip != null)
                harmony.Patch(tooltip, postfix: new HarmonyMethod(typeof(WispLight), nameof(AfterTooltip)));

            _applied = true;
        }

        private static void AfterSetup(SE_Demister __instance)
        {
            if (__instance?.m_character != Player.m_localPlayer) return;
            // A fresh demister on the local player picks up the saved choice, so its orb starts in
            // that state.
            SyncLocal();
            ApplyTo(__instance);
        }

        private static void AfterTick(SE_Demister __instance)
        {
            // The choice is reapplied on every update only while hidden. When the orb is shown,
            // nothing is forced.
            if (!_hidden || __instance == null || __instance.m_character != Player.m_localPlayer) return;
            ApplyTo(__instance);
        }

        private static void AfterTooltip(ItemDrop.ItemData item, ref string __result)
        {
            AppendTooltip(item, ref __result);
        }

        public static void SyncLocal()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                // Cleared so that the next player to appear loads its own choice.
                _trackedPlayer = null;
                return;
            }

            // Reloading only for a new player object keeps an in-session toggle from being
            // overwritten by the saved value.
            if (player == _trackedPlayer) return;

            _trackedPlayer = player;
            _hidden = LoadHidden(player);
            ApplyTo(Find(player));
        }

        public static void Tick()
        {
            var shortcut = Plugin.ToggleWisplight != null ? Plugin.ToggleWisplight.Value : default(KeyboardShortcut);
            // An unbound main key disables the hotkey. An open console, menu or text input, or
            // focused chat, also swallows the key press.
            if (shortcut.MainKey == KeyCode.None || UiBlocked() || !shortcut.IsDown()) return;

            var player = Player.m_localPlayer;
            var wisp = Find(player);
            if (wisp == null)
            {
                // The message appears only when a player exists but has no demister effect.
                if (player != null)
                    SeneaLNotify.Wisplight("No wisplight equipped");
                return;
            }

            // The new state is written to the player's data and applied to the orb at once.
            _hidden = !_hidden;
            SaveHidden(player, _hidden);
            ApplyTo(wisp);
            SeneaLNotify.Wisplight(_hidden ? "Off" : "On");
        }

        private static bool LoadHidden(Player player)
        {
            if (player?.m_customData == null || !player.m_customData.TryGetValue(HiddenSaveKey, out var text) || string.IsNullOrEmpty(text))
                return false;
            // Only "1" or "true" in any letter case counts as hidden; any other value counts as
            // shown.
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static void SaveHidden(Player player, bool hidden)
        {
            if (player == null) return;
            if (player.m_customData == null)
                player.m_customData = new Dictionary<string, string>();
            if (hidden)
            {
                player.m_customData[HiddenSaveKey] = "1";
                return;
            }
            player.m_customData.Remove(HiddenSaveKey);
        }

        private static void ApplyTo(SE_Demister se)
        {
            var ball = se == null ? null : se.m_ballInstance;
            if (ball == null) return;
            // SetActive is called only when the orb's current state differs from the wanted one.
            if (ball.activeSelf == !_hidden) return;
            ball.SetActive(!_hidden);
        }

        private static SE_Demister Find(Player player)
        {
            if (player == null) return null;

            // The first demister effect in the player's status effects is the one used.
            var effects = player.GetSEMan()?.GetStatusEffects();
            if (effects == null) return null;

            for (int i = 0; i < effects.Count; i++)
            {
                if (effects[i] is SE_Demister demister)
                    return demister;
            }
            return null;
        }

        private static bool UiBlocked()
        {
            return Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus());
        }

        public static bool IsWisplight(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;

            var effect = item.m_shared.m_equipStatusEffect;
            if (effect is SE_Demister) return true;
            // An item matches by effect type first, then by "Demister" appearing in the effect's
            // name or the drop prefab's name, ignoring case.
            if (effect != null && effect.name.IndexOf("Demister", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            var prefab = item.m_dropPrefab;
            return prefab != null && prefab.name.IndexOf("Demister", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void AppendTooltip(ItemDrop.ItemData item, ref string text)
        {
            if (!IsWisplight(item) || string.IsNullOrEmpty(text) || text.IndexOf(TooltipTag, StringComparison.Ordinal) >= 0)
                return;

            var key = Keys.Wisplight();
            // When there is no key text to show, the tooltip is left unchanged.
            if (string.IsNullOrEmpty(key)) return;

            text = text + "\n\n<color=#a8d8ff>Press " + key + " to toggle wisplight orb and its light (stays equipped)</color>";
        }
    }
}
