/*
 * Adds a skill-scaled damage figure next to each positive damage element in the weapon tooltip.
 * Apply hooks the SkillType overload of HitData.DamageTypes.GetTooltipString. Postfix then
 * rebuilds the returned string from the instance's damage fields, using the local player's skill
 * factor for that skill.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// Makes the weapon inspect window show the damage you will actually deal.
    ///
    /// Valheim normally lists each element as the bare item value (orange).
    /// This postfix keeps the orange number, adding the final scaled value in
    /// parentheses next to it (e.g. <b>6 (7)</b> instead of just <b>6</b>).
    ///
    /// The model is Valheim's own attack math: a swung weapon does its item
    /// damage times a skill factor that runs from 40% at skill 0 to 70% at
    /// skill 100:
    ///
    ///   finalScale = 0.40 + 0.30 * skillFactor
    /// </summary>
    static class DamageTooltipPatch
    {
        internal static void Apply(Harmony harmony)
        {
            // The parameter-type array selects the overload that takes a SkillType. If that
            // overload is not found, nothing is patched and tooltips stay as the game builds them.
            var method = AccessTools.Method(typeof(HitData.DamageTypes), "GetTooltipString", new[] { typeof(Skills.SkillType) });
            if (method != null)
            {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(DamageTooltipPatch), nameof(Postfix)));
            }
        }

        /// <summary>
        /// Runs after the game's own method. Assigning to the ref __result replaces the tooltip
        /// text the caller receives.
        /// </summary>
        static void Postfix(HitData.DamageTypes __instance, Skills.SkillType skillType, ref string __result)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }
            Plugin.Log($"DamageTooltipFix ran. Result length: {(__result?.Length ?? 0)}");

            if (string.IsNullOrEmpty(__result) || Player.m_localPlayer == null)
            {
                return;
            }

            // The factor is expected to lie between 0 at skill 0 and 1 at skill 100. With a factor
            // of 0.5, ttFactor is 0.40 + 0.15 = 0.55.
            float skillFactor = Player.m_localPlayer.GetSkillFactor(skillType);

            // final = listed * (0.40 + 0.30 * skill)
            float ttFactor = 0.40f + 0.30f * skillFactor;

            __result = Regex.Replace(__result, @"<color=orange>(\d+)</color>", match => match.Value);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Elements at zero or below produce no line. Each line starts with a newline, so every
            // element after the first lands on its own row.
            void Add(string token, float listed)
            {
                if (listed <= 0)
                {
                    return;
                }
                int displayed = Mathf.RoundToInt(listed);
                // Worked example: listed 20 with ttFactor 0.55 gives 11. Mathf.RoundToInt sends
                // exact halves to the even integer, so 2.5 shows as 2.
                int final = Mathf.RoundToInt(listed * ttFactor);
                sb.Append($"\n{token}: <color=orange>{displayed}</color> <color=yellow>({final})</color>");
            }

            Add("$inventory_blunt", __instance.m_blunt);
            Add("$inventory_slash", __instance.m_slash);
            Add("$inventory_pierce", __instance.m_pierce);
            Add("$inventory_chop", __instance.m_chop);
            Add("$inventory_pickaxe", __instance.m_pickaxe);
            Add("$inventory_fire", __instance.m_fire);
            Add("$inventory_frost", __instance.m_frost);
            Add("$inventory_lightning", __instance.m_lightning);
            Add("$inventory_poison", __instance.m_poison);
            Add("$inventory_spirit", __instance.m_spirit);
            Add("$inventory_damage", __instance.m_damage);

            // When no element is positive, the game's original string is kept unchanged. Otherwise
            // the rebuilt list replaces it, and TrimStart removes the newline from the first line.
            if (sb.Length > 0)
            {
                __result = sb.ToString().TrimStart('\n');
            }
        }
    }
}
