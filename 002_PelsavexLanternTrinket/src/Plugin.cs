/*
 * Hooks the worn lantern into the slot and enchantment add-ons. Awake binds the config, applies
 * the attribute patches and tries the optional-mod patches. LateUpdate then retries setup every
 * half second until the lantern slot is wired or twenty tries pass, and after that runs a few
 * timed slot repairs for each local player. Update drives the companion light every frame. Light
 * changes arrive through OnLightChanged and equipping through StartDark; both share _haveLight and
 * _sawLight, so only a real on/off change resets the enchantment totals and shows a message.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.LanternTrinket;

// Hip Lantern + SeneaL.
// The lantern sits in SeneaL's dungeon-key cell (Key) by default so the Charm cell stays free for
// wisplight/wishbone. Set "Lantern cell" in config to Charm to use the wisplight/wishbone cell instead.
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("shudnal.HipLantern", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
	public const string PluginGuid = "pelsavex.LanternTrinket";
	public const string PluginName = "Lantern Trinket";
	public const string PluginVersion = "1.1.9";

	public static ConfigEntry<bool> EnchantsOnlyWhileLit;
	public static ConfigEntry<string> SeneaLSlot;
	public static ConfigEntry<float> BrightIntensity;
	public static ConfigEntry<float> BrightRange;
	public static ConfigEntry<float> BrightFuel;     // fuel drain while brightened, multiplier on the Hip Lantern fuel rate (1 = normal drain)
	public static ConfigEntry<KeyboardShortcut> ToggleWisplight;
	private static          Harmony                     _harmony;          // the Harmony we patch with
	internal static BepInEx.Logging.ManualLogSource        Log;    // plugin logger so every patch class can report failures
	private static          MethodInfo           _resetCache, _setLight, _setState; // cached reflection targets
	internal static  bool WispPatched => _wispPatched;   // set once the lantern slot wiring has been applied
	/// <summary>
	/// _haveLight marks that a first light state has been recorded, and _sawLight holds the last
	/// state that caused a reset, so repeated reports of the same state do nothing.
	/// </summary>
	private static   bool _wispPatched, _haveLight, _sawLight;
	/// <summary>
	/// Setup retry state: LateUpdate makes at most 20 attempts, one per 0.5 s of unscaled time, so
	/// setup gives up after about ten seconds.
	/// </summary>
	private static   bool _setupFinished; private static int _setupTicks; private static float _nextSetup;
	/// <summary>
	/// Repair budget: six runs spaced 2 s apart, restarted whenever the local player object
	/// changes.
	/// </summary>
	private static   int _repairRuns; private static float _nextRepair; private static Player _repairPlayer;

	internal static  bool HideLanternMagic;    // true while the lantern is dark and its enchants should not count
	internal static  bool InstantLanternEquip;
	internal static  bool ForceLightOff;       // true while StartDark forces the lamp dark

	/// <summary>
	/// Argument arrays reused for every reflective call so no array is allocated per call; sharing
	/// them requires that these calls never overlap.
	/// </summary>
	private static readonly object[] _one = new object[1];
	private static readonly object[] _two = new object[2];

	private void Awake()
	{
		EnchantsOnlyWhileLit = Config.Bind("General", "EnchantsOnlyWhileLit", true, "EpicLoot effects on the hip lantern count only while its light is on.");
		SeneaLSlot = Config.Bind("General", "Lantern cell", "Key",
			new ConfigDescription("Where the hip lantern sits in SeneaL UI. Key is a dungeon-key cell (wishbone and wisplight stay on Charm). Charm is the wisplight/wishbone cell.",
				new AcceptableValueList<string>("Key", "Charm", "Belt", "Trinket", "Head", "Cape", "Chest", "Legs")));
		BrightIntensity = Config.Bind("Light", "Bright intensity scale", 1.5f,
			new ConfigDescription("Multiplier on Hip Lantern intensity for the bright setting.", new AcceptableValueRange<float>(1f, 4f)));
		BrightRange = Config.Bind("Light", "Bright range scale", 1.35f,
			new ConfigDescription("Multiplier on Hip Lantern range for the bright setting.", new AcceptableValueRange<float>(1f, 3f)));
		BrightFuel = Config.Bind("Light", "Bright fuel scale", 2.0f,
			new ConfigDescription("Fuel drain multiplier while the lantern is on bright. Low uses Hip Lantern's normal drain. With Fuel minutes 120, bright lasts about 60 minutes per core.", new AcceptableValueRange<float>(1f, 5f)));
		ToggleWisplight = Config.Bind("Light", "Toggle wisplight shortcut", new KeyboardShortcut(KeyCode.W, KeyCode.LeftAlt),
			"Turns the equipped wisplight orb and its light on or off. Does not unequip it. Set to None to disable.");
		// The plugin GUID is the Harmony id, so every patch from this add-on shares one owner.
		_harmony = new Harmony(PluginGuid);
		Log = Logger;
		// PatchAll applies only the attribute patches in this assembly; the optional-mod patches
		// go through TryPatchMods, because their targets may not be loaded yet.
		_harmony.PatchAll();
		TryPatchMods();
		Logger.LogInfo("Hip lantern slot comes from the SeneaL slot config. Enchants count only while the light is on.");
	}

	private void Update()
	{
		WispLight.SyncLocal();
		WispLight.Tick();
	}

	private void LateUpdate()
	{
		// Once setup has ended, only the repair ticks run.
		if (_setupFinished)
		{
			RepairTick();
			return;
		}
		if (_wispPatched && WispSlot.Ready)
		{
			_setupFinished = true;
			return;
		}
		// Unscaled time keeps the retries going while the game is paused or time is scaled.
		if (Time.unscaledTime < _nextSetup) return;
		_nextSetup = Time.unscaledTime + 0.5f;
		_setupTicks++;
		Mods.Retry();                 // pick up late-loaded mods every tick until setup finishes
		TryPatchMods();
		EnsureWispPatch();
		WispSlot.Apply();
		// After 20 attempts setup stops for good, even if the lantern add-on never resolved;
		// _wispPatched then stays false, because only this loop calls EnsureWispPatch.
		if (_setupTicks >= 20)
			_setupFinished = true;
	}

	private void RepairTick()
	{
		var player = Player.m_localPlayer;
		if (player == null) return;
		// A new local player object restarts the repair budget from zero.
		if (player != _repairPlayer)
		{
			_repairPlayer = player;
			_repairRuns = 0;
			_nextRepair = 0f;
		}
		// With the first repair at time t, the sixth runs at about t+10 s and nothing runs after
		// it.
		if (_repairRuns >= 6 || Time.unscaledTime < _nextRepair) return;
		_nextRepair = Time.unscaledTime + 2f;
		_repairRuns++;
		WispSlot.RepairNow();
	}

	/// <summary>Try to wire each optional mod. Safe to call repeatedly.</summary>
	private static void TryPatchMods()
	{
		CountLanternAsCharm.Apply(_harmony);
		LightToggled.Apply(_harmony);
		WispLight.Apply(_harmony);
		Brightness.Apply(_harmony);
		QuietEnchantCue.Apply(_harmony);
		HideDarkLanternMagic.Apply(_harmony);
		HipSlot.Apply(_harmony);
	}

	/// <summary>Wire the lantern slot once, as soon as Hip Lantern can be resolved.</summary>
	private void EnsureWispPatch()
	{
		if (_wispPatched || _harmony == null) return;
		CountLanternAsCharm.Apply(_harmony);
		// While the lantern add-on's types do not resolve, this returns without setting
		// _wispPatched, so the next setup tick tries again.
		if (!CountLanternAsCharm.Ready) return;
		_wispPatched = true;
		var player = Player.m_localPlayer;
		// A lantern already worn when the wiring succeeds is moved into the configured cell at
		// once.
		var item = player == null ? null : Lit.EquippedLantern(player);
		if (item != null) WispSlot.Move(player, item);
		Logger.LogInfo("Hip lantern uses the SeneaL " + (SeneaLSlot != null ? SeneaLSlot.Value : "Charm") + " slot.");
	}

	// The lantern light changed: hide or show its enchants, reset EpicLoot's totals and tell the player.
	internal static void OnLightChanged(Player player, ItemDrop.ItemData item, bool on)
	{
		if (player == null || !Lit.IsLantern(item)) return;
		// Dark hides enchants only while EnchantsOnlyWhileLit is on; with it off the flag ends up
		// false and the method stops here.
		HideLanternMagic = EnchantsOnlyWhileLit != null && EnchantsOnlyWhileLit.Value && !on;
		if (EnchantsOnlyWhileLit == null || !EnchantsOnlyWhileLit.Value) return;
		// The first report only records the state, with no reset or message, because there is no
		// earlier state to compare against.
		if (!_haveLight) { _haveLight = true; _sawLight = on; return; }
		// A sequence of on, on, off gives exactly one reset and one message, at off.
		if (on == _sawLight) return;
		_sawLight = on;
		HideLanternMagic = !on;
		Lit.ResetMagicTotals(player);
		player.Message(MessageHud.MessageType.TopLeft, on ? Brightness.OnHint(item) : "Lantern off — press " + Keys.Light() + " for light", 0, null);
	}

	// Putting the lamp on: force its light and look dark, reset the brightness and show the equip hint.
	internal static void StartDark(Player player, ItemDrop.ItemData item)
	{
		if (!Lit.IsLantern(item)) return;
		if (_setLight == null) _setLight = Mods.Method("HipLantern.LanternItem", "SetLightEnabled");
		if (_setState == null) _setState = Mods.Method("HipLantern.VisEquipmentExtension", "SetLanternState");
		try
		{
			// ForceLightOff covers both reflective calls and is cleared in finally, so a thrown
			// call still leaves it false.
			ForceLightOff = true;
			// Calls SetLightEnabled(item, false); the ?. skips the call when the method did not
			// resolve.
			_two[0] = item; _two[1] = false; _setLight?.Invoke(null, _two);
			var vis = player != null ? player.GetComponent<VisEquipment>() : null;
			if (vis != null)
			{
				// SetLanternState receives the player's VisEquipment and the item, and is called
				// only when the player has that component.
				_two[0] = vis; _two[1] = item; _setState?.Invoke(null, _two);
			}
		}
		catch (Exception) { }
		finally { ForceLightOff = false; }

		// The lamp is recorded as dark, so the first switch-on counts as a change in
		// OnLightChanged.
		_haveLight = true; _sawLight = false;
		// Enchants start hidden unless the option exists and is set to false.
		HideLanternMagic = EnchantsOnlyWhileLit == null || EnchantsOnlyWhileLit.Value;
		Brightness.Set(item, 0);
		if (player != null) player.Message(MessageHud.MessageType.TopLeft, Keys.EquipHint(), 0, null);
	}

	// EpicLoot draws the trinket effect from a cache it does not rebuild on lamp state
	internal static void ResetMagicTotals(Player player)
	{
		// A missing type leaves _resetCache null, so the lookup is tried again on the next call.
		if (_resetCache == null)
		{
			var t = Mods.Type("EpicLoot.EquipmentEffectCache");
			_resetCache = t == null ? null : AccessTools.Method(t, "Reset");
		}
		// Reset is invoked as a static method with the player as its only argument; any failure is
		// swallowed, so a light change never throws here.
		try { _one[0] = player; _resetCache?.Invoke(null, _one); }
		catch (Exception) { }
	}
}
