/*
 * Keeps tames in stay mode close to their post. Every patch below first calls IsStay and returns
 * to normal behaviour when it is false. IsStay needs the feature switched on, a tamed non-player,
 * no TameShipXfer.BlocksHold, no rider and no follow target. The anchor is the patrol point, or
 * the current position if there is none. Setting a patrol point or clearing the follow target
 * halts and calms the tame. Each AI update drops targets beyond the leash. Random wander is
 * replaced by short hops around the anchor. MoveTo refuses points outside the range and paths far
 * longer than the straight line.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SteadySail;

// Stay = walk-about without hunting.
internal static class TameStay
{
    internal static bool IsStay(BaseAI ai)
    {
        if (Plugin.StayNearby == null || !Plugin.StayNearby.Value || ai == null) return false;
        var c = ai.m_character;
        if (c == null || !c.IsTamed() || c.IsPlayer()) return false;
        if (TameShipXfer.BlocksHold(c)) return false;
        var tame = ai.m_tamable;
        if (tame != null && tame.HaveRider()) return false;
        return TameFollow.GetTarget(ai) == null;
    }

    internal static float Range()
    {
        var cfg = Plugin.StayWanderRange;
        // A missing setting gives 3.5, and values below 1.5 are raised, so 0.5 becomes 1.5.
        return cfg == null ? 3.5f : Mathf.Max(1.5f, cfg.Value);
    }

    internal static Vector3 Anchor(BaseAI ai)
    {
        // Without a patrol point the anchor is wherever the tame stands, so it moves along with
        // it.
        if (ai.GetPatrolPoint(out var p)) return p;
        return ai.transform.position;
    }

    internal static float DistXZ(Vector3 a, Vector3 b)
    {
        // a is a copy, so taking b's height makes this a horizontal distance that ignores slopes
        // and decks.
        a.y = b.y;
        return Vector3.Distance(a, b);
    }

    internal static void SnapToStay(BaseAI ai)
    {
        if (ai == null || !IsStay(ai)) return;
        ai.StopMoving();
        ai.ResetRandomMovement();
        ai.SetAlerted(false);
    }

    internal static void DropFarTargets(MonsterAI ai)
    {
        if (!IsStay(ai)) return;
        var anchor = Anchor(ai);
        // With the default range of 3.5 the leash is 4.9, which leaves slack beyond the wander
        // radius.
        var leash = Range() * 1.4f;
        if (ai.m_targetCreature != null
            && DistXZ(ai.m_targetCreature.transform.position, anchor) > leash)
            ai.m_targetCreature = null;
        if (ai.m_targetStatic != null
            && DistXZ(ai.m_targetStatic.transform.position, anchor) > leash)
            ai.m_targetStatic = null;
    }

    private static float PathLength(BaseAI ai)
    {
        // A missing or empty path counts as zero length, which BlocksLongWayOut never blocks.
        if (ai.m_path == null || ai.m_path.Count == 0) return 0f;
        // The first leg runs from the tame to the first waypoint, then each leg joins consecutive
        // waypoints.
        var total = DistXZ(ai.transform.position, ai.m_path[0]);
        for (var i = 1; i < ai.m_path.Count; i++)
            total += DistXZ(ai.m_path[i - 1], ai.m_path[i]);
        return total;
    }

    internal static bool BlocksLongWayOut(BaseAI ai, Vector3 dest)
    {
        if (!IsStay(ai)) return false;
        var anchor = Anchor(ai);
        if (DistXZ(dest, anchor) > Range()) return true;
        var crow = DistXZ(ai.transform.position, dest);
        var walk = PathLength(ai);
        // For a destination 2 away, walks up to 2*2.2+2.5 = 6.9 are allowed, and a 10 detour is
        // blocked. Walks of 0.5 or less always pass.
        return walk > 0.5f && walk > crow * 2.2f + 2.5f;
    }
}

/// <summary>
/// The empty type array selects the parameterless overload.
/// </summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetPatrolPoint), new System.Type[] { })]
internal static class StayResetOnPatrol
{
    [HarmonyPostfix]
    private static void Postfix(BaseAI __instance) => TameStay.SnapToStay(__instance);
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.SetPatrolPoint), new[] { typeof(Vector3) })]
internal static class StayResetOnPatrolPoint
{
    [HarmonyPostfix]
    private static void Postfix(BaseAI __instance) => TameStay.SnapToStay(__instance);
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetFollowTarget))]
internal static class StayResetOnUnfollow
{
    [HarmonyPostfix]
    private static void Postfix(MonsterAI __instance, GameObject go)
    {
        // A null target means following was just cleared.
        if (go == null)
            TameStay.SnapToStay(__instance);
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class StayDropHunt
{
    [HarmonyPrefix]
    private static void Prefix(MonsterAI __instance) => TameStay.DropFarTargets(__instance);
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.RandomMovement))]
internal static class StayTightWander
{
    [HarmonyPrefix]
    private static bool Prefix(BaseAI __instance, float dt, Vector3 centerPoint, bool snapToGround)
    {
        if (!TameStay.IsStay(__instance)) return true;

        var anchor = TameStay.Anchor(__instance);
        var range = TameStay.Range();

        if (__instance.m_randomMoveUpdateTimer <= 0f)
        {
            // A random whole-degree heading and a distance of 0.4 up to the range place the target
            // around the anchor, not around centerPoint.
            var dir = Quaternion.Euler(0f, Random.Range(0, 360), 0f) * Vector3.forward;
            __instance.m_randomMoveTarget = anchor + dir * Random.Range(0.4f, range);
            // If no solid height is found, the target keeps the anchor's height.
            if (snapToGround && ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(
                    __instance.m_randomMoveTarget, out var height, 1000))
                __instance.m_randomMoveTarget.y = height;
            __instance.m_reachedRandomMoveTarget = false;
            // Sets a delay of 2.5 to 5.5 for the timer checked above.
            __instance.m_randomMoveUpdateTimer = Random.Range(2.5f, 5.5f);
        }

        if (!__instance.m_reachedRandomMoveTarget)
        {
            if (__instance.MoveTo(dt, __instance.m_randomMoveTarget, 0.2f, false))
                __instance.m_reachedRandomMoveTarget = true;
        }
        else
        {
            __instance.StopMoving();
        }

        // Returning false skips the game's own RandomMovement.
        return false;
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
internal static class StayNoDashOut
{
    [HarmonyPrefix]
    private static bool Prefix(BaseAI __instance, Vector3 point, ref bool run, ref bool __result)
    {
        if (!TameStay.IsStay(__instance)) return true;
        // Stay tames always walk and never run.
        run = false;
        var anchor = TameStay.Anchor(__instance);
        // A point outside the range is refused outright, and the original MoveTo is skipped.
        if (TameStay.DistXZ(point, anchor) > TameStay.Range())
        {
            __instance.StopMoving();
            __instance.ResetRandomMovement();
            __result = true; // arrived — do not send them off
            return false;
        }
        return true;
    }

    [HarmonyPostfix]
    private static void Postfix(BaseAI __instance, Vector3 point, ref bool __result)
    {
        // This runs after the original MoveTo, so PathLength sees whatever path it left in m_path.
        if (!TameStay.BlocksLongWayOut(__instance, point)) return;
        __instance.StopMoving();
        __instance.ResetRandomMovement();
        // The cleared path leaves nothing for a later step to follow.
        __instance.m_path?.Clear();
        __result = true;
    }
}
