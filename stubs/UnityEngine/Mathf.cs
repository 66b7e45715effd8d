// Stand-in for Unity's UnityEngine.Mathf and UnityEngine.Random (not Unity's code).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Mathf wraps System.Math with float casts, and Random draws every value from one static
    /// System.Random, which InitState replaces with a seeded one.
    /// </summary>
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values) => MaxOf(values);
        public static int Max(params int[] values) => MaxOf(values);

        static T MaxOf<T>(T[] values) where T : IComparable<T>
        {
            if (values.Length == 0)
            {
                return default;
            }
            T m = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i].CompareTo(m) > 0)
                {
                    m = values[i];
                }
            }
            return m;
        }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float value) =>
            a != b ? Clamp01((value - a) / (b - a)) : 0f;

        // Equal when the difference is within a small multiple of float precision, scaled by size.
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        // Rounds halves to even, as Math.Round does by default.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);

        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    }

    public static class Random
    {
        static System.Random _rng = new System.Random();

        /// <summary>An int in [minInclusive, maxExclusive); minInclusive when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return _rng.Next(minInclusive, maxExclusive);
        }

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => _rng.Next(0, 16777217) / 16777216f;

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = _rng.NextDouble() * 2.0 * Math.PI;
                double radius = Math.Sqrt(_rng.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = _rng.NextDouble() * 2.0 - 1.0;
                double angle = _rng.NextDouble() * 2.0 * Math.PI;
                double r = Math.Sqrt(1.0 - z * z);
                return new Vector3((float)(Math.Cos(angle) * r), (float)(Math.Sin(angle) * r), (float)z);
            }
        }

        /// <summary>
        /// A seed reproduces the sequence of System.Random, so the numbers differ from those Unity
        /// gives for the same seed.
        /// </summary>
        public static void InitState(int seed)
        {
            _rng = new System.Random(seed);
        }
    }
}
