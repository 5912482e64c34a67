/*
 * Sets up a BepInEx plugin that binds two boolean settings, saves the config, applies every
 * Harmony patch in the assembly, and logs which protection mode is active. The IsWet postfix reads
 * the static config entries on each call. Binding them before PatchAll means the patch never runs
 * while the entries are still null.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Pelsavex.NoWoodWaterDamage
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "pelsavex.NoWoodWaterDamage";
        public const string PluginName = "No Wood Water Damage";
        public const string PluginVersion = "1.1.0";

        public static ConfigEntry<bool> PreventAllWeatherDamage { get; private set; }
        public static ConfigEntry<bool> ProtectAtWaterline { get; private set; }

        private void Awake()
        {
            PreventAllWeatherDamage = Config.Bind(
                "General",
                "PreventAllWeatherDamage",
                true,
                "When enabled, ALL wood/hardwood/timberwood pieces are immune to rain and weather damage everywhere, not just at the waterline. Set to false to only protect at the waterline.");

            ProtectAtWaterline = Config.Bind(
                "General",
                "ProtectAtWaterline",
                true,
                "Protect wood pieces at the waterline (docks, shore). Leave this true even if PreventAllWeatherDamage is true.");

            // Writes the config file so both entries and their defaults appear on disk after the
            // first launch.
            Config.Save();

            // Scans this assembly for HarmonyPatch classes, which includes the WearNTear.IsWet
            // postfix, under the plugin's GUID as the Harmony id.
            new Harmony(PluginGuid).PatchAll();

            // Follows the same precedence as the postfix: PreventAllWeatherDamage overrides
            // ProtectAtWaterline, so the waterline message appears only when the global setting is
            // off.
            if (PreventAllWeatherDamage.Value)
            {
                Logger.LogInfo("All wood/hardwood/timberwood pieces are fully immune to rain and weather damage everywhere.");
            }
            else if (ProtectAtWaterline.Value)
            {
                Logger.LogInfo("Wood protection limited to the waterline only. Rain on dry land still causes wear.");
            }
            else
            {
                Logger.LogWarning("All wood protection disabled in config. Wood will take normal weather damage.");
            }
        }
    }
}
