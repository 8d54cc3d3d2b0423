/* Stand-in for Unity's Rect and RectOffset: GUI rectangles (x right, y down in GUI space) and the
 * padding, margin and border sizes GUIStyle keeps. */
using System;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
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

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) =>
            new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _width; set => _width = value; }
        public float height { get => _height; set => _height = value; }
        public Vector2 position { get => new Vector2(_x, _y); set { _x = value.x; _y = value.y; } }
        public Vector2 size { get => new Vector2(_width, _height); set { _width = value.x; _height = value.y; } }
        public Vector2 center => new Vector2(_x + _width / 2f, _y + _height / 2f);

        // Moving one edge keeps the opposite edge where it was, as in Unity.
        public float xMin { get => _x; set { float xMax = this.xMax; _x = value; _width = xMax - _x; } }
        public float yMin { get => _y; set { float yMax = this.yMax; _y = value; _height = yMax - _y; } }
        public float xMax { get => _x + _width; set => _width = value - _x; }
        public float yMax { get => _y + _height; set => _height = value - _y; }

        // Left and top edges are inside, right and bottom ones outside, as in Unity.
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

        public bool Equals(Rect other) => _x == other._x && _y == other._y && _width == other._width && _height == other._height;
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(_x, _y, _width, _height);
        public override string ToString() =>
            FormattableString.Invariant($"(x:{_x:F2}, y:{_y:F2}, width:{_width:F2}, height:{_height:F2})");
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

        // Grows a rect by the offsets (Add) or shrinks it (Remove), as GUIStyle does with padding.
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
    }
}
