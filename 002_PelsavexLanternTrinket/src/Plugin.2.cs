/*
 * Adds a hip-lantern slot and light-gated enchant handling on top of other mods, reaching their
 * types only through reflection so it still loads when they are absent. Awake binds the config and
 * applies Harmony patches. LateUpdate then retries lookups and patches every half second until the
 * SeneaL slot patch and WispSlot are ready, or for at most 20 tries. After that it switches to a
 * few timed slot repairs for each local player. Light changes reported through OnLightChanged and
 * StartDark share the static light-state fields and HideLanternMagic, which decide whether
 * EpicLoot sees the lantern's enchants.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.LanternTrinket
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("exampleauthor.HipLantern", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("otherauthor.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "pelsavex.LanternTrinket";
        public const string PluginName = "Lantern Trinket";
        public const string PluginVersion = "1.1.5";

        /// <summary>
        /// Read on each light change, so toggling it takes effect without a restart.
        /// </summary>
        public static ConfigEntry<bool> EnchantsOnlyWhileLit;
        public static ConfigEntry<string> SeneaLSlot;

        static Harmony _harmony;
        internal static ManualLogSource Log;
        /// <summary>
        /// Resolved lazily on first use and reused afterwards; a null value means the method is
        /// looked up again on the next call.
        /// </summary>
        static MethodInfo _resetCache, _setLight, _setState;

        static bool _wispPatched;
        /// <summary>
        /// False until the first light state is recorded; that first report only sets a baseline
        /// and triggers no message.
        /// </summary>
        static bool _haveLight;
        static bool _sawLight;

        /// <summary>
        /// Once true, setup never runs again and LateUpdate only performs repairs.
        /// </summary>
        static bool _setupFinished;
        static int _setupTicks;
        static float _nextSetup;
        static int _repairRuns;
        static float _nextRepair;
        static Player _repairPlayer;

        internal static bool WispPatched { get { return _wispPatched; } }

        // The lantern gives EpicLoot nothing while dark.
        internal static bool HideLanternMagic;

        // Set while WispSlot.Apply equips the lantern itself.
        internal static bool InstantLanternEquip;

        void Awake()
        {
            EnchantsOnlyWhileLit = Config.Bind("General", "EnchantsOnlyWhileLit", true,
                "EpicLoot effects on the hip lantern count only while its light is on.");
            SeneaLSlot = Config.Bind("General", "Lantern cell", "Key",
                new ConfigDescription(
                    "Where the hip lantern sits in SeneaL UI. Key is a dungeon-key cell (wishbone and wisplight stay on Charm). Charm is the wisplight/wishbone cell.",
                    new AcceptableValueList<string>("Key", "Charm", "Belt", "Trinket", "Head", "Cape", "Chest", "Legs")));

            _harmony = new Harmony(PluginGuid);
            Log = Logger;
            // PatchAll covers this assembly's attribute patches. Targets inside other mods may not
            // be loaded yet, so TryPatchMods runs again on every setup tick.
            _harmony.PatchAll();
            TryPatchMods();
            Logger.LogInfo("Hip lantern slot comes from the SeneaL slot config. Enchants count only while the light is on.");
        }

        void LateUpdate()
        {
            if (_setupFinished)
            {
                RepairTick();
                return;
            }

            // Setup can end early only when both the SeneaL patch and WispSlot are in place.
            if (_wispPatched && WispSlot.Ready)
            {
                _setupFinished = true;
                return;
            }

            // Time.unscaledTime ignores timeScale, so a paused game does not stall setup.
            // _nextSetup starts at 0, so the first tick runs at once.
            if (Time.unscaledTime < _nextSetup)
                return;
            _nextSetup = Time.unscaledTime + 0.5f;
            _setupTicks++;

            // Clears the negative lookup cache so types from DLLs loaded after Awake can now be
            // found.
            Mods.Retry();
            TryPatchMods();

            EnsureWispPatch();

            WispSlot.Apply();

            // 20 ticks at 0.5 s apart caps setup at about 10 seconds, after which it stops even if
            // SeneaL never appeared.
            if (_setupTicks >= 20)
                _setupFinished = true;
        }

        void RepairTick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // A different Player instance restarts the repair budget for that player.
            if (player != _repairPlayer)
            {
                _repairPlayer = player;
                _repairRuns = 0;
                _nextRepair = 0f;
            }

            // At most 6 repairs spaced 2 s apart, covering roughly 12 s after a player is first
            // seen.
            if (_repairRuns >= 6 || Time.unscaledTime < _nextRepair)
                return;
            _nextRepair = Time.unscaledTime + 2f;
            _repairRuns++;
            WispSlot.RepairNow();
        }

        static void TryPatchMods()
        {
            LightToggled.Apply(_harmony);
            QuietEnchantCue.Apply(_harmony);
            HideDarkLanternMagic.Apply(_harmony);
            HipSlot.Apply(_harmony);
        }

        void EnsureWispPatch()
        {
            if (_wispPatched || _harmony == null)
                return;

            MethodInfo isCharm = Mods.Method("SeneaLUI.Inv.Slots", "IsCharm");
            MethodInfo slotFor = Mods.Method("SeneaLUI.Inv.Slots", "SlotFor");
            MethodInfo isKey = Mods.Method("SeneaLUI.Inv.Slots", "IsKey");
            // If any of the three targets is missing, nothing is patched and the next setup tick
            // tries again.
            if (isCharm == null || slotFor == null || isKey == null)
                return;

            _harmony.Patch(isCharm, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(CountLanternAsCharm.Postfix)));
            _harmony.Patch(slotFor, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(CountLanternAsCharm.Slot)));
            _harmony.Patch(isKey, postfix: new HarmonyMethod(typeof(CountLanternAsCharm), nameof(CountLanternAsCharm.AsKey)));
            // Set before moving the lantern, so the call below and any later Move happen with the
            // slot patches already active.
            _wispPatched = true;

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData lantern = player == null ? null : Lit.EquippedLantern(player);
            if (lantern != null)
                WispSlot.Move(player, lantern);

            // Falls back to the text "Charm" only when the config entry was never bound.
            Log.LogInfo("Hip lantern uses the SeneaL " + (SeneaLSlot != null ? SeneaLSlot.Value : "Charm") + " slot.");
        }

        internal static void OnLightChanged(Player player, ItemDrop.ItemData item, bool on)
        {
            if (player == null || !Lit.IsLantern(item))
                return;

            // Worked case: option on and light off gives true; option off gives false whatever the
            // light state, and the method stops before the change tracking below.
            HideLanternMagic = EnchantsOnlyWhileLit != null && EnchantsOnlyWhileLit.Value && !on;

            if (EnchantsOnlyWhileLit == null || !EnchantsOnlyWhileLit.Value)
                return;

            if (!_haveLight)
            {
                _haveLight = true;
                _sawLight = on;
                return;
            }

            // Repeated reports of the same state do nothing, so the totals are reset and the
            // message is shown once per real toggle.
            if (on == _sawLight)
                return;

            _sawLight = on;
            HideLanternMagic = !on;
            Lit.ResetMagicTotals(player);
            player.Message(MessageHud.MessageType.TopLeft, on
                ? "Lantern on (EpicLoot active)"
                : "Lantern off — press " + Keys.Light() + " for light", 0, null);
        }

        internal static void StartDark(Player player, ItemDrop.ItemData item)
        {
            if (!Lit.IsLantern(item))
                return;

            // Each HipLantern method is resolved once it can be found. The ?. calls below skip it
            // while it is still null.
            if (_setLight == null)
                _setLight = Mods.Method("HipLantern.LanternItem", "SetLightEnabled");
            if (_setState == null)
                _setState = Mods.Method("HipLantern.VisEquipmentExtension", "SetLanternState");

            try
            {
                // Turns the lantern's light off first, then refreshes the visual equipment from
                // the item's new state.
                _two[0] = item; _two[1] = false;
                _setLight?.Invoke(null, _two);

                VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
                if (vis != null)
                {
                    _two[0] = vis; _two[1] = item;
                    _setState?.Invoke(null, _two);
                }
            }
            catch (Exception) { }

            _haveLight = true;
            _sawLight = false;
            // A lantern always starts dark here, so its enchants are hidden unless the option
            // exists and is off.
            HideLanternMagic = EnchantsOnlyWhileLit == null || EnchantsOnlyWhileLit.Value;
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, Keys.EquipHint());
        }

        internal static void ResetMagicTotals(Player player)
        {
            // Missing types are cached by Mods, so until Retry the lookup returns null quickly and
            // the reset is skipped.
            if (_resetCache == null)
            {
                Type cache = Mods.Type("EpicLoot.EquipmentEffectCache");
                _resetCache = cache == null ? null : AccessTools.Method(cache, "Reset");
            }
            try { _one[0] = player; _resetCache?.Invoke(null, _one); }
            catch (Exception) { }
        }

        /// <summary>
        /// Shared argument arrays avoid an allocation on each reflective call. Their contents are
        /// overwritten on every use, so calls must not overlap.
        /// </summary>
        static readonly object[] _one = new object[1], _two = new object[2];
    }

    internal static class Mods
    {
        // Plugin.Awake can run before the other DLL is in the AppDomain. This is re-run from LateUpdate while setup is still going.
        public static void Retry() { Missing.Clear(); }

        /// <summary>
        /// Checks the found cache first, then the missing cache, and only then scans the loaded
        /// assemblies. Each result is remembered until Retry clears the misses.
        /// </summary>
        public static Type Type(string fullName)
        {
            Type type;
            if (Found.TryGetValue(fullName, out type))
                return type;
            if (Missing.Contains(fullName))
                return null;

            Type resolved = Find(fullName);
            if (resolved != null)
            {
                Found[fullName] = resolved;
                return resolved;
            }
            Missing.Add(fullName);
            return null;
        }

        public static MethodInfo Method(string typeName, string methodName)
        {
            Type type = Type(typeName);
            // AccessTools.Method returns null when the type has no such method, so callers only
            // need one null check.
            return type == null ? null : AccessTools.Method(type, methodName);
        }

        static Type Find(string fullName)
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                Type type = null;
                // GetType with throwOnError false returns null for an unknown name. Exceptions
                // from unusual assemblies are swallowed so the scan continues.
                try { type = loaded[i].GetType(fullName, false); } catch (Exception) { }
                if (type != null)
                    return type;
            }

            // Fallback: scan only the assemblies of the mods we work with.
            int dot = fullName.LastIndexOf('.');
            // For "SeneaLUI.Inv.Slots", dot is the last period, giving name "Slots" and namespace
            // "SeneaLUI.Inv". A name with no period uses a null namespace.
            string name = dot >= 0 ? fullName.Substring(dot + 1) : fullName;
            string ns = dot >= 0 ? fullName.Substring(0, dot) : null;
            for (int i = 0; i < loaded.Length; i++)
            {
                string asmName = loaded[i].GetName().Name;
                if (asmName == null)
                    continue;
                if (asmName.IndexOf("HipLantern", StringComparison.OrdinalIgnoreCase) < 0
                    && asmName.IndexOf("SeneaL", StringComparison.OrdinalIgnoreCase) < 0
                    && asmName.IndexOf("EpicLoot", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                Type[] types;
                try { types = loaded[i].GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch (Exception) { continue; }
                if (types == null)
                    continue;
                for (int j = 0; j < types.Length; j++)
                {
                    Type type = types[j];
                    if (type == null)
                        continue;
                    // The name plus namespace test also matches types whose FullName differs from
                    // the requested string, such as nested types.
                    if (type.FullName == fullName || (type.Name == name && type.Namespace == ns))
                        return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Found and Missing are never both filled for one name, because a successful resolve
        /// happens only when Missing lacks it.
        /// </summary>
        static readonly Dictionary<string, Type> Found = new Dictionary<string, Type>();
        static readonly HashSet<string> Missing = new HashSet<string>();
    }
}
