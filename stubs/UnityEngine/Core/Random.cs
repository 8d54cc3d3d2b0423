/* Stand-in for Unity's Random: Range and onUnitSphere drawn from one System.Random, which
 * InitState reseeds (FrameLoop.Reset seeds it with 0, so runs repeat). */
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random _random = new System.Random(0);

        public static void InitState(int seed) => _random = new System.Random(seed);

        // Both ends can come out for floats, as in Unity.
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * (float)_random.NextDouble();

        // Uniform over the sphere: height uniform in -1..1, angle uniform around it.
        public static Vector3 onUnitSphere
        {
            get
            {
                float y = Range(-1f, 1f);
                float angle = Range(0f, Mathf.PI * 2f);
                float ring = Mathf.Sqrt(1f - y * y);
                return new Vector3(ring * Mathf.Cos(angle), y, ring * Mathf.Sin(angle));
            }
        }
    }
}
