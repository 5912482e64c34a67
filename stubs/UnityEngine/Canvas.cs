// Stand-in for the engine's canvases and sprites: components that hold their sorting and raycast settings.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>The top-most canvas among this object's parents (itself when none).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }

                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts { get; set; } = true;

        public bool interactable { get; set; } = true;
    }
}
