/*
 * Lets party and friend invite prompts appear during combat when the config allows it. Harmony
 * patches three SocialPrompts methods (Enqueue, Tick, ShowNextIfPossible) and rewrites every call
 * to the static CombatState.IsInCombat getter inside them into a call to BlocksPrompts. With
 * ShowDuringCombat on, BlocksPrompts returns false, so prompts are never held back. With it off,
 * the real combat flag passes through unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SocialSystem.Client;

namespace Pelsavex.SocialSystemTweaks
{
    [HarmonyPatch]
    [HarmonyPriority(Priority.Last)]
    internal static class CombatInvites
    {
        private static readonly MethodInfo IsInCombat =
            AccessTools.PropertyGetter(typeof(CombatState), nameof(CombatState.IsInCombat));

        private static readonly MethodInfo Replacement =
            AccessTools.Method(typeof(CombatInvites), nameof(BlocksPrompts));

        private static IEnumerable<MethodBase> TargetMethods()
        {
            var type = typeof(SocialSystem.UI.SocialPrompts);
            yield return AccessTools.Method(type, "Enqueue");
            yield return AccessTools.Method(type, "Tick");
            yield return AccessTools.Method(type, "ShowNextIfPossible");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(IsInCombat))
                {
                    // Only the operand is swapped. Both methods are static, take no arguments and
                    // return bool, so the stack stays balanced and the existing branch on the
                    // result still works.
                    instruction.operand = Replacement;
                }

                yield return instruction;
            }
        }

        private static bool BlocksPrompts()
        {
            return !Plugin.InvitesDuringCombat.Value && CombatState.IsInCombat;
        }
    }
}
