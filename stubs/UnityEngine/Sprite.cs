// Stand-in for the engine's Sprite: an image asset, only passed around.
namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
