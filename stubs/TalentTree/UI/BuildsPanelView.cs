// Working replacement of Talent Tree's Builds panel: the saved talent builds, shown over the window.
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class BuildsPanelView
    {
        public BuildsPanelView(Transform parent)
        {
            Root = new GameObject("Builds");
            Root.transform.SetParent(parent, false);
            Root.AddComponent<Image>();
            Root.SetActive(false);
        }

        public GameObject Root { get; }

        public void SetVisible(bool visible)
        {
            Root.SetActive(visible);
        }
    }
}
