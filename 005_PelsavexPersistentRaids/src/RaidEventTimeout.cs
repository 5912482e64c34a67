/*
 * Ends the active random event once players have stayed out of its circle too long, or once it has
 * run past a wall-clock limit. State is three statics: when the event was first seen, when a
 * player was last inside it, and the tracked event name. Tick restarts both timers when the event
 * name changes. It then checks the wall-clock limit, and after that refreshes or tests the
 * no-player limit. EndEvent clears the tracking before asking the system to reset.
 */
using UnityEngine;

namespace Pelsavex.PersistentRaids
{
    /// <summary>
    /// Ends a random event after N real minutes with no players in the event circle,
    /// or after a maximum wall-clock time, so Custom Raids can roll again.
    /// </summary>
    internal static class RaidEventTimeout
    {
        private static float _raidStartedAt;
        private static float _lastPlayerInAreaAt;
        private static string _trackedName;

        /// <summary>
        /// Clearing the name is enough: the next event is treated as new and its timers are set
        /// then.
        /// </summary>
        internal static void Reset()
        {
            _trackedName = null;
        }

        internal static void OnEventSet(RandomEvent ev)
        {
            if (ev == null)
            {
                Reset();
                return;
            }

            // Both timers start together, so the no-player limit counts from when the event was
            // first seen.
            _raidStartedAt = Time.time;
            _lastPlayerInAreaAt = Time.time;
            _trackedName = ev.m_name;
        }

        internal static void Tick(RandEventSystem system)
        {
            if (!CreatureRules.RulesActive() || system == null)
                return;

            RandomEvent ev = system.m_randomEvent;
            if (ev == null)
            {
                Reset();
                return;
            }

            float inactiveMinutes = ModConfig.EndEventAfterNoPlayersInAreaMinutes.Value;
            float wallMinutes = ModConfig.MaxRaidWallClockMinutes.Value;
            // With both limits off, nothing is tracked or ended.
            if (inactiveMinutes <= 0f && wallMinutes <= 0f)
                return;

            // A different event name restarts both timers before any limit is tested.
            if (_trackedName != ev.m_name)
                OnEventSet(ev);

            float now = Time.time;
            // Checked before player presence, so it fires even with players inside. Example: 90
            // minutes ends the event 5400 s after it was first seen.
            if (wallMinutes > 0f && now - _raidStartedAt >= wallMinutes * 60f)
            {
                EndEvent(system, ev, "wall-clock max " + wallMinutes + " min");
                return;
            }

            if (IsAnyPlayerInEventArea(ev))
            {
                _lastPlayerInAreaAt = now;
                return;
            }

            // Example: 25 minutes ends the event 1500 s after a player was last inside.
            if (inactiveMinutes > 0f && now - _lastPlayerInAreaAt >= inactiveMinutes * 60f)
                EndEvent(system, ev, "no players in event area for " + inactiveMinutes + " min");
        }

        /// <summary>
        /// X/Z radius test of every character ZDO against the event circle,
        /// ignoring positions above 3000 m.
        /// </summary>
        private static bool IsAnyPlayerInEventArea(RandomEvent ev)
        {
            if (ZNet.instance == null || ev == null)
                return false;

            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                Vector3 pos = zdo.GetPosition();
                if (pos.y > 3000f)
                    continue;

                float dx = pos.x - ev.m_pos.x;
                float dz = pos.z - ev.m_pos.z;
                // Uses a strict less-than on the squared horizontal distance. Example: range 96
                // with offsets 60 and 70 gives 8500 < 9216, which is inside.
                if (dx * dx + dz * dz < ev.m_eventRange * ev.m_eventRange)
                    return true;
            }

            return false;
        }

        private static void EndEvent(RandEventSystem system, RandomEvent ev, string reason)
        {
            Plugin.Log.LogInfo("PersistentRaids: ending raid '" + ev.m_name + "' (" + reason + ")");
            CreatureRules.DebugLog("Raid timeout " + ev.m_name + ": " + reason);
            // Reset runs first so the next Tick starts fresh timers for whatever event follows.
            Reset();
            // Ends the current event. Creatures remain.
            system.ResetRandomEvent();
        }
    }
}
