// Stand-in for Unity's UnityEngine.Rect, Bounds, Ray and RectOffset (not Unity's code).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        float _x;
        float _y;
        float _width;
        float _height;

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

        public Vector2 position
        {
            get => new Vector2(_x, _y);
            set { _x = value.x; _y = value.y; }
        }

        public Vector2 size
        {
            get => new Vector2(_width, _height);
            set { _width = value.x; _height = value.y; }
        }

        public Vector2 center
        {
            get => new Vector2(_x + _width / 2f, _y + _height / 2f);
            set { _x = value.x - _width / 2f; _y = value.y - _height / 2f; }
        }

        // Setting one edge keeps the opposite edge where it is.
        public float xMin
        {
            get => Math.Min(_x, _x + _width);
            set { float oldMax = xMax; _x = value; _width = oldMax - _x; }
        }

        public float xMax
        {
            get => Math.Max(_x, _x + _width);
            set => _width = value - _x;
        }

        public float yMin
        {
            get => Math.Min(_y, _y + _height);
            set { float oldMax = yMax; _y = value; _height = oldMax - _y; }
        }

        public float yMax
        {
            get => Math.Max(_y, _y + _height);
            set => _height = value - _y;
        }

        public bool Contains(Vector2 point) =>
            point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Overlaps(Rect other) =>
            other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect a, Rect b) =>
            a._x == b._x && a._y == b._y && a._width == b._width && a._height == b._height;

        public static bool operator !=(Rect a, Rect b) => !(a == b);

        /// <summary>
        /// Equals goes through ==, so here a rect with a NaN field is not equal to itself and can
        /// be lost as a dictionary key, unlike Unity, whose Equals(Rect) compares each field with
        /// float.Equals.
        /// </summary>
        public bool Equals(Rect other) => this == other;
        public override bool Equals(object obj) => obj is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(_x, _y, _width, _height);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", _x, _y, _width, _height);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }

        public Vector3 extents
        {
            get => size * 0.5f;
            set => size = value * 2f;
        }
    }

    public struct Ray
    {
        Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction
        {
            get => _direction;
            set => _direction = value.normalized;
        }

        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public class RectOffset
    {
        public RectOffset()
        {
        }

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
    }
}
