/* Stand-in for Unity's Time: the clock FrameLoop.Frame advances. */
namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// The clock moves only when the host calls this, not by the wall clock as in Unity.
        /// </summary>
        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
        }

        internal static void Reset()
        {
            unscaledTime = 0f;
            unscaledDeltaTime = 0f;
        }
    }
}
