/*
 * Caps how many Talent Tree points a player may spend, based on the highest boss stage they have
 * cleared. It reaches into the Talent Tree mod's internals through reflection that is resolved
 * once and then reused. StageFor turns boss unique keys into a stage cached per player ID, and
 * BaseCapFor and EffectiveCap turn that stage into a point cap plus reward bonuses. The counting
 * methods price each rank by its talent tier, and TrimCache keeps the ranks that fit under the
 * cap, inner ring first, and rebuilds the passives from them. With auto-trim on,
 * TrimRanksPersistently writes the reduced ranks back, while Hint builds the HUD text from the
 * same numbers and TryFreeRespec and WipeTalentRanks clear ranks through the mod's rebuild, save
 * and sync entry points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    /// <summary>
    /// Bridges with the Talent Tree mod: enforces your boss-tier cap, tells you what's
    /// blocking the next pick, and trims committed picks that go over the cap.
    /// </summary>
    internal static class Pace
    {
        // Tier 0 = 1 pt, 2 = 2 pts, any other tier (1) = 3 pts.
        private const int Minor = 0, Keystone = 1, Mid = 2;

        // Reflected members of the Talent Tree mod's internals (optional dependency).
        private static MethodInfo _tryGet, _buildCache, _rebuild, _commitAndSave;
        /// <summary>
        /// Optional, like _rebuild and _commitAndSave: every use checks it for null, and
        /// EnsureReflection leaves it out of its failure test.
        /// </summary>
        private static PropertyInfo _cacheVersion;
        private static MethodInfo _sync, _getRuntime;
        private static FieldInfo _runtimes;
        private static PropertyInfo _isDirty, _playerProp, _stateProp, _ranksProp, _cacheProp;
        private static PropertyInfo _ringProp, _tierProp;   // Core.TalentDefinition
        /// <summary>
        /// _reflected marks that EnsureReflection has run once; _reflectFailed keeps its result so
        /// later calls return at once without looking up types again.
        /// </summary>
        private static bool _reflected, _reflectFailed;
        /// <summary>
        /// Set on the first TryInvokeTalentRespec call so the assembly scan runs only once, even
        /// when nothing is found and _freeRespecMethod stays null.
        /// </summary>
        private static bool _respecSearched;
        private static MethodInfo _freeRespecMethod;
        /// <summary>
        /// Holds the last Hint output for one player; setting _hintPlayer to null forces the next
        /// Hint call to rebuild its text, which is how InvalidateHintCache works.
        /// </summary>
        private static Player _hintPlayer;
        private static string _hintText;
        private static int _hintGranted;
        /// <summary>
        /// Resolved by EnsureBudgetReflection; when any of these is missing, spent points come from
        /// the manual rank count, and available and total read as 0.
        /// </summary>
        private static MethodInfo _getSpentOnRuntime, _getAvailableOnPlayerRuntime, _getTotalOnPlayerRuntime;
        private static PropertyInfo _draftRanksProp;
        private static bool _budgetReflected, _budgetReflectFailed;
        /// <summary>
        /// Guards TrimRanksPersistently against re-entry, so a nested call made while it commits,
        /// rebuilds or syncs returns at once instead of editing the ranks and scratch lists a
        /// second time.
        /// </summary>
        private static bool _inTrim;

        // Eikthyr, The Elder, Bonemass, Moder, Yagluth (kill order). Each unique key remains after the kill.
        private static readonly string[] BossOrder = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking" };
        // Boss the player should kill to reach the next wider cap (0 = base → Eikthyr, 7 = Frozen King remains the ceiling).
        private static readonly string[] NextBoss = { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader", "Frozen King" };

        // Last recorded natural-point count per character.
        private static readonly Dictionary<long, int> _natural = new Dictionary<long, int>();
        // Per-player boss key stage cache (invalidated when a kill unique key is granted).
        private static readonly Dictionary<long, int> _stage = new Dictionary<long, int>(8);
        /// <summary>
        /// GetRuntime and MarkDirty null the slot after each call so the buffer keeps no Player
        /// reference between calls.
        /// </summary>
        private static readonly object[] _oneArg = new object[1];        // reusable single-arg buffer (reflection copies it)
        /// <summary>
        /// Slot 1 receives TryGet's out value; FindDefinition clears both slots after each lookup.
        /// </summary>
        private static readonly object[] _tryGetArgs = new object[2];    // reusable TryGet(string, out) buffer

        // Throttle the ~1/sec HUD hint: rebuild the string only when the visible numbers change.
        private static int _hintStage = -1, _hintNatural = -1, _hintCap = -1, _hintSpent = -1, _hintAvailable = -1, _hintDraft = -1;

        // Reusable scratch collections for trimming (no per-sync allocation).
        private static readonly List<Node> _nodes = new List<Node>(64);
        /// <summary>
        /// Maps talent id to the rank TrimCache allows; TrimRanksPersistently reads it right
        /// afterwards, so nothing may clear it between the two.
        /// </summary>
        private static readonly Dictionary<string, int> _kept = new Dictionary<string, int>(64);
        /// <summary>
        /// Shared by TryFreeRespec, TrimCache and TrimRanksPersistently; each clears it before
        /// filling it.
        /// </summary>
        private static readonly List<string> _keys = new List<string>(64);
        /// <summary>
        /// Passed to BuildCache as the rank source for each id: the kept rank, or 0 for ids
        /// TrimCache dropped or skipped, so the passives cache sees only the trimmed ranks.
        /// </summary>
        private static readonly Func<string, int> _lookup = id => _kept.TryGetValue(id, out var kept) ? kept : 0;

        /// <summary>
        /// Snapshot of one committed talent for trimming: Ring sets the sort order, Cost is points
        /// per rank from its tier, and Rank is the committed rank count.
        /// </summary>
        private struct Node
        {
            public string Id;
            public int Ring;
            public int Cost;
            public int Rank;

            public Node(string id, int ring, int cost, int rank)
            {
                Id = id;
                Ring = ring;
                Cost = cost;
                Rank = rank;
            }
        }

        /// <summary>
        /// Progression cap for point spend: boss tier cap plus post-boss progression bonuses.
        /// </summary>
        internal static int CapFor(Player player)
        {
            return EffectiveCap(player, StageFor(player));
        }

        /// <summary>
        /// Post-boss reward bonuses that stack on the Talent Tree spend cap.
        /// </summary>
        internal static int ProgressionSpendBonus(Player player)
        {
            // The same bonus sum that EffectiveCap adds to the base cap, but reported as 0
            // whenever the point cap is turned off.
            if (player == null || !Plugin.EnableTalentPointCap.Value)
                return 0;
            return VanillaBossCap.CapBonus(player) + EvaSurtrRewards.EvaCapBonus(player) + MlzHeroicRewards.MlzCapBonus(player);
        }

        /// <summary>
        /// Tier cap for a boss stage number (0=none, 1=Eikthyr … 5=Yagluth).
        /// stage 6 = after The Queen kill, stage 7 = after Fader kill, stage 8 = after Frozen King phase-3 kill.
        /// </summary>
        internal static int EffectiveCap(Player player, int stage)
        {
            int cap = BaseCapFor(player, stage);
            // An unlimited base stays int.MaxValue, because adding bonuses to it would overflow
            // into a negative cap.
            if (cap == int.MaxValue)
                return cap;

            // Example: a base cap of 20 with bonuses of 2, 0 and 1 gives 23.
            return cap + VanillaBossCap.CapBonus(player)
                       + EvaSurtrRewards.EvaCapBonus(player)
                       + MlzHeroicRewards.MlzCapBonus(player);
        }

        private static int BaseCapFor(Player player, int stage)
        {
            // With boss tiers off, every stage gets the flat base cap; EffectiveCap still adds the
            // reward bonuses on top.
            if (!Plugin.EnableBossTierCaps.Value)
                return Plugin.BaseTalentCap.Value;

            // No player means no stage, so the stage-0 cap applies.
            if (player == null)
                return Plugin.CapNone.Value;

            // Stage 8 (Frozen King) also passes this test, so a cap removed at Fader stays removed
            // afterwards.
            if (stage >= 7 && Plugin.FaderRemovesCap.Value)
                return int.MaxValue;
            // Only stage 6 is checked here, so at stage 7 or 8 with FaderRemovesCap off, the Queen
            // setting no longer lifts the cap.
            if (stage == 6 && Plugin.QueenRemovesCap.Value)
                return int.MaxValue;

            switch (stage)
            {
                case 0: return Plugin.CapNone.Value;
                case 1: return Plugin.CapEikthyr.Value;
                case 2: return Plugin.CapElder.Value;
                case 3: return Plugin.CapBonemass.Value;
                case 4: return Plugin.CapModer.Value;
                case 5: return Plugin.CapYagluth.Value;
                case 6: return Plugin.CapQueen.Value;
                // Stages 7 and 8 both land here, so the Frozen King kill shares the Fader cap.
                default: return Plugin.CapFader.Value;
            }
        }

        private static int StageFor(Player player)
        {
            if (player == null)
                return 0;

            long id = player.GetPlayerID();
            // The value stays cached until InvalidateStage removes the entry, so a newly earned
            // boss key is seen only after that call.
            if (_stage.TryGetValue(id, out var cached))
                return cached;

            int stage = 0;
            // Late bosses are checked newest first and return at once, so their stage does not
            // depend on the earlier keys.
            if (player.HaveUniqueKey("defeated_frozenking_p3"))
            {
                _stage[id] = 8;
                return 8;
            }
            if (player.HaveUniqueKey("defeated_fader"))
            {
                _stage[id] = 7;
                return 7;
            }
            if (player.HaveUniqueKey("defeated_queen"))
            {
                _stage[id] = 6;
                return 6;
            }
            // Each later key overwrites the stage, so the highest key held wins even when earlier
            // bosses are missing: holding only the Moder key gives stage 4.
            if (player.HaveUniqueKey(BossOrder[0])) stage = 1;
            if (player.HaveUniqueKey(BossOrder[1])) stage = 2;
            if (player.HaveUniqueKey(BossOrder[2])) stage = 3;
            if (player.HaveUniqueKey(BossOrder[3])) stage = 4;
            if (player.HaveUniqueKey(BossOrder[4])) stage = 5;
            _stage[id] = stage;
            return stage;
        }

        internal static void InvalidateStage(Player player)
        {
            if (player == null) return;
            _stage.Remove(player.GetPlayerID());
            // The hint shows the stage and the cap, so it must rebuild once the stage changes.
            InvalidateHintCache(player);
        }

        /// <summary>
        /// The HUD hint builds a fresh string only when its displayed numbers
        /// change. Kill order and boss keys can change outside the Talent Tree
        /// mod, so clear the display cache as an outer safety net.
        /// </summary>
        internal static void InvalidateHintCache(Player player)
        {
            // The hint cache holds one player at a time, so only that player needs clearing.
            if (player != null && player == _hintPlayer)
                _hintPlayer = null;
        }

        /// <summary>Last recorded natural-point count for this character (0 if unknown).</summary>
        internal static int NaturalFor(Player player)
        {
            if (player == null) return 0;
            // Also returns 0 when RememberNatural has not stored anything for this ID yet.
            return _natural.TryGetValue(player.GetPlayerID(), out var points) ? points : 0;
        }

        /// <summary>
        /// Store a fresh natural-point count for this character.
        /// </summary>
        internal static void RememberNatural(Player player, int points)
        {
            if (player == null) return;
            // Keyed by player ID and kept for the session; the HUD shows it as points earned.
            _natural[player.GetPlayerID()] = points;
        }

        /// <summary>
        /// True when the player has spent MORE Talent Tree points than their cap allows.
        /// Talents that were taken while the cap was higher should not be deleted,
        /// so they qualify for a free respec instead.
        /// </summary>
        internal static bool NeedsFreeRespec(Player player)
        {
            if (player == null || !Plugin.EnableTalentPointCap.Value) return false;
            int cap = CapFor(player);
            if (cap == int.MaxValue) return false;   // all limits removed: every point stays valid
            // Example: cap 10 with 12 spent points returns true, while exactly 10 spent points is
            // still within the cap.
            return CountSpentPoints(player) > cap;
        }

        /// <summary>
        /// Talent Tree points currently spent on the player's runtime. Prefer the mod's
        /// real budget service; the manual fallback counts the same committed and in-draft ranks.
        /// </summary>
        internal static int CountSpentPoints(Player player)
        {
            if (player == null) return 0;
            // Uses the mod's own spent count when its budget service resolves; otherwise each
            // committed and draft rank is priced by its tier here.
            if (TryGetTreeSpent(player, out int spent)) return spent;
            return CountSpentPointsFallback(player);
        }

        // Talent Tree pick budget: total - spent = what the player can still spend on the tree.
        // These mirror the mod's TalentPointBudgetService reflection entry points.
        internal static int CountAvailablePoints(Player player)
        {
            int total, spent, available;
            // Returns 0 when the budget service or the runtime cannot be reached, so the HUD shows
            // 0 points left.
            if (player == null || !TryGetTreeBudget(player, out total, out spent, out available)) return 0;
            return available;
        }

        internal static int CountSpendablePoints(Player player)
        {
            int total, spent, available;
            if (player == null || !TryGetTreeBudget(player, out total, out spent, out available)) return 0;
            // Returns the mod's total budget, not what is left; CountAvailablePoints gives the
            // amount left.
            return total;
        }

        private static bool TryGetTreeSpent(Player player, out int spent)
        {
            spent = 0;
            // Budget reflection also runs EnsureReflection, which GetRuntime needs in order to
            // have _getRuntime.
            if (!EnsureBudgetReflection()) return false;
            object runtime = GetRuntime(player);
            if (runtime == null) return false;
            spent = (int)_getSpentOnRuntime.Invoke(null, new object[] { runtime });
            return true;
        }

        private static bool TryGetTreeBudget(Player player, out int total, out int spent, out int available)
        {
            total = 0;
            spent = 0;
            available = 0;
            if (!EnsureBudgetReflection() || !EnsureReflection()) return false;
            object runtime = GetRuntime(player);
            if (runtime == null) return false;
            // Total and available take both the player and the runtime; spent takes only the
            // runtime.
            total = (int)_getTotalOnPlayerRuntime.Invoke(null, new object[] { player, runtime });
            spent = (int)_getSpentOnRuntime.Invoke(null, new object[] { runtime });
            available = (int)_getAvailableOnPlayerRuntime.Invoke(null, new object[] { player, runtime });
            return true;
        }

        private static int CountSpentPointsFallback(Player player)
        {
            if (player == null || !EnsureReflection()) return 0;
            object runtime = GetRuntime(player);
            if (runtime == null) return 0;

            // Passing true also prices the runtime's draft picks, so this total includes picks
            // that are not yet confirmed.
            return CountPointCostForRanks(runtime, true);
        }

        private static int CountDraftPointCost(object runtime)
        {
            if (runtime == null)
                return 0;

            // Only EnsureBudgetReflection resolves _draftRanksProp, so it stays null, and the
            // draft cost stays 0, until that has run.
            IDictionary draft = _draftRanksProp == null
                ? null
                : _draftRanksProp.GetValue(runtime, null) as IDictionary;
            if (draft == null || draft.Count == 0)
                return 0;

            int points = 0;
            foreach (DictionaryEntry entry in draft)
            {
                string id = entry.Key as string;
                // Non-int values count as 0 and are skipped, along with empty ids.
                int add = entry.Value is int count ? count : 0;
                if (string.IsNullOrEmpty(id) || add <= 0)
                    continue;
                var def = FindDefinition(id);   // re-pick budget: include reserved draft picks
                if (def != null)
                {
                    // Convert.ToInt32 accepts an enum-typed or other numeric Tier value.
                    int tier = Convert.ToInt32(_tierProp.GetValue(def, null));
                    // Example: a draft of 2 ranks in a tier 2 talent adds 4 points.
                    points += add * Cost(tier);
                }
            }
            return points;
        }

        private static int CountPointCostForRanks(object runtime, bool includeDraft)
        {
            // Callers must run EnsureReflection first, because _stateProp and _ranksProp are used
            // without a null check.
            object state = _stateProp.GetValue(runtime, null);
            if (state == null) return 0;

            int points = 0;
            IDictionary ranks = _ranksProp.GetValue(state, null) as IDictionary;
            if (ranks != null)
            {
                foreach (DictionaryEntry cur in ranks)
                {
                    string id = cur.Key as string;
                    int rank = cur.Value is int count ? count : 0;
                    if (string.IsNullOrEmpty(id) || rank <= 0) continue;
                    // Ids the registry does not know are skipped, so their ranks cost nothing.
                    var def = FindDefinition(id);
                    if (def == null) continue;
                    int tier = Convert.ToInt32(_tierProp.GetValue(def, null));
                    // Example: rank 3 in a tier 1 talent costs 9 points, and rank 3 in a tier 0
                    // talent costs 3.
                    points += rank * Cost(tier);
                }
            }

            if (includeDraft)
                points += CountDraftPointCost(runtime);

            return points;
        }

        /// <summary>
        /// Respec this character entirely - free because it went over the cap.
        /// Every committed point is removed so the player can re-spend under the cap;
        /// level itself is untouched. Tries the mod's own respec first, and falls back
        /// to clearing ranks reflectively.
        /// </summary>
        internal static bool TryFreeRespec(Player player)
        {
            if (player == null || !EnsureReflection()) return false;
            // The respec is free only while over the cap; at or under it this returns false and
            // changes nothing.
            if (!NeedsFreeRespec(player)) return false;

            // When the mod's own respec is found and succeeds, it handles the reset, and only the
            // passives refresh through MarkDirty follows.
            if (TryInvokeTalentRespec(player))
            {
                InvalidateHintCache(player);
                MarkDirty(player);
                return true;
            }

            object runtime = GetRuntime(player);
            if (runtime == null) return false;
            object state = _stateProp.GetValue(runtime, null);
            IDictionary ranks = state == null ? null : _ranksProp.GetValue(state, null) as IDictionary;
            if (ranks == null) return false;

            // Committed picks only (ranks). Omit bare draft reserves from DraftRanks
            // so rebuild does not trim them down to the current one-level allowance.
            _keys.Clear();
            // Keys are collected first because removing entries from a dictionary while
            // enumerating it throws.
            foreach (DictionaryEntry entry in ranks)
            {
                string id = entry.Key as string;
                if (id != null) _keys.Add(id);
            }
            for (int i = 0; i < _keys.Count; i++)
                ranks.Remove(_keys[i]);

            _isDirty.SetValue(runtime, true, null);
            // The rebuild is optional: when the service or method is missing, only the passives
            // sync below runs.
            Type rebuild = TT.Type("Core.TalentRebuildService");
            MethodInfo rebuildMethod = rebuild == null
                ? null
                : AccessTools.DeclaredMethod(rebuild, "Rebuild", new Type[] { TT.Type("Core.TalentRuntime") });
            if (rebuildMethod != null)
                rebuildMethod.Invoke(null, new object[] { runtime });
            _sync.Invoke(null, new object[] { runtime });
            // Dropping the cached stage also clears the hint cache, so the HUD rebuilds with the
            // new spent count.
            InvalidateStage(player);
            return true;
        }

        private static bool TryInvokeTalentRespec(Player player)
        {
            if (!_respecSearched)
            {
                _respecSearched = true;
                // Uses the first type whose full name contains Respec and that has a static Respec
                // or TryRespec method taking a Player; later calls reuse that method.
                Assembly asm = TT.Assembly;
                if (asm != null)
                {
                    foreach (Type t in asm.GetTypes())
                    {
                        if (t.FullName == null || t.FullName.IndexOf("Respec", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        MethodInfo m = AccessTools.DeclaredMethod(t, "Respec", new Type[] { typeof(Player) })
                                       ?? AccessTools.DeclaredMethod(t, "TryRespec", new Type[] { typeof(Player) });
                        if (m != null && m.IsStatic)
                        {
                            _freeRespecMethod = m;
                            break;
                        }
                    }
                }
            }

            if (_freeRespecMethod == null) return false;
            try
            {
                object ok = _freeRespecMethod.Invoke(null, new object[] { player });
                // A bool result is the outcome; a void or non-bool method counts as success once
                // it returns without throwing.
                return ok is bool b ? b : true;
            }
            catch
            {
                // Any exception from the mod's respec sends the caller on to the reflective
                // fallback.
                return false;
            }
        }

        private static object GetRuntime(Player player)
        {
            // Stays null until EnsureReflection resolves the mod's runtime getter, so callers run
            // that first.
            if (_getRuntime == null) return null;
            _oneArg[0] = player;
            object runtime = _getRuntime.Invoke(null, _oneArg);
            _oneArg[0] = null;
            return runtime;
        }

        /// <summary>Reflection only — for migrating a foreign talent file into this runtime.</summary>
        internal static object GetRuntimeForMigration(Player player)
        {
            // The reflection result is ignored; a failed lookup leaves _getRuntime null, and this
            // then returns null.
            EnsureReflection();
            return GetRuntime(player);
        }

        /// <summary>
        /// Wipe every committed Talent Tree rank and reset points to level allotment.
        /// Ranks stay empty unless re-spent.
        /// Returns true when the runtime was reset this call.
        /// </summary>
        internal static bool WipeTalentRanks(Player player)
        {
            if (player == null || !EnsureReflection())
                return false;

            object runtime = GetRuntime(player);
            if (runtime == null) return false;

            object state = _stateProp.GetValue(runtime, null);
            if (state == null) return false;

            IDictionary ranks = _ranksProp.GetValue(state, null) as IDictionary;
            // Unlike TryFreeRespec, this clears ranks without checking the cap and also empties
            // the draft picks.
            if (ranks != null)
                ranks.Clear();

            if (_draftRanksProp != null)
            {
                IDictionary draft = _draftRanksProp.GetValue(runtime, null) as IDictionary;
                if (draft != null)
                    draft.Clear();
            }

            // Bonus points are level-independent reward grants; clear on full wipe too.
            PropertyInfo bonusPoints = AccessTools.Property(state.GetType(), "BonusPoints");
            // Looked up on the state's own type on each call; the reset is skipped when no
            // BonusPoints property exists.
            if (bonusPoints != null)
                bonusPoints.SetValue(state, 0, null);

            _isDirty.SetValue(runtime, true, null);
            if (_cacheVersion != null)
            {
                object version = _cacheVersion.GetValue(runtime, null);
                // Example: CacheVersion 4 becomes 5, and a missing or non-int value is treated as
                // 0, giving 1.
                int next = (version is int v ? v : 0) + 1;
                _cacheVersion.SetValue(runtime, next, null);
            }

            // CommitAndSave is preferred; when it is missing, only the rebuild runs, and the sync
            // below runs in either case.
            if (_commitAndSave != null)
                _commitAndSave.Invoke(null, new object[] { runtime });
            else if (_rebuild != null)
                _rebuild.Invoke(null, new object[] { runtime });

            _sync?.Invoke(null, new object[] { runtime });
            InvalidateHintCache(player);
            Plugin.Log($"Talent Pace: wiped Talent Tree ranks for {player.GetPlayerName()}.");
            return true;
        }

        /// <summary>
        /// Explains why the next talent can't be picked, so the player always knows
        /// what to do.
        /// </summary>
        internal static string Hint(Player player)
        {
            // Every input, including the budget calls, is read on every call; only the string
            // building is skipped when the inputs match the last call.
            int stage = StageFor(player);
            int cap = EffectiveCap(player, stage);
            int granted = 0;
            int spent = CountSpentPoints(player);
            int available = CountAvailablePoints(player);
            int natural = NaturalFor(player);
            object runtime = GetRuntime(player);
            int draft = runtime == null ? 0 : CountDraftPointCost(runtime);

            // The cache holds one player, so a change in any compared number, or a different
            // player, rebuilds the text.
            if (player == _hintPlayer && stage == _hintStage && natural == _hintNatural
                && cap == _hintCap && spent == _hintSpent && granted == _hintGranted
                && available == _hintAvailable && draft == _hintDraft)
                return _hintText;
            _hintPlayer = player; _hintStage = stage; _hintNatural = natural;
            _hintCap = cap; _hintSpent = spent; _hintGranted = granted; _hintAvailable = available; _hintDraft = draft;

            var sb = new System.Text.StringBuilder(256);
            sb.Append("Points Spent: ").Append(Num(spent)).Append('\n');
            sb.Append("Points Left: ").Append(Num(available)).Append('\n');
            // The reserved line appears only when draft picks exist.
            if (draft > 0)
                sb.Append("Reserved (unconfirmed picks): ").Append(Num(draft)).Append('\n');
            sb.Append("Points Earned: ").Append(Num(natural + granted)).Append('\n');
            sb.Append("Points Allowed: ");
            sb.Append(cap == int.MaxValue ? "Unlimited" : Num(cap));
            // The next-unlock and progress lines apply only with boss tiers on; otherwise the cap
            // does not depend on kills.
            if (Plugin.EnableBossTierCaps.Value)
            {
                sb.Append("\n\n");
                // NextBoss is indexed by the current stage: stage 0 names Eikthyr and stage 5 The
                // Queen, while stage 8 is past its end, so no next kill is shown.
                if (cap == int.MaxValue)
                    sb.Append("Next Unlock: Nothing, all limits removed\n");
                else if (stage < NextBoss.Length)
                    sb.Append("Next Unlock Kill: ").Append(Boss(NextBoss[stage])).Append('\n');
                sb.Append("Current Progress: ").Append(Boss(StageBossShort(stage)));
            }
            // NeedsFreeRespec recomputes the cap and spent points, so this warning matches the
            // numbers shown above.
            if (NeedsFreeRespec(player))
                sb.Append("\nSpent ").Append(Num(spent)).Append(" points, above the ").Append(Num(cap)).Append(" allowed — use Free respec below (no cost)");
            _hintText = sb.ToString();
            return _hintText;
        }

        /// <summary>Wrap a progression number for the Talent Pace HUD (white).</summary>
        private static string Num(int value)
        {
            return "<color=#FFFFFF>" + value + "</color>";
        }

        /// <summary>Wrap a boss name for the Talent Pace HUD (white).</summary>
        private static string Boss(string name)
        {
            return "<color=#FFFFFF>" + name + "</color>";
        }

        /// <summary>
        /// Any stage above 7 shows Frozen King, which matches StageFor's top stage of 8.
        /// </summary>
        private static string StageBossShort(int stage)
        {
            switch (stage)
            {
                case 0: return "No boss";
                case 1: return "Eikthyr";
                case 2: return "The Elder";
                case 3: return "Bonemass";
                case 4: return "Moder";
                case 5: return "Yagluth";
                case 6: return "The Queen";
                case 7: return "Fader";
                default: return "Frozen King";
            }
        }

        private static bool EnsureBudgetReflection()
        {
            // Runs once; the result is kept even on failure, so a missing service is not looked up
            // again.
            if (_budgetReflected) return !_budgetReflectFailed;
            _budgetReflected = true;
            // The core reflection is needed as well, because GetRuntime is used together with the
            // budget methods.
            if (!EnsureReflection()) { _budgetReflectFailed = true; return false; }
            Type budget = TT.Type("Core.TalentPointBudgetService");
            Type runtime = TT.Type("Core.TalentRuntime");
            if (budget == null || runtime == null) { _budgetReflectFailed = true; return false; }
            _getSpentOnRuntime = AccessTools.DeclaredMethod(budget, "GetSpentPoints", new Type[] { runtime });
            _getAvailableOnPlayerRuntime = AccessTools.DeclaredMethod(budget, "GetAvailablePoints", new Type[] { typeof(Player), runtime });
            _getTotalOnPlayerRuntime = AccessTools.DeclaredMethod(budget, "GetTotalPoints", new Type[] { typeof(Player), runtime });
            _draftRanksProp = AccessTools.Property(runtime, "DraftRanks");
            // All four must resolve; if any is missing, every budget call falls back or returns 0.
            _budgetReflectFailed = _getSpentOnRuntime == null || _getAvailableOnPlayerRuntime == null
                || _getTotalOnPlayerRuntime == null || _draftRanksProp == null;
            return !_budgetReflectFailed;
        }

        // ---------- Public view for diagnostics ----------

        internal struct Summary
        {
            public string Line;   // human readable
        }

        internal static Summary Describe(Player player)
        {
            string hint = Hint(player);
            return new Summary
            {
                Line = hint ?? "Talent Pace: no cap.",
            };
        }

        // Ask Talent Tree to rebuild the player's passives.
        internal static void MarkDirty(Player player)
        {
            if (!EnsureReflection()) return;
            // Reads the mod's runtime map by player ID first, so nothing happens for a player that
            // has no runtime entry yet.
            IDictionary runtimes = _runtimes.GetValue(null) as IDictionary;
            if (runtimes == null) return;
            long id = player.GetPlayerID();
            if (!runtimes.Contains(id)) return;
            object runtime = runtimes[id];
            _isDirty.SetValue(runtime, true, null);
            _oneArg[0] = player;
            _getRuntime.Invoke(null, _oneArg);   // run its render+sync once, right now
            _oneArg[0] = null;
        }

        /// <summary>
        /// Keep only points that fit under the cap, inner ring first, and rebuild
        /// the passives from the kept ranks. With auto-trim on, the over-cap picks
        /// are also removed from the save.
        /// </summary>
        internal static void TrimCache(object runtime)
        {
            if (runtime == null || !EnsureReflection()) return;
            // The player is taken from the runtime itself, so this works at call sites that have
            // only the runtime.
            Player p = _playerProp.GetValue(runtime, null) as Player;
            if (p == null) return;
            int cap = CapFor(p);
            // With no cap, there is nothing to trim.
            if (cap == int.MaxValue) return;
            object state = _stateProp.GetValue(runtime, null);
            if (state == null) return;
            IDictionary ranks = _ranksProp.GetValue(state, null) as IDictionary;
            if (ranks == null || ranks.Count == 0) return;

            // Snapshot into the reusable scratch list (no per-sync allocation).
            _nodes.Clear();
            _kept.Clear();
            foreach (DictionaryEntry cur in ranks)
            {
                string id = cur.Key as string;
                int rank = cur.Value is int count ? count : 0;
                // Zero, negative and unknown-talent ranks are left out of the snapshot, so the
                // rebuilt passives give them rank 0 and a persistent trim removes any such id with
                // a positive rank.
                if (string.IsNullOrEmpty(id) || rank <= 0) continue;
                var def = FindDefinition(id);
                if (def == null) continue;
                int ring = Convert.ToInt32(_ringProp.GetValue(def, null));
                int tier = Convert.ToInt32(_tierProp.GetValue(def, null));
                _nodes.Add(new Node(id, ring, Cost(tier), rank));
            }

            // Inner ring first (with id as a stable tie-break so results don't reshuffle).
            _nodes.Sort(delegate(Node a, Node b)
            {
                // Ordinal comparison of ids keeps the order independent of culture settings.
                int c = a.Ring.CompareTo(b.Ring);
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            });

            // Example: cap 5, an inner tier 2 talent at rank 2 and an outer tier 0 talent at rank
            // 3. The first keeps 2 ranks (4 points), leaving 1, so the second keeps 1 of its 3
            // ranks and the cache is rebuilt.
            int remaining = cap;
            int keptPoints = 0;
            bool differs = false;
            for (int i = 0; i < _nodes.Count; i++)
            {
                Node node = _nodes[i];
                // Integer division keeps only whole ranks, and a cost of 0 or less keeps every
                // rank; once remaining reaches 0, later nodes keep nothing.
                int canAfford = node.Cost <= 0 ? node.Rank : remaining / node.Cost;
                int keep = Math.Min(node.Rank, Math.Max(0, canAfford));
                _kept[node.Id] = keep;
                remaining -= keep * node.Cost;
                keptPoints += keep * node.Cost;
                if (keep != node.Rank) differs = true;
            }
            if (!differs) return;   // already within the cap - leave the cache untouched

            // Rebuild passives from the kept ranks, then prune the save file if enabled.
            _keys.Clear();
            // Every committed id is passed, dropped ones included, so _lookup can give them rank
            // 0.
            foreach (DictionaryEntry cur in ranks) { var id = cur.Key as string; if (id != null) _keys.Add(id); }
            // BuildCache receives the id list and the kept-rank lookup; the committed ranks
            // themselves are not changed here.
            object cache = _buildCache.Invoke(null, new object[] { _keys, _lookup });
            _cacheProp.SetValue(runtime, cache, null);
            // The sync pushes the trimmed passives to the player straight away.
            _sync.Invoke(null, new object[] { runtime });
            // Without auto-trim, the save keeps its over-cap picks, which NeedsFreeRespec then
            // reports.
            if (Plugin.EnableAutoTrim.Value)
                TrimRanksPersistently(runtime, ranks, cap, keptPoints);
        }

        /// <summary>
        /// Remove over-cap ranks from the committed save. Passives come from TrimCache;
        /// this pass removes the excess picks (in TrimCache ordering) so reopening the
        /// panel shows the same legal set as the live character.
        /// </summary>
        private static void TrimRanksPersistently(object runtime, IDictionary ranks, int cap, int keptPoints)
        {
            // Reads the _kept values that TrimCache has just filled.
            if (_inTrim) return;
            _keys.Clear();
            foreach (DictionaryEntry cur in ranks)
            {
                string id = cur.Key as string;
                int rank = cur.Value is int count ? count : 0;
                if (string.IsNullOrEmpty(id) || rank <= 0) continue;
                _kept.TryGetValue(id, out var keep);
                // Collects only ids whose kept rank is below the committed rank; an id missing
                // from _kept counts as 0 and is removed.
                if (keep < rank) _keys.Add(id);
            }
            if (_keys.Count == 0) return;

            // Ids are collected first and edited here, because the ranks dictionary cannot change
            // during its own enumeration.
            _inTrim = true;
            try
            {
                for (int i = 0; i < _keys.Count; i++)
                {
                    string id = _keys[i];
                    _kept.TryGetValue(id, out var keep);
                    // Partly kept ids are lowered to their kept rank, and fully dropped ids are
                    // removed.
                    if (keep > 0) ranks[id] = keep;
                    else ranks.Remove(id);
                }

                _isDirty.SetValue(runtime, true, null);
                // CacheVersion goes up by one, read through ReadCacheVersion so a missing value
                // starts from 0.
                _cacheVersion?.SetValue(runtime, ReadCacheVersion(runtime) + 1, null);
                // When CommitAndSave is missing, Rebuild and an explicit sync stand in for it.
                if (_commitAndSave != null)
                    _commitAndSave.Invoke(null, new object[] { runtime });
                else if (_rebuild != null)
                {
                    _rebuild.Invoke(null, new object[] { runtime });
                    _sync.Invoke(null, new object[] { runtime });
                }

                Player p = _playerProp.GetValue(runtime, null) as Player;
                if (p != null)
                    InvalidateHintCache(p);
            }
            finally
            {
                _inTrim = false;
                // Cleared even when an exception is thrown, so the next user of _keys starts with
                // an empty list.
                _keys.Clear();
            }
        }

        private static int ReadCacheVersion(object runtime)
        {
            // A missing property or a non-int value is treated as version 0.
            if (_cacheVersion == null) return 0;
            object v = _cacheVersion.GetValue(runtime, null);
            return v is int n ? n : 0;
        }

        // TalentRegistry.TryGet takes an out parameter, so reuse a scratch argument buffer
        // instead of allocating per call.

        // ---------- Reflection into the TalentTreeMod ----------

        private static object FindDefinition(string id)
        {
            // The array itself is passed to Invoke so the out argument lands in slot 1; clearing
            // the slots afterwards drops the references to the id and the definition.
            _tryGetArgs[0] = id;
            _tryGetArgs[1] = null;
            if (!(bool)_tryGet.Invoke(null, _tryGetArgs))
            {
                _tryGetArgs[0] = null;
                return null;
            }
            object def = _tryGetArgs[1];
            _tryGetArgs[0] = null;
            _tryGetArgs[1] = null;
            return def;
        }

        private static int Cost(int tier) { return tier == Minor ? 1 : (tier == Mid ? 2 : 3); }

        private static bool EnsureReflection()
        {
            // Runs once per session; later calls return the stored result.
            if (_reflected) return !_reflectFailed;
            _reflected = true;
            Type reg = TT.Type("Core.TalentRegistry");
            Type def = TT.Type("Core.TalentDefinition");
            Type rebuild = TT.Type("Core.TalentRebuildService");
            Type runtime = TT.Type("Core.TalentRuntime");
            Type runtimeSvc = TT.Type("Core.TalentRuntimeService");
            Type passives = TT.Type("Core.TalentPassivesService");

            // TryGet's second parameter is an out TalentDefinition, matched here as a by-ref type.
            _tryGet = def == null ? null : AccessTools.DeclaredMethod(reg, "TryGet", new Type[] { typeof(string), def.MakeByRefType() });
            _buildCache = AccessTools.DeclaredMethod(rebuild, "BuildCache", null);
            _rebuild = AccessTools.DeclaredMethod(rebuild, "Rebuild", new Type[] { runtime });
            _commitAndSave = AccessTools.DeclaredMethod(runtimeSvc, "CommitAndSave", new Type[] { runtime });
            _cacheVersion = AccessTools.DeclaredProperty(runtime, "CacheVersion");
            _sync = AccessTools.DeclaredMethod(passives, "SyncToPlayer", new Type[] { runtime });
            _getRuntime = AccessTools.DeclaredMethod(runtimeSvc, "Get", new Type[] { typeof(Player) });
            _runtimes = AccessTools.DeclaredField(runtimeSvc, "_runtimes");
            _isDirty = AccessTools.DeclaredProperty(runtime, "IsDirty");
            _playerProp = AccessTools.DeclaredProperty(runtime, "Player");
            _stateProp = AccessTools.DeclaredProperty(runtime, "State");
            _cacheProp = AccessTools.DeclaredProperty(runtime, "Cache");
            _ranksProp = AccessTools.DeclaredProperty(TT.Type("Core.TalentState"), "Ranks");
            _ringProp = AccessTools.DeclaredProperty(def, "Ring");
            _tierProp = AccessTools.DeclaredProperty(def, "Tier");

            // Rebuild, CommitAndSave and CacheVersion are not required; callers check them before
            // use.
            _reflectFailed = _tryGet == null || _buildCache == null || _sync == null || _getRuntime == null
                || _runtimes == null || _isDirty == null || _playerProp == null || _stateProp == null
                || _cacheProp == null || _ranksProp == null || _ringProp == null || _tierProp == null;
            return !_reflectFailed;
        }
    }
}
