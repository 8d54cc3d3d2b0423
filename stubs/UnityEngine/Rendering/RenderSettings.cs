/* Stand-in for Unity's RenderSettings: the scene's lighting settings the plug-in reads and
   writes, held so they can be read back. */
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;

        // Back to an empty scene's settings between host runs.
        internal static void Reset()
        {
            sun = null;
            skybox = null;
            ambientProbe = default;
            reflectionIntensity = 1f;
        }
    }
}
