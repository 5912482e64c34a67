// Working replacement of Talent Tree's text dialog: asks for a line of text (a build's name); Enter hands it on, Escape closes.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public static class ValheimTextDialog
    {
        private static string s_text;
        private static Action<string> s_onDone;

        public static GameObject Panel { get; private set; }

        public static bool IsOpen => Panel != null && Panel.activeSelf;

        public static void Request(string prompt, string text, Action<string> onDone)
        {
            if (Panel == null)
            {
                Panel = new GameObject("TextDialog");
                Panel.AddComponent<Canvas>();
                new GameObject("Prompt").AddComponent<Text>().transform.SetParent(Panel.transform, false);
            }

            Panel.GetComponentInChildren<Text>(true).text = prompt;
            s_text = text;
            s_onDone = onDone;
            Panel.SetActive(true);
        }

        /// <summary>Run each frame.</summary>
        public static void Tick()
        {
            if (!IsOpen)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Return))
            {
                Panel.SetActive(false);
                s_onDone?.Invoke(s_text);
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                Panel.SetActive(false);
            }
        }
    }
}
