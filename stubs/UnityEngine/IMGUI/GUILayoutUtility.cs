/* Stand-in for Unity's IMGUI layout engine: GUILayoutUtility (GetRect, GetLastRect) and the
 * entries and groups behind GUILayout. As in Unity it works in two passes: the Layout event records
 * a tree of entries (sizes, options, styles' margins, padding and fixed sizes), which is then solved
 * (widths first, then heights, since wrapped text needs its width), and every later event of the
 * frame reads the same entries back in the same order and gets their rects. Each behaviour's OnGUI
 * has its own tree, and each window its own, with rects relative to the window. The solving follows
 * Unity's GUILayoutGroup: fixed sizes stay, stretching entries share what is left of the group in
 * proportion to their stretch (FlexibleSpace counts 10000), a row is as high as its highest entry,
 * a column as high as its entries together; margins between neighbours collapse to the larger one. */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUILayoutUtility
    {
        private sealed class Cache
        {
            public GUILayoutGroup Root;
            public readonly Dictionary<int, GUILayoutGroup> Windows = new Dictionary<int, GUILayoutGroup>();
        }

        // What Unity returns before the layout is known.
        private static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        // Spaces neither stretch across their group nor take part in margins.
        internal static readonly GUIStyle SpaceStyle = new GUIStyle { stretchWidth = false };
        private static readonly Dictionary<MonoBehaviour, Cache> _caches = new Dictionary<MonoBehaviour, Cache>();
        private static readonly Stack<GUILayoutGroup> _groups = new Stack<GUILayoutGroup>();
        private static Cache _cache;
        private static GUILayoutGroup _current;

        // True in the Layout pass, where calls add entries; in other passes they read them back.
        internal static bool Recording { get; private set; }

        internal static bool CurrentVertical => _current.Vertical;

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            Recording ? Add(new GUILayoutEntry(width, width, height, height, GUIStyle.none, options)) : Next().Rect;

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            if (!Recording) return Next().Rect;
            if (style.wordWrap && style.fixedHeight == 0f) return Add(new GUIWordWrapSizer(content, style, options));
            Vector2 size = style.CalcSize(content);
            float width = Mathf.Ceil(size.x), height = Mathf.Ceil(size.y);
            return Add(new GUILayoutEntry(width, width, height, height, style, options));
        }

        // The rect of the entry (or group, just ended) placed last in the current group.
        public static Rect GetLastRect() =>
            Recording || _current.Cursor == 0 ? Dummy : _current.Children[_current.Cursor - 1].Rect;

        // ---- stand-in internals, called by GUILayout and the frame loop --------------------------

        internal static void ForgetAll()
        {
            _caches.Clear();
            _groups.Clear();
            _cache = null;
            _current = null;
            Recording = false;
        }

        internal static void BeginGUI(MonoBehaviour owner, bool layout)
        {
            Recording = layout;
            if (layout || !_caches.TryGetValue(owner, out _cache))
            {
                _cache = new Cache { Root = new GUILayoutGroup(true, GUIStyle.none, null) };
                _caches[owner] = _cache;
            }
            _groups.Clear();
            _current = _cache.Root;
            _current.Cursor = 0;
        }

        // The top level fills the screen, as far as its content stretches.
        internal static void EndGUI()
        {
            if (!Recording) return;
            GUILayoutGroup root = _cache.Root;
            root.Calc(0);
            root.Set(0, 0f, Mathf.Min(Screen.width, root.Max[0]));
            root.Calc(1);
            root.Set(1, 0f, Mathf.Min(Screen.height, root.Max[1]));
        }

        internal static void Space(float width, float height, GUILayoutOption option)
        {
            if (Recording) Add(new GUILayoutEntry(width, width, height, height, SpaceStyle, new[] { option }) { IsSpace = true });
            else Next();
        }

        internal static T BeginGroup<T>(Func<T> make) where T : GUILayoutGroup
        {
            T group;
            if (Recording)
            {
                group = make();
                _current.Children.Add(group);
            }
            else
            {
                group = Next() as T;
                if (group == null) throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + Event.current.type);
            }
            group.Cursor = 0;
            _groups.Push(_current);
            _current = group;
            return group;
        }

        internal static void EndGroup()
        {
            if (_groups.Count == 0) throw new InvalidOperationException("EndLayoutGroup: BeginLayoutGroup must be called first.");
            _current = _groups.Pop();
        }

        // A window's content is its own tree, kept by window id.
        internal static GUILayoutGroup BeginWindow(int id, GUIStyle style, GUILayoutOption[] options)
        {
            GUILayoutGroup window;
            if (Recording)
            {
                window = new GUILayoutGroup(true, style, options) { ResetCoords = true };
                _cache.Windows[id] = window;
            }
            else if (!_cache.Windows.TryGetValue(id, out window))
            {
                throw new ArgumentException("GUILayout: window " + id + " was not laid out in this frame's Layout event.");
            }
            window.Cursor = 0;
            _groups.Push(_current);
            _current = window;
            return window;
        }

        // The window keeps its position and its size within what its content allows: a window
        // given a height of 10 grows to hold its content.
        internal static Rect EndWindow(GUILayoutGroup window, Rect rect)
        {
            EndGroup();
            if (!Recording) return new Rect(rect.x, rect.y, window.Size[0], window.Size[1]);
            window.Calc(0);
            window.Set(0, rect.x, Mathf.Clamp(rect.width, window.Min[0], window.Max[0]));
            window.Calc(1);
            window.Set(1, rect.y, Mathf.Clamp(rect.height, window.Min[1], window.Max[1]));
            return window.Rect;
        }

        private static Rect Add(GUILayoutEntry entry)
        {
            _current.Children.Add(entry);
            return Dummy;
        }

        // Unity's own message when a later event asks for more than the Layout event recorded.
        private static GUILayoutEntry Next()
        {
            if (_current.Cursor >= _current.Children.Count)
                throw new ArgumentException($"Getting control {_current.Cursor}'s position in a group with only " +
                                            $"{_current.Children.Count} controls when doing {Event.current.type}");
            return _current.Children[_current.Cursor++];
        }
    }

    // One laid-out thing. Sizes are kept per axis (0: x, 1: y) so both axes share one solver.
    internal class GUILayoutEntry
    {
        public readonly float[] Min = new float[2], Max = new float[2], Pos = new float[2], Size = new float[2];
        public readonly int[] Stretch = new int[2];
        public readonly GUIStyle Style;
        public bool IsSpace;

        public GUILayoutEntry(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style,
                              GUILayoutOption[] options)
        {
            Min[0] = minWidth; Max[0] = maxWidth; Min[1] = minHeight; Max[1] = maxHeight;
            Style = style;
            Stretch[0] = style.fixedWidth == 0f && style.stretchWidth ? 1 : 0;
            Stretch[1] = style.fixedHeight == 0f && style.stretchHeight ? 1 : 0;
            ApplyOptions(options);
        }

        public Rect Rect => new Rect(Pos[0], Pos[1], Size[0], Size[1]);

        // Width and Height fix the size and stop stretching; Expand sets the stretch.
        public void ApplyOptions(GUILayoutOption[] options)
        {
            if (options == null) return;
            foreach (GUILayoutOption option in options)
            {
                switch (option.type)
                {
                    case GUILayoutOption.Type.FixedWidth: Fix(0, option.value); break;
                    case GUILayoutOption.Type.FixedHeight: Fix(1, option.value); break;
                    case GUILayoutOption.Type.StretchWidth: Stretch[0] = (int)option.value; break;
                    case GUILayoutOption.Type.StretchHeight: Stretch[1] = (int)option.value; break;
                }
            }
        }

        protected virtual void Fix(int axis, float size)
        {
            Min[axis] = Max[axis] = size;
            Stretch[axis] = 0;
        }

        // The margin before (left or top) and after (right or bottom) on an axis.
        public virtual int Near(int axis) => axis == 0 ? Style.margin.left : Style.margin.top;
        public virtual int Far(int axis) => axis == 0 ? Style.margin.right : Style.margin.bottom;

        public virtual void Calc(int axis) { }

        public virtual void Set(int axis, float pos, float size)
        {
            Pos[axis] = pos;
            Size[axis] = size;
        }
    }

    // Word-wrapped text: as narrow as its longest word, as wide as one line, and as high as the
    // text wrapped to the width it was given.
    internal sealed class GUIWordWrapSizer : GUILayoutEntry
    {
        private readonly GUIContent _content;

        public GUIWordWrapSizer(GUIContent content, GUIStyle style, GUILayoutOption[] options)
            : base(0f, 0f, 0f, 0f, style, options)
        {
            _content = content;
        }

        public override void Calc(int axis)
        {
            if (Max[axis] != 0f) return;
            if (axis == 0)
            {
                Style.CalcMinMaxWidth(_content, out float min, out float max);
                Min[0] = Mathf.Ceil(min);
                Max[0] = Mathf.Ceil(max);
            }
            else
            {
                Min[1] = Max[1] = Mathf.Ceil(Style.CalcHeight(_content, Size[0]));
            }
        }
    }

    // A row (horizontal) or column (vertical) of entries, Unity's GUILayoutGroup.
    internal class GUILayoutGroup : GUILayoutEntry
    {
        public readonly List<GUILayoutEntry> Children = new List<GUILayoutEntry>();
        public readonly bool Vertical;
        // Windows and scroll views place their content from their own origin.
        public bool ResetCoords;
        public int Cursor;
        private readonly bool[] _userSized = new bool[2];
        private readonly float[] _childMin = new float[2], _childMax = new float[2];
        private readonly int[] _childStretch = new int[2];
        private readonly int[] _marginNear = new int[2], _marginFar = new int[2];

        public GUILayoutGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
            : base(0f, 0f, 0f, 0f, style, options)
        {
            Vertical = vertical;
        }

        protected override void Fix(int axis, float size)
        {
            base.Fix(axis, size);
            _userSized[axis] = true;
        }

        // Entries follow each other along the group's direction and sit side by side across it.
        private bool Along(int axis) => (axis == 1) == Vertical;

        // An unstyled group has no padding and hands its children's outer margins up as its own.
        private bool Padded(int axis) => Style != GUIStyle.none || _userSized[axis];
        private int PadNear(int axis) => axis == 0 ? Style.padding.left : Style.padding.top;
        private int PadFar(int axis) => axis == 0 ? Style.padding.right : Style.padding.bottom;
        public override int Near(int axis) => Padded(axis) ? base.Near(axis) : _marginNear[axis];
        public override int Far(int axis) => Padded(axis) ? base.Far(axis) : _marginFar[axis];

        public override void Calc(int axis)
        {
            foreach (GUILayoutEntry child in Children) child.Calc(axis);
            float min = 0f, max = 0f;
            int stretch = 0, near = 0, far = 0;
            bool first = true;
            if (Along(axis))
            {
                int last = 0;
                foreach (GUILayoutEntry child in Children)
                {
                    if (!child.IsSpace)
                    {
                        int margin = first ? 0 : Math.Max(last, child.Near(axis));
                        min += margin;
                        max += margin;
                        last = child.Far(axis);
                        first = false;
                    }
                    min += child.Min[axis];
                    max += child.Max[axis];
                    stretch += child.Stretch[axis];
                }
                if (Children.Count > 0)
                {
                    near = Children[0].Near(axis);
                    far = last;
                }
            }
            else
            {
                foreach (GUILayoutEntry child in Children)
                {
                    if (!child.IsSpace)
                    {
                        int n = child.Near(axis), f = child.Far(axis);
                        near = first ? n : Math.Min(near, n);
                        far = first ? f : Math.Min(far, f);
                        min = Math.Max(min, child.Min[axis] + n + f);
                        max = Math.Max(max, child.Max[axis] + n + f);
                        first = false;
                    }
                    stretch += child.Stretch[axis];
                }
                min -= near + far;
                max -= near + far;
            }
            _childMin[axis] = min;
            _childMax[axis] = max;
            _childStretch[axis] = stretch;

            float padding = 0f;
            _marginNear[axis] = near;
            _marginFar[axis] = far;
            if (Padded(axis)) padding = Math.Max(PadNear(axis), near) + Math.Max(PadFar(axis), far);
            Min[axis] = Math.Max(Min[axis], min + padding);
            // A group with no size of its own stretches when anything in it does.
            if (Max[axis] == 0f)
            {
                Stretch[axis] += stretch + ((axis == 0 ? Style.stretchWidth : Style.stretchHeight) ? 1 : 0);
                Max[axis] = max + padding;
            }
            else
            {
                Stretch[axis] = 0;
            }
            Max[axis] = Math.Max(Max[axis], Min[axis]);
            float fixedSize = axis == 0 ? Style.fixedWidth : Style.fixedHeight;
            if (fixedSize != 0f)
            {
                Min[axis] = Max[axis] = fixedSize;
                Stretch[axis] = 0;
            }
        }

        public override void Set(int axis, float pos, float size)
        {
            base.Set(axis, pos, size);
            if (ResetCoords) pos = 0f;
            if (!Along(axis))
            {
                // Across: each child gets the whole group less margins (or padding), clamped to
                // its own range unless it stretches.
                foreach (GUILayoutEntry child in Children)
                {
                    float near, far;
                    if (Padded(axis))
                    {
                        near = Math.Max(child.Near(axis), PadNear(axis));
                        far = Math.Max(child.Far(axis), PadFar(axis));
                    }
                    else
                    {
                        near = child.Near(axis) - _marginNear[axis];
                        far = child.Far(axis) - _marginFar[axis];
                    }
                    float space = size - near - far;
                    child.Set(axis, pos + near, child.Stretch[axis] != 0 ? space : Mathf.Clamp(space, child.Min[axis], child.Max[axis]));
                }
                return;
            }

            if (Padded(axis))
            {
                float near = PadNear(axis), far = PadFar(axis);
                if (Children.Count > 0)
                {
                    near = Math.Max(near, Children[0].Near(axis));
                    far = Math.Max(far, Children[Children.Count - 1].Far(axis));
                }
                pos += near;
                size -= near + far;
            }
            // Along: every child goes from its minimum toward its maximum by the same share, and
            // what is left past all maximums goes to the stretching ones.
            float cmin = _childMin[axis], cmax = _childMax[axis];
            float t = cmin != cmax ? Mathf.Clamp01((size - cmin) / (cmax - cmin)) : 0f;
            float extra = size > cmax && _childStretch[axis] > 0 ? (size - cmax) / _childStretch[axis] : 0f;
            int last = 0;
            bool first = true;
            foreach (GUILayoutEntry child in Children)
            {
                float length = Mathf.Lerp(child.Min[axis], child.Max[axis], t) + extra * child.Stretch[axis];
                if (!child.IsSpace)
                {
                    pos += first ? 0 : Math.Max(last, child.Near(axis));
                    last = child.Far(axis);
                    first = false;
                }
                child.Set(axis, Mathf.Round(pos), Mathf.Round(length));
                pos += length;
            }
        }
    }

    // A scroll view: a column whose content may be larger than the view. The view takes the size
    // its options give (or what its parent gives, as it stretches); the content is laid out at
    // least as large as the view, narrower by the vertical scrollbar once it is taller than the view.
    internal sealed class GUIScrollGroup : GUILayoutGroup
    {
        private readonly GUIStyle _verticalBar;
        private readonly float[] _userMin = new float[2], _userMax = new float[2], _contentMin = new float[2];

        public GUIScrollGroup(GUIStyle background, GUIStyle verticalBar, bool alwaysShowVertical, GUILayoutOption[] options)
            : base(true, background, null)
        {
            _verticalBar = verticalBar;
            NeedsVertical = alwaysShowVertical;
            ResetCoords = true;
            Stretch[0] = Stretch[1] = 1;
            ApplyOptions(options);
            for (int axis = 0; axis < 2; axis++)
            {
                _userMin[axis] = Min[axis];
                _userMax[axis] = Max[axis];
            }
        }

        public bool NeedsVertical { get; private set; }
        public float ClientWidth { get; private set; }
        public float ClientHeight { get; private set; }

        public float BarWidth => _verticalBar.fixedWidth + _verticalBar.margin.left;

        public override void Calc(int axis)
        {
            Min[axis] = Max[axis] = 0f;
            base.Calc(axis);
            _contentMin[axis] = Min[axis];
            // Scrolling lets the view be smaller than its content.
            if (Min[axis] > 32f) Min[axis] = 32f;
            if (_userMin[axis] != 0f) Min[axis] = _userMin[axis];
            if (_userMax[axis] != 0f)
            {
                Max[axis] = _userMax[axis];
                Stretch[axis] = 0;
            }
        }

        public override void Set(int axis, float pos, float size)
        {
            if (axis == 0)
            {
                ClientWidth = Math.Max(size - (NeedsVertical ? BarWidth : 0f), _contentMin[0]);
                base.Set(0, pos, ClientWidth);
                Size[0] = size;
                return;
            }
            // Content taller than the view: lay the width out again beside the scrollbar. Wrapped
            // text keeps the heights measured at the full width.
            if (size < _contentMin[1] && !NeedsVertical && _verticalBar != GUIStyle.none)
            {
                NeedsVertical = true;
                Set(0, Pos[0], Size[0]);
            }
            ClientHeight = Math.Max(size, _contentMin[1]);
            base.Set(1, pos, ClientHeight);
            Size[1] = size;
        }
    }
}
