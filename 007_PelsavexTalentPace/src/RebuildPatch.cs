/*
 * After the Talent Tree rebuilds a player's talent runtime, passes that runtime to Pace.TrimCache
 * so the active talents fit the cap.
 */
using HarmonyLib;

namespace Pelsavex.TalentPace;

[HarmonyPatch]
static class RebuildPatch
{
	static System.Reflection.MethodBase TargetMethod() =>
		AccessTools.DeclaredMethod(
			AccessTools.TypeByName("Core.TalentRebuildService"),
			"Rebuild",
			new[] { AccessTools.TypeByName("Core.TalentRuntime") });

	static void Postfix([HarmonyArgument(0)] object runtime) => Pace.TrimCache(runtime);
}
