// Stand-in for Unity's player loop, Time and Input: the host calls Loop.Step once a frame; it
// advances Time, runs due timers, calls Start before a behaviour's first Update, then Update and
// OnGUI. Input.Press holds keys down for the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Loop
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<KeyValuePair<float, Action>> timers = new List<KeyValuePair<float, Action>>();
        internal static bool inGui;

        public static void Step(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            foreach (var t in timers.Where(t => t.Key <= Time.time).ToList()) { timers.Remove(t); t.Value(); }
            // Only Start, Update and OnGUI are ever called here; Unity also calls OnEnable,
            // FixedUpdate and LateUpdate.
            foreach (Behaviour b in Running())
            {
                if (!b.started) { b.started = true; Call(b, "Start"); }
                if (b.isActiveAndEnabled && !b.destroyed) Call(b, "Update");
            }
            inGui = true;
            // OnGUI runs once per step here, while Unity calls it once per GUI event, usually
            // several times a frame.
            foreach (Behaviour b in Running()) Call(b, "OnGUI");
            inGui = false;
            Input.EndFrame();
        }

        static List<Behaviour> Running()
        {
            return Object.live.OfType<Behaviour>().Where(b => b.awoken && b.isActiveAndEnabled).ToList();
        }

        internal static void Later(float at, Action a) { timers.Add(new KeyValuePair<float, Action>(at, a)); }

        internal static void Call(Behaviour b, string method)
        {
            if (b.destroyed) return;
            Type t = b.GetType();
            MethodInfo m;
            if (!methods.TryGetValue((t, method), out m))
            {
                for (Type x = t; x != null && m == null; x = x.BaseType)
                    m = x.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(t, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledTime += dt;
            deltaTime = dt;
            time += deltaTime;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        // The host holds these keys down for the next frame (pressed at its start, released after it).
        public static void Press(params KeyCode[] keys) { foreach (KeyCode k in keys) queued.Add(k); }

        internal static void BeginFrame() { down.Clear(); down.UnionWith(queued); queued.Clear(); }
        internal static void EndFrame() { down.Clear(); }

        public static bool GetKey(KeyCode key) { return down.Contains(key); }
        /// <summary>
        /// GetKeyDown returns the same as GetKey. In Unity it is true only on the frame the key
        /// goes down, and because Press holds a key for just one frame, the two agree here.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogException(Exception e) { Console.WriteLine("Exception: " + e); }
    }
}
