// Stand-in for the Unity engine's value types (UnityEngine and Unity.Mathematics): plain fields and
// the members the project calls, no rendering.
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

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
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

        public static Vector3 zero => new Vector3(0, 0, 0);
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1, 1);
    }

    /// <summary>
    /// Keeps the rotation as Euler angles in degrees, normalised to 0..360, which is all the
    /// project reads back.
    /// </summary>
    public struct Quaternion
    {
        private Vector3 m_Euler;

        public static Quaternion identity => new Quaternion();

        /// <summary>
        /// This stub returns the angles exactly as given to Euler, only wrapped into 0..360. Unity
        /// derives them from the stored quaternion, so it can return an equivalent but different
        /// triple, for example when x lies between 90 and 270.
        /// </summary>
        public Vector3 eulerAngles => m_Euler;

        public static Quaternion Euler(Vector3 euler)
        {
            return new Quaternion { m_Euler = new Vector3(Normalize(euler.x), Normalize(euler.y), Normalize(euler.z)) };
        }

        public static Quaternion Euler(float x, float y, float z) => Euler(new Vector3(x, y, z));

        private static float Normalize(float angle)
        {
            angle %= 360f;
            return angle < 0 ? angle + 360f : angle;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
    }
}
