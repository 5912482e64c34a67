/*
 * Entry point loaded by BepInEx. Awake stores the instance so Log works, then binds the
 * configuration before applying every Harmony patch in this assembly, since the patches read
 * ModConfig. It then registers the persistraid console command and, when the interval is above 0,
 * schedules the periodic monster cap.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Pelsavex.PersistentRaids
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "pelsavex.persistentraids";
        public const string PluginName = "PersistentRaids";
        public const string PluginVersion = "1.0.8";

        internal static Plugin Instance;
        internal static Harmony Harmony;
        /// <summary>
        /// Valid only after Awake has set Instance.
        /// </summary>
        internal static ManualLogSource Log { get { return Instance.Logger; } }

        private void Awake()
        {
            Instance = this;
            ModConfig.Bind(Config);

            Harmony = new Harmony(PluginGUID);
            Harmony.PatchAll(Assembly.GetExecutingAssembly());

            new Terminal.ConsoleCommand("persistraid", "clear | event | stop | cap | boss <prefab> — PersistentRaids cleanup", args =>
            {
                // Every subcommand runs only on the server. args[1] is the subcommand and args[2]
                // the boss prefab name.
                if (!ZNet.instance || !ZNet.instance.IsServer()) { args.Context.AddString("PersistentRaids: server only"); return; }
                if (args.Length < 2) { args.Context.AddString("persistraid clear | event | stop | cap | boss <prefab>"); return; }
                switch (args[1].ToLowerInvariant())
                {
                    // clear skips bosses and tamed creatures but removes enemies whether or not
                    // they came from an event.
                    case "clear": args.Context.AddString("Cleared " + CapService.Clear(false, false, null) + " non-boss monsters"); break;
                    case "event": args.Context.AddString("Cleared " + CapService.Clear(true, false, null) + " event monsters"); break;
                    case "stop": ExtraRaids.StopAll(RandEventSystem.instance); args.Context.AddString("Cleared current/stashed random events"); break;
                    case "cap": CapService.EnforceCap(); args.Context.AddString("Cap enforced"); break;
                    case "boss":
                        if (args.Length < 3) { args.Context.AddString("persistraid boss <prefab>"); break; }
                        // Admits bosses, but only those whose name matches the given prefab.
                        args.Context.AddString("Cleared " + CapService.Clear(false, true, args[2]) + " matching bosses"); break;
                    default: args.Context.AddString("persistraid clear | event | stop | cap | boss <prefab>"); break;
                }
            });

            // The first check runs after 60 s, then every interval times 60 seconds: the default 2
            // repeats every 120 s.
            if (ModConfig.AutoCleanupInterval.Value > 0f)
                InvokeRepeating(nameof(TickCap), 60f, ModConfig.AutoCleanupInterval.Value * 60f);

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Custom Raids owns raid start. This mod only persists raid creatures.");
        }

        private void TickCap() { CapService.EnforceCap(); }
    }
}
