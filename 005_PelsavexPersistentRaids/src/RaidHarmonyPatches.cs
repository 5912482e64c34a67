/*
 * Harmony patches on the game's AI that route decisions through CreatureRules. A prefix that
 * returns false skips the original method, and one with ref __result also supplies its return
 * value; postfixes run after the original. Together they stop far-despawn for persisted creatures
 * and keep raid creatures alerted and hunting instead of fleeing. They also reapply the fight
 * settings after every AI update and when a creature wakes or is flagged as an event creature.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.PersistentRaids
{
    [HarmonyPatch(typeof(BaseAI), "MoveAwayAndDespawn", new[] { typeof(float), typeof(bool) })]
    internal static class PatchMoveAwayAndDespawn
    {
        // Skips the despawn entirely for anything ShouldPersist accepts, bosses included.
        private static bool Prefix(BaseAI __instance)
        {
            if (__instance.m_character != null &&
                CreatureRules.ShouldPersist(__instance.m_character, __instance as MonsterAI))
            {
                CreatureRules.DebugLog("Blocked MoveAwayAndDespawn " + __instance.m_character.name);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "HuntPlayer")]
    internal static class PatchMonsterHuntPlayer
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // Creatures outside the rules run the original HuntPlayer.
            if (!CreatureRules.ShouldKeepHunt(__instance))
                return true;

            // Daytime despawn creatures are left to vanilla unless night monsters are kept.
            if (__instance.DespawnInDay() && EnvMan.IsDay() && !ModConfig.NeverDespawnNightMonsters.Value)
                return true;

            // Reports hunting as on without running the original.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "SetAlerted")]
    internal static class PatchSetAlerted
    {
        private static bool Prefix(BaseAI __instance, bool alert)
        {
            // Only attempts to turn alert off are blocked; true passes through.
            if (!alert && CreatureRules.ShouldKeepHunt(__instance))
                return false;

            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "SetHuntPlayer")]
    internal static class PatchSetHuntPlayer
    {
        private static bool Prefix(BaseAI __instance, bool hunt)
        {
            // Only attempts to stop hunting are blocked; true passes through.
            if (!hunt && CreatureRules.ShouldKeepHunt(__instance))
                return false;

            return true;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) })]
    internal static class PatchFlee
    {
        private static bool Prefix(BaseAI __instance, ref bool __result)
        {
            // The original is skipped and false is returned for any creature ShouldKeepHunt
            // accepts.
            if (CreatureRules.ShouldKeepHunt(__instance))
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class PatchMonsterUpdateAI
    {
        private static void Postfix(MonsterAI __instance)
        {
            // Runs after each update, so fight settings changed during UpdateAI are put back.
            if (!CreatureRules.ShouldKeepHunt(__instance))
                return;
            CreatureRules.EnforceFightAi(__instance);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class PatchMonsterAwake
    {
        private static void Postfix(MonsterAI __instance)
        {
            // Each step checks its own conditions. The marker in ApplyRaidChase keeps ranges from
            // being scaled twice across this patch and the SetEventCreature one.
            CreatureRules.ApplyRaidChase(__instance);
            CreatureRules.ApplyPersistence(__instance);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetEventCreature")]
    internal static class PatchSetEventCreature
    {
        private static void Postfix(MonsterAI __instance)
        {
            // Runs the same steps when SetEventCreature is called, so a creature flagged at that
            // point is covered as well.
            CreatureRules.ApplyRaidChase(__instance);
            CreatureRules.ApplyPersistence(__instance);
        }
    }

    /// <summary>
    /// Keeps raid creatures from being set to despawn in daytime when
    /// NeverDespawnNightMonsters is on.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "SetDespawnInDay")]
    internal static class PatchSetDespawnInDay
    {
        private static bool Prefix(MonsterAI __instance, ref bool despawn)
        {
            // Rewrites the argument and returns true, so the original still runs but with despawn
            // false.
            if (despawn && CreatureRules.RulesActive() && ModConfig.NeverDespawnNightMonsters.Value &&
                CreatureRules.IsRaidCreature(__instance) && CreatureRules.PassesFilter(__instance.m_character))
                despawn = false;

            return true;
        }
    }
}
