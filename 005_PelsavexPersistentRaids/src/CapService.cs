using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pelsavex.PersistentRaids;

/// <summary>
/// All state is static and shared. The lists returned by RaidZdos and PlayerPositions are reused
/// buffers, so they stay valid only until the next call.
/// </summary>
internal static class CapService
{
    private static readonly Dictionary<int, bool> CountablePrefabs = new Dictionary<int, bool>();
    /// <summary>
    /// ZDOIDs of raid creatures we know about, fed by the same hooks that mark creatures
    /// persistent and by the one they pass when a creature takes the event-spawned role.
    /// The cap check loops over these instead of walking the world, so counting is
    /// O(raid size) and allocation free.
    /// </summary>
    private static readonly HashSet<ZDOID> Tracked = new HashSet<ZDOID>();
    /// <summary>
    /// These buffers are cleared and refilled on each call, so a cap check allocates nothing once
    /// they have grown.
    /// </summary>
    private static readonly List<ZDO> RaidBuffer = new List<ZDO>();
    private static readonly List<ZDO> NearBuffer = new List<ZDO>();
    private static readonly List<Vector3> PlayerBuffer = new List<Vector3>();
    private static readonly List<ZDOID> DeadIds = new List<ZDOID>();

    /// <summary>
    /// Records a raid creature the instant we decide it gets the raid role. This is the
    /// ApplyPersistence/PatchSetEventCreature hook path. Cheap: no loops, no allocation.
    /// </summary>
    internal static void Track(ZDO zdo)
    {
        if (zdo != null)
            Tracked.Add(zdo.m_uid);
    }

    /// <summary>
    /// Safety cap. Everything here is O(raid size) off the tracked set.
    ///
    /// ServerWide removes the extras furthest from any player until back at the limit, so
    /// creatures holding a player down are touched last.
    ///
    /// PerPlayerArea looks at each player on its own. A six-player raid with 40 each would sit
    /// far under any reasonable server-wide number and still put 240 creatures on one machine.
    /// This is the limit that actually bounds what a player's game has to simulate.
    ///
    /// This does nothing off a server.
    /// </summary>
    internal static void EnforceCap()
    {
        // Only the server destroys raid ZDOs. ZDOMan is needed for GetZDO and DestroyZDO below.
        if (!ModConfig.EnableMonsterCap.Value || ZNet.instance == null || !ZNet.instance.IsServer() ||
            ZDOMan.instance == null)
            return;

        var players = PlayerPositions();
        // This may fall back to a full world scan when nothing is tracked, which also refills
        // Tracked.
        var raid = RaidZdos();

        var scope = ModConfig.CapScope.Value;

        // Per player area first. Removing down to a player area limit also brings the
        // server-wide count down for free, so the global pass below then has little to do.
        if (scope is ModConfig.CapScopeMode.PerPlayerArea or ModConfig.CapScopeMode.Both)
        {
            // A radius below 1 m is raised to 1 m. Squared distances are compared, so no root is
            // taken: radius 200 gives r2 40000.
            float radius = Mathf.Max(1f, ModConfig.PlayerAreaRadius.Value);
            float r2 = radius * radius;
            // A negative limit counts as 0, which removes every raid creature in the area unless
            // CapBehavior is 0.
            int perArea = Mathf.Max(0, ModConfig.MaxPerPlayerArea.Value);
            foreach (var player in players)
            {
                NearBuffer.Clear();
                for (int i = 0; i < raid.Count; i++)
                {
                    if ((raid[i].GetPosition() - player).sqrMagnitude <= r2)
                        NearBuffer.Add(raid[i]);
                }
                if (NearBuffer.Count <= perArea)
                    continue;

                // This sorts by squared distance from this player, largest first, so RemoveExtras
                // takes from the front. For example, 45 nearby with a cap of 40 removes the 5
                // furthest.
                NearBuffer.Sort((a, b) =>
                    (b.GetPosition() - player).sqrMagnitude.CompareTo((a.GetPosition() - player).sqrMagnitude));
                // NearBuffer is a separate list, so RemoveExtras also drops each destroyed ZDO
                // from raid. Without that, a later player or the server-wide pass could destroy it
                // again.
                RemoveExtras(NearBuffer, NearBuffer.Count - perArea, raid,
                    $"within {radius} m of a player (cap {perArea})");
            }
        }

        // This runs for ServerWide and Both, on whatever the per-area pass left.
        if (scope != ModConfig.CapScopeMode.PerPlayerArea)
        {
            int max = Mathf.Max(0, ModConfig.MaxActiveMonsters.Value);
            if (raid.Count > max)
            {
                // Creatures are ordered furthest from their nearest player first. With no players
                // every key is float.MaxValue, so the order among them is arbitrary.
                raid.Sort((a, b) =>
                    NearestPlayerSqrDistance(b.GetPosition(), players).CompareTo(NearestPlayerSqrDistance(a.GetPosition(), players)));
                RemoveExtras(raid, raid.Count - max, raid, $"on the server (cap {max})");
            }
        }
    }

    /// <summary>
    /// Destroys the first 'extra' entries of 'ordered', which must already be sorted furthest
    /// first. When ordered is raid itself, the removed prefix is cut once after the loop, because
    /// removing inside the loop would shift the indices being walked.
    /// </summary>
    private static void RemoveExtras(List<ZDO> ordered, int extra, List<ZDO> raid, string where)
    {
        if (ModConfig.LogCapEvents.Value)
            Plugin.Log.LogInfo($"Raid creature cap hit: {ordered.Count} raid creatures {where}.");

        // RemoveExtras only tests for 0, so every other CapBehavior value removes.
        if (ModConfig.CapBehavior.Value == 0)
            return;

        long session = ZDOMan.GetSessionID();
        int removed = 0;
        // The second bound stops an extra larger than the list from running past its end.
        for (int i = 0; i < extra && i < ordered.Count; i++)
        {
            var zdo = ordered[i];
            zdo.SetOwner(session);
            // Dropped from Tracked so RaidZdos never looks the id up again.
            Tracked.Remove(zdo.m_uid);
            ZDOMan.instance.DestroyZDO(zdo);
            if (!ReferenceEquals(ordered, raid))
                raid.Remove(zdo);
            removed++;
        }
        if (ReferenceEquals(ordered, raid))
            raid.RemoveRange(0, removed);

        if (ModConfig.LogCapEvents.Value)
            Plugin.Log.LogInfo($"Removed {removed} raid creatures, furthest first.");
    }

    /// <summary>
    /// Raid creatures this server is holding, from the tracked set. O(raid size), no allocation
    /// once the buffers are warm.
    ///
    /// The set can go stale: the creature may have been tamed, someone may have scrubbed the role
    /// from the ZDO directly, or the ZDO may have been freed. Each stale entry gets dropped. If no
    /// scan has run yet or the set is empty, a full world scan rebuilds it, because freed objects
    /// are not on the per-creature path and would otherwise leave the set silently stuck at zero.
    /// </summary>
    private static List<ZDO> RaidZdos()
    {
        RefreshFilterCache();
        RaidBuffer.Clear();
        DeadIds.Clear();

        // ScanWorld fills RaidBuffer itself, so its result is returned directly without the
        // stale-entry pass.
        if (!_didWorldScan || Tracked.Count == 0)
        {
            ScanWorld();
            _didWorldScan = true;
            return RaidBuffer;
        }

        // Stale ids are collected in DeadIds and removed after the loop, because a HashSet cannot
        // change while it is enumerated.
        foreach (var uid in Tracked)
        {
            var zdo = ZDOMan.instance.GetZDO(uid);
            if (zdo == null)
            {
                DeadIds.Add(uid);
                continue;
            }

            // These are the same three tests as ScanWorld, so both paths agree on what counts.
            if (!IsCountable(zdo.GetPrefab()) || !zdo.GetBool(ZDOVars.s_eventCreature) || zdo.GetBool(ZDOVars.s_tamed))
            {
                // Still a valid ZDO but not one of ours anymore (creature tamed, filter change, role stripped by hand).
                DeadIds.Add(uid);
                continue;
            }

            RaidBuffer.Add(zdo);
        }

        for (int i = 0; i < DeadIds.Count; i++)
            Tracked.Remove(DeadIds[i]);

        return RaidBuffer;
    }

    /// <summary>
    /// Rebuilds the tracked set from every ZDO the server holds. Runs the first time a count is
    /// needed and whenever the tracked set is empty.
    /// </summary>
    private static void ScanWorld()
    {
        // Cleared first so ids whose ZDOs no longer exist do not survive the rebuild.
        Tracked.Clear();
        foreach (var kvp in ZDOMan.instance.m_objectsByID)
        {
            var zdo = kvp.Value;
            if (zdo == null) continue;
            if (!IsCountable(zdo.GetPrefab())) continue;
            if (!zdo.GetBool(ZDOVars.s_eventCreature)) continue;
            if (zdo.GetBool(ZDOVars.s_tamed)) continue;
            Tracked.Add(zdo.m_uid);
            RaidBuffer.Add(zdo);
        }
    }

    /// <summary>
    /// True for prefabs with a MonsterAI and not a boss and not filtered out. Cached per prefab
    /// hash so the common path is one dictionary lookup per tracked id.
    ///
    /// The cache is cleared whenever the whitelist or blacklist string changes.
    /// </summary>
    private static bool IsCountable(int prefabHash)
    {
        // False is cached too, so a prefab that does not count is looked up only once per filter
        // setting.
        if (CountablePrefabs.TryGetValue(prefabHash, out var known))
            return known;

        bool countable = false;
        // With no ZNetScene the prefab counts as not countable, and that false stays cached until
        // the filter strings change.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
        if (prefab != null)
        {
            var monsterAi = prefab.GetComponent<MonsterAI>();
            if (monsterAi != null)
            {
                var character = prefab.GetComponent<Character>();
                countable = character != null && !character.m_boss && CreatureRules.PassesFilter(character);
            }
        }
        CountablePrefabs[prefabHash] = countable;
        return countable;
    }

    private static string _filterKey;
    private static bool _didWorldScan;

    private static void RefreshFilterCache()
    {
        // The joined key changes when either list changes. For example, whitelist "A" and
        // blacklist "B" give "A|B".
        string key = ModConfig.CreatureWhitelist.Value + "|" + ModConfig.CreatureBlacklist.Value;
        if (key != _filterKey)
        {
            _filterKey = key;
            CountablePrefabs.Clear();
        }
    }

    /// <summary>
    /// Where the players are: every ready peer's reference position (the same point the game
    /// uses for spawn distances), plus the local player when there is one.
    /// </summary>
    private static List<Vector3> PlayerPositions()
    {
        PlayerBuffer.Clear();

        // Only ready peers count, so players still connecting do not anchor an area.
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (peer != null && peer.IsReady())
                PlayerBuffer.Add(peer.m_refPos);
        }

        // A dedicated server has no local player, so only peers count there.
        if (Player.m_localPlayer != null)
            PlayerBuffer.Add(Player.m_localPlayer.transform.position);

        return PlayerBuffer;
    }

    /// <summary>
    /// Returns the squared distance to the closest player, or float.MaxValue for an empty list. It
    /// is only used for ordering, so no root is taken.
    /// </summary>
    private static float NearestPlayerSqrDistance(Vector3 position, List<Vector3> players)
    {
        float best = float.MaxValue;
        for (int i = 0; i < players.Count; i++)
        {
            float d = (players[i] - position).sqrMagnitude;
            if (d < best) best = d;
        }
        return best;
    }

    /// <summary>
    /// Removes enemies currently loaded. Bosses only when includeBosses is set.
    /// </summary>
    internal static int Clear(bool eventOnly, bool includeBosses, string prefabFilter)
    {
        // Works on loaded characters, not ZDOs, and returns how many were destroyed. Tamed and
        // non-enemy characters are always skipped.
        int removed = 0;
        // The list is copied first because destroying characters can change the collection while
        // it is walked.
        var snapshot = new List<Character>(Character.GetAllCharacters());
        foreach (var character in snapshot)
        {
            if (!CreatureRules.IsEnemy(character) || character.IsTamed())
                continue;
            if (!includeBosses && character.IsBoss())
                continue;
            // A null or empty filter matches every prefab. Otherwise the name without "(Clone)"
            // must match, ignoring case.
            if (!string.IsNullOrEmpty(prefabFilter) &&
                !CreatureRules.PrefabName(character).Equals(prefabFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            if (eventOnly)
            {
                var monster = character.GetComponent<MonsterAI>();
                if (monster == null || !monster.IsEventCreature())
                    continue;
            }

            var nview = character.GetComponent<ZNetView>();
            // Characters without a valid network view are left in place and not counted.
            if (nview != null && nview.IsValid())
            {
                nview.Destroy();
                removed++;
            }
        }
        return removed;
    }
}
