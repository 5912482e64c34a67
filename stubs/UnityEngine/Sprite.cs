// Stand-in for the engine's Sprite: a type only, passed along with messages.
namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
