// Stand-in for the Unity engine's maths types: Vector2, Vector3, Color, RaycastHit2D and Mathf.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float sqrMagnitude => x * x + y * y;

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    /// <summary>Where a line cast met terrain; the stand-in fills in nothing.</summary>
    public struct RaycastHit2D
    {
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            // A NaN gap reaches Math.Sign here, which throws in this stub; Unity's Mathf.Sign
            // gives -1 for NaN instead, so Unity returns a number.
            return current + Math.Sign(target - current) * maxDelta;
        }

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Abs(float value) => Math.Abs(value);

        public static float Sqrt(float value) => (float)Math.Sqrt(value);
    }
}
