// Stand-in for the game engine's API (UnityEngine): not the engine, only the members this project calls,
// plus Engine.Step, one frame of the engine's loop, which the start program and the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// In this stub any non-null object converts to true; Unity's conversion also gives false
        /// for an object that has been destroyed.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() => GameObject.All.SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class Transform : Component
    {
        public Transform parent;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Here this is only a flag that Step reads: changing it calls no OnEnable or OnDisable, as
        /// Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public static void print(object message) => Console.WriteLine(message);

        public object StartCoroutine(IEnumerator routine)
        {
            Engine.Run(new Engine.Coroutine { Routine = routine });
            return routine;
        }

        public object StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Engine.Find(GetType(), methodName).Invoke(this, null));
    }

    /// <summary>The engine's loop: Awake on AddComponent, then per frame Start, the physics step, Update and coroutines.</summary>
    public static class Engine
    {
        internal class Coroutine
        {
            public IEnumerator Routine;
            public float ResumeAt;
        }

        private static List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Empties the scene, for a new one.</summary>
        public static void Reset()
        {
            GameObject.All.Clear();
            coroutines.Clear();
            Time.time = 0;
            AGXUnity.Simulation.Instance.StepCallbacks.SimulationPost = null;
        }

        /// <summary>One frame, with the keys pressed in it.</summary>
        public static void Step(params KeyCode[] keys)
        {
            Input.Keys = new HashSet<KeyCode>(keys);
            Time.time += Time.deltaTime;
            foreach (var behaviour in Behaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            AGXUnity.Simulation.Instance.Step(Time.deltaTime);
            foreach (var behaviour in Behaviours())
                Send(behaviour, "Update");
            foreach (var coroutine in coroutines.ToList().Where(c => c.ResumeAt <= Time.time))
                Run(coroutine);
        }

        private static List<MonoBehaviour> Behaviours() => Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();

        internal static MethodInfo Find(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                    return method;
            }
            return null;
        }

        internal static void Send(Component component, string message)
        {
            try
            {
                Find(component.GetType(), message)?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        internal static void Run(Coroutine coroutine)
        {
            coroutines.Remove(coroutine);
            try
            {
                if (!coroutine.Routine.MoveNext())
                    return;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return;
            }
            coroutine.ResumeAt = Time.time + ((coroutine.Routine.Current as WaitForSeconds)?.seconds ?? Time.deltaTime);
            coroutines.Add(coroutine);
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// This is fixed at 0.02 seconds for every Step here, while Unity measures each frame's
        /// real duration.
        /// </summary>
        public static float deltaTime => 0.02f;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180 / Math.PI);

        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static int Abs(int value) => Math.Abs(value);
    }

    public enum KeyCode { A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Alpha1, Alpha2, Alpha3, PageUp, PageDown }

    public static class Input
    {
        internal static HashSet<KeyCode> Keys = new HashSet<KeyCode>();

        /// <summary>
        /// Here this is true on every Step given the key, just like GetKey. Unity gives true only
        /// on the frame the key went down, so holding a key over several Steps here counts as a new
        /// press each frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Keys.Contains(key);
        public static bool GetKey(KeyCode key) => Keys.Contains(key);
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        /// <summary>Linear between keys, held flat past the first and the last.</summary>
        public float Evaluate(float time)
        {
            var next = Array.FindIndex(keys, k => k.time > time);
            if (next <= 0)
                return next == 0 ? keys[0].value : keys[^1].value;
            var a = keys[next - 1];
            var b = keys[next];
            // This stub joins keys with straight lines; Unity eases between keys along their
            // tangents, so values between keys can differ.
            return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
        }
    }

    public class TerrainData
    {
        internal float[,] heights = new float[0, 0];

        public int heightmapResolution
        {
            get => heights.GetLength(0);
            // Any size is accepted here, while Unity clamps the heightmap resolution to its
            // allowed range.
            set => heights = new float[value, value];
        }

        /// <summary>Heights are kept [row, column]; the block starts at (xBase, yBase).</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var block = new float[height, width];
            for (var i = 0; i < height; i++)
                for (var j = 0; j < width; j++)
                    block[i, j] = heights[yBase + i, xBase + j];
            return block;
        }

        public void SetHeights(int xBase, int yBase, float[,] block)
        {
            for (var i = 0; i < block.GetLength(0); i++)
                for (var j = 0; j < block.GetLength(1); j++)
                    heights[yBase + i, xBase + j] = block[i, j];
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData;
    }

    public class TerrainCollider : Component
    {
        public TerrainData terrainData;
    }

    public struct Plane { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}
