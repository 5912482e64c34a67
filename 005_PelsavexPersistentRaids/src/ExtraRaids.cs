/*
 * Lets several raids run at once on the server by patching the event system with Harmony. When
 * rules are active and multiple raids are allowed, starting a new event first moves the current
 * one into the shared Stashed list instead of replacing it. After each server FixedUpdate, the
 * timeout tracker ticks and every stashed raid is updated on its own; once its update reports it
 * finished, OnStop runs and the entry is dropped. Setting an event applies the optional duration
 * override and tells the timeout tracker about it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.PersistentRaids
{
    internal static class ExtraRaids
    {
        /// <summary>
        /// Raids moved out of the event system's single slot; entries leave through Tick when
        /// finished or null, or all at once through StopAll.
        /// </summary>
        internal static readonly List<RandomEvent> Stashed = new List<RandomEvent>();

        internal static void StashCurrent(RandEventSystem system)
        {
            if (system.m_randomEvent == null)
                return;

            Stashed.Add(system.m_randomEvent);
            CreatureRules.DebugLog($"Stashed raid {system.m_randomEvent.m_name} extras={Stashed.Count}");
            // Clearing the slot leaves it free for the event being started, so the stashed raid
            // stays alive only through the list.
            system.m_randomEvent = null;
        }

        internal static void StopAll(RandEventSystem system)
        {
            Stashed.Clear();
            RaidEventTimeout.Reset();

            if (system != null)
                system.ResetRandomEvent();
        }

        internal static void ApplyDurationOverride(RandomEvent ev)
        {
            if (ev == null || !ModConfig.OverrideRaidDurations.Value)
                return;

            // Clamped to at least one second, so a setting of 0 or -5 becomes 1.
            float duration = Mathf.Max(1f, ModConfig.OverrideDurationSeconds.Value);
            CreatureRules.DebugLog($"Duration override {ev.m_name} {ev.m_duration} -> {duration}");
            ev.m_duration = duration;
        }

        internal static void Tick(RandEventSystem system, float dt)
        {
            bool keepSpawning = ModConfig.ContinueSpawningWithoutPlayers.Value
                                && CreatureRules.RulesActive();

            // Iterates backwards so that RemoveAt does not shift entries not yet visited.
            for (int i = Stashed.Count - 1; i >= 0; i--)
            {
                RandomEvent ev = Stashed[i];
                if (ev == null)
                {
                    Stashed.RemoveAt(i);
                    continue;
                }

                // With keepSpawning set, each stashed raid updates as if a player were present
                // even when its area is empty.
                bool playerNearby = system.IsAnyPlayerInEventArea(ev) || keepSpawning;
                if (ev.Update(true, true, playerNearby, dt))
                {
                    ev.OnStop();
                    Stashed.RemoveAt(i);
                    CreatureRules.DebugLog($"Extra raid ended {ev.m_name}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.StartRandomEvent))]
    internal static class PatchStartRandomEvent
    {
        private static void Prefix(RandEventSystem __instance)
        {
            if (!CreatureRules.RulesActive() || !ModConfig.AllowMultipleRaids.Value)
                return;

            if (__instance.m_randomEvent != null)
                ExtraRaids.StashCurrent(__instance);
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
    internal static class PatchSetRandomEvent
    {
        private static void Postfix(RandEventSystem __instance)
        {
            if (!CreatureRules.RulesActive())
                return;

            ExtraRaids.ApplyDurationOverride(__instance.m_randomEvent);
            RaidEventTimeout.OnEventSet(__instance.m_randomEvent);
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "FixedUpdate")]
    internal static class PatchEventFixedUpdate
    {
        private static void Postfix(RandEventSystem __instance)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            RaidEventTimeout.Tick(__instance);

            // Parked raids keep running to their end after AllowMultipleRaids is turned off; the
            // switch only stops new ones from being parked.
            if (ExtraRaids.Stashed.Count == 0)
                return;

            ExtraRaids.Tick(__instance, Time.fixedDeltaTime);
        }
    }

    [HarmonyPatch(typeof(RandomEvent), nameof(RandomEvent.Update), new[] { typeof(bool), typeof(bool), typeof(bool), typeof(float) })]
    internal static class PatchRandomEventUpdate
    {
        private static void Prefix(ref bool playerInArea)
        {
            if (!CreatureRules.RulesActive() || !ModConfig.ContinueSpawningWithoutPlayers.Value)
                return;

            // Overwrites the argument before the original runs, so the main event and stashed
            // raids alike update as if a player were in the area.
            playerInArea = true;
        }
    }
}
