/* Stand-in for Unity's IMGUI Event and EventType: the event OnGUI is running for. The frame loop
 * (FrameLoop.GUI.cs) makes one per GUI pass; mousePosition is in the current GUI coordinates, so
 * it follows GUI.matrix, the window and the scroll view, as in Unity. */
namespace UnityEngine
{
    // Unity's values for the event types kept here.
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public sealed class Event
    {
        // Where the pointer is, in screen GUI pixels; mousePosition maps it into the caller's space.
        private readonly Vector2 _screenPosition;

        internal Event(EventType type, Vector2 screenPosition)
        {
            this.type = type;
            _screenPosition = screenPosition;
        }

        public static Event current { get; set; }

        public EventType type { get; set; }

        public Vector2 mousePosition => GUI.ToLocal(_screenPosition);

        internal Vector2 screenPosition => _screenPosition;

        // A control that handled the event marks it used, so controls after it leave it alone.
        public void Use() => type = EventType.Used;
    }
}
