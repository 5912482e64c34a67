// Working replacement of Talent Tree's rebuild: makes the passives cache from the ranks, and syncs it to the player.
using System;
using System.Collections.Generic;

namespace Core
{
    public static class TalentRebuildService
    {
        public static void Rebuild(TalentRuntime runtime)
        {
            Dictionary<string, int> ranks = runtime.State.Ranks;
            runtime.Cache = BuildCache(new List<string>(ranks.Keys), id => ranks[id]);
            runtime.CacheVersion++;
        }

        /// <summary>A cache holding each known talent at the rank given for it (none at rank 0).</summary>
        public static TalentCache BuildCache(List<string> ids, Func<string, int> rankOf)
        {
            var cache = new TalentCache();
            foreach (string id in ids)
            {
                int rank = rankOf(id);
                if (rank > 0 && TalentRegistry.TryGet(id, out TalentDefinition def))
                {
                    cache.Ranks[id] = rank;
                }
            }

            return cache;
        }
    }

    public static class TalentPassivesService
    {
        private static readonly Dictionary<long, TalentCache> s_synced = new Dictionary<long, TalentCache>();

        /// <summary>Gives the player the passives of the runtime's cache.</summary>
        public static void SyncToPlayer(TalentRuntime runtime)
        {
            s_synced[runtime.Player.GetPlayerID()] = runtime.Cache;
            SEMan seman = runtime.Player.GetSEMan();
            var passives = seman.GetStatusEffects().Find(se => se.name == SE_TalentPassives.Name) as SE_TalentPassives;
            if (passives == null)
            {
                passives = new SE_TalentPassives { name = SE_TalentPassives.Name };
                passives.Setup(runtime.Player);
                seman.AddStatusEffect(passives);
            }

            passives.SyncFromCache(runtime.Cache);
        }

        /// <summary>The passives the player has (none before the first sync).</summary>
        public static TalentCache For(Player player)
        {
            return s_synced.TryGetValue(player.GetPlayerID(), out TalentCache cache) ? cache : new TalentCache();
        }
    }
}
