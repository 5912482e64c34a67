/*
 * Harmony hooks that keep event creatures fighting and alive and feed the cap's tracked set.
 * Prefixes that return false skip the game's method, and they set __result first where the method
 * returns a value. Most gates read m_eventCreature before making the costlier ShouldKeepHunt or
 * ShouldPersist call.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.PersistentRaids;

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveAwayAndDespawn),
    new[] { typeof(float), typeof(bool) })]
internal static class PatchMoveAwayAndDespawn
{
    private static bool Prefix(BaseAI __instance)
    {
        var monster = __instance as MonsterAI;
        // Non-boss MonsterAI creatures that are not event creatures leave at once. A BaseAI that
        // is not a MonsterAI falls through with a null monster, so it is kept only if it is a boss
        // and NeverDespawnBosses is on.
        if (monster != null && !monster.m_eventCreature &&
            (__instance.m_character == null || !__instance.m_character.IsBoss()))
            return true;

        if (__instance.m_character != null &&
            CreatureRules.ShouldPersist(__instance.m_character, monster))
        {
            CreatureRules.DebugLog($"Blocked MoveAwayAndDespawn {__instance.m_character.name}");
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.HuntPlayer))]
internal static class PatchMonsterHuntPlayer
{
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        if (!__instance.m_eventCreature || !CreatureRules.ShouldKeepHunt(__instance))
            return true;

        // Day-despawning creatures fall back to vanilla in daytime unless the
        // night-despawn rule is on.
        if (__instance.DespawnInDay() && EnvMan.IsDay() && !ModConfig.NeverDespawnNightMonsters.Value)
            return true;

        // Forces HuntPlayer to answer true whatever the creature's own hunt flag holds.
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetAlerted))]
internal static class PatchSetAlerted
{
    private static bool Prefix(BaseAI __instance, bool alert)
    {
        // Only the call that turns alert off is blocked. Setting it to true still runs, so
        // EnforceFightAi can raise it.
        if (!alert && __instance is MonsterAI monster && monster.m_eventCreature &&
            CreatureRules.ShouldKeepHunt(__instance))
            return false;
        return true;
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetHuntPlayer))]
internal static class PatchSetHuntPlayer
{
    private static bool Prefix(BaseAI __instance, bool hunt)
    {
        if (!hunt && __instance is MonsterAI monster && monster.m_eventCreature &&
            CreatureRules.ShouldKeepHunt(__instance))
            return false;
        return true;
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Flee),
    new[] { typeof(float), typeof(Vector3) })]
internal static class PatchFlee
{
    private static bool Prefix(BaseAI __instance, ref bool __result)
    {
        if (__instance is MonsterAI monster && monster.m_eventCreature && CreatureRules.ShouldKeepHunt(__instance))
        {
            // Reports false and skips the game's flee step while ShouldKeepHunt holds.
            __result = false;
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class PatchMonsterUpdateAI
{
    private static void Postfix(MonsterAI __instance)
    {
        // Runs after every AI update. EnforceFightAi returns without writing when the fight fields
        // are already set, so the usual case costs only reads.
        if (!__instance.m_eventCreature || !CreatureRules.ShouldKeepHunt(__instance))
            return;
        CreatureRules.EnforceFightAi(__instance);
    }
}

[HarmonyPatch(typeof(MonsterAI), "Awake")]
internal static class PatchMonsterAwake
{
    private static void Postfix(MonsterAI __instance)
    {
        // Bosses get persistence only, with no chase boost and no fight forcing.
        if (__instance.m_character != null && __instance.m_character.IsBoss())
        {
            CreatureRules.ApplyPersistence(__instance);
            return;
        }
        if (!__instance.IsEventCreature())
            return;
        CreatureRules.ApplyRaidChase(__instance);
        CreatureRules.ApplyPersistence(__instance);
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetEventCreature))]
internal static class PatchSetEventCreature
{
    private static void Postfix(MonsterAI __instance)
    {
        // The RaidChaseApplied marker stops this call and the one in Awake from multiplying ranges
        // twice for the same creature.
        CreatureRules.ApplyRaidChase(__instance);
        CreatureRules.ApplyPersistence(__instance);

        // Tracks the ZDO even when ApplyPersistence returned early, so the cap still counts raid
        // creatures while the never-despawn rules are off.
        var nview = __instance.m_nview;
        if (nview != null && nview.IsValid())
            CapService.Track(nview.GetZDO());
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetDespawnInDay))]
internal static class PatchSetDespawnInDay
{
    private static bool Prefix(MonsterAI __instance, ref bool despawn)
    {
        // Rewrites the argument instead of skipping, so the game's setter still runs but stores
        // false.
        if (despawn && __instance.m_eventCreature && CreatureRules.RulesActive() &&
            ModConfig.NeverDespawnNightMonsters.Value &&
            CreatureRules.PassesFilter(__instance.m_character))
            despawn = false;
        return true;
    }
}
