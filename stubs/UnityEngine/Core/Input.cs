/* Stand-in for Unity's Input (the keyboard part; the mouse part is in IMGUI/Input.Mouse.cs) and
 * KeyCode. The host presses keys through FrameLoop.PressKey; a key reads as down for the one frame
 * after it was pressed. */
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's values for the keys kept here.
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        internal static void PressKey(KeyCode key) => _pressed.Add(key);

        // Keys pressed since the last frame are down in this one only.
        internal static void BeginFrame()
        {
            _down.Clear();
            _down.UnionWith(_pressed);
            _pressed.Clear();
        }

        internal static void ResetKeys()
        {
            _pressed.Clear();
            _down.Clear();
        }
    }
}
