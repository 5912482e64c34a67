/*
 * Shows companion-light notices through the slot add-on's notice class when it is loaded. It tries
 * TryAnnounce first, then TryMessage, then the player's centre message. A step counts as handled
 * only when its reflected call returns true. Both methods are looked up lazily on first use.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.LanternTrinket;

// Wisplight notices go through SeneaL UI's SeneaLUI.Hud.Notices when it is loaded,
// otherwise through the player's centre message.
internal static class SeneaLNotify
{
    private const string NoticeType = "SeneaLUI.Hud.Notices";

    private static readonly object[] _announce = new object[3];                                    // Notices.TryAnnounce(null, topic, text), reused
    private static readonly object[] _message = new object[6];                                    // Notices.TryMessage(hud, type, text, amount, icon, flag), reused
    // Cached reflection targets. Stable after first resolve.
    private static MethodInfo _tryAnnounce;
    private static MethodInfo _tryMessage;

    /// <summary>Show a wisplight notice.</summary>
    public static void Wisplight(string text)
    {
        // Null or empty text shows nothing.
        if (string.IsNullOrEmpty(text)) return;
        if (TryAnnounce("Wisplight", text)) return;
        // The fallback lines carry the topic in their text, so it is prefixed unless "wisplight"
        // already appears in any case: "on" becomes "Wisplight on".
        var line = text.IndexOf("wisplight", StringComparison.OrdinalIgnoreCase) >= 0 ? text : "Wisplight " + text;
        if (TryMessage(line)) return;
        var player = Player.m_localPlayer;
        if (player != null) player.Message(MessageHud.MessageType.Center, line, 0);
    }

    private static bool TryAnnounce(string topic, string text)
    {
        var method = AnnounceMethod();
        if (method == null) return false;
        // A false or non-bool result, or any exception, counts as not shown, so the caller falls
        // through to the next step.
        try { _announce[0] = null; _announce[1] = topic; _announce[2] = text; var result = method.Invoke(null, _announce); return result is bool && (bool)result; }
        catch (Exception) { return false; }
    }

    private static bool TryMessage(string text)
    {
        // Without a message HUD there is nothing to pass as the first argument, so this step is
        // skipped.
        if (MessageHud.instance == null) return false;
        var method = MessageMethod();
        if (method == null) return false;
        try { _message[0] = MessageHud.instance; _message[1] = MessageHud.MessageType.Center; _message[2] = text; _message[3] = 0; _message[4] = null; _message[5] = false; var result = method.Invoke(null, _message); return result is bool && (bool)result; }
        catch (Exception) { return false; }
    }

    private static MethodInfo AnnounceMethod()
    {
        // A failed lookup leaves the field null, so it is tried again on the next notice.
        if (_tryAnnounce != null) return _tryAnnounce;
        _tryAnnounce = Mods.Method(NoticeType, "TryAnnounce");
        return _tryAnnounce;
    }

    private static MethodInfo MessageMethod()
    {
        if (_tryMessage != null) return _tryMessage;
        var t = Mods.Type(NoticeType);
        // The full parameter list selects the one TryMessage overload with this signature.
        _tryMessage = t == null ? null : AccessTools.Method(t, "TryMessage", new []{ typeof(MessageHud), typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool) });
        return _tryMessage;
    }
}
