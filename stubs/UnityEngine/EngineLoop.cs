// Stand-in for Unity's player loop: registry of live objects, Awake/Start/Update/coroutines/LateUpdate/OnGUI per frame, simulated time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Runs every live object's Unity messages one simulated frame at a time. Frame advances Time
    /// by a fixed step and sends Start to behaviours that have not had it. It then sends Update,
    /// steps coroutines, sends LateUpdate and OnGUI, and finally ends the frame for Input.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Simulated seconds per frame.</summary>
        public const float FrameSeconds = 0.05f;
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        internal static IEnumerable<GameObject> Roots() => objects.Where(g => g.transform.parent == null).ToList();
        internal static IEnumerable<Object> Live() => objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.Where(c => c).Cast<Object>().Prepend(g));

        /// <summary>A prefab-like template: kept outside every scene, never found, never updated; Instantiate makes live copies.</summary>
        public static GameObject Asset(string name)
        {
            var go = new GameObject(name);
            go.sceneOf = default;
            return go;
        }

        internal static void Awaken(GameObject go) { foreach (var b in go.Behaviours().ToList()) Awaken(b); }
        internal static void Awaken(MonoBehaviour b)
        {
            if (b.awoken || !b.gameObject.activeInHierarchy) return;
            b.awoken = true;
            Send(b, "Awake");
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        /// <summary>Calls a Unity message such as Awake or Update; an exception is logged and the loop goes on, as in Unity.</summary>
        public static void Send(MonoBehaviour b, string name)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return;
            try
            {
                var result = m.Invoke(b, null);
                if (result is IEnumerator routine && name == "Start") b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static int Order(MonoBehaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
        private static List<MonoBehaviour> Running() => objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.isActiveAndEnabled).OrderBy(Order).ToList();

        /// <summary>Advances a coroutine until it waits; a yielded IEnumerator runs nested to its end first.</summary>
        internal static void Step(MonoBehaviour owner, Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; co.stack.Clear(); }
                if (!more)
                {
                    if (co.stack.Count > 0) co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; owner.coroutines.Remove(co); }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    // Any other yielded value, such as a timed wait, resumes on the next frame,
                    // unlike Unity, which honours the wait's length.
                    default: return;
                }
            }
        }

        /// <summary>One frame: Start for new behaviours, Update, coroutines, LateUpdate, then OnGUI for Layout and Repaint.</summary>
        public static void Frame()
        {
            // No FixedUpdate or physics step runs in this frame, unlike Unity's loop.
            Time.Advance(FrameSeconds);
            foreach (var b in Running()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in Running()) if (b.started) Send(b, "Update");
            foreach (var b in Running()) foreach (var co in b.coroutines.ToList()) if (b.isActiveAndEnabled) Step(b, co);
            foreach (var b in Running()) if (b.started) Send(b, "LateUpdate");
            TextGui.Pass(() => { foreach (var b in Running()) if (b.started) Send(b, "OnGUI"); });
            Input.EndFrame();
        }

        public static void RunSeconds(float seconds)
        {
            for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); i < n; i++) Frame();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Follows the simulated clock here, unlike Unity, where it measures real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; private set; }
        internal static void Advance(float seconds) { deltaTime = seconds; time += seconds; frameCount++; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        private static readonly bool[] mouse = new bool[3];
        private static readonly bool[] mouseDown = new bool[3];
        /// <summary>There is no pointing device: the pointer stays at the screen's bottom-left corner.</summary>
        public static Vector3 mousePosition { get; }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => mouse[button];
        public static bool GetMouseButtonDown(int button) => mouseDown[button];

        /// <summary>Host side: the key goes down for the next frame and up after it.</summary>
        public static void PressKey(KeyCode key) { down.Add(key); held.Add(key); }
        /// <summary>Host side: holds or releases a mouse button.</summary>
        public static void SetMouseButton(int button, bool pressed) { if (pressed && !mouse[button]) mouseDown[button] = true; mouse[button] = pressed; }
        internal static void EndFrame()
        {
            up.Clear();
            foreach (var k in down) if (held.Remove(k)) up.Add(k);
            down.Clear();
            Array.Clear(mouseDown, 0, mouseDown.Length);
        }
    }

    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes in this stub, unlike Unity, which reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        public static bool isFocused => true;
        /// <summary>
        /// Only logs the address, unlike Unity, which opens it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }

    public static class Debug
    {
        /// <summary>Every Unity log line; BepInEx's stand-in copies it into its log.</summary>
        public static event Action<string, string> Logged;
        private static void Write(string level, object message) { if (Logged != null) Logged(level, message?.ToString()); else Console.WriteLine("[" + level + "] " + message); }
        public static void Log(object message) => Write("Info", message);
        public static void LogException(Exception e) => Write("Error", e);
    }

    public static class Random
    {
        /// <summary>
        /// The seed is fixed, so every run gives the same numbers, unlike Unity, which seeds
        /// differently at each start.
        /// </summary>
        private static System.Random generator = new System.Random(0);
        public static void InitState(int seed) => generator = new System.Random(seed);
        public static float value => (float)generator.NextDouble();
        public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : generator.Next(min, max);
    }
}
