// Stand-in for the engine's Random: ranges drawn from one generator.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>An int from min (inclusive) to max (exclusive).</summary>
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);
    }
}
