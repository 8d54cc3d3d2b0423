/* Stand-in for Unity's Input, the mouse part (keys are in Core/Input.cs): the left button and the
 * pointer position, as the GUI events sent by the host (FrameLoop.MouseDown, MouseDrag, MouseUp)
 * leave them. */
namespace UnityEngine
{
    public static partial class Input
    {
        private static bool _mouseHeld;
        // Screen GUI pixels, origin top-left, as the host sends them.
        private static Vector2 _mouseGui;

        // Only the left button is driven by the host.
        public static bool GetMouseButton(int button) => button == 0 && _mouseHeld;

        internal static Vector2 mouseGui => _mouseGui;

        // Called as each mouse event is delivered, so OnGUI sees the button as that event leaves it.
        internal static void SetMouse(Vector2 guiPoint, bool held)
        {
            _mouseGui = guiPoint;
            _mouseHeld = held;
        }
    }
}
