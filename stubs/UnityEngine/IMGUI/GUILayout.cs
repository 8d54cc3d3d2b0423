/* Stand-in for Unity's IMGUI GUILayout and GUILayoutOption: groups, spaces, labels, the scroll view
 * and the auto-sized window, each a call into the layout engine (GUILayoutUtility.cs) for its rect
 * and into GUI for drawing and input. */
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type
        {
            FixedWidth,
            FixedHeight,
            StretchWidth,
            StretchHeight
        }

        internal readonly Type type;
        internal readonly float value;

        internal GUILayoutOption(Type type, float value)
        {
            this.type = type;
            this.value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.FixedWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.FixedHeight, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.StretchWidth, expand ? 1f : 0f);

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(false, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, style, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        // A styled group draws its background behind what it holds, as Unity does with GUI.Box.
        private static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            GUILayoutGroup group = GUILayoutUtility.BeginGroup(() => new GUILayoutGroup(vertical, style, options));
            if (style != GUIStyle.none) GUI.Box(group.Rect, GUIContent.none, style);
        }

        // A fixed gap along the current group.
        public static void Space(float pixels)
        {
            if (GUILayoutUtility.CurrentVertical) GUILayoutUtility.Space(0f, pixels, Height(pixels));
            else GUILayoutUtility.Space(pixels, 0f, Width(pixels));
        }

        // A gap that takes the room left in the group, ahead of anything else that stretches.
        public static void FlexibleSpace()
        {
            GUILayoutOption.Type type = GUILayoutUtility.CurrentVertical
                ? GUILayoutOption.Type.StretchHeight
                : GUILayoutOption.Type.StretchWidth;
            GUILayoutUtility.Space(0f, 0f, new GUILayoutOption(type, 10000f));
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            GUI.Label(GUILayoutUtility.GetRect(content, style, options), text, style);
        }

        // The view's rect comes from the layout; its content is laid out from (0, 0) inside it and
        // moved by the scroll position. There is no wheel or scrollbar input: the position stays
        // what the caller passes, kept within the content.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
                                              GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background,
                                              params GUILayoutOption[] options)
        {
            GUIScrollGroup group = GUILayoutUtility.BeginGroup(
                () => new GUIScrollGroup(background, verticalScrollbar, alwaysShowVertical, options));
            return GUI.BeginScrollView(group.Rect, scrollPosition, new Rect(0f, 0f, group.ClientWidth, group.ClientHeight),
                                       group.NeedsVertical ? group.BarWidth : 0f, background);
        }

        public static void EndScrollView()
        {
            GUI.EndScrollView();
            GUILayoutUtility.EndGroup();
        }

        // Calls the window function now (Unity calls it later in the same event), with the content
        // laid out inside the style's padding and placed relative to the window. Returns the rect
        // sized to its content (and to a Width option), moved by a GUI.DragWindow drag.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style,
                                  params GUILayoutOption[] options)
        {
            GUILayoutGroup window = GUILayoutUtility.BeginWindow(id, style, options);
            // Outside the Layout pass the size is the one the Layout pass found.
            Rect rect = GUILayoutUtility.Recording ? screenRect : new Rect(screenRect.x, screenRect.y, window.Size[0], window.Size[1]);
            GUI.Record("Window", rect, content?.text, style, false);
            GUI.BeginWindow(id, rect);
            func(id);
            Vector2 moved = GUI.EndWindow();
            rect = GUILayoutUtility.EndWindow(window, screenRect);
            return new Rect(rect.x + moved.x, rect.y + moved.y, rect.width, rect.height);
        }
    }
}
