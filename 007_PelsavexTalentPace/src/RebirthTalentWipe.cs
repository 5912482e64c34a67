/*
 * Resets a character's talent ranks after the other add-on's Rebirth succeeds, by adding a Harmony
 * postfix to RebirthFlow.Execute. The patch is tried at once and then once a second for up to a
 * minute, since that type may load later; _patched prevents a second patch. The postfix reads a
 * Success property from the returned object by reflection and finds the player among the call's
 * arguments, falling back to the local player.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.TalentPace
{
    internal static class RebirthTalentWipe
    {
        internal static ConfigEntry<bool> Enable;

        private static bool _patched;

        internal static void Bind(ConfigFile config)
        {
            Enable = config.Bind("Skills Reworked UI", "Reset Talent Tree on Rebirth", true,
                "When SkillsReworked Rebirth succeeds, clear all Talent Tree ranks and refund those points. Does not remove Haldor shard cap keys. Prestige is unchanged.");
        }

        internal static void Apply(Harmony harmony, Plugin plugin)
        {
            if (!Enable.Value)
                return;
            if (PatchNow(harmony))
                return;
            plugin.StartCoroutine(Retry(harmony));
        }

        private static IEnumerator Retry(Harmony harmony)
        {
            // Gives up silently after 60 one-second waits.
            for (var i = 0; i < 60; i++)
            {
                yield return new WaitForSeconds(1f);
                if (PatchNow(harmony))
                    yield break;
            }
        }

        private static bool PatchNow(Harmony harmony)
        {
            if (_patched)
                return true;

            var flowType = SR.Type("SkillsReworked.Systems.Rebirth.RebirthFlow");
            var execute = flowType == null ? null : AccessTools.Method(flowType, "Execute");
            // A missing flow type or Execute method returns false, so Retry tries again.
            if (execute == null)
                return false;

            harmony.Patch(execute,
                postfix: new HarmonyMethod(typeof(RebirthTalentWipe), nameof(AfterExecute)));
            _patched = true;
            Plugin.Log("Talent Pace: Rebirth now resets the Talent Tree.");
            return true;
        }

        private static void AfterExecute(object __result, object[] __args)
        {
            // Enable is checked again at call time, so turning it off stops wipes without removing
            // the patch.
            if (!Enable.Value || !Succeeded(__result))
                return;

            // Uses the first Player argument passed to Execute; if there is none, the local player
            // is used.
            var player = PlayerFromArgs(__args) ?? Player.m_localPlayer;
            if (player == null)
                return;

            // The message appears only when WipeTalentRanks returns true.
            if (Pace.WipeTalentRanks(player))
                player.Message(MessageHud.MessageType.Center, "Rebirth: Talent Tree reset.");
        }

        private static bool Succeeded(object result)
        {
            if (result == null)
                return false;
            // Success is read by name from whatever type Execute returns; a missing property or a
            // non-bool value counts as failure.
            var prop = result.GetType().GetProperty("Success");
            return prop != null && prop.GetValue(result, null) is bool ok && ok;
        }

        private static Player PlayerFromArgs(object[] args)
        {
            if (args == null)
                return null;
            for (var i = 0; i < args.Length; i++)
                if (args[i] is Player p)
                    return p;
            return null;
        }
    }
}
