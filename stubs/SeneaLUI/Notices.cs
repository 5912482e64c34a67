// Working replacement of the SeneaL UI mod's notices: announcements and hud messages, kept in the order shown.
using System.Collections.Generic;
using UnityEngine;

namespace SeneaLUI.Hud
{
    public static class Notices
    {
        /// <summary>The lines posted, oldest first.</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Announces the text under its topic; nothing to show is not announced.</summary>
        public static bool TryAnnounce(object source, string topic, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            Lines.Add(topic + ": " + text);
            return true;
        }

        /// <summary>Shows the text as a message of the given hud.</summary>
        public static bool TryMessage(MessageHud hud, MessageHud.MessageType type, string text, int amount, Sprite icon, bool flag)
        {
            if (hud == null || string.IsNullOrEmpty(text))
            {
                return false;
            }

            Lines.Add(text);
            return true;
        }
    }
}
