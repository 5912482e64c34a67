// Stand-in for the engine's ScriptableObject: a named asset object.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}
