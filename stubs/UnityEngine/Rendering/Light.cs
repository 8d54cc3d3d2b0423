/* Stand-in for Unity's Light: the settings the plug-in reads and writes, with Unity's defaults for
   a light added from code. Nothing is lit. */
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }
}
