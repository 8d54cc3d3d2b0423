/* Stand-in for Unity's IMGUI styles: GUIStyle, GUIStyleState, GUIContent, GUISkin, TextAnchor and
 * FontStyle. A style measures text (CalcSize: about 0.55 of the font size per character, 1.4 of it
 * per line, plus padding; fixedWidth and fixedHeight win) for the layout, and Draw records what it
 * draws on the host's list of drawn items (FrameLoop.Drawn); nothing renders pixels. */
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter,
    }

    public enum FontStyle
    {
        Bold,
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        // A font size of 0 means the font's own size, as in Unity.
        private const int DefaultFontSize = 13;

        private static GUIStyle _none;

        public GUIStyle() { }

        // The states and offsets are copied, so changing the copy leaves the original as it was.
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            border = Copy(other.border);
            padding = Copy(other.padding);
            margin = Copy(other.margin);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none => _none ?? (_none = new GUIStyle());

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        // A new style stretches across its group but not down it, as in Unity.
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        private float CharWidth => (fontSize > 0 ? fontSize : DefaultFontSize) * 0.55f;
        private float LineHeight => (fontSize > 0 ? fontSize : DefaultFontSize) * 1.4f;

        // The widest line sets the width; each line adds a line height.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            float width = fixedWidth != 0f ? fixedWidth : longest * CharWidth + padding.horizontal;
            float height = fixedHeight != 0f ? fixedHeight : lines.Length * LineHeight + padding.vertical;
            return new Vector2(width, height);
        }

        // The height of the text wrapped to the width, word by word, for word-wrapped styles.
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight != 0f) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int lines = 0;
            foreach (string paragraph in (content?.text ?? "").Split('\n'))
            {
                int used = 0;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    if (used == 0) used = word.Length;
                    else if (used + 1 + word.Length <= perLine) used += 1 + word.Length;
                    else { lines++; used = word.Length; }
                }
            }
            return lines * LineHeight + padding.vertical;
        }

        // A wrapped text can shrink to its longest word and needs no more than one line.
        internal void CalcMinMaxWidth(GUIContent content, out float min, out float max)
        {
            max = CalcSize(content).x;
            int word = 0;
            foreach (string w in (content?.text ?? "").Split(' ', '\n')) word = Math.Max(word, w.Length);
            min = fixedWidth != 0f ? fixedWidth : word * CharWidth + padding.horizontal;
        }

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("Style", position, "", this, false);

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record("Style", position, content?.text, this, false);

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
    }

    // A plain class here: Unity's is a ScriptableObject, but the built-in skin is no asset a scene
    // holds, so it stays out of the live objects the host resets and searches.
    public sealed class GUISkin
    {
        // Unity's default skin: light text on the dark theme, a 15-pixel scrollbar.
        public GUIStyle label { get; } = new GUIStyle
        {
            normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) },
            padding = new RectOffset(2, 2, 1, 2),
            margin = new RectOffset(4, 4, 2, 2)
        };

        public GUIStyle verticalScrollbar { get; } = new GUIStyle
        {
            fixedWidth = 15f,
            margin = new RectOffset(1, 4, 4, 4),
            stretchWidth = false,
            stretchHeight = true
        };
    }
}
