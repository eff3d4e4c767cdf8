// Stand-in for Unity's UnityEngine: only the members the plugin calls, plus HostLoop, with which a
// host (example/, tests) ticks frames. Not Unity's code; no rendering, physics or scenes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object obj) => !(obj is null) && !obj._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = a, bAlive = b;
            return !aAlive && !bAlive || aAlive && bAlive && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : false;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        public static T[] FindObjectsOfType<T>() where T : Object => HostLoop.Behaviours.OfType<T>().Where(obj => obj).ToArray();

        /// <summary>
        /// Destruction is immediate here and OnDestroy is called at once; Unity defers both to the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj._destroyed = true;
            if (obj is GameObject gameObject)
                foreach (var component in gameObject.Components.ToArray()) Destroy(component);
            if (obj is MonoBehaviour behaviour)
            {
                HostLoop.Behaviours.Remove(behaviour);
                HostLoop.Invoke(behaviour, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject") { this.name = name; }

        public Transform transform { get; } = new Transform();

        public GameObject gameObject => this;

        /// <summary>Runs Awake at once, as Unity does for an active object.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                HostLoop.Behaviours.Add(behaviour);
                // Only Awake is sent when a component is added; this stub never calls OnEnable or
                // Start, which Unity runs before the first Update.
                HostLoop.Invoke(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() => Components.Where(component => component).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    /// <summary>
    /// Not a Component here, unlike Unity, where Transform derives from Component.
    /// </summary>
    public sealed class Transform
    {
        public Vector3 position { get; set; }
    }

    /// <summary>Plays Unity's player loop: advances the clocks and calls Update on live behaviours.</summary>
    public static class HostLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (var behaviour in Behaviours.ToArray())
                if (behaviour) Invoke(behaviour, "Update");
        }

        internal static void Invoke(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException exception) { throw exception.InnerException; }
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Random
    {
        private static System.Random _random = new System.Random();

        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value => (float)_random.NextDouble();

        public static void InitState(int seed) => _random = new System.Random(seed);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var distance = Distance(current, target);
            return distance <= maxDistanceDelta ? target : current + (target - current) * (maxDistanceDelta / distance);
        }

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        /// <summary>
        /// This struct has no components, whereas Unity's identity is the quaternion (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => new Quaternion();
    }
}
