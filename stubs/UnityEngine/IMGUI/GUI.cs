/* Stand-in for Unity's IMGUI GUI class: the GUI state (matrix, color, enabled, skin), the controls
 * the menu calls (Box, Label, Button, HorizontalSlider, DrawTexture, DragWindow) and the coordinate
 * spaces they work in. A control's rect is in the caller's space: GUI.matrix applied to the rect
 * moved by the window and scroll view it is in. Mouse events are tested in that space; what a
 * Repaint draws is recorded in screen GUI pixels for the host (FrameLoop.Drawn, FrameLoop.GUI.cs).
 * Simplifications: a button fires on the press (Unity waits for the release), and a slider
 * follows a drag that started on it, which stands for Unity's hot control. */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // One coordinate space: the offset of its origin (before GUI.matrix) and the part of the
        // screen it shows, so presses and drawings outside a window or scroll view don't count.
        private struct Clip
        {
            public float X, Y;
            public Rect Visible;
        }

        private static readonly Rect Everywhere = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        private static readonly Stack<Clip> _clips = new Stack<Clip>();
        private static Clip _clip = new Clip { Visible = Everywhere };
        private static GUISkin _skin = new GUISkin();
        // The window being drawn (-1: none), the window being dragged and where it was grabbed.
        private static int _window = -1;
        private static int _dragWindow = -1;
        private static Vector2 _dragGrab;
        private static Vector2 _windowMove;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin => _skin;

        // What the current Repaint draws; null outside a Repaint.
        internal static List<FrameLoop.DrawnItem> Drawing { get; set; }

        // Where the button went down, in screen GUI pixels: a drag belongs to the slider pressed.
        internal static Vector2 PressPoint { get; set; }

        public static void Box(Rect position, GUIContent content, GUIStyle style) =>
            Record("Box", position, content?.text, style, false);

        public static void Label(Rect position, string text, GUIStyle style) =>
            Record("Label", position, text, style, false);

        public static void DrawTexture(Rect position, Texture image)
        {
            if (image != null) Record("Texture", position, image.name, null, false);
        }

        public static bool Button(Rect position, string text, GUIStyle style) =>
            Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && Hit(position, e.screenPosition))
            {
                e.Use();
                return true;
            }
            Record("Button", position, content?.text, style, true);
            return false;
        }

        // The value under the pointer while the slider is pressed or dragged, else the given one.
        // The thumb's centre travels from half a thumb in from the left to half a thumb from the right.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue,
                                             GUIStyle slider, GUIStyle thumb)
        {
            Event e = Event.current;
            float thumbWidth = thumb.fixedWidth != 0f ? thumb.fixedWidth : thumb.padding.horizontal;
            bool pressed = e.type == EventType.MouseDown && Hit(position, e.screenPosition);
            bool dragged = e.type == EventType.MouseDrag && Hit(position, PressPoint);
            if (pressed || dragged)
            {
                float t = (e.mousePosition.x - position.x - thumbWidth / 2f) / Mathf.Max(1f, position.width - thumbWidth);
                e.Use();
                return Mathf.Lerp(leftValue, rightValue, t);
            }
            if (e.type != EventType.Repaint) return value;
            Record("Slider", position, "", slider, true);
            float thumbHeight = thumb.fixedHeight != 0f ? thumb.fixedHeight : position.height;
            float x = position.x + Mathf.InverseLerp(leftValue, rightValue, value) * (position.width - thumbWidth);
            Record("Thumb", new Rect(x, position.y + (position.height - thumbHeight) / 2f, thumbWidth, thumbHeight),
                   "", thumb, false);
            return value;
        }

        // A press inside the rect (window coordinates) grabs the window; each drag then moves it so
        // the grabbed point stays under the pointer. GUILayout.Window returns the moved rect.
        public static void DragWindow(Rect position)
        {
            if (_window < 0) return;
            Event e = Event.current;
            if (e.type == EventType.MouseDown && Hit(position, e.screenPosition))
            {
                _dragWindow = _window;
                _dragGrab = e.mousePosition;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _dragWindow == _window)
            {
                Vector2 p = e.mousePosition;
                _windowMove = new Vector2(p.x - _dragGrab.x, p.y - _dragGrab.y);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _dragWindow == _window)
            {
                _dragWindow = -1;
                e.Use();
            }
        }

        // ---- stand-in internals: windows, scroll views, coordinates and the drawn record -------

        internal static void BeginWindow(int id, Rect position)
        {
            _window = id;
            _windowMove = Vector2.zero;
            Push(position.x, position.y, position);
        }

        // Returns how far a drag moved the window during its function.
        internal static Vector2 EndWindow()
        {
            Pop();
            _window = -1;
            return _windowMove;
        }

        // The content is laid out from (0, 0); the scroll position is kept within the content once
        // its size is known (not in the Layout pass, which returns it as given).
        internal static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, float barWidth, GUIStyle background)
        {
            Record("Box", position, "", background, false);
            if (!GUILayoutUtility.Recording)
            {
                scroll.x = Mathf.Clamp(scroll.x, 0f, Mathf.Max(0f, view.width - position.width + barWidth));
                scroll.y = Mathf.Clamp(scroll.y, 0f, Mathf.Max(0f, view.height - position.height));
            }
            Push(position.x - scroll.x, position.y - scroll.y, position);
            return scroll;
        }

        internal static void EndScrollView() => Pop();

        // A space inside the current one, moved by (x, y) and showing only the given local rect.
        private static void Push(float x, float y, Rect visible)
        {
            Rect shown = ScreenRect(visible);
            Rect outer = _clip.Visible;
            _clips.Push(_clip);
            _clip = new Clip
            {
                X = _clip.X + x,
                Y = _clip.Y + y,
                Visible = Rect.MinMaxRect(Mathf.Max(outer.xMin, shown.xMin), Mathf.Max(outer.yMin, shown.yMin),
                                          Mathf.Min(outer.xMax, shown.xMax), Mathf.Min(outer.yMax, shown.yMax))
            };
        }

        private static void Pop() => _clip = _clips.Pop();

        internal static Rect ScreenRect(Rect local)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(local.xMin + _clip.X, local.yMin + _clip.Y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(local.xMax + _clip.X, local.yMax + _clip.Y, 0f));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x - _clip.X, p.y - _clip.Y);
        }

        // Disabled controls and parts out of view take no presses.
        private static bool Hit(Rect position, Vector2 screen) =>
            enabled && _clip.Visible.Contains(screen) && position.Contains(ToLocal(screen));

        // Keeps what a Repaint draws. What can't be seen (a clear colour, a style with no
        // background and no text, or out of view) is left out; controls stay while in view, since
        // they can be pressed even when they draw nothing.
        internal static void Record(string kind, Rect position, string text, GUIStyle style, bool control)
        {
            if (Drawing == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            text = text ?? "";
            bool shows = color.a > 0f && (style == null || text != "" || style.normal.background != null
                                          || style.onNormal.background != null);
            if (!control && !shows) return;
            Rect screen = ScreenRect(position);
            Rect view = _clip.Visible;
            if (screen.xMax <= view.xMin || screen.xMin >= view.xMax || screen.yMax <= view.yMin || screen.yMin >= view.yMax) return;
            Drawing.Add(new FrameLoop.DrawnItem { Rect = screen, Text = text, Kind = kind, Enabled = enabled });
        }

        // Unity starts every OnGUI call with these.
        internal static void BeginOnGUI()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            _clips.Clear();
            _clip = new Clip { Visible = Everywhere };
            _window = -1;
        }

        // A press starts afresh: no window stays grabbed from an earlier one.
        internal static void BeginPress(Vector2 screen)
        {
            PressPoint = screen;
            _dragWindow = -1;
        }

        internal static void ResetAll()
        {
            BeginOnGUI();
            _skin = new GUISkin();
            _dragWindow = -1;
            PressPoint = Vector2.zero;
            Drawing = null;
        }
    }
}
