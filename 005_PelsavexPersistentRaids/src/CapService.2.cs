/*
 * Keeps the number of live raid creatures under the configured limits on the server, and provides
 * the bulk removal used by the console command. EnforceCap gathers player positions and the
 * filtered raid creature ZDOs. It trims each player's surroundings first and then the whole
 * server, handing every trim to RemoveExtras. RemoveExtras destroys the furthest entries and drops
 * them from the shared raid list, so later passes count only survivors. Which prefabs count is
 * cached in a dictionary that is cleared whenever the whitelist or blacklist text changes. Clear
 * works on loaded Character objects rather than ZDOs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pelsavex.PersistentRaids
{
    internal static class CapService
    {
        /// <summary>
        /// Maps a prefab hash to whether it counts. IsCountable fills it lazily and
        /// RefreshFilterCache empties it, so a hash looked up before ZNetScene exists stays
        /// uncounted until the filter text changes.
        /// </summary>
        private static readonly Dictionary<int, bool> CountablePrefabs = new Dictionary<int, bool>();
        /// <summary>
        /// Holds the whitelist and blacklist text the cache was built for. It starts null, and the
        /// built key is never null, so the first RefreshFilterCache always clears.
        /// </summary>
        private static string _filterKey;

        /// <summary>
        /// Called by the timer in Plugin and by the persistraid cap command. It does nothing unless
        /// the cap is enabled and this instance is the server.
        /// </summary>
        internal static void EnforceCap()
        {
            if (!ModConfig.EnableMonsterCap.Value ||
                ZNet.instance == null ||
                !ZNet.instance.IsServer() ||
                ZDOMan.instance == null)
                return;

            List<Vector3> players = PlayerPositions();
            List<ZDO> raid = RaidZdos();
            ModConfig.CapScopeMode scope = ModConfig.CapScope.Value;

            // Per-player area cap first, then the server-wide count.
            if (scope != ModConfig.CapScopeMode.ServerWide)
            {
                // The radius is clamped to at least 1 m and compared squared, so no square root is
                // taken per creature: the default 200 gives 40000.
                float radius = Mathf.Max(1f, ModConfig.PlayerAreaRadius.Value);
                float radiusSq = radius * radius;
                // A negative setting becomes 0, which makes every nearby raid creature removable.
                int perPlayerMax = Mathf.Max(0, ModConfig.MaxPerPlayerArea.Value);

                foreach (Vector3 player in players)
                {
                    // Built from the current raid list, so creatures already removed for an
                    // earlier player are not counted again for the next one.
                    List<ZDO> nearby = new List<ZDO>();
                    for (int i = 0; i < raid.Count; i++)
                        if ((raid[i].GetPosition() - player).sqrMagnitude <= radiusSq)
                            nearby.Add(raid[i]);

                    // Example: a cap of 40 with 45 creatures nearby gives 5 to remove; 40 or fewer
                    // leaves this player's area alone.
                    if (nearby.Count <= perPlayerMax)
                        continue;

                    // Furthest from this player first, so the closest ones are kept.
                    nearby.Sort((a, b) => (b.GetPosition() - player).sqrMagnitude
                        .CompareTo((a.GetPosition() - player).sqrMagnitude));

                    RemoveExtras(nearby, nearby.Count - perPlayerMax, raid,
                        "within " + radius + " m of a player (cap " + perPlayerMax + ")");
                }
            }

            // PerPlayerArea stops here. ServerWide and Both go on to the server-wide count, which
            // sees the list already shrunk by the per-player pass.
            if (scope == ModConfig.CapScopeMode.PerPlayerArea)
                return;

            // Example: a cap of 60 with 70 raid creatures left removes 10.
            int maxActive = Mathf.Max(0, ModConfig.MaxActiveMonsters.Value);
            if (raid.Count <= maxActive)
                return;

            // Sorts by distance to the nearest player, furthest first. With no players every
            // distance is float.MaxValue, so all entries compare equal.
            raid.Sort((a, b) => NearestPlayerSqrDistance(b.GetPosition(), players)
                .CompareTo(NearestPlayerSqrDistance(a.GetPosition(), players)));

            // A copy is passed as the order because RemoveExtras removes from raid while walking
            // the order, and a shared list would shift under it.
            RemoveExtras(new List<ZDO>(raid), raid.Count - maxActive, raid,
                "on the server (cap " + maxActive + ")");
        }

        /// <summary>
        /// Expects ordered to be sorted furthest first. It logs, then, unless CapBehavior is 0,
        /// destroys the first extra entries and removes each from raid so the caller's later counts
        /// match.
        /// </summary>
        private static void RemoveExtras(List<ZDO> ordered, int extra, List<ZDO> raid, string where)
        {
            if (ModConfig.LogCapEvents.Value)
                Plugin.Log.LogInfo("Raid creature cap hit: " + ordered.Count + " raid creatures " + where + ".");

            // Only 0 means log-only; any other value removes creatures, not just 1 or 2.
            if (ModConfig.CapBehavior.Value == 0)
                return;

            // Take ownership before destroying. ZDOMan only deletes ZDOs this instance owns.
            long session = ZDOMan.GetSessionID();

            // Also bounded by ordered.Count, so an extra larger than the list cannot index past
            // its end.
            for (int i = 0; i < extra && i < ordered.Count; i++)
            {
                ZDO zdo = ordered[i];
                zdo.SetOwner(session);
                ZDOMan.instance.DestroyZDO(zdo);
                raid.Remove(zdo);
            }

            if (ModConfig.LogCapEvents.Value)
                Plugin.Log.LogInfo("Removed " + extra + " raid creatures, furthest first.");
        }

        // Raid creatures only: EventCreature is true and the creature is not tamed.
        private static List<ZDO> RaidZdos()
        {
            // Refreshed before the scan so filter edits made since the last run apply to this
            // count.
            RefreshFilterCache();

            List<ZDO> result = new List<ZDO>();
            // Walks every ZDO in the manager's table, not only objects with a loaded GameObject.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                // The cached prefab check comes first and rules out non-monsters and bosses before
                // any ZDO value is read.
                if (zdo == null || !IsCountable(zdo.GetPrefab()))
                    continue;

                if (!zdo.GetBool(ZDOVars.s_eventCreature, false))
                    continue;

                if (zdo.GetBool(ZDOVars.s_tamed, false))
                    continue;

                result.Add(zdo);
            }
            return result;
        }

        /// <summary>
        /// Whether a prefab can be counted: it has MonsterAI and a Character, is not
        /// a boss, and passes the creature filter. Results are cached per prefab.
        /// </summary>
        private static bool IsCountable(int prefabHash)
        {
            bool countable;
            if (CountablePrefabs.TryGetValue(prefabHash, out countable))
                return countable;

            countable = false;

            // Without ZNetScene or the prefab, the hash is stored as not countable.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab != null && prefab.GetComponent<MonsterAI>() != null)
            {
                Character character = prefab.GetComponent<Character>();
                // Tests the prefab's own Character, so PassesFilter sees the prefab name without a
                // (Clone) suffix.
                countable = character != null && !character.m_boss && CreatureRules.PassesFilter(character);
            }

            CountablePrefabs[prefabHash] = countable;
            return countable;
        }

        private static void RefreshFilterCache()
        {
            // Joined with | so a change to either list produces a different key.
            string key = ModConfig.CreatureWhitelist.Value + "|" + ModConfig.CreatureBlacklist.Value;
            if (key != _filterKey)
            {
                _filterKey = key;
                CountablePrefabs.Clear();
            }
        }

        private static List<Vector3> PlayerPositions()
        {
            List<Vector3> positions = new List<Vector3>();

            // Only ready peers are used, each at its m_refPos.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady())
                    positions.Add(peer.m_refPos);

            // The local player has no peer.
            if (Player.m_localPlayer != null)
                positions.Add(Player.m_localPlayer.transform.position);

            return positions;
        }

        /// <summary>
        /// Squared distances are enough because they are only compared. An empty player list
        /// returns float.MaxValue.
        /// </summary>
        private static float NearestPlayerSqrDistance(Vector3 position, List<Vector3> players)
        {
            float best = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                float d = (players[i] - position).sqrMagnitude;
                if (d < best)
                    best = d;
            }
            return best;
        }

        /// <summary>
        /// Destroys loaded enemy characters that match the options and returns how many were
        /// destroyed. Tamed characters are always skipped. eventOnly limits it to event creatures
        /// and includeBosses admits bosses. A non-empty prefabFilter must equal the name without
        /// (Clone), ignoring case.
        /// </summary>
        internal static int Clear(bool eventOnly, bool includeBosses, string prefabFilter)
        {
            int count = 0;
            // Iterates a copy so destroying characters cannot change the collection being looped.
            List<Character> all = new List<Character>(Character.GetAllCharacters());

            for (int i = 0; i < all.Count; i++)
            {
                Character character = all[i];
                if (!CreatureRules.IsEnemy(character) || character.IsTamed())
                    continue;

                if (!includeBosses && character.IsBoss())
                    continue;

                if (!string.IsNullOrEmpty(prefabFilter) &&
                    !character.gameObject.name.Replace("(Clone)", string.Empty)
                        .Equals(prefabFilter, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                if (eventOnly)
                {
                    MonsterAI ai = character.GetComponent<MonsterAI>();
                    if (ai == null || !ai.IsEventCreature())
                        continue;
                }

                ZNetView view = character.GetComponent<ZNetView>();
                // Only characters with a valid network view are destroyed and counted.
                if (view != null && view.IsValid())
                {
                    view.Destroy();
                    count++;
                }
            }

            return count;
        }
    }
}
