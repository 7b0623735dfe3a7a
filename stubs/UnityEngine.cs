// Stand-in for the Unity engine: only the members the mod and its host call, with no renderer and a plain
// physics that finds colliders by their position.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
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

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        /// <summary>Seconds of game time; the host advances it.</summary>
        public static float time;
    }

    public class Object
    {
        public virtual string name { get; set; }
    }

    public class GameObject : Object
    {
        /// <summary>The object's components, in the order they were added.</summary>
        private readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // Adds a component and, as Unity does, calls its Awake at once
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            if (component is Collider collider) Physics.colliders.Add(collider);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        // The first component of the type, or null
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        // The first component of the type on this object, or null
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        // The first component of the type on this object or its nearest parent that has one
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.GetComponent<T>();
                if (component != null) return component;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        /// <summary>World position; a child does not follow its parent.</summary>
        public Vector3 position;
        public Transform parent;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collider : Component
    {
    }

    public class InputField
    {
        public string text;
    }

    public static class LayerMask
    {
        /// <summary>The layers there are, by number.</summary>
        private static readonly string[] layers = { "Default", "piece", "piece_nonsolid" };

        // The layer's number, or -1 for a name there is none of
        public static int NameToLayer(string name) => Array.IndexOf(layers, name);

        // A mask of the named layers
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics
    {
        /// <summary>Every collider added to a game object; the host may clear it between worlds.</summary>
        public static readonly List<Collider> colliders = new List<Collider>();

        // The colliders on the masked layers whose position lies within the radius
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            colliders.Where(c => (layerMask & 1 << c.gameObject.layer) != 0 && (c.transform.position - position).magnitude <= radius).ToArray();
    }
}
