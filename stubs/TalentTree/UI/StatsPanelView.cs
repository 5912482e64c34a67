// Working replacement of Talent Tree's Stats panel: the list of the player's talent bonuses, shown over the window.
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class StatsPanelView
    {
        public StatsPanelView(Transform parent)
        {
            Root = new GameObject("Stats");
            Root.transform.SetParent(parent, false);
            Root.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.85f);
            Text text = new GameObject("Text").AddComponent<Text>();
            text.transform.SetParent(Root.transform, false);
            text.font = new Font { name = "AveriaSerifBold" };
            Root.SetActive(false);
        }

        public GameObject Root { get; }

        public void SetVisible(bool visible)
        {
            Root.SetActive(visible);
            TalentWindow._statsOpen = visible;
        }
    }
}
