// Working replacement of Talent Tree's window view: the window's canvas, panel, title and point counter.
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class TalentWindowView
    {
        public TalentWindowView(Transform parent)
        {
            Canvas = new GameObject("TalentWindow").AddComponent<Canvas>();
            Canvas.transform.SetParent(parent, false);
            PanelRect = new GameObject("Panel").AddComponent<Image>().rectTransform;
            PanelRect.SetParent(Canvas.transform, false);
            PanelRect.sizeDelta = new Vector2(900f, 700f);
            TitleText = Label("Title", "Talent Tree", 30, 320f);
            PointsText = Label("Points", "", 20, 280f);
        }

        public Canvas Canvas { get; }

        public RectTransform PanelRect { get; }

        public Text TitleText { get; }

        /// <summary>The point counter under the title.</summary>
        public Text PointsText { get; }

        private Text Label(string name, string text, int size, float y)
        {
            Text label = new GameObject(name).AddComponent<Text>();
            label.transform.SetParent(PanelRect, false);
            label.text = text;
            label.fontSize = size;
            label.font = new Font { name = "Valheim-AlveriaSansLibre" };
            label.rectTransform.sizeDelta = new Vector2(400f, size + 10f);
            label.rectTransform.localPosition = new Vector3(0f, y, 0f);
            return label;
        }
    }
}
