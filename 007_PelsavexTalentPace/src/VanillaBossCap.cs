/*
 * Sets how many talent points the add-on grants. Bind registers the settings, and ApplyOnLoad
 * writes the per-level and per-boss values into the add-on's budget service once. The other
 * methods work out a player's cap bonus from defeated bosses, the level reported by the add-on,
 * and the milestone extras up to that level. Boss kills are counted from the player's own unique
 * keys and, when available, from an external API's defeated count, and the larger number is used.
 */
using BepInEx.Configuration;
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    // ── Vanilla boss cap bonus replacing Talent Tree's earned +5 points per boss ──
    // When boss-tier caps are off, each personal vanilla world-boss kill can add both
    // spendable talent points and Points Allowed (cap). Optionally zero Talent Tree's
    // +5 earned points per boss via TalentPointBudgetService.PointsPerBoss.
    internal static class VanillaBossCap
    {
        /// <summary>
        /// Filled in by Bind; ApplyOnLoad and MilestoneBonus treat a null entry as unset, so they
        /// work even before binding.
        /// </summary>
        internal static ConfigEntry<int> TalentPointsPerLevel;
        internal static ConfigEntry<int> MilestoneEvery;
        internal static ConfigEntry<int> MilestonePoints;
        internal static ConfigEntry<int> TenthEvery;
        internal static ConfigEntry<int> TenthPoints;

        /// <summary>
        /// Also fills several Plugin settings that other classes read; each numeric range is passed
        /// to the configuration as its acceptable values.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Plugin.EnableVanillaBossCapBonus = config.Bind(
                "Caps",
                "Enable vanilla boss cap bonus",
                true,
                "When boss-tier caps are off, each personal vanilla boss kill adds this many spendable "
                + "talent points and raises Points Allowed by the same amount (replaces Talent Tree +5 "
                + "per boss).");

            Plugin.VanillaCapPerBoss = config.Bind(
                "Caps",
                "Cap bonus per vanilla boss",
                8,
                new ConfigDescription(
                    "Spendable points and cap bonus per defeated vanilla boss (Eikthyr through Fader and "
                    + "Frozen King) when boss-tier caps are off.",
                    new AcceptableValueRange<int>(0, 50)));

            Plugin.ZeroTalentTreeBossEarnedPoints = config.Bind(
                "Caps",
                "Zero Talent Tree boss earned points",
                true,
                "Talent Tree normally adds +5 earned points per boss. When true, that is disabled on "
                + "load (bosses only widen cap via this mod).");

            TalentPointsPerLevel = config.Bind(
                "Caps",
                "Talent points per level",
                1,
                new ConfigDescription(
                    "Sets Talent Tree PointsPerLevel on load (1 point per SkillsReworked Level). Retroactive "
                    + "— lowers inflated earned totals from a higher built-in default.",
                    new AcceptableValueRange<int>(0, 10)));

            MilestoneEvery = config.Bind(
                "Caps",
                "Extra talent points every N levels",
                5,
                new ConfigDescription(
                    "Every this many levels (5, 15, 25…) grant Extra talent points on milestone. Levels that "
                    + "also hit the 10-level interval use only that bonus, not both. 0 = off.",
                    new AcceptableValueRange<int>(0, 100)));

            MilestonePoints = config.Bind(
                "Caps",
                "Extra talent points on milestone",
                1,
                new ConfigDescription(
                    "Added on top of Talent points per level at each N-level milestone. With defaults, level 5 "
                    + "grants 3 (1+2). Retroactive.",
                    new AcceptableValueRange<int>(0, 40)));

            TenthEvery = config.Bind(
                "Caps",
                "Extra talent points every 10 levels",
                0,
                new ConfigDescription(
                    "Every this many levels (10, 20, 30…) grant Extra talent points on 10-level milestone instead "
                    + "of the 5-level bonus. 0 = off.",
                    new AcceptableValueRange<int>(0, 100)));

            TenthPoints = config.Bind(
                "Caps",
                "Extra talent points on 10-level milestone",
                4,
                new ConfigDescription(
                    "Added on top of Talent points per level at each 10-level milestone (replaces the 5-level "
                    + "extra on that level). With defaults, level 10 grants 5 (1+4). Retroactive.",
                    new AcceptableValueRange<int>(0, 40)));
        }

        /// <summary>
        /// Writes the add-on budget service's static PointsPerBoss field (only when zeroing is
        /// enabled) and its PointsPerLevel field through reflection. _budgetRulesApplied is set
        /// only after the budget type is found, so a call made before the add-on is available runs
        /// again later; once set, it blocks any second write. PointsPerLevel is clamped to at least
        /// 0 before it is written.
        /// </summary>
        internal static void ApplyOnLoad()
        {
            if (!TT.Available || _budgetRulesApplied)
            {
                return;
            }

            Type budget = TT.Type("Core.TalentPointBudgetService");
            if (budget == null)
            {
                return;
            }

            if (Plugin.ZeroTalentTreeBossEarnedPoints.Value)
            {
                FieldInfo perBoss = AccessTools.Field(budget, "PointsPerBoss");
                if (perBoss != null)
                {
                    perBoss.SetValue(null, 0);
                    Plugin.Log("Talent Pace: Talent Tree PointsPerBoss set to 0 (bosses raise cap only).");
                }
            }

            if (TalentPointsPerLevel != null)
            {
                FieldInfo perLevel = AccessTools.Field(budget, "PointsPerLevel");
                if (perLevel != null)
                {
                    int value = Math.Max(0, TalentPointsPerLevel.Value);
                    perLevel.SetValue(null, value);
                    Plugin.Log("Talent Pace: Talent Tree PointsPerLevel set to " + value + ".");
                }
            }

            _budgetRulesApplied = true;
        }

        /// <summary>
        /// Returns 0 unless the point cap is on, boss-tier caps are off and the vanilla boss bonus
        /// is enabled. Example: 3 defeated bosses at 8 points per boss give a cap bonus of 24.
        /// </summary>
        internal static int CapBonus(Player player)
        {
            if (player == null
                || !Plugin.EnableTalentPointCap.Value
                || Plugin.EnableBossTierCaps.Value
                || !Plugin.EnableVanillaBossCapBonus.Value)
            {
                return 0;
            }

            int perBoss = Math.Max(0, Plugin.VanillaCapPerBoss.Value);
            if (perBoss == 0)
            {
                return 0;
            }

            return DefeatedCount(player) * perBoss;
        }

        // Player level as reported by Talent Tree's budget service.
        internal static int PlayerLevel(Player player)
        {
            if (player == null)
            {
                return 0;
            }

            // The method lookup runs again on each call for as long as it stays unresolved.
            if (_getLevel == null)
            {
                Type budget = TT.Type("Core.TalentPointBudgetService");
                _getLevel = budget == null ? null : AccessTools.DeclaredMethod(budget, "GetLevel", new[] { typeof(Player) });
            }

            if (_getLevel == null)
            {
                return 0;
            }

            try
            {
                object result = _getLevel.Invoke(null, new object[] { player });
                // A non-int result or any exception from the call gives 0, and a negative level is
                // raised to 0.
                return result is int level ? Math.Max(0, level) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // Sum of milestone extras for levels 1..level; a level on the 10-level interval gets only that extra.
        internal static int MilestoneBonus(int level)
        {
            if (level <= 0)
            {
                return 0;
            }

            int milestoneStep = MilestoneEvery != null ? Math.Max(0, MilestoneEvery.Value) : 0;
            int tenthStep = TenthEvery != null ? Math.Max(0, TenthEvery.Value) : 0;
            int milestoneExtra = MilestonePoints != null ? Math.Max(0, MilestonePoints.Value) : 0;
            int tenthExtra = TenthPoints != null ? Math.Max(0, TenthPoints.Value) : 0;
            // When both extras are 0, the loop is skipped entirely.
            if (milestoneExtra == 0 && tenthExtra == 0)
            {
                return 0;
            }

            // Walks every level from 1 upward, so the cost grows with the level. Example with a
            // milestone every 5 levels worth 1 point and a tenth every 10 levels worth 4: level 12
            // adds 1 at level 5 and 4 at level 10, for 5 in total; with the tenth interval at 0
            // (off), it adds 1 at 5 and 1 at 10, for 2.
            int sum = 0;
            for (int step = 1; step <= level; step++)
            {
                bool tenth = tenthStep > 0 && step % tenthStep == 0;
                bool milestone = milestoneStep > 0 && step % milestoneStep == 0;
                if (tenth)
                {
                    sum += tenthExtra;
                }
                else if (milestone)
                {
                    sum += milestoneExtra;
                }
            }

            return sum;
        }

        /// <summary>
        /// Counts the defeat keys the player holds, then takes the larger of that count and the API
        /// count, treating a negative API value as 0. If the API call throws or returns a non-int,
        /// the key count is used.
        /// </summary>
        internal static int DefeatedCount(Player player)
        {
            if (player == null)
            {
                return 0;
            }

            int keyCount = 0;
            for (int k = 0; k < DefeatKeys.Length; k++)
            {
                if (player.HaveUniqueKey(DefeatKeys[k]))
                {
                    keyCount++;
                }
            }

            if (EnsureDefeatedApi())
            {
                try
                {
                    object result = _getDefeatedCount.Invoke(null, new object[] { player });
                    if (result is int apiCount)
                    {
                        return Math.Max(keyCount, Math.Max(0, apiCount));
                    }
                }
                catch (Exception)
                {
                }
            }

            return keyCount;
        }

        /// <summary>
        /// Only a successful lookup is kept, so while the API type or method is missing, the lookup
        /// runs again on every call.
        /// </summary>
        private static bool EnsureDefeatedApi()
        {
            if (_getDefeatedCount != null)
            {
                return true;
            }

            Type api = SR.Type("SkillsReworked.PublicApi.SkillsReworkedApi");
            _getDefeatedCount = api == null ? null : SR.Method(api, "GetDefeatedBossCount", typeof(Player));
            return _getDefeatedCount != null;
        }

        private static MethodInfo _getDefeatedCount;
        private static MethodInfo _getLevel;
        private static bool _budgetRulesApplied;

        /// <summary>
        /// Each key is checked with Player.HaveUniqueKey, and each held key counts as one boss.
        /// </summary>
        private static readonly string[] DefeatKeys =
        {
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking",
            "defeated_queen",
            "defeated_fader",
            "defeated_frozenking_p3",
        };
    }
}
