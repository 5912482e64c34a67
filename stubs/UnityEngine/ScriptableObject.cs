// Stand-in for the engine's ScriptableObject: the base of the game's data assets.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}
