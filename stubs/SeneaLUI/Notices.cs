// Working replacement of the SeneaL UI mod's notices: a feed of short lines that other mods post to.
using System.Collections.Generic;
using UnityEngine;

namespace SeneaLUI.Hud
{
    public static class Notices
    {
        /// <summary>The lines posted, oldest first.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static bool TryAnnounce(object source, string topic, string text)
        {
            Lines.Add(topic + ": " + text);
            return true;
        }

        public static bool TryMessage(MessageHud hud, MessageHud.MessageType type, string text, int amount, Sprite icon, bool flag)
        {
            Lines.Add(text);
            return true;
        }
    }
}
