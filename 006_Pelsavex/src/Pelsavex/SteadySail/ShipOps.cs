/*
 * Decides when a hull counts as inverted, whether a user is in range, and how a ship is righted.
 * Righting runs on the owner of the ship's network object, either directly or through the RPC that
 * ShipStartPatch registers on every ship. AfterShipPhysics runs on the owner after each ship
 * physics step. It rights inverted hulls, damps tilting and adds torque toward upright when a hull
 * leans far. While the sail moves, and for a settle window afterwards, it damps spin that is not
 * about the hull's up axis and caps upward speed. The remaining patches add E-to-right at the helm
 * and on the hull, skip upside-down damage, and widen the check for which ship a character stands
 * on.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SteadySail
{
    internal static class ShipOps
    {
        /// <summary>
        /// transform.up.y is the cosine of the tilt from vertical. A value of 0.15 is about 81°, so
        /// a hull lying on its side counts as inverted, not only one fully upside down.
        /// </summary>
        internal const float InvertedUpY = 0.15f;

        internal static bool IsInverted(Ship ship)
        {
            return ship != null && ship.transform.up.y < InvertedUpY;
        }

        internal static bool InRange(Ship ship, Transform from)
        {
            if (ship == null || from == null) return false;
            // The range is never below 4 m, whatever the config says. It is measured to the ship's
            // origin, not to the nearest part of the hull.
            float max = Mathf.Max(4f, Plugin.FlipRange.Value);
            return Vector3.Distance(from.position, ship.transform.position) <= max;
        }

        internal static void RequestRight(Ship ship)
        {
            var nview = ship.m_nview;
            if (nview == null || !nview.IsValid()) return;
            // The owner rights the ship at once. Any other client sends the RPC, and the handler
            // acts only where the ship is owned.
            if (nview.IsOwner()) RightNow(ship);
            else nview.InvokeRPC(Plugin.RightShipRpc);
        }

        /// <summary>
        /// Keeps the heading, clears spin, horizontal drift and any downward speed, sets the hull
        /// level at the same yaw, and lifts it by 0.75 m. It also sets the sail speed to Stop.
        /// </summary>
        internal static void RightNow(Ship ship)
        {
            var rb = ship.m_body;
            if (rb == null) return;

            // The yaw is read before the rotation is replaced, because the new level rotation is
            // built from it.
            float yaw = ship.transform.eulerAngles.y;
            rb.angularVelocity = Vector3.zero;
            var vel = rb.linearVelocity;
            vel.x = 0f;
            vel.z = 0f;
            if (vel.y < 0f) vel.y = 0f;
            rb.linearVelocity = vel;
            rb.rotation = Quaternion.Euler(0f, yaw, 0f);
            rb.position += Vector3.up * 0.75f;
            ship.m_speed = Ship.Speed.Stop;
        }
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.Start))]
    internal static class ShipStartPatch
    {
        private static void Postfix(Ship __instance)
        {
            var nview = __instance.m_nview;
            // Ships without a ZDO are skipped, so they never get the handler.
            if (nview == null || nview.GetZDO() == null) return;
            nview.Register(Plugin.RightShipRpc, _ =>
            {
                // Ownership is checked again when the RPC arrives, so only the owner moves the
                // body.
                if (__instance.m_nview != null && __instance.m_nview.IsOwner())
                    ShipOps.RightNow(__instance);
            });
        }
    }

    // Runs after the ship physics step.
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    internal static class AfterShipPhysics
    {
        /// <summary>
        /// Maps a ship's instance id to the time when sail damping ends. Entries are removed once
        /// that time has passed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> UntilByShip = new(8);
        private const float RollKeep = 0.1f;
        private const float UprightBlendY = 0.55f;
        private const float RollAngVelKeep = 0.05f;
        private const float RightTorque = 8f;

        private static void Postfix(Ship __instance)
        {
            var rb = __instance.m_body;
            if (rb == null) return;
            var nview = __instance.m_nview;
            // A ship with no network view passes this check and is processed locally.
            if (nview != null && !nview.IsOwner()) return;

            float up = __instance.transform.up.y;
            // Auto-righting takes priority. The rest of the step is skipped, because the hull has
            // just been reset.
            if (Plugin.AutoRight.Value && up < ShipOps.InvertedUpY)
            {
                ShipOps.RightNow(__instance);
                return;
            }

            // A threshold of 0.55 is a tilt of about 57°. Spin about the hull's own up axis is
            // kept in full, and only 5% of the rest survives.
            if (up < UprightBlendY)
            {
                var w = rb.angularVelocity;
                var axis = __instance.transform.up;
                var yawSpin = axis * Vector3.Dot(w, axis);
                rb.angularVelocity = yawSpin + (w - yawSpin) * RollAngVelKeep;
                // The cross product of the hull's up axis and world up gives the axis that turns
                // the hull back toward level. At up = 0.3 the push is (1 − 0.3) × 8 = 5.6 as
                // acceleration.
                var corrective = Vector3.Cross(axis, Vector3.up);
                // When the hull is almost exactly upright or upside down, the cross product is
                // near zero and has no usable direction, so no torque is added.
                if (corrective.sqrMagnitude > 1e-4f)
                    rb.AddTorque(corrective.normalized * ((1f - up) * RightTorque), ForceMode.Acceleration);
            }

            if (!__instance.m_hasSail) return;

            int id = __instance.GetInstanceID();
            float now = Time.time;
            // While the sail is moving, the deadline is pushed forward on every step. With Settle
            // 0.4 and the sail stopping at t = 10.0, damping runs until 10.4. A ship whose sail
            // never moved has no entry and returns here.
            if (!__instance.m_sailWasInPosition)
                UntilByShip[id] = now + Plugin.Settle;
            else if (!UntilByShip.TryGetValue(id, out float until) || now > until)
            {
                UntilByShip.Remove(id);
                return;
            }

            var n = __instance.transform.up;
            var yawOnly = n * Vector3.Dot(rb.angularVelocity, n);
            // Keeps 10% of the spin that is not about the hull's up axis, a stronger cut than the
            // 5% used for tilted hulls above.
            rb.angularVelocity = yawOnly + (rb.angularVelocity - yawOnly) * RollKeep;

            var vel = rb.linearVelocity;
            float cap = Plugin.UpCap;
            // Only upward speed is capped. Falling speed is left alone.
            if (vel.y > cap) { vel.y = cap; rb.linearVelocity = vel; }
        }
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.UpdateUpsideDmg))]
    internal static class NoUpsideDownDamage
    {
        /// <summary>
        /// When the option is on, the vanilla method is skipped on every call. When it is off,
        /// vanilla runs.
        /// </summary>
        private static bool Prefix() => !Plugin.BlockUpsideDownDamage.Value;
    }

    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
    internal static class HelmHoverPatch
    {
        // Range does not change the tooltip; only press-while-inverted uses it.
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            if (!Plugin.RightWithUse.Value || !ShipOps.IsInverted(__instance.m_ship)) return;
            // While the hull is inverted, this replaces the helm's whole tooltip rather than
            // adding to it.
            __result = "[<color=yellow><b>E</b></color>] Right the ship";
        }
    }

    // Helm E press while inverted: no sit-to-steer, just right it.
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
    internal static class HelmUsePatch
    {
        private static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, ref bool __result)
        {
            // Repeat presses are ignored so that holding E does not right the ship again every
            // frame. When the user is out of range, vanilla helm use runs.
            if (repeat || !Plugin.RightWithUse.Value || !ShipOps.IsInverted(__instance.m_ship)) return true;
            if (!ShipOps.InRange(__instance.m_ship, character.transform)) return true;
            ShipOps.RequestRight(__instance.m_ship);
            character.Message(MessageHud.MessageType.Center, "Righting the ship");
            // Reports the interaction as handled, and returning false skips sitting to steer.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Interact), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    internal static class PlayerUseShipPatch
    {
        private static bool Prefix(Player __instance, GameObject go, bool hold)
        {
            // Hold events pass through, so only a fresh press rights the ship.
            if (hold || go == null || !Plugin.RightWithUse.Value) return true;
            var ship = Hull.Find(go);
            if (!ShipOps.IsInverted(ship) || !ShipOps.InRange(ship, __instance.transform)) return true;
            ShipOps.RequestRight(ship);
            __instance.Message(MessageHud.MessageType.Center, "Righting the ship");
            // Returning false skips vanilla interaction entirely. While an inverted hull is in
            // range, E on anything that resolves to it rights the ship instead.
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetStandingOnShip))]
    internal static class StandingOnBalrondShip
    {
        private static void Postfix(Character __instance, ref Ship __result)
        {
            // Only fills in a result when vanilla found no ship.
            if (__result != null) return;

            // Tries the last ground body, then the last ground collider, then the local ship for a
            // player who is in it, then TameDeck.ShipUnderFeet. The first hit wins.
            __result = Hull.Find(__instance.m_lastGroundBody);
            if (__result != null) return;

            __result = Hull.Find(__instance.m_lastGroundCollider);
            if (__result != null) return;

            if (__instance is Player p)
            {
                var local = Ship.GetLocalShip();
                if (local != null && local.IsPlayerInBoat(p)) { __result = local; return; }
            }
            __result = TameDeck.ShipUnderFeet(__instance);
        }
    }
}
