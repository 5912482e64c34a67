// Stand-in for the engine's Light: an intensity and a range that a run can read back.
namespace UnityEngine
{
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;
    }
}
