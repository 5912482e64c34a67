/*
 * Limits how many talent points a player may have active in the Talent Tree assembly, based on how
 * far they have come through the boss kills. The stage comes from the player's unique keys and is
 * cached per player ID. It picks a configured cap, which EvaSurtrRewards' bonus raises or which is
 * removed entirely (int.MaxValue) after the Queen or Fader when configured. Talent Tree is reached
 * only through reflection, bound once in EnsureReflection, and points spent are ranks times a tier
 * cost read from the runtime's State.Ranks. TrimCache cuts the active cache down to the cap and
 * can also rewrite the saved ranks, TryFreeRespec clears ranks for players already over the cap,
 * and Hint builds the rich-text status text. InvalidateStage has to be called when boss keys
 * change, because cached stages and hint text are otherwise kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    internal static class Pace
    {
        /// <summary>
        /// StageFor checks these keys in this order, and index i gives stage i+1. The Queen and
        /// Fader keys are tested separately before these.
        /// </summary>
        private static readonly string[] BossOrder = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking" };
        /// <summary>
        /// Indexed by the current stage to name the next boss to kill: stage 0 gives Eikthyr and
        /// stage 6 gives the Fader. Stage 7 has no entry, and Hint writes no line for it.
        /// </summary>
        private static readonly string[] NextBoss = { "Eikthyr", "the Elder", "Bonemass", "Moder", "Yagluth", "the Queen", "the Fader" };
        /// <summary>
        /// Natural point totals per player ID, written by RememberNatural and read back as 0 for
        /// unknown players.
        /// </summary>
        private static readonly Dictionary<long, int> _natural = new Dictionary<long, int>();
        /// <summary>
        /// Cached stage per player ID. Entries stay until InvalidateStage removes them, so a newly
        /// gained boss key is not seen before that.
        /// </summary>
        private static readonly Dictionary<long, int> _stage = new Dictionary<long, int>(8);

        /// <summary>
        /// Cap for the player's current stage, where int.MaxValue means unlimited.
        /// </summary>
        internal static int CapFor(Player player)
        {
            return EffectiveCap(player, StageFor(player));
        }

        /// <summary>
        /// The EvaSurtrRewards bonus is added only to finite caps. Adding a positive bonus to
        /// int.MaxValue would wrap to a negative number and turn an unlimited cap into one that can
        /// never be met.
        /// </summary>
        internal static int EffectiveCap(Player player, int stage)
        {
            int baseCap = BaseCapFor(player, stage);
            if (baseCap == int.MaxValue)
            {
                return baseCap;
            }
            return baseCap + EvaSurtrRewards.EvaCapBonus(player);
        }

        /// <summary>
        /// A null player gets the no-boss cap. The cap-removal options are checked before the
        /// table. With stage 7, FaderRemovesCap off and QueenRemovesCap on, the result is CapFader
        /// rather than unlimited, because the Queen check only matches stage 6.
        /// </summary>
        private static int BaseCapFor(Player player, int stage)
        {
            if (player == null)
            {
                return Plugin.CapNone.Value;
            }

            if (stage >= 7 && Plugin.FaderRemovesCap.Value)
            {
                return int.MaxValue;
            }
            if (stage == 6 && Plugin.QueenRemovesCap.Value)
            {
                return int.MaxValue;
            }

            switch (stage)
            {
                case 0: return Plugin.CapNone.Value;
                case 1: return Plugin.CapEikthyr.Value;
                case 2: return Plugin.CapElder.Value;
                case 3: return Plugin.CapBonemass.Value;
                case 4: return Plugin.CapModer.Value;
                case 5: return Plugin.CapYagluth.Value;
                case 6: return Plugin.CapQueen.Value;
                default: return Plugin.CapFader.Value;
            }
        }

        /// <summary>
        /// Keys are tested from lowest to highest, and each later hit overwrites the earlier one,
        /// so the highest boss key wins even with gaps: a player with only defeated_bonemass gets
        /// stage 3. Fader and Queen keys return 7 and 6 at once. Every result, including 0, is
        /// cached, while a null player gets 0 without touching the cache.
        /// </summary>
        private static int StageFor(Player player)
        {
            if (player == null)
            {
                return 0;
            }

            long id = player.GetPlayerID();
            if (_stage.TryGetValue(id, out int cached))
            {
                return cached;
            }

            int stage = 0;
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

            if (player.HaveUniqueKey(BossOrder[0])) stage = 1;
            if (player.HaveUniqueKey(BossOrder[1])) stage = 2;
            if (player.HaveUniqueKey(BossOrder[2])) stage = 3;
            if (player.HaveUniqueKey(BossOrder[3])) stage = 4;
            if (player.HaveUniqueKey(BossOrder[4])) stage = 5;

            _stage[id] = stage;
            return stage;
        }

        /// <summary>
        /// Drops the cached stage and, through InvalidateHintCache, the cached hint, so the next
        /// CapFor or Hint reads the keys again.
        /// </summary>
        internal static void InvalidateStage(Player player)
        {
            if (player == null)
            {
                return;
            }
            _stage.Remove(player.GetPlayerID());
            InvalidateHintCache(player);
        }

        /// <summary>
        /// Clears the hint cache only when it belongs to this player. Hint compares by player
        /// reference, so nulling _hintPlayer forces the next call to rebuild.
        /// </summary>
        internal static void InvalidateHintCache(Player player)
        {
            if (player != null && player == _hintPlayer)
            {
                _hintPlayer = null;
            }
        }

        internal static int NaturalFor(Player player)
        {
            if (player == null)
            {
                return 0;
            }
            long id = player.GetPlayerID();
            return _natural.TryGetValue(id, out int points) ? points : 0;
        }

        /// <summary>
        /// Overwrites any earlier value for the player ID. Hint adds EvaSurtrRewards' granted
        /// points to this value for the earned total.
        /// </summary>
        internal static void RememberNatural(Player player, int points)
        {
            if (player == null)
            {
                return;
            }
            _natural[player.GetPlayerID()] = points;
        }

        /// <summary>
        /// The test is strictly greater: with a cap of 20 and 20 points spent, no respec is
        /// offered. Returns false when caps are turned off, when the cap is unlimited, or when the
        /// player is null.
        /// </summary>
        internal static bool NeedsFreeRespec(Player player)
        {
            if (player == null || !Plugin.EnableTalentPointCap.Value)
            {
                return false;
            }

            int cap = CapFor(player);
            if (cap == int.MaxValue)
            {
                return false;
            }

            int spent = CountSpentPoints(player);
            return spent > cap;
        }

        /// <summary>
        /// Sums rank times tier cost over State.Ranks. Entries with a non-string key, a non-int or
        /// non-positive rank, or no definition in the registry add nothing. Example: rank 2 at tier
        /// 2 gives 4 and rank 1 at tier 1 gives 3, for a total of 7. Returns 0 when reflection
        /// failed to bind or when no runtime, state or ranks exist.
        /// </summary>
        internal static int CountSpentPoints(Player player)
        {
            if (player == null || !EnsureReflection())
            {
                return 0;
            }

            object runtime = GetRuntime(player);
            if (runtime == null)
            {
                return 0;
            }

            object state = _stateProp.GetValue(runtime, null);
            if (state == null)
            {
                return 0;
            }

            IDictionary ranks = _ranksProp.GetValue(state, null) as IDictionary;
            if (ranks == null || ranks.Count == 0)
            {
                return 0;
            }

            int spent = 0;
            foreach (DictionaryEntry entry in ranks)
            {
                string talentId = entry.Key as string;
                int rank = entry.Value is int i ? i : 0;
                if (string.IsNullOrEmpty(talentId) || rank <= 0)
                {
                    continue;
                }

                object def = FindDefinition(talentId);
                if (def == null)
                {
                    continue;
                }

                int tier = Convert.ToInt32(_tierProp.GetValue(def, null));
                spent += rank * Cost(tier);
            }

            return spent;
        }

        /// <summary>
        /// Only runs for players over their cap. A respec method found in Talent Tree is tried
        /// first. If none is found or it reports failure, every rank is removed directly, and the
        /// runtime is marked dirty, rebuilt when Rebuild exists, and synced to the player.
        /// </summary>
        internal static bool TryFreeRespec(Player player)
        {
            if (player == null || !EnsureReflection())
            {
                return false;
            }

            if (!NeedsFreeRespec(player))
            {
                return false;
            }

            if (TryInvokeTalentRespec(player))
            {
                InvalidateHintCache(player);
                MarkDirty(player);
                Plugin.Log(player.GetPlayerName() + " used a free talent respec (over boss cap).");
                return true;
            }

            object runtime = GetRuntime(player);
            if (runtime == null)
            {
                return false;
            }

            object state = _stateProp.GetValue(runtime, null);
            IDictionary ranks = state == null ? null : _ranksProp.GetValue(state, null) as IDictionary;
            if (ranks == null)
            {
                return false;
            }

            // Keys are copied first because a dictionary cannot be changed while it is being
            // enumerated.
            _keys.Clear();
            foreach (DictionaryEntry entry in ranks)
            {
                if (entry.Key is string id)
                {
                    _keys.Add(id);
                }
            }
            for (int i = 0; i < _keys.Count; i++)
            {
                ranks.Remove(_keys[i]);
            }

            _isDirty.SetValue(runtime, true, null);
            // Rebuild is looked up again here by name. If it is missing, only the rebuild step is
            // skipped.
            System.Type rebuildType = TT.Type("Core.TalentRebuildService");
            var rebuild = rebuildType == null ? null : AccessTools.DeclaredMethod(rebuildType, "Rebuild", new[] { TT.Type("Core.TalentRuntime") });
            if (rebuild != null)
            {
                rebuild.Invoke(null, new[] { runtime });
            }
            _sync.Invoke(null, new[] { runtime });

            // InvalidateStage also clears the hint cache.
            InvalidateStage(player);
            Plugin.Log(player.GetPlayerName() + " used a free talent respec (over boss cap).");
            return true;
        }

        /// <summary>
        /// The assembly scan runs at most once, since _respecSearched is set before it. It stops at
        /// the first type whose full name contains "Respec" (in any case) and that declares a
        /// static Respec(Player) or TryRespec(Player). A bool result is taken as success or
        /// failure, and any other result, including null from a void method, counts as success.
        /// Exceptions from the call are logged and give false.
        /// </summary>
        private static bool TryInvokeTalentRespec(Player player)
        {
            if (!_respecSearched)
            {
                _respecSearched = true;
                Assembly asm = TT.Assembly;
                if (asm != null)
                {
                    foreach (System.Type type in asm.GetTypes())
                    {
                        if (type.FullName == null || type.FullName.IndexOf("Respec", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        MethodInfo method = AccessTools.DeclaredMethod(type, "Respec", new[] { typeof(Player) })
                            ?? AccessTools.DeclaredMethod(type, "TryRespec", new[] { typeof(Player) });
                        if (method != null && method.IsStatic)
                        {
                            _freeRespecMethod = method;
                            break;
                        }
                    }
                }
            }

            if (_freeRespecMethod == null)
            {
                return false;
            }

            try
            {
                object result = _freeRespecMethod.Invoke(null, new object[] { player });
                return !(result is bool ok) || ok;
            }
            catch (Exception ex)
            {
                Plugin.Log("Talent Tree respec invoke failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Shares the _oneArg buffer and clears it after the call so it holds no reference to the
        /// player. Returns null when Get was not bound.
        /// </summary>
        private static object GetRuntime(Player player)
        {
            if (_getRuntime == null)
            {
                return null;
            }
            _oneArg[0] = player;
            object runtime = _getRuntime.Invoke(null, _oneArg);
            _oneArg[0] = null;
            return runtime;
        }

        /// <summary>
        /// All six inputs are recomputed on every call. The cached text is reused only when the
        /// player, stage, cap, natural, granted and spent points all match the last build. The -1
        /// starting values cannot match a real stage, so the first call always builds.
        /// </summary>
        internal static string Hint(Player player)
        {
            int stage = StageFor(player);
            int cap = EffectiveCap(player, stage);
            int natural = NaturalFor(player);
            int granted = EvaSurtrRewards.EvaGrantedPoints(player);
            int spent = CountSpentPoints(player);
            if (player == _hintPlayer && stage == _hintStage && natural == _hintNatural && cap == _hintCap && spent == _hintSpent && granted == _hintGranted)
            {
                return _hintText;
            }
            _hintPlayer = player;
            _hintStage = stage;
            _hintNatural = natural;
            _hintCap = cap;
            _hintSpent = spent;
            _hintGranted = granted;

            StringBuilder sb = new StringBuilder(256);
            sb.Append("Points Spent: ").Append(Num(spent)).Append('\n');
            sb.Append("Points Earned: ").Append(Num(natural + granted)).Append('\n');
            sb.Append("Points Allowed: ");
            sb.Append(cap == int.MaxValue ? "Unlimited" : Num(cap));
            sb.Append("\n\n");
            // An unlimited cap has no next unlock. Otherwise NextBoss[stage] names the next kill,
            // and stage 7 falls outside the array and writes no line.
            if (cap == int.MaxValue)
            {
                sb.Append("Next Unlock: Nothing, all limits removed\n");
            }
            else if (stage < NextBoss.Length)
            {
                sb.Append("Next Unlock Kill: ").Append(Boss(NextBoss[stage]));
                // Only stage 6 points at the Fader, so only at that stage can the Fader note about
                // removing all limits appear.
                if (stage == NextBoss.Length - 1 && Plugin.FaderRemovesCap.Value)
                {
                   sb.Append(" (removes all limits)");
                }
                sb.Append('\n');
            }
            sb.Append("Current Progress: ").Append(Boss(StageBossShort(stage)));

            // Appends the over-cap notice, for example 30 spent against a cap of 25.
            if (NeedsFreeRespec(player))
            {
                sb.Append("\nSpent ").Append(Num(spent)).Append(" points, above the ").Append(Num(cap)).Append(" allowed — use Free respec below (no cost)");
            }
            _hintText = sb.ToString();
            return _hintText;
        }

        /// <summary>
        /// Wraps the value in a Unity rich-text white color tag, as Boss does for names.
        /// </summary>
        private static string Num(int value)
        {
            return "<color=#FFFFFF>" + value.ToString() + "</color>";
        }

        private static string Boss(string name)
        {
            return "<color=#FFFFFF>" + name + "</color>";
        }

        private static int NextCapForStage(int stage)
        {
            switch (stage)
            {
                case 0: return Plugin.CapEikthyr.Value;
                case 1: return Plugin.CapElder.Value;
                case 2: return Plugin.CapBonemass.Value;
                case 3: return Plugin.CapModer.Value;
                case 4: return Plugin.CapYagluth.Value;
                case 5: return Plugin.CapQueen.Value;
                default: return Plugin.CapFader.Value;
            }
        }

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
                default: return "The Fader";
            }
        }

        internal struct Summary
        {
            public string Line;
        }

        internal static Summary Describe(Player player)
        {
            string line = Hint(player);
            return new Summary { Line = line ?? "Talent Pace: no cap." };
        }

        /// <summary>
        /// Acts only when the runtime service's static _runtimes map already holds an entry for the
        /// player ID. That runtime is flagged IsDirty, and Get is then called for the player with
        /// its return value dropped. Returns early if reflection did not bind.
        /// </summary>
        internal static void MarkDirty(Player player)
        {
            if (!EnsureReflection())
            {
                return;
            }

            IDictionary runtimes = _runtimes.GetValue(null) as IDictionary;
            if (runtimes == null)
            {
                return;
            }

            long id = player.GetPlayerID();
            if (!runtimes.Contains(id))
            {
                return;
            }

            object runtime = runtimes[id];
            _isDirty.SetValue(runtime, true, null);
            _oneArg[0] = player;
            _getRuntime.Invoke(null, _oneArg);
            _oneArg[0] = null;
        }

        /// <summary>
        /// Set while TrimRanksPersistently runs, so any call that reaches it again from inside
        /// returns at once.
        /// </summary>
        private static bool _inTrim;

        /// <summary>
        /// Does nothing for unlimited caps, empty ranks, or when reflection failed. A greedy pass
        /// keeps ranks within the cap, then the active cache is rebuilt from those kept ranks and
        /// synced. The saved ranks are rewritten as well only when EnableAutoTrim is on.
        /// </summary>
        internal static void TrimCache(object runtime)
        {
            if (runtime == null || !EnsureReflection())
            {
                return;
            }

            Player player = _playerProp.GetValue(runtime, null) as Player;
            if (player == null)
            {
                return;
            }

            int cap = CapFor(player);
            if (cap == int.MaxValue)
            {
                return;
            }

            object state = _stateProp.GetValue(runtime, null);
            if (state == null)
            {
                return;
            }

            IDictionary ranks = _ranksProp.GetValue(state, null) as IDictionary;
            if (ranks == null || ranks.Count == 0)
            {
                return;
            }

            // Lower rings are kept first: Ring then id keeps the cut the same every time.
            _nodes.Clear();
            // _kept is refilled from scratch on each call, so _lookup always answers for the
            // latest trim.
            _kept.Clear();
            foreach (DictionaryEntry entry in ranks)
            {
                string talentId = entry.Key as string;
                int rank = entry.Value is int i ? i : 0;
                if (string.IsNullOrEmpty(talentId) || rank <= 0)
                {
                    continue;
                }

                object def = FindDefinition(talentId);
                if (def == null)
                {
                    continue;
                }

                int ring = Convert.ToInt32(_ringProp.GetValue(def, null));
                int tier = Convert.ToInt32(_tierProp.GetValue(def, null));
                _nodes.Add(new Node(talentId, ring, Cost(tier), rank));
            }
            _nodes.Sort(delegate (Node a, Node b)
            {
                int byRing = a.Ring.CompareTo(b.Ring);
                return byRing != 0 ? byRing : string.CompareOrdinal(a.Id, b.Id);
            });

            int remaining = cap;
            int keptPoints = 0;
            bool changed = false;
            // Greedy pass in sorted order: each node keeps as many ranks as the remaining budget
            // pays for. The loop continues after a node is cut, so a cheaper node later can still
            // fit. Example with cap 10: ring 0 tier 0 rank 4 keeps 4 (6 left); ring 1 tier 2 rank
            // 2 keeps 2 (2 left); ring 1 tier 1 rank 1 costs 3 and keeps 0; a later tier 0 rank 3
            // keeps 2.
            for (int i = 0; i < _nodes.Count; i++)
            {
                Node node = _nodes[i];
                // remaining never goes below zero, because keep is at most remaining divided by
                // cost.
                int canAfford = node.Cost <= 0 ? node.Rank : remaining / node.Cost;
                int keep = Math.Min(node.Rank, Math.Max(0, canAfford));
                _kept[node.Id] = keep;
                remaining -= keep * node.Cost;
                keptPoints += keep * node.Cost;
                if (keep != node.Rank)
                {
                    changed = true;
                }
            }

            // Nothing is rebuilt when every rank fits.
            if (!changed)
            {
                return;
            }

            // All rank keys are passed, including those with no definition or a rank of 0. _lookup
            // gives 0 for any id missing from _kept, so those keys drop out of the cache.
            _keys.Clear();
            foreach (DictionaryEntry entry in ranks)
            {
                if (entry.Key is string id)
                {
                    _keys.Add(id);
                }
            }
            // Cache rebuild only, so hitting the cap here does not change the saved ranks.
            object cache = _buildCache.Invoke(null, new object[] { _keys, _lookup });
            _cacheProp.SetValue(runtime, cache, null);
            _sync.Invoke(null, new[] { runtime });

            if (Plugin.EnableAutoTrim.Value)
            {
                TrimRanksPersistently(runtime, ranks, cap, keptPoints);
            }

            Plugin.Log(player.GetPlayerName() + " talent cap " + cap + ", " + keptPoints + " points active.");
        }

        // Rewrites State.Ranks itself, so the saved tree matches the cap.
        private static void TrimRanksPersistently(object runtime, IDictionary ranks, int cap, int keptPoints)
        {
            if (_inTrim)
            {
                return;
            }

            // Collects ids whose kept rank is below the saved rank. An id absent from _kept, such
            // as one whose definition was not found, reads as 0 and is removed.
            _keys.Clear();
            foreach (DictionaryEntry entry in ranks)
            {
                string id = entry.Key as string;
                int rank = entry.Value is int i ? i : 0;
                if (string.IsNullOrEmpty(id) || rank <= 0)
                {
                    continue;
                }
                _kept.TryGetValue(id, out int keep);
                if (keep < rank)
                {
                    _keys.Add(id);
                }
            }
            if (_keys.Count == 0)
            {
                return;
            }

            _inTrim = true;
            try
            {
                // Ranks cut to zero are removed rather than stored as 0.
                for (int i = 0; i < _keys.Count; i++)
                {
                    string id = _keys[i];
                    _kept.TryGetValue(id, out int keep);
                    if (keep > 0)
                    {
                        ranks[id] = keep;
                    }
                    else
                    {
                        ranks.Remove(id);
                    }
                }
                _isDirty.SetValue(runtime, true, null);
                // CacheVersion is optional. When it is bound, it is raised by one from its current
                // value.
                _cacheVersion?.SetValue(runtime, ReadCacheVersion(runtime) + 1, null);

                // CommitAndSave is used when bound. Without it, Rebuild and Sync run instead. If
                // neither was bound, the change stays in memory with IsDirty set.
                if (_commitAndSave != null)
                {
                    _commitAndSave.Invoke(null, new[] { runtime });
                }
                else if (_rebuild != null)
                {
                    _rebuild.Invoke(null, new[] { runtime });
                    _sync.Invoke(null, new[] { runtime });
                }

                Player player = _playerProp.GetValue(runtime, null) as Player;
                if (player != null)
                {
                    InvalidateHintCache(player);
                    Plugin.Log(player.GetPlayerName() + " talent tree trimmed to the " + cap + " point cap (" + keptPoints + " points kept).");
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, not rethrown, and rank edits made before it remain.
                Plugin.Log("Talent trim failed: " + ex.Message);
            }
            finally
            {
                // Always resets the guard and empties the shared _keys list.
                _inTrim = false;
                _keys.Clear();
            }
        }

        /// <summary>
        /// Gives 0 when the property is unbound or its value is not an int.
        /// </summary>
        private static int ReadCacheVersion(object runtime)
        {
            if (_cacheVersion == null)
            {
                return 0;
            }
            object version = _cacheVersion.GetValue(runtime, null);
            return version is int i ? i : 0;
        }

        /// <summary>
        /// TryGet's out parameter comes back through the argument array, so slot 1 is read after
        /// Invoke. Both slots are then cleared so the shared array keeps no references.
        /// </summary>
        private static object FindDefinition(string id)
        {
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

        /// <summary>
        /// Maps tier to point cost: tier 0 costs 1, tier 2 costs 2, and any other tier, including
        /// 1, costs 3.
        /// </summary>
        private static int Cost(int tier)
        {
            switch (tier)
            {
                case 0: return 1;
                case 2: return 2;
                default: return 3;
            }
        }

        /// <summary>
        /// Binds once, and later calls return the first result, so a failed bind stays failed and
        /// is logged once. _rebuild, _commitAndSave and _cacheVersion are optional and not part of
        /// the failure check.
        /// </summary>
        private static bool EnsureReflection()
        {
            if (_reflected)
            {
                return !_reflectFailed;
            }
            _reflected = true;

            System.Type registryType = TT.Type("Core.TalentRegistry");
            System.Type definitionType = TT.Type("Core.TalentDefinition");
            System.Type rebuildType = TT.Type("Core.TalentRebuildService");
            System.Type runtimeType = TT.Type("Core.TalentRuntime");
            System.Type runtimeServiceType = TT.Type("Core.TalentRuntimeService");
            System.Type passivesType = TT.Type("Core.TalentPassivesService");

            _tryGet = definitionType == null ? null : AccessTools.DeclaredMethod(registryType, "TryGet", new[] { typeof(string), definitionType.MakeByRefType() });
            _buildCache = AccessTools.DeclaredMethod(rebuildType, "BuildCache");
            _rebuild = AccessTools.DeclaredMethod(rebuildType, "Rebuild", new[] { runtimeType });
            _commitAndSave = AccessTools.DeclaredMethod(runtimeServiceType, "CommitAndSave", new[] { runtimeType });
            _cacheVersion = AccessTools.DeclaredProperty(runtimeType, "CacheVersion");
            _sync = AccessTools.DeclaredMethod(passivesType, "SyncToPlayer", new[] { runtimeType });
            _getRuntime = AccessTools.DeclaredMethod(runtimeServiceType, "Get", new[] { typeof(Player) });
            _runtimes = AccessTools.DeclaredField(runtimeServiceType, "_runtimes");
            _isDirty = AccessTools.DeclaredProperty(runtimeType, "IsDirty");
            _playerProp = AccessTools.DeclaredProperty(runtimeType, "Player");
            _stateProp = AccessTools.DeclaredProperty(runtimeType, "State");
            _cacheProp = AccessTools.DeclaredProperty(runtimeType, "Cache");
            _ranksProp = AccessTools.DeclaredProperty(TT.Type("Core.TalentState"), "Ranks");
            _ringProp = AccessTools.DeclaredProperty(definitionType, "Ring");
            _tierProp = AccessTools.DeclaredProperty(definitionType, "Tier");

            _reflectFailed = _tryGet == null || _buildCache == null || _sync == null || _getRuntime == null
                || _runtimes == null || _isDirty == null || _playerProp == null || _stateProp == null
                || _cacheProp == null || _ranksProp == null || _ringProp == null || _tierProp == null;
            if (_reflectFailed)
            {
                Plugin.Log("Talent Pace could not bind Talent Tree. Caps are off.");
            }
            return !_reflectFailed;
        }

        // Reflection handles into Talent Tree, bound on demand.
        private static MethodInfo _tryGet;
        private static MethodInfo _buildCache;
        private static MethodInfo _rebuild;
        private static MethodInfo _commitAndSave;
        private static PropertyInfo _cacheVersion;
        private static MethodInfo _sync;
        private static MethodInfo _getRuntime;
        private static FieldInfo _runtimes;
        private static PropertyInfo _isDirty;
        private static PropertyInfo _playerProp;
        private static PropertyInfo _stateProp;
        private static PropertyInfo _ranksProp;
        private static PropertyInfo _cacheProp;
        private static PropertyInfo _ringProp;
        private static PropertyInfo _tierProp;
        private static bool _reflected;
        private static bool _reflectFailed;
        private static bool _respecSearched;
        private static MethodInfo _freeRespecMethod;

        /// <summary>
        /// Reused argument buffers for reflection calls; callers clear them after use.
        /// </summary>
        private static readonly object[] _oneArg = new object[1];
        private static readonly object[] _tryGetArgs = new object[2];
        /// <summary>
        /// Hint cache: the inputs of the last built text, and the text itself.
        /// </summary>
        private static Player _hintPlayer;
        private static string _hintText;
        private static int _hintStage = -1;
        private static int _hintNatural = -1;
        private static int _hintCap = -1;
        private static int _hintSpent = -1;
        private static int _hintGranted;

        // Kept points are precomputed into _kept before the rebuild, so the lookup does not rerun
        // the cost math for every talent in the tree.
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

        private static readonly List<Node> _nodes = new List<Node>(64);
        private static readonly Dictionary<string, int> _kept = new Dictionary<string, int>(64);
        private static readonly List<string> _keys = new List<string>(64);
        /// <summary>
        /// Handed to BuildCache as the rank source. Returns the kept rank, or 0 for ids not in
        /// _kept.
        /// </summary>
        private static readonly Func<string, int> _lookup = id =>
            _kept.TryGetValue(id, out int rank) ? rank : 0;

        private const int Minor = 0;
        private const int Keystone = 1;
        private const int Mid = 2;
    }
}
