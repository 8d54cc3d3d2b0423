/* Stand-in for Unity's Universal Render Pipeline (URP): the pipeline asset with its renderer list
   and additional-lights mode, the renderer data, and the post-processing effects with URP's
   default values. Nothing renders. */

namespace UnityEngine.Rendering.Universal
{
    public enum RenderingMode
    {
        Forward = 0,
        ForwardPlus = 2
    }

    public enum LightRenderingMode
    {
        PerVertex = 2,
        PerPixel = 1
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
    }

    public class UniversalRendererData : ScriptableRendererData
    {
        public RenderingMode renderingMode { get; set; } = RenderingMode.Forward;
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        // Named as in URP: the plug-in writes it by reflection, since URP's setter is internal.
        private LightRenderingMode m_AdditionalLightsRenderingMode = LightRenderingMode.PerPixel;

        // Settable here (read-only in URP, filled in the editor) so the host can give the renderers.
        public ScriptableRendererData[] rendererDataList { get; set; } = new ScriptableRendererData[1];

        // Public here (internal in URP) so the host can start a world on another mode.
        public LightRenderingMode additionalLightsRenderingMode
        {
            get => m_AdditionalLightsRenderingMode;
            set => m_AdditionalLightsRenderingMode = value;
        }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(new Color(0.5f, 0.5f, 0.5f));
        public ColorParameter highlights = new ColorParameter(new Color(0.5f, 0.5f, 0.5f));
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class ChannelMixer : VolumeComponent
    {
        public ClampedFloatParameter redOutRedIn = new ClampedFloatParameter(100f, -200f, 200f);
        public ClampedFloatParameter redOutGreenIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter redOutBlueIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter greenOutRedIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter greenOutGreenIn = new ClampedFloatParameter(100f, -200f, 200f);
        public ClampedFloatParameter greenOutBlueIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutRedIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutGreenIn = new ClampedFloatParameter(0f, -200f, 200f);
        public ClampedFloatParameter blueOutBlueIn = new ClampedFloatParameter(100f, -200f, 200f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
}
