/*
 * Adds a star-based XP bonus to kills handled by SkillsReworked's KillRewardFlow, when that type
 * can be found. Bind creates four config entries. Apply patches at once when possible and
 * otherwise keeps retrying from a coroutine. StarKillXpPatch.Prefix then raises the base XP before
 * AnnounceDeath runs.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    internal static class StarKillXp
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> StarThreshold;
        internal static ConfigEntry<float> PercentPerStar;
        internal static ConfigEntry<float> PercentCap;

        /// <summary>
        /// Set once the Harmony patch is in place, which stops both further retries and double
        /// patching.
        /// </summary>
        private static bool s_patched;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Star kill XP", "Enable star kill XP bonus", true,
                "With SkillsReworked installed, kills of high-star mobs (Creature Level and Loot Control) pay a percentage XP bonus on top of their normal XP, so dangerous spawns are worth the fight even in over-leveled zones.");
            StarThreshold = config.Bind("Star kill XP", "Bonus starts above (stars)", 5,
                new ConfigDescription("Mobs with more stars than this get the bonus. 5 = a 6-star mob is the first to pay extra.",
                    new AcceptableValueRange<int>(1, 20)));
            PercentPerStar = config.Bind("Star kill XP", "XP bonus percent per star over", 25f,
                new ConfigDescription("Percent of the kill's base XP added per star above the threshold. 25 = a 6-star mob pays +25%, an 8-star mob pays +75%.",
                    new AcceptableValueRange<float>(0f, 200f)));
            PercentCap = config.Bind("Star kill XP", "XP bonus percent cap", 150f,
                new ConfigDescription("The total star bonus on one kill never exceeds this percent of its base XP, so extreme star counts cannot farm XP.",
                    new AcceptableValueRange<float>(0f, 500f)));
        }

        /// <summary>
        /// Enabled is read only here, so turning it on later has no effect until Apply runs again.
        /// </summary>
        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            if (!Enabled.Value)
            {
                return;
            }
            if (PatchNow(harmony))
            {
                return;
            }
            plugin.StartCoroutine(RetryPatch(harmony));
        }

        /// <summary>
        /// Tries once a second for up to 60 attempts and stops early when patched. The log line
        /// marks giving up.
        /// </summary>
        private static IEnumerator RetryPatch(Harmony harmony)
        {
            for (int attempt = 0; attempt < 60 && !s_patched; attempt++)
            {
                yield return new WaitForSeconds(1f);
                PatchNow(harmony);
            }
            if (!s_patched)
            {
                Plugin.Log("Talent Pace: SkillsReworked kill rewards were not found, so the star kill XP bonus is off.");
            }
        }

        /// <summary>
        /// Returns false while the SkillsReworked type or its AnnounceDeath method is missing,
        /// which lets the retry loop try again.
        /// </summary>
        private static bool PatchNow(Harmony harmony)
        {
            if (s_patched)
            {
                return true;
            }
            Type flow = AccessTools.TypeByName("SkillsReworked.Systems.Rewards.KillRewardFlow");
            if (flow == null)
            {
                return false;
            }
            MethodInfo target = AccessTools.Method(flow, "AnnounceDeath");
            if (target == null)
            {
                return false;
            }
            MethodInfo prefix = AccessTools.Method(typeof(StarKillXpPatch), "Prefix");
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            s_patched = true;
            Plugin.Log("Talent Pace: star kill XP bonus active, +" + PercentPerStar.Value.ToString("0.#") + "% per star over "
                       + StarThreshold.Value + ", capped at +" + PercentCap.Value.ToString("0.#") + "%.");
            return true;
        }
    }

    internal static class StarKillXpPatch
    {
        // Bosses are left to their own rules.
        private static void Prefix(Character victim, ref float baseXp, bool isBoss)
        {
            // Harmony binds these arguments by name, so they must match AnnounceDeath's
            // parameters. baseXp is passed by ref, so the change feeds into the original method.
            if (victim == null | isBoss || baseXp <= 0f)
            {
                return;
            }

            // Stars are level minus one. With threshold 5 and 25% per star, a level 9 (8-star) mob
            // is 3 stars over and gets 75%, so a base of 40 becomes 70. At level 20 the 350% is
            // held to the 150% cap, so 40 becomes 100.
            int over = victim.GetLevel() - 1 - StarKillXp.StarThreshold.Value;
            if (over <= 0)
            {
                return;
            }

            float percent = Math.Min(over * StarKillXp.PercentPerStar.Value, StarKillXp.PercentCap.Value);
            baseXp += baseXp * (percent * 0.01f);
        }
    }
}
