/*
 * Keeps a sailing ship from rolling or being thrown upward when its sail changes. A Harmony
 * postfix on Ship.CustomFixedUpdate passes each ship to Steady, which attaches one SailSettle per
 * ship. SailSettle pushes a deadline forward while the sail is out of position. Until that
 * deadline passes, each update damps roll and pitch and caps upward speed, using the settings
 * bound in Awake.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SteadySail {
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin {
        public const string PluginGuid = "pelsavex.SteadySail";
        public const string PluginName = "Steady Sail";
        public const string PluginVersion = "1.0.0";

        public static ConfigEntry<float> SettleSeconds;
        public static ConfigEntry<float> MaxUpSpeed;

        private void Awake() {
            // The settings are bound before PatchAll, so the postfix never reads an unset static
            // entry.
            SettleSeconds = Config.Bind("General", "Settle seconds", 0.4f,
                "After the sail reaches its new height, keep damping the roll for this many seconds.");
            MaxUpSpeed = Config.Bind("General", "Max upward speed", 1.5f,
                "Upward speed cap, in meters per second, while the sail is moving. Stops the mast shove from launching the hull.");
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo("Sail changes no longer roll or launch the boat.");
        }

        // After the ship's physics update: damp roll while the sail is moving,
        // and cap the upward speed of the boat.
        internal static void Steady(Ship ship) {
            if (ship == null || !ship.m_hasSail || ship.m_body == null) {
                return;
            }
            SailSettle settle = ship.GetComponent<SailSettle>();
            if (settle == null) {
                // The component is added once, then found again on later updates, so its deadline
                // persists between physics steps.
                settle = ship.gameObject.AddComponent<SailSettle>();
            }
            settle.Apply(ship);
        }
    }

    // Applied after Ship.CustomFixedUpdate.
    [DefaultExecutionOrder(10000)]
    internal sealed class SailSettle : MonoBehaviour {
        private float _until;

        public void Apply(Ship ship) {
            if (!ship.m_sailWasInPosition) {
                _until = Time.time + Mathf.Max(0f, Plugin.SettleSeconds.Value);
            }
            // _until starts at zero, so once game time has passed zero, nothing happens until the
            // sail is first seen moving.
            if (Time.time > _until) {
                return;
            }

            Rigidbody body = ship.m_body;

            // Keep the yaw component and damp the rest, so the sail no longer rolls the boat.
            Vector3 up = ship.transform.up;
            Vector3 angular = body.angularVelocity;
            Vector3 yaw = Vector3.Project(angular, up);
            // Example: with up (0,1,0) and angular (1,2,0), yaw is (0,2,0) and the result is
            // (0.1,2,0).
            body.angularVelocity = yaw + (angular - yaw) * 0.1f;

            // Cap the upward speed.
            Vector3 velocity = body.linearVelocity;
            float vertical = Vector3.Dot(velocity, Vector3.up);
            float cap = Plugin.MaxUpSpeed.Value;
            if (vertical > cap) {
                // Example: vertical 3 with cap 1.5 removes 1.5 upward, leaving 1.5; horizontal
                // speed is untouched.
                body.linearVelocity = velocity - Vector3.up * (vertical - cap);
            }
        }
    }

    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    internal static class AfterShipPhysics {
        private static void Postfix(Ship __instance) {
            Plugin.Steady(__instance);
        }
    }
}
