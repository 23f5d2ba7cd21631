// Stand-in for the host engine Unity: the objects, buffers and math types that the plug-in and
// the game's stand-ins use. Nothing is rendered.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Unity calls a destroyed behaviour's OnDestroy by name.
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour)
            {
                // OnDestroy runs at once here and nothing is destroyed, unlike Unity, which delays
                // destruction until after the current Update loop.
                Call(obj, "OnDestroy");
            }
        }

        internal static void Call(Object obj, string message)
        {
            MethodInfo method = obj.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(obj, null);
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name)
        {
        }

        // Creates the component and calls its Awake by name, as Unity does.
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            // Only Awake is called here, unlike Unity, which also calls OnEnable on an active
            // object and Start before its first update.
            Call(component, "Awake");
            return component;
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices;
    }

    public sealed class Material : Object
    {
    }

    // Keeps a copy of what was last uploaded.
    public sealed class ComputeBuffer
    {
        private Array data;

        public void SetData(Array data)
        {
            this.data = (Array)data.Clone();
        }

        public void GetData(Array data)
        {
            if (this.data != null)
            {
                Array.Copy(this.data, data, Math.Min(this.data.Length, data.Length));
            }
        }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.WriteLine("[Error: Unity] " + message);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;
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

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Rotation by z degrees about z, then x about x, then y about y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        private static Quaternion Axis(float x, float y, float z, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float sin = (float)Math.Sin(half);
            return new Quaternion(x * sin, y * sin, z * sin, (float)Math.Cos(half));
        }
    }
}
