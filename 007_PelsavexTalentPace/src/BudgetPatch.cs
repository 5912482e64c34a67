/*
 * Clamps the talent point total that the budget service returns to the player's current cap, after
 * recording the uncapped total in Pace for the hint; int.MaxValue means no clamp.
 */
using HarmonyLib;

namespace Pelsavex.TalentPace;

[HarmonyPatch]
static class BudgetPatch
{
	static System.Reflection.MethodBase TargetMethod() =>
		AccessTools.DeclaredMethod(
			AccessTools.TypeByName("Core.TalentPointBudgetService"),
			"GetTotalPoints",
			new[] { typeof(Player), AccessTools.TypeByName("Core.TalentRuntime") });

	static void Postfix([HarmonyArgument(0)] Player player, ref int __result)
	{
		if (player == null) return;
		Pace.RememberNatural(player, __result);
		int cap = Pace.CapFor(player);
		if (cap < int.MaxValue && __result > cap)
			__result = cap;
	}
}
