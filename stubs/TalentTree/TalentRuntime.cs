// Working replacement of Talent Tree's runtime: a player's committed ranks, draft picks and passives cache.
using System.Collections.Generic;

namespace Core
{
    public class TalentState
    {
        public Dictionary<string, int> Ranks { get; } = new Dictionary<string, int>();

        /// <summary>Points granted on top of the level and boss points.</summary>
        public int BonusPoints { get; set; }
    }

    public class TalentCache
    {
        /// <summary>The rank in effect of each talent.</summary>
        public Dictionary<string, int> Ranks { get; } = new Dictionary<string, int>();

        /// <summary>A talent in effect sets the flag of its id.</summary>
        public bool HasFlag(string flag)
        {
            return Ranks.ContainsKey(flag);
        }

        /// <summary>The value summed over the talents in effect, each giving its per-rank value times its rank.</summary>
        public float GetFloat(string key, float fallback)
        {
            bool found = false;
            float sum = 0f;
            foreach (KeyValuePair<string, int> pair in Ranks)
            {
                if (TalentRegistry.TryGet(pair.Key, out TalentDefinition def) && def.Values.TryGetValue(key, out float value))
                {
                    found = true;
                    sum += value * pair.Value;
                }
            }

            return found ? sum : fallback;
        }
    }

    public class TalentRuntime
    {
        public TalentRuntime(Player player)
        {
            Player = player;
        }

        public Player Player { get; }

        public TalentState State { get; } = new TalentState();

        /// <summary>Picks made in the window and not yet confirmed.</summary>
        public Dictionary<string, int> DraftRanks { get; } = new Dictionary<string, int>();

        public TalentCache Cache { get; set; } = new TalentCache();

        public int CacheVersion { get; set; }

        /// <summary>Set when the ranks changed; the next Get rebuilds and syncs the passives.</summary>
        public bool IsDirty { get; set; }
    }

    public static class TalentRuntimeService
    {
        private static Dictionary<long, TalentRuntime> _runtimes = new Dictionary<long, TalentRuntime>();

        /// <summary>The player's runtime, made on first use; a dirty one is rebuilt and synced first.</summary>
        public static TalentRuntime Get(Player player)
        {
            if (player == null)
            {
                return null;
            }

            if (!_runtimes.TryGetValue(player.GetPlayerID(), out TalentRuntime runtime))
            {
                runtime = new TalentRuntime(player);
                _runtimes[player.GetPlayerID()] = runtime;
            }

            if (runtime.IsDirty)
            {
                runtime.IsDirty = false;
                TalentRebuildService.Rebuild(runtime);
                TalentPassivesService.SyncToPlayer(runtime);
            }

            return runtime;
        }

        /// <summary>Commits the draft picks into the ranks, then rebuilds and syncs the passives.</summary>
        public static void CommitAndSave(TalentRuntime runtime)
        {
            foreach (KeyValuePair<string, int> draft in runtime.DraftRanks)
            {
                runtime.State.Ranks.TryGetValue(draft.Key, out int rank);
                runtime.State.Ranks[draft.Key] = rank + draft.Value;
            }

            runtime.DraftRanks.Clear();
            runtime.IsDirty = false;
            TalentRebuildService.Rebuild(runtime);
            TalentPassivesService.SyncToPlayer(runtime);
        }
    }
}
