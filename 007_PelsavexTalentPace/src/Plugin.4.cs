/*
 * Loads the plugin: binds one point cap per boss stage plus the Queen or Fader switch, and checks
 * that the Talent Tree types exist. It then installs the budget, rebuild, boss-key and window
 * patches, and adds a console command that prints the current cap line. If the types are missing,
 * nothing is patched.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

// Publicized Valheim assembly.
[assembly: IgnoresAccessChecksTo("assembly_valheim")]

namespace Pelsavex.TalentPace;

[BepInPlugin(Plugin.PluginGUID, Plugin.PluginName, Plugin.PluginVersion)]
[BepInDependency("M2Valheim.TalentTree", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
	public const string PluginGUID = "pelsavex.talentpace";
	public const string PluginName = "Talent Pace";
	public const string PluginVersion = "1.0.1";

	/// <summary>
	/// Set first in Awake; Log reads it, so Log cannot run before Awake.
	/// </summary>
	internal static Plugin Instance;

	internal static ConfigEntry<int> CapNone;
	internal static ConfigEntry<int> CapEikthyr;
	internal static ConfigEntry<int> CapElder;
	internal static ConfigEntry<int> CapBonemass;
	internal static ConfigEntry<int> CapModer;
	internal static ConfigEntry<int> CapYagluth;
	internal static ConfigEntry<bool> QueenRemovesCap;

	void Awake()
	{
		Instance = this;
		CapNone = BindCap("Before any boss", 9);
		CapEikthyr = BindCap("After Eikthyr", 15);
		CapElder = BindCap("After the Elder", 21);
		CapBonemass = BindCap("After Bonemass", 36);
		CapModer = BindCap("After Moder", 54);
		CapYagluth = BindCap("After Yagluth", 75);
		QueenRemovesCap = Config.Bind(
			"Caps",
			"Queen or Fader removes the cap",
			true,
			"Personal defeat of the Queen or Fader removes the point cap. The saved talents were never deleted.");
		// Checked before any patch is installed, so a missing Talent Tree leaves the game
		// unpatched while the config entries still exist.
		if (AccessTools.TypeByName("Core.TalentPointBudgetService") == null ||
			AccessTools.TypeByName("Core.TalentRebuildService") == null)
		{
			Logger.LogError("Talent Tree types were not found. Talent Pace is off.");
			return;
		}
		var harmony = new Harmony(PluginGUID);
		harmony.PatchAll(typeof(BudgetPatch));
		harmony.PatchAll(typeof(RebuildPatch));
		harmony.PatchAll(typeof(BossKeyPatch));
		CapHint.Apply(harmony);
		// The command prints the same hint as the window, or a fallback when the cap has been
		// removed.
		new Terminal.ConsoleCommand(
			"talentpace",
			"Print the Talent Pace cap for your character.",
			args =>
			{
				Player player = Player.m_localPlayer;
				if (player == null)
				{
					args.Context.AddString("Talent Pace: no local player.");
					return;
				}
				Pace.Summary s = Pace.Describe(player);
				args.Context.AddString(s.Line);
			});
		Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
	}

	ConfigEntry<int> BindCap(string key, int value)
	{
		// All caps share the Caps section, and each value is limited to the range 0 to 500.
		return Config.Bind(
			"Caps",
			key,
			value,
			new ConfigDescription(
				"Talent points that apply once this player has that boss key. Outer nodes past the cap stay saved and turn back on after the next boss.",
				new AcceptableValueRange<int>(0, 500)));
	}

	internal static void Log(string message) => Instance.Logger.LogInfo(message);
}
