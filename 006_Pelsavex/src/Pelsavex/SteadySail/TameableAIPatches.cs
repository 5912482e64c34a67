/*
 * Hooks the game's tame and player code to add a ship-transfer hotkey and hover hints for tames.
 * When a tame wakes with a valid network view, its transfer RPC is registered. Each local player
 * update ticks the transfer logic. The helm and tame hover texts get hint lines appended, and each
 * append is guarded by a substring check so a line already present is not added again.
 */
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.SteadySail;

[HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
internal static class TameableShipXferRegister
{
    [HarmonyPostfix]
    private static void Postfix(Tameable __instance)
    {
        var view = __instance.m_nview;
        // Without a valid network view no RPC can be registered, so the tame is skipped.
        if (view == null || !view.IsValid()) return;
        TameShipXfer.EnsureRpc(__instance);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class PlayerShipXferHotkey
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        // Update runs for every player object, but only the local player should read the hotkey.
        if (__instance != Player.m_localPlayer) return;
        TameShipXfer.TickLocalPlayer(__instance);
    }
}

[HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
internal static class HelmBringTamesHint
{
    [HarmonyPostfix]
    private static void Postfix(ref string __result)
    {
        if (string.IsNullOrEmpty(__result) || !Plugin.AltUseShipXfer.Value) return;
        // If the hint is already in the text, it is not appended a second time.
        if (__result.IndexOf("Bring following tames", System.StringComparison.Ordinal) >= 0) return;
        __result += "\n[<color=yellow><b>" + TameShipXfer.HotkeyLabel()
                    + "</b></color>] Look at one tame to board or let ashore (press again to cancel)";
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class TameableShipXferHover
{
    [HarmonyPostfix]
    private static void Postfix(Tameable __instance, ref string __result)
    {
        if (!__instance.IsTamed()) return;
        var player = Player.m_localPlayer;
        if (player == null) return;

        if (TameFollow.Allows(__instance)
            && __result.IndexOf("Follow / Stay", System.StringComparison.Ordinal) < 0)
        {
            __result += "\n[<color=yellow><b>" + TameFollow.HotkeyLabel() + "</b></color>] Follow / Stay";
        }

        var hint = TameShipXfer.HoverHint(__instance, player);
        if (string.IsNullOrEmpty(hint)) return;
        // Any of these phrases means a transfer hint is already shown.
        if (__result.IndexOf("boards with you", System.StringComparison.OrdinalIgnoreCase) >= 0
            || __result.IndexOf("Let this one ashore", System.StringComparison.Ordinal) >= 0
            || __result.IndexOf("Cancel ship move", System.StringComparison.Ordinal) >= 0)
            return;
        __result += hint;
    }
}
