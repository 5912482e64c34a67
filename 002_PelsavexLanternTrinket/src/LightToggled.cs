/*
 * Reports every SetLightEnabled call to the plugin for the local player, using the light state
 * read back after the call.
 */
using HarmonyLib;

namespace Pelsavex.LanternTrinket
{
    /// <summary>
    /// Postfix SetLightEnabled: reports the lantern light's new state to the plugin
    /// whenever it is set from any source.
    /// </summary>
    internal static class LightToggled
    {
        private static bool _applied;

        public static void Apply(Harmony harmony)
        {
            if (_applied || harmony == null) return;

            var toggle = Mods.Method("HipLantern.LanternItem", "SetLightEnabled");
            if (toggle == null) return;

            // A Harmony postfix still runs when a prefix skips the original, so a toggle that
            // turned into bright mode is reported with the light still on.
            harmony.Patch(toggle, postfix: new HarmonyMethod(typeof(LightToggled), nameof(Postfix)));
            _applied = true;
        }

        private static void Postfix(ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            // Nothing is reported when there is no local player or no item.
            if (player == null || item == null) return;
            Plugin.OnLightChanged(player, item, Lit.LightOn(item));
        }
    }
}
