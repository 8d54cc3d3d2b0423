/* Stand-in only, not a Unity type: the IMGUI part of the frame loop (see Core/FrameLoop.cs) and
 * the host's mouse and screen. Each frame, after the cameras, OnGUI runs for each mouse event
 * sent since the last frame, then for Repaint, each one after a Layout event as in Unity; what
 * that Repaint draws is the screen, as text with rects.
 *
 * Host API (GUI points: screen pixels, origin top-left, y down):
 *   FrameLoop.MouseDown(point), MouseDrag(point), MouseUp(point)  queue a left-button event for
 *       the next Frame; Input.GetMouseButton(0) is true from the press to the release.
 *   FrameLoop.Drawn  what the last Repaint drew: FrameLoop.DrawnItem { Rect (screen), Text, Kind, Enabled }.
 *       Kinds: Label, Box, Button, Style (a GUIStyle.Draw), Texture, Slider (the whole control),
 *       Thumb (a slider's thumb), Window. Buttons and sliders are listed even when they draw
 *       nothing, since they can be pressed; other things that can't be seen are left out.
 *   FrameLoop.Find(text)  the first drawn item with exactly that text, or null.
 *   FrameLoop.ControlBeside(label), ControlBelow(label)  the button or slider to the right of a
 *       drawn label on its row (the rightmost one), or the nearest one under it; null if none.
 *   FrameLoop.DrawnText()  the drawn texts, one line per row, for printing the screen.
 *
 * Example: open the menu, switch Stars off, drag the time of day to the slider's middle:
 *   FrameLoop.PressKey(KeyCode.F8); FrameLoop.Frame(0.02f);
 *   Vector2 stars = FrameLoop.ControlBeside("Stars").Center;
 *   FrameLoop.MouseDown(stars); FrameLoop.MouseUp(stars); FrameLoop.Frame(0.02f);
 *   FrameLoop.DrawnItem slider = FrameLoop.ControlBelow("Time of day");
 *   FrameLoop.MouseDown(slider.Center); FrameLoop.Frame(0.02f);
 *   FrameLoop.MouseDrag(new Vector2(slider.Rect.x + 40f, slider.Center.y)); FrameLoop.Frame(0.02f);
 *   FrameLoop.MouseUp(new Vector2(slider.Rect.x + 40f, slider.Center.y)); FrameLoop.Frame(0.02f);
 * A slider's value is left at the thumb's left end, right at its right end: value =
 * left + (right - left) * (x - slider.x - thumb.width / 2) / (slider.width - thumb.width), clamped. */
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public static partial class FrameLoop
    {
        public sealed class DrawnItem
        {
            public Rect Rect;
            public string Text;
            public string Kind;
            // False when drawn while GUI.enabled was off (greyed, takes no presses).
            public bool Enabled;

            public Vector2 Center => Rect.center;
        }

        private static readonly List<(EventType Type, Vector2 Point)> _mouseEvents = new List<(EventType, Vector2)>();
        private static List<DrawnItem> _drawn = new List<DrawnItem>();

        public static IReadOnlyList<DrawnItem> Drawn => _drawn;

        public static void MouseDown(Vector2 guiPoint) => _mouseEvents.Add((EventType.MouseDown, guiPoint));
        public static void MouseDrag(Vector2 guiPoint) => _mouseEvents.Add((EventType.MouseDrag, guiPoint));
        public static void MouseUp(Vector2 guiPoint) => _mouseEvents.Add((EventType.MouseUp, guiPoint));

        public static DrawnItem Find(string text)
        {
            foreach (DrawnItem item in _drawn) if (item.Text == text) return item;
            return null;
        }

        // The rightmost button or slider right of the label whose middle is within the label's height.
        public static DrawnItem ControlBeside(string label)
        {
            DrawnItem text = Find(label);
            if (text == null) return null;
            DrawnItem best = null;
            foreach (DrawnItem item in _drawn)
            {
                float y = item.Center.y;
                if (!IsControl(item) || item.Rect.xMin < text.Rect.xMax || y < text.Rect.yMin || y > text.Rect.yMax) continue;
                if (best == null || item.Rect.xMax > best.Rect.xMax) best = item;
            }
            return best;
        }

        // The nearest button or slider starting below the label and overlapping it sideways.
        public static DrawnItem ControlBelow(string label)
        {
            DrawnItem text = Find(label);
            if (text == null) return null;
            DrawnItem best = null;
            foreach (DrawnItem item in _drawn)
            {
                if (!IsControl(item) || item.Rect.yMin < text.Rect.yMax) continue;
                if (item.Rect.xMax <= text.Rect.xMin || item.Rect.xMin >= text.Rect.xMax) continue;
                if (best == null || item.Rect.yMin < best.Rect.yMin) best = item;
            }
            return best;
        }

        // Texts whose middles fall within the first one's height share a line, left to right.
        public static string DrawnText()
        {
            var texts = new List<DrawnItem>();
            foreach (DrawnItem item in _drawn) if (item.Text != "") texts.Add(item);
            texts.Sort((a, b) => a.Center.y.CompareTo(b.Center.y));
            var lines = new StringBuilder();
            for (int start = 0; start < texts.Count;)
            {
                Rect first = texts[start].Rect;
                int end = start + 1;
                while (end < texts.Count && texts[end].Center.y <= first.yMax) end++;
                List<DrawnItem> row = texts.GetRange(start, end - start);
                row.Sort((a, b) => a.Rect.x.CompareTo(b.Rect.x));
                for (int i = 0; i < row.Count; i++) lines.Append(i == 0 ? "" : "  ").Append(row[i].Text);
                lines.Append('\n');
                start = end;
            }
            return lines.ToString();
        }

        private static bool IsControl(DrawnItem item) => item.Kind == "Button" || item.Kind == "Slider";

        static partial void RunGUI(List<MonoBehaviour> behaviours)
        {
            var events = new List<(EventType Type, Vector2 Point)>(_mouseEvents);
            _mouseEvents.Clear();
            var drawing = new List<DrawnItem>();
            try
            {
                GUILayoutUtility.ForgetAll();
                foreach ((EventType type, Vector2 point) in events)
                {
                    // The button state changes as each event arrives, so OnGUI sees it as Unity's does.
                    if (type == EventType.MouseDown) GUI.BeginPress(point);
                    Input.SetMouse(point, type != EventType.MouseUp);
                    // As in Unity, a Layout event comes before each other event, so an event that
                    // changed what OnGUI draws is followed by a fresh layout.
                    SendGUI(behaviours, EventType.Layout, point);
                    SendGUI(behaviours, type, point);
                }
                SendGUI(behaviours, EventType.Layout, Input.mouseGui);
                GUI.Drawing = drawing;
                SendGUI(behaviours, EventType.Repaint, Input.mouseGui);
            }
            finally
            {
                // The screen is what this frame's Repaint drew, even when an OnGUI threw.
                _drawn = drawing;
                GUI.Drawing = null;
                Event.current = null;
            }
        }

        // One event for every behaviour in turn: a control that uses it leaves it used for the rest.
        private static void SendGUI(List<MonoBehaviour> behaviours, EventType type, Vector2 point)
        {
            var e = new Event(type, point);
            foreach (MonoBehaviour b in behaviours)
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                Event.current = e;
                GUI.BeginOnGUI();
                GUILayoutUtility.BeginGUI(b, type == EventType.Layout);
                Send(b, "OnGUI");
                GUILayoutUtility.EndGUI();
            }
        }

        static partial void ResetGUI()
        {
            _mouseEvents.Clear();
            _drawn = new List<DrawnItem>();
            Input.SetMouse(Vector2.zero, false);
            GUI.ResetAll();
            GUILayoutUtility.ForgetAll();
            Event.current = null;
        }
    }
}
