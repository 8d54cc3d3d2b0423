/* Stand-in for Unity's Application, Screen, Cursor and CursorLockMode: values the host sets through
 * FrameLoop (batch mode) or the plug-in sets itself (the cursor); the screen is a fixed 1920x1080. */
namespace UnityEngine
{
    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
