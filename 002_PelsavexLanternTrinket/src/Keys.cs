/*
 * The key texts the lantern and wisplight messages show: the lantern add-on's light key, the hint
 * shown when a lantern is put on dark, and the wisplight shortcut from this plugin's config.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Pelsavex.LanternTrinket
{
    internal static class Keys
    {
        // The lantern add-on switches the light itself; its key is named the way its own hint does.
        public static string Light()
        {
            return "the lantern light key";
        }

        public static string EquipHint()
        {
            return "Lantern equipped dark — press " + Light() + " for light";
        }

        // An unbound shortcut gives no text, so no hint names it.
        public static string Wisplight()
        {
            var shortcut = Plugin.ToggleWisplight != null ? Plugin.ToggleWisplight.Value : default(KeyboardShortcut);
            return shortcut.MainKey == KeyCode.None ? "" : shortcut.ToString();
        }
    }
}
