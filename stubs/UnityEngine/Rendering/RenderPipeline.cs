/* Stand-in for Unity's scriptable render pipeline hooks: the current pipeline asset, and the
   begin/end camera events that the stand-in's frame loop raises around each camera's render. */
using System;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        // No quality level overrides the pipeline here, so the default one is current.
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    // Only handed to the camera callbacks; nothing is submitted through it here.
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        // Called by FrameLoop.Frame before and after it "renders" a camera.
        internal static void InvokeBeginCameraRendering(Camera camera) =>
            beginCameraRendering?.Invoke(default, camera);

        internal static void InvokeEndCameraRendering(Camera camera) =>
            endCameraRendering?.Invoke(default, camera);

        internal static void Reset()
        {
            beginCameraRendering = null;
            endCameraRendering = null;
        }
    }
}
