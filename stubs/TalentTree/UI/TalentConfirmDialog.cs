// Working replacement of Talent Tree's confirm dialog: a question shown over the window.
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class TalentConfirmDialog
    {
        private readonly Text m_message;

        public TalentConfirmDialog(Transform parent)
        {
            Root = new GameObject("Confirm");
            Root.transform.SetParent(parent, false);
            Root.AddComponent<Canvas>();
            m_message = new GameObject("Message").AddComponent<Text>();
            m_message.transform.SetParent(Root.transform, false);
            Root.SetActive(false);
        }

        public GameObject Root { get; }

        public bool IsVisible => Root.activeSelf;

        public void Show(string message)
        {
            m_message.text = message;
            Root.SetActive(true);
        }
    }
}
