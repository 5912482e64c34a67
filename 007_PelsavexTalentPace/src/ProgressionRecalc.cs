/*
 * Reconciles a character's talent budget with the current cap rules whenever that character spawns
 * on the server. Apply adds a postfix to Player.OnSpawned and starts a coroutine that keeps
 * retrying the reflection lookups for the talent state's BonusPoints property and the
 * CommitAndSave method. On each spawn the postfix can zero stale bonus points, refund Active
 * Skills, trim talents and invalidate the hint cache. A one-time migration, remembered through a
 * unique key on the player, does the same work and also carries a legacy key forward. Every step
 * first checks EnsureTalentReflection, so calls made before the lookups succeed do nothing.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    internal static class ProgressionRecalc
    {
        /// <summary>
        /// Unique key stored on the player once migration succeeds; changing this string makes
        /// every character migrate again.
        /// </summary>
        internal const string MigrationKey = "talentpace_budget_mig_2";
        /// <summary>
        /// A player holding this key but not JotunnCapKey is given JotunnCapKey during migration.
        /// </summary>
        private const string LegacyJotunnPointsKey = "talentpace_eva_points_deep";
        internal const string JotunnCapKey = "talentpace_eva_cap_deep";

        internal static ConfigEntry<bool> EnableMigration;
        internal static ConfigEntry<bool> AutoRecalcOnSpawn;

        /// <summary>
        /// Cached reflection handles, filled by EnsureTalentReflection and reused by
        /// TryClearBonusPoints.
        /// </summary>
        private static PropertyInfo _bonusPointsProp;
        private static MethodInfo _commitAndSave;

        internal static void Bind(ConfigFile config)
        {
            EnableMigration = config.Bind("Progression migration", "Run budget migration", true,
                "One-time per character after cap rule changes: Jotunn shard cap key, clear stale bonus talent points, trim talents over cap.");
            AutoRecalcOnSpawn = config.Bind("Progression migration", "Recalc on spawn", true,
                "On login/spawn, refund Active Skills if over budget and trim talent nodes if over cap (uses existing auto-trim).");
        }

        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            // With both features off there is no patch and no coroutine at all.
            if (!EnableMigration.Value && !AutoRecalcOnSpawn.Value)
                return;

            // Only the exact OnSpawned(bool) overload is patched; if it isn't found, nothing is
            // hooked.
            var onSpawned = AccessTools.DeclaredMethod(typeof(Player), "OnSpawned", new[] { typeof(bool) });
            if (onSpawned == null)
                return;

            harmony.Patch(onSpawned,
                postfix: new HarmonyMethod(typeof(ProgressionRecalc), nameof(AfterSpawned)));
            plugin.StartCoroutine(RetryReflection());
        }

        private static IEnumerator RetryReflection()
        {
            // Up to 30 tries, one second apart, then it stops without logging; later calls to
            // EnsureTalentReflection still try again on their own.
            for (var i = 0; i < 30; i++)
            {
                if (EnsureTalentReflection())
                    yield break;
                yield return new WaitForSeconds(1f);
            }
        }

        private static void AfterSpawned(Player __instance, bool spawnValkyrie)
        {
            if (__instance == null)
                return;
            // Only the server instance runs the recalculation; clients, and a missing ZNet, skip
            // it.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            if (AutoRecalcOnSpawn.Value)
            {
                // Bonus points are zeroed first, then Active Skills are refunded and talents
                // trimmed, and the hint cache is invalidated last, after all changes.
                TryClearBonusPoints(__instance);
                ActiveSkillRespec.TryRefund(__instance);
                TryTrimTalents(__instance);
                Pace.InvalidateHintCache(__instance);
            }

            // The key check stops a second migration, and the key is added only when RunMigration
            // returns true. A failed attempt, for example before the talent types are found, is
            // therefore retried on the next spawn.
            if (EnableMigration.Value &&
                !__instance.HaveUniqueKey(MigrationKey) &&
                RunMigration(__instance))
            {
                __instance.AddUniqueKey(MigrationKey);
            }
        }

        private static bool RunMigration(Player player)
        {
            // Runs before the bonus-point step, so the cap key can already be added even when the
            // rest of the migration fails and is retried later.
            if (player.HaveUniqueKey(LegacyJotunnPointsKey) && !player.HaveUniqueKey(JotunnCapKey))
                player.AddUniqueKey(JotunnCapKey);

            // If the runtime or its state can't be reached, the migration counts as failed and no
            // migration key is written.
            if (!TryClearBonusPoints(player))
                return false;

            Pace.MarkDirty(player);
            TryTrimTalents(player);
            ActiveSkillRespec.TryRefund(player);
            player.Message(MessageHud.MessageType.Center,
                "Talent budget updated: boss kills now raise your cap (not bonus earned points).");
            Plugin.Log("Talent Pace: budget migration v2 for " + player.GetPlayerName());
            return true;
        }

        /// <summary>
        /// Returns true only when both lookups succeed. CommitAndSave is matched by its single
        /// Core.TalentRuntime parameter.
        /// </summary>
        private static bool EnsureTalentReflection()
        {
            if (_commitAndSave != null && _bonusPointsProp != null)
                return true;

            var stateType = TT.Type("Core.TalentState");
            var runtimeServiceType = TT.Type("Core.TalentRuntimeService");
            _bonusPointsProp = stateType == null ? null : AccessTools.Property(stateType, "BonusPoints");
            _commitAndSave = runtimeServiceType == null ? null : AccessTools.Method(runtimeServiceType, "CommitAndSave", new[] { TT.Type("Core.TalentRuntime") });
            return _bonusPointsProp != null && _commitAndSave != null;
        }

        private static bool TryClearBonusPoints(Player player)
        {
            if (player == null || !EnsureTalentReflection())
                return false;

            var runtime = Pace.GetRuntimeForMigration(player);
            if (runtime == null)
                return false;

            var state = AccessTools.Property(runtime.GetType(), "State")?.GetValue(runtime, null);
            if (state == null)
                return false;

            // A non-int or zero bonus counts as success with nothing to save. Example: bonus 5 is
            // set to 0, CommitAndSave(runtime) is called, and 'cleared 5' is logged.
            if (!(_bonusPointsProp.GetValue(state, null) is int bonus) || bonus == 0)
                return true;

            _bonusPointsProp.SetValue(state, 0, null);
            // Invoked as a static method, so the target is null and the runtime is the only
            // argument.
            _commitAndSave.Invoke(null, new object[] { runtime });
            Plugin.Log("Talent Pace: cleared " + bonus + " stale bonus talent points for " + player.GetPlayerName() + ".");
            return true;
        }

        private static void TryTrimTalents(Player player)
        {
            // Trimming also obeys the plugin-wide auto-trim switch, so both the spawn recalc and
            // the migration skip it when that switch is off.
            if (player == null || !Plugin.EnableAutoTrim.Value)
                return;

            var runtime = Pace.GetRuntimeForMigration(player);
            if (runtime != null)
                Pace.TrimCache(runtime);
        }
    }
}
