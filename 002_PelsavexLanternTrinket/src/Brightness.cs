/*
 * Keeps a per-item brightness level in the item's custom data and hooks the lantern add-on's light
 * toggle, light update and switch cue, as well as the game's durability drain. BeforeSet moves the
 * level through off, lit and bright as the toggle is used. Get is then read by the drain, visual
 * and cue hooks to decide whether they act. Apply must run with a Harmony instance, and it patches
 * nothing until the toggle method can be found.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.LanternTrinket
{
    // Adds a bright level to hiplantern.dll's lantern: switching off a lit
    // lantern makes it bright instead, a bright lantern burns fuel faster, its
    // lights are scaled up and its switch cue variant is lowered.
    /// <summary>
    /// Brightness levels for hiplantern's lantern, stored in the item's custom data.
    /// </summary>
    internal static class Brightness
    {
        /// <summary>
        /// The level is saved as decimal text. Level 1 is written when the lantern is switched on
        /// and 2 when it turns bright; 0 is never stored.
        /// </summary>
        private const string Key = "LanternTrinketBrightness";

        private static bool _applied;
        /// <summary>
        /// Field handles on the light controller type, filled by Bind and reused for every
        /// controller.
        /// </summary>
        private static FieldInfo _mainLight, _spotLight, _flicker, _lod, _character;

        public static void Apply(Harmony harmony)
        {
            // Guards against patching twice. Without the toggle method nothing is patched and
            // _applied stays false, so a later call can retry.
            if (_applied || harmony == null) return;

            var toggle = Mods.Method("HipLantern.LanternItem", "SetLightEnabled");
            var visual = Mods.Method("HipLantern.LanternLightController", "Update");
            var cue = Mods.Method("HipLantern.LanternLightController", "PublishSwitchEffect");
            if (toggle == null) return;

            harmony.Patch(toggle, prefix: new HarmonyMethod(typeof(Brightness), nameof(BeforeSet)));
            if (visual != null)
                harmony.Patch(visual, postfix: new HarmonyMethod(typeof(Brightness), nameof(AfterVisual)));
            if (cue != null)
                harmony.Patch(cue, prefix: new HarmonyMethod(typeof(Brightness), nameof(BeforeCue)));

            var drain = AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability");
            // Priority.Last makes this prefix run after other prefixes, so it scales whatever dt
            // they leave behind.
            if (drain != null)
                harmony.Patch(drain, prefix: new HarmonyMethod(typeof(Brightness), nameof(BeforeDrain)) { priority = Priority.Last });

            _applied = true;
        }

        // A bright lantern burns its fuel faster by the configured factor.
        private static void BeforeDrain(ItemDrop.ItemData item, ref float dt)
        {
            // Example: a dt of 0.5 with a factor of 2 becomes 1.0, doubling the durability taken
            // this tick. Without a config entry the factor is 2.
            if (dt <= 0f || !Lit.IsLantern(item) || Get(item) < 2) return;
            dt *= Plugin.BrightFuel != null ? Plugin.BrightFuel.Value : 2f;
        }

        public static int Get(ItemDrop.ItemData item)
        {
            // A stored level wins. With no entry or unreadable text, a lit lantern reads as 1 and
            // an unlit one as 0.
            if (item?.m_customData != null && item.m_customData.TryGetValue(Key, out var text) && int.TryParse(text, out var level))
                return level;
            return Lit.LightOn(item) ? 1 : 0;
        }

        // Level 0 or below removes the key instead of saving it.
        public static void Set(ItemDrop.ItemData item, int level)
        {
            // No custom-data dictionary is created, so an item without one keeps no level.
            if (item?.m_customData == null) return;
            if (level <= 0)
            {
                item.m_customData.Remove(Key);
                return;
            }
            item.m_customData[Key] = level.ToString();
        }

        public static string OnHint(ItemDrop.ItemData item)
        {
            bool bright = Get(item) >= 2;
            return bright ? "Lantern bright (EpicLoot active)" : "Lantern low (EpicLoot active)";
        }

        private static bool BeforeSet(ItemDrop.ItemData item, ref bool enabled, ref bool __result)
        {
            if (!Lit.IsLantern(item)) return true;

            // When the plugin forces the light off, the level is cleared and the original toggle
            // runs unchanged.
            if (Plugin.ForceLightOff)
            {
                Set(item, 0);
                return true;
            }

            if (enabled)
            {
                // Switching on keeps a bright level and otherwise records level 1; the original
                // method then does the switching.
                if (Get(item) != 2) Set(item, 1);
                return true;
            }

            // Switching off a lit lantern that is not yet bright makes it bright
            // and keeps the light on.
            if (Lit.LightOn(item) && Get(item) != 2)
            {
                // Reporting success while skipping the original leaves the light on. The full
                // cycle is off, lit (1), bright (2), then off again.
                Set(item, 2);
                __result = true;
                var player = Player.m_localPlayer;
                if (player != null) player.Message(MessageHud.MessageType.Center, OnHint(item));
                return false;
            }

            // A lantern that is already bright or already unlit is switched off for real, and its
            // level is removed.
            Set(item, 0);
            return true;
        }

        // A bright lantern's switching-on cue plays as variant 0.
        private static void BeforeCue(Player player, ref int variant)
        {
            // Only variant 1 is changed; every other variant passes through as it is.
            if (variant != 1) return;
            if (Get(Lit.EquippedLantern(player)) >= 2)
                variant = 0;
        }

        // Scales the controller's lights, flicker and LOD for a player whose
        // equipped lantern is bright.
        private static void AfterVisual(MonoBehaviour __instance)
        {
            // Fields are bound from the first controller's runtime type. m_character must hold a
            // Player for anything to change.
            Bind(__instance.GetType());
            var player = _character?.GetValue(__instance) as Player;
            if (player == null)
                return;
            if (Get(Lit.EquippedLantern(player)) < 2)
                return;

            // Defaults apply when the config entries are missing. With an intensity factor of 1.5,
            // a light at intensity 2 becomes 3.
            float intensity = Plugin.BrightIntensity != null ? Plugin.BrightIntensity.Value : 1.5f;
            float range = Plugin.BrightRange != null ? Plugin.BrightRange.Value : 1.35f;

            ScaleLight(_mainLight?.GetValue(__instance) as Light, intensity, range);
            ScaleLight(_spotLight?.GetValue(__instance) as Light, intensity, range);

            // The flicker's base intensity takes the intensity factor, and both LOD distances take
            // the range factor.
            if (_flicker?.GetValue(__instance) is LightFlicker flicker)
                flicker.m_baseIntensity *= intensity;
            if (_lod?.GetValue(__instance) is LightLod lod)
            {
                lod.m_baseRange *= range;
                lod.m_lightDistance *= range;
            }
        }

        private static void ScaleLight(Light light, float intensity, float range)
        {
            if (light == null) return;
            light.intensity *= intensity;
            light.range *= range;
        }

        private static void Bind(Type type)
        {
            // Binding is keyed on m_mainLight, so it is retried on every call until that field
            // resolves.
            if (_mainLight != null || type == null) return;

            _mainLight = AccessTools.Field(type, "m_mainLight");
            _spotLight = AccessTools.Field(type, "m_spotLight");
            _flicker = AccessTools.Field(type, "m_mainLightFlicker");
            _lod = AccessTools.Field(type, "m_mainLightLod");
            _character = AccessTools.Field(type, "m_character");
        }
    }
}
