// Stand-in for the engine's UI module (UnityEngine.UI): graphics, text, shadows, images and buttons, each holding what is set on it.
using UnityEngine.Events;
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public Font font { get; set; }

        public string text { get; set; } = "";

        public int fontSize { get; set; } = 14;

        public TextAnchor alignment { get; set; }

        public HorizontalWrapMode horizontalOverflow { get; set; }

        public VerticalWrapMode verticalOverflow { get; set; }

        public FontStyle fontStyle { get; set; }

        public bool supportRichText { get; set; } = true;

        /// <summary>One line of the font size for each line of the text.</summary>
        public float preferredHeight => fontSize * (string.IsNullOrEmpty(text) ? 0 : text.Split('\n').Length);
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    public class Image : Graphic
    {
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
