/*
 * Rewrites the block lines in shield tooltips so they show the item's base block power and
 * deflection force. Apply postfixes every static string GetTooltip overload on ItemDrop.ItemData
 * that takes (ItemData, int, bool) first and has three or six parameters. When an optional tooltip
 * type found by name is present, its stat preprocessor is patched too. Both postfixes act only
 * when RestoreVanillaBlockTooltip is on and the item is a shield.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    internal static class BlockTooltipPatch
    {
        internal static void Apply(Harmony harmony)
        {
            Type itemType = typeof(ItemDrop.ItemData);
            foreach (System.Reflection.MethodInfo method in AccessTools.GetDeclaredMethods(itemType))
            {
                if (method.Name != "GetTooltip" || !method.IsStatic || method.ReturnType != typeof(string))
                {
                    continue;
                }

                System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 3 && parameters.Length != 6)
                {
                    continue;
                }

                if (parameters[0].ParameterType != itemType || parameters[1].ParameterType != typeof(int) || parameters[2].ParameterType != typeof(bool))
                {
                    continue;
                }

                // Priority.Last makes this postfix run after other postfixes, so it edits their
                // final text.
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(BlockTooltipPatch), nameof(TooltipPostfix)) { priority = Priority.Last });
            }

            Type augaType = AccessTools.TypeByName("EpicLoot.AugaTooltip");
            System.Reflection.MethodInfo augaMethod = augaType == null ? null : AccessTools.Method(augaType, "PreprocessTooltipStat");
            if (augaMethod != null)
            {
                harmony.Patch(augaMethod, postfix: new HarmonyMethod(typeof(BlockTooltipPatch), nameof(AugaPostfix)) { priority = Priority.Last });
            }
        }

        private static void TooltipPostfix(object[] __args, ref string __result)
        {
            // Uses __args so a single postfix fits both overload shapes. It only acts when the
            // third argument is true.
            if (!Plugin.RestoreVanillaBlockTooltip.Value || __args == null || __args.Length < 3 || !Convert.ToBoolean(__args[2]))
            {
                return;
            }

            ItemDrop.ItemData item = __args[0] as ItemDrop.ItemData;
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
            {
                return;
            }

            // The second argument is the int quality, unboxed here.
            Restore(ref __result, item, (int)__args[1]);
        }

        private static void AugaPostfix(ItemDrop.ItemData item, string label, ref Tuple<string, string> __result)
        {
            if (!Plugin.RestoreVanillaBlockTooltip.Value || item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield || __result == null)
            {
                return;
            }

            string line = label + " " + __result.Item1;
            // The label and value are searched together, case-insensitively; anything without a
            // block marker is left untouched.
            if (line.IndexOf("block", StringComparison.OrdinalIgnoreCase) < 0 && line.IndexOf("$item_blockarmor", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Parry rows keep their own value.
            if (line.IndexOf("parry", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            // Keeps Item1 and replaces the value with the base block power at the item's own
            // quality, rounded to no decimals, for example 42.6 becomes "43"; a block force row
            // gets the deflection force, as in Restore.
            string value = line.IndexOf("force", StringComparison.OrdinalIgnoreCase) >= 0
                ? item.m_shared.m_deflectionForce.ToString("0")
                : item.GetBaseBlockPower(item.m_quality).ToString("0");
            __result = Tuple.Create(__result.Item1, value);
        }

        private static void Restore(ref string tooltip, ItemDrop.ItemData item, int quality)
        {
            if (string.IsNullOrEmpty(tooltip))
            {
                return;
            }

            string bp = item.GetBaseBlockPower(quality).ToString("0");
            string df = item.m_shared.m_deflectionForce.ToString("0");
            // Since .* stops at a newline, only the rest of that line is replaced. Tooltips
            // without the marker stay unchanged.
            tooltip = Regex.Replace(tooltip, @"\$item_blockarmor:.*",
                "$item_blockarmor: <color=orange>" + bp + "</color> <color=yellow>(" + bp + ")</color>");
            tooltip = Regex.Replace(tooltip, @"\$item_blockforce:.*",
                "$item_blockforce: <color=orange>" + df + "</color>");
        }
    }
}
