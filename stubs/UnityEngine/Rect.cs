// Stand-in for the engine's Rect: a position and a size.
namespace UnityEngine
{
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }

        /// <summary>
        /// Read-only here, unlike Unity, where these can be set.
        /// </summary>
        public float xMin => x;

        public float xMax => x + width;

        public float yMin => y;

        public float yMax => y + height;
    }
}
