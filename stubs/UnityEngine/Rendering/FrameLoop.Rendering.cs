/* Stand-in only (no Unity type): the rendering part of the stand-in's frame loop, which puts the
   rendering stand-ins' global state back to an empty scene's when the host resets. */
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class FrameLoop
    {
        static partial void ResetRendering()
        {
            RenderSettings.Reset();
            GraphicsSettings.defaultRenderPipeline = null;
            Shader.ResetGlobals();
            RenderPipelineManager.Reset();
        }
    }
}
