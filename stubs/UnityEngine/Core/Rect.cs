/* Stand-in for Unity's Rect and RectOffset: GUI rectangles (x right, y down in GUI space) and the
 * padding, margin and border sizes GUIStyle keeps. */

namespace UnityEngine
{
    public struct Rect
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) =>
            new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _width; set => _width = value; }
        public float height { get => _height; set => _height = value; }
        public Vector2 center => new Vector2(_x + _width / 2f, _y + _height / 2f);

        // Moving one edge keeps the opposite edge where it was, as in Unity.
        public float xMin { get => _x; set { float xMax = this.xMax; _x = value; _width = xMax - _x; } }
        public float yMin { get => _y; set { float yMax = this.yMax; _y = value; _height = yMax - _y; } }
        public float xMax { get => _x + _width; set => _width = value - _x; }
        public float yMax { get => _y + _height; set => _height = value - _y; }

        // Left and top edges are inside, right and bottom ones outside, as in Unity.
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}
