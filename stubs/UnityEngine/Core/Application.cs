/* Stand-in for Unity's Application, Screen, Cursor and CursorLockMode: values the host sets through
 * FrameLoop (batch mode, screen size) or the plug-in sets itself (the cursor). */
namespace UnityEngine
{
    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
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
