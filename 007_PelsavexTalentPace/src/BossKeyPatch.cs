using HarmonyLib;

namespace Pelsavex.TalentPace;

/// <summary>Boss key given to this player marks the player's talent runtime dirty.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.AddUniqueKey))]
static class BossKeyPatch
{
	static void Postfix(Player __instance, string name)
	{
		// Any key containing "defeated_" counts, including the Queen and Fader keys that lift the
		// cap.
		if (__instance == null || string.IsNullOrEmpty(name) || name.IndexOf("defeated_", System.StringComparison.Ordinal) < 0)
			return;
		// Forces a rebuild so a raised cap turns saved talents back on without waiting for another
		// change.
		Pace.MarkDirty(__instance);
	}
}
