/*
 * Decides when tamed creatures aboard a ship must stay there, and enforces it through prefixes on
 * the AI updates, BaseAI.MoveTo and Character.Jump. ShouldKeepOnDeck is the shared test. It passes
 * only with the config switch on, no plank crossing, a tamed non-player with no rider standing on
 * a ship, and one of three cases: docked, no follow target, or a target that is also aboard.
 * ShouldFreezeOnDeck narrows this, letting tames that follow someone aboard keep walking while
 * MoveTo still blocks steps off the deck. All ship detection goes through GetShip.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SteadySail;

// Keeps tames on a ship's deck: no wandering off and no jumping overboard.
internal static class TameDeck
{
    internal static bool ShouldKeepOnDeck(BaseAI ai)
    {
        if (!Plugin.KeepTamesOnShip.Value || ai == null) return false;

        Character ch = ai.m_character;

        if (TameShipXfer.BlocksHold(ch)) return false;         // crossing the plank: go land
        if (ch == null || !ch.IsTamed() || ch.IsPlayer()) return false;

        Tameable tame = ai.m_tamable;
        if (tame != null && tame.HaveRider()) return false;    // riding is riding

        if (!OnShip(ch)) return false;

        // Docked for a transfer: stay aboard.
        if (TameShipXfer.IsDocked(ch)) return true;

        GameObject target = TameFollow.GetTarget(ai);
        // No follow target means the tame is idling aboard, so it is kept.
        if (target == null) return true;

        Character c = target.GetComponent<Character>();
        // A target without a Character component, or one off the ship, releases the tame so it can
        // follow ashore.
        return c != null && OnShip(c);                  // following someone off the ship: let it go
    }

    internal static bool ShouldFreezeOnDeck(BaseAI ai)
    {
        if (!ShouldKeepOnDeck(ai)) return false;

        // Following someone on a ship while aboard itself: let it walk with them.
        GameObject target = TameFollow.GetTarget(ai);
        if (target != null)
        {
            Character c = target.GetComponent<Character>();
            // A docked tame passes ShouldKeepOnDeck whatever its target, so this rechecks that
            // both are aboard before letting it move.
            if (c != null && OnShip(c) && OnShip(ai.m_character)) return false;
        }

        // Otherwise hold it in place.
        return true;
    }

    internal static bool OnShip(Character ch) => GetShip(ch) != null;

    // Own ship first, then the local ship, then the closest ship within range.
    internal static Ship FindNearby(Character ch, float range)
    {
        if (ch == null) return null;
        Ship own = GetShip(ch);
        if (own != null) return own;

        // The local ship wins over closer ships as long as it is within range.
        Ship localShip = Ship.GetLocalShip();
        if (localShip != null && HorizDist(ch.transform.position, localShip) <= range)
            return localShip;

        Ship[] all = Object.FindObjectsOfType<Ship>();
        Ship best = null;
        // bestDist starts at range, so only ships within range qualify, and each match tightens
        // it; e.g. range 10 with ships at 7 then 4 ends on the one at 4. On equal distance the
        // later ship wins.
        float bestDist = range;
        for (int i = 0; i < all.Length; i++)
        {
            Ship s = all[i];
            if (s == null) continue;
            float d = HorizDist(ch.transform.position, s);
            if (d > bestDist) continue;
            best = s;
            bestDist = d;
        }

        return best;
    }

    private static float HorizDist(Vector3 pos, Ship ship)
    {
        if (ship.m_floatCollider != null)
        {
            // Distance is measured flat to the float collider's nearest point, so a position
            // inside its footprint gives 0; without that collider it falls back to the ship's
            // origin.
            Vector3 near = ship.m_floatCollider.ClosestPoint(pos);
            near.y = pos.y;
            return Vector3.Distance(pos, near);
        }

        Vector3 p = pos;
        p.y = ship.transform.position.y;
        return Vector3.Distance(p, ship.transform.position);
    }

    internal static Ship GetShip(Character ch)
    {
        if (ch == null) return null;
        // Sources are tried in order: what the character stands on, its last ground collider and
        // body, the local ship for a player aboard, then a raycast.
        Ship s = ch.GetStandingOnShip();
        if (s != null) return s;
        s = Hull.Find(ch.m_lastGroundCollider);
        if (s != null) return s;
        s = Hull.Find(ch.m_lastGroundBody);
        if (s != null) return s;

        if (ch is Player pl)
        {
            s = Ship.GetLocalShip();
            if (s != null && s.IsPlayerInBoat(pl)) return s;
        }

        return ShipUnderFeet(ch);
    }

    internal static Ship ShipUnderFeet(Character ch)
    {
        // The ray starts 0.2 above the character so a deck at foot level is still hit, reaches 8
        // down, uses all layers and ignores triggers.
        if (Physics.Raycast(ch.transform.position + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 8f, ~0, QueryTriggerInteraction.Ignore))
        {
            Ship s = Hull.Find(hit.collider);
            if (s != null) return s;
        }

        return null;
    }

    // Stop, calm down and reset the patrol point.
    internal static void Freeze(BaseAI ai)
    {
        // Called on every update while frozen, so it keeps the creature stopped, calm and walking;
        // a MonsterAI also gets its patrol point reset.
        ai.StopMoving();
        ai.SetAlerted(false);
        Character ch = ai.m_character;
        if (ch != null) ch.SetRun(false);
        if (ai is MonsterAI mon) mon.SetPatrolPoint();
    }
}

// Tamed monsters held on deck skip their AI update.
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class MonsterStayOnShip
{
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        if (!TameDeck.ShouldFreezeOnDeck(__instance)) return true;
        TameDeck.Freeze(__instance);
        // Skipping the original still lets the postfix run, so the plank transfer keeps ticking
        // for frozen monsters.
        __result = true;
        return false;
    }

    // The plank transfer runs after UpdateAI.
    private static void Postfix(MonsterAI __instance) => TameShipXfer.Tick(__instance);
}

[HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
internal static class AnimalStayOnShip
{
    private static bool Prefix(AnimalAI __instance, float dt, ref bool __result)
    {
        if (TameDeck.ShouldFreezeOnDeck(__instance))
        {
            TameDeck.Freeze(__instance);
            __result = true;
            return false;
        }

        // An animal that isn't frozen first goes to TameFollow.TickAnimal; when that returns true,
        // the original AnimalAI update is skipped for this frame.
        if (TameFollow.TickAnimal(__instance, dt))
        {
            __result = true;
            return false;
        }

        return true;
    }

    private static void Postfix(AnimalAI __instance) => TameShipXfer.Tick(__instance);
}

// Blocks moves of deck-held tames when neither the target nor the step towards it is on deck.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
internal static class NoWalkOffShip
{
    private static bool Prefix(BaseAI __instance, Vector3 point, ref bool __result)
    {
        Character ch = __instance.m_character;
        if (!TameDeck.ShouldKeepOnDeck(__instance) || ch == null) return true;

        Ship ship = TameDeck.GetShip(ch);
        if (ship == null) return true;

        // Allowed if the target or the point 40% of the way there is on deck.
        if (OnDeck(ship, point) || OnDeck(ship, Vector3.Lerp(ch.transform.position, point, 0.4f))) return true;

        __instance.StopMoving();
        __result = true;
        return false;
    }

    private static bool OnDeck(Ship ship, Vector3 pos)
    {
        if (ship.m_floatCollider != null)
        {
            Vector3 near = ship.m_floatCollider.ClosestPoint(pos);
            near.y = pos.y;
            // A point more than 0.35 flat from the hull footprint counts as off deck without a
            // raycast.
            if (Vector3.Distance(pos, near) > 0.35f) return false; // clearly in the water: stop
        }

        // The ray runs along the ship's own up axis from 4 above the point, 10 long, so a tilted
        // hull is still hit; the first solid hit must belong to this same ship.
        if (!Physics.Raycast(pos + ship.transform.up * 4f, -ship.transform.up, out RaycastHit hit, 10f, ~0, QueryTriggerInteraction.Ignore)) return false;
        return Hull.Find(hit.collider) == ship;
    }
}

// Tames held on deck do not jump.
[HarmonyPatch(typeof(Character), nameof(Character.Jump), new[] { typeof(bool) })]
internal static class NoJumpOffShip
{
    private static bool Prefix(Character __instance)
    {
        if (__instance.IsPlayer()) return true;
        // A character without a base AI passes null, which ShouldKeepOnDeck treats as false, so it
        // jumps normally.
        if (!TameDeck.ShouldKeepOnDeck(__instance.GetBaseAI())) return true;

        // Returning false drops the jump entirely rather than shortening it.
        return false;
    }
}
