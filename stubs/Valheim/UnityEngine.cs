// Stand-in for the part of Unity that the plug-in, the other mods' stand-ins and the host use.
// Unity cannot be had here; nothing is rendered, and the frame loop runs only when the host asks.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Time
    {
        /// <summary>Seconds since the start, unaffected by pausing; the host advances it between frames.</summary>
        public static float unscaledTime { get; set; }
    }

    public class Object
    {
        public string name { get; set; }

        /// <summary>Takes a behaviour out of the frame loop and calls its OnDestroy, when its class declares one.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour behaviour && MonoBehaviour.Live.Remove(behaviour)) behaviour.Call("OnDestroy");
        }
    }

    public class Sprite : Object
    {
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private bool _started;

        public Transform transform { get; } = new Transform();

        /// <summary>Puts a new behaviour into the loop and calls its Awake, as adding a component does.</summary>
        internal static void Add(MonoBehaviour behaviour)
        {
            Live.Add(behaviour);
            behaviour.Call("Awake");
        }

        /// <summary>
        /// One frame: Start for each behaviour that has not started yet, then Update for each.
        /// </summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour b in Live.ToArray())
            {
                if (b._started) continue;
                b._started = true;
                b.Call("Start");
            }
            foreach (MonoBehaviour b in Live.ToArray()) b.Call("Update");
        }

        /// <summary>Calls a message method only when the behaviour's class declares it.</summary>
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);
        }
    }
}
