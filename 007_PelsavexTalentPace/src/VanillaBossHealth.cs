/*
 * Raises the maximum health of the base game's world bosses by a configured multiplier, in a
 * Harmony postfix on Character.SetupMaxHealth. A character qualifies only if it is not a player,
 * reports itself as a boss, and has a prefab name (with Unity's clone suffix removed) that is in a
 * fixed case-insensitive set and does not start with ML_.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    // ── Fixed vanilla world-boss HP bump ──
    // Runs after Character.SetupMaxHealth so the multiplier is not level-scaled away.
    internal static class VanillaBossHealth
    {
        internal static ConfigEntry<bool> Enable;
        internal static ConfigEntry<float> Multiplier;
        private static MethodInfo _setupMaxHealth;

        internal static void Bind(ConfigFile config)
        {
            Enable = config.Bind(
                "Vanilla bosses",
                "Enable vanilla boss health scaling",
                true,
                "When true, multiplies max HP on Eikthyr–Fader world bosses after other mods scale health "
                + "(e.g. CL&LC). Does not affect adds or mod bosses.");

            Multiplier = config.Bind(
                "Vanilla bosses",
                "Vanilla boss health multiplier",
                1.50f,
                new ConfigDescription(
                    "Applied after level/star scaling. 1 = unchanged, 1.5 = +50% max HP on the boss body only.",
                    new AcceptableValueRange<float>(1f, 5f)));
        }

        internal static void Apply(Harmony harmony)
        {
            _setupMaxHealth = AccessTools.DeclaredMethod(typeof(Character), "SetupMaxHealth");
            if (_setupMaxHealth == null)
            {
                Plugin.Log("Talent Pace: Character.SetupMaxHealth not found; vanilla boss HP scaling disabled.");
                return;
            }

            harmony.Patch(
                _setupMaxHealth,
                prefix: new HarmonyMethod(typeof(VanillaBossHealth), nameof(BeforeSetupMaxHealth)),
                postfix: new HarmonyMethod(typeof(VanillaBossHealth), nameof(AfterSetupMaxHealth)));
        }

        /// <summary>
        /// Keeps the max and current health as they stood before the game's setup, which may lower
        /// the health to the unscaled max.
        /// </summary>
        private static void BeforeSetupMaxHealth(Character __instance, out Vector2 __state)
        {
            __state = __instance == null ? Vector2.zero : new Vector2(__instance.GetMaxHealth(), __instance.GetHealth());
        }

        /// <summary>
        /// Only the owner of the network view changes health, so the new values come from a single
        /// client. Current health keeps its share of the maximum it had before the setup: with a
        /// 1000 max and 400 current, a 1.5 multiplier gives a 1500 max and 600 current, and a
        /// second setup keeps 600 of 1500, while health within 0.5 of the old max is set to the new
        /// max. The result is clamped between 1 and the new max.
        /// </summary>
        private static void AfterSetupMaxHealth(Character __instance, Vector2 __state)
        {
            if (__instance == null || !Enable.Value)
            {
                return;
            }

            float multiplier = Multiplier.Value;
            // A multiplier of 1.0001 or below counts as unchanged and returns early.
            if (multiplier <= 1.0001f)
            {
                return;
            }

            if (__instance.IsPlayer() || !__instance.IsBoss() || !IsVanillaWorldBoss(__instance))
            {
                return;
            }

            ZNetView netView = __instance.m_nview;
            if (netView == null || !netView.IsOwner())
            {
                return;
            }

            float before = __instance.GetMaxHealth();
            // A maximum below 1 is left alone, which also keeps the fraction below from dividing
            // by zero.
            if (before < 1f)
            {
                return;
            }

            float after = before * multiplier;
            // The share is taken from the health and max before the setup; a max below 1 there,
            // as on a first setup, takes the values after it.
            float oldMax = __state.x >= 1f ? __state.x : before;
            float currentHp = __state.x >= 1f ? __state.y : __instance.GetHealth();
            bool atFullMax = currentHp >= oldMax - 0.5f;
            float hpFraction = oldMax > 0f ? currentHp / oldMax : 1f;

            __instance.SetMaxHealth(after);
            __instance.SetHealth(atFullMax ? after : Mathf.Clamp(after * hpFraction, 1f, after));
        }

        private static bool IsVanillaWorldBoss(Character character)
        {
            string prefab = PrefabName(character.gameObject);
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }

            if (prefab.StartsWith("ML_", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return VanillaBossPrefabs.Contains(prefab);
        }

        /// <summary>
        /// Unity names instantiated objects with a trailing (Clone), so trimming it lets runtime
        /// copies match prefab names. A null object gives an empty name, which IsVanillaWorldBoss
        /// rejects.
        /// </summary>
        private static string PrefabName(GameObject go)
        {
            if (go == null)
            {
                return string.Empty;
            }

            string name = go.name;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
            }

            return name;
        }

        /// <summary>
        /// Compared with OrdinalIgnoreCase, so differences in letter case do not matter.
        /// </summary>
        private static readonly HashSet<string> VanillaBossPrefabs = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "Eikthyr",
            "gd_king",
            "Bonemass",
            "Dragon",
            "GoblinKing",
            "SeekerQueen",
            "Fader",
            "FrozenKing",
            "FrozenKing_p2",
            "FrozenKing_p3",
        };
    }
}
