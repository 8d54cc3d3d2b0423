/* Stand-in for Unity's Time: the clock FrameLoop.Frame advances. Nothing scales time here, so the
 * scaled values equal the unscaled ones. */
namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => unscaledTime;
        public static float deltaTime => unscaledDeltaTime;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            frameCount++;
        }

        internal static void Reset()
        {
            unscaledTime = 0f;
            unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }
}
