/*
 * Two Harmony prefixes reshape how players handle tames. Interacting with a tamed creature that
 * has a valid network view pets it instead, with a one-second cooldown, an effect, a stat
 * increment and a centre message. Hold or alt use, and untamed creatures, still run the original.
 * For creatures without m_monsterAI, the command RPC never runs the original: it finds the
 * sender's Player and hands it to TameFollow.Toggle.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SteadySail;

// Interacting with a tame pets it instead of toggling follow.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
internal static class TameableEIsPet
{
    private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        if (!hold && alt && TameShipXfer.TryGetAltAction(__instance, user, out var mode))
        {
            TameShipXfer.Request(__instance, user, mode);
            TameShipXfer.MessageLocal(user, __instance, mode);
            __result = true;
            return false;
        }
        if (hold || alt || !__instance.IsTamed() || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
        // A press within one second of the last pet does nothing and reports false; e.g. last pet
        // at 10.0, a press at 10.8 is ignored and one at 11.1 pets.
        if (Time.time - __instance.m_lastPetTime <= 1f) { __result = false; return false; }
        __instance.m_lastPetTime = Time.time;
        if (__instance.m_petEffect != null)
            __instance.m_petEffect.Create(__instance.transform.position, __instance.transform.rotation);
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.Pets, 1f);
        string name = __instance.GetHoverName();
        user.Message(MessageHud.MessageType.Center, name + " " + __instance.m_tameText, 0, null);
        __result = true;
        return false;
    }
}

// Command: animals follow through TameFollow; monsters keep the original command.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.RPC_Command))]
internal static class TameableCommandAnimals
{
    private static bool Prefix(Tameable __instance, long sender, ZDOID characterID, bool message)
    {
        if (__instance.m_monsterAI != null) return true;
        // Returning false here skips the original too, so a disallowed animal ignores the command
        // and gets no fallback.
        if (!TameFollow.Allows(__instance)) return false;

        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(characterID) : null;
        Player player = go != null ? go.GetComponent<Player>() : null;
        // A sender whose character isn't found, or isn't a Player, changes nothing.
        if (player == null) return false;

        TameFollow.Toggle(__instance, player, message);
        return false;
    }
}
