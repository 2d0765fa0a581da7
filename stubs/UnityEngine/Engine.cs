// Stand-in for Unity's player loop, Time, Screen, Application and Debug; Engine is the host-facing frame driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

// Host-facing: the host calls Step once per frame; nothing in a real Unity build has this type.
public static class Engine
{
    internal enum Magic { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

    internal sealed class Invocation
    {
        public readonly MonoBehaviour Owner;
        public readonly string Method;
        public double Due;
        public readonly float Repeat;

        public Invocation(MonoBehaviour owner, string method, double due, float repeat) { Owner = owner; Method = method; Due = due; Repeat = repeat; }
    }

    private static readonly string[] s_magicNames = Enum.GetNames(typeof(Magic));
    private static readonly Dictionary<Type, MethodInfo[]> s_magic = new();

    internal static readonly SortedDictionary<int, Object> s_objects = new();
    internal static readonly List<MonoBehaviour> s_behaviours = new();
    internal static readonly List<Collider> s_colliders = new();
    internal static readonly List<Rigidbody> s_bodies = new();
    internal static readonly List<(Object obj, double due)> s_pendingDestroys = new();
    internal static readonly List<Coroutine> s_coroutines = new();
    internal static readonly List<Invocation> s_invokes = new();

    public static float StepSeconds { get; set; } = 0.02f;

    public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }
    public static void Step() => Step(StepSeconds);

    public static void Step(float dt)
    {
        Time.Advance(dt);
        foreach (MonoBehaviour b in s_behaviours.ToArray())
            if (b.m_enableCalled && !b.m_started && !b.m_destroyed)
            {
                b.m_started = true;
                CallMagic(b, Magic.Start);
            }
        // FixedUpdate and the physics step run exactly once per Step and use that frame's step as
        // their delta. Unity runs them zero or more times per frame at its own fixed interval.
        Pass(Magic.FixedUpdate);
        Physics.Simulate(Time.fixedDeltaTime);
        Pass(Magic.Update);
        RunInvokes();
        RunCoroutines();
        Pass(Magic.LateUpdate);
        GUI.BeginPass();
        Pass(Magic.OnGUI);
        ProcessDestroys(false);
        Input.EndFrame();
    }

    // Leaving a world: every scene object goes except those kept with DontDestroyOnLoad.
    public static void Reset()
    {
        ProcessDestroys(true);
        foreach (Object o in s_objects.Values.ToArray())
            if (o is GameObject g && g.transform.m_parent == null && !g.m_dontDestroy) DestroyNow(g);
        GUI.Drawn.Clear();
        Input.Clear();
    }

    private static void Pass(Magic magic)
    {
        foreach (MonoBehaviour b in s_behaviours.ToArray())
            if (b.m_started && b.m_enableCalled && !b.m_destroyed) CallMagic(b, magic);
    }

    private static MethodInfo[] MagicOf(Type type)
    {
        if (s_magic.TryGetValue(type, out MethodInfo[] found)) return found;
        found = new MethodInfo[s_magicNames.Length];
        for (int i = 0; i < found.Length; i++)
            for (Type k = type; k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject); k = k.BaseType)
            {
                MethodInfo m = k.GetMethod(s_magicNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { found[i] = m; break; }
            }
        return s_magic[type] = found;
    }

    internal static void CallMagic(Object target, Magic magic) => Call(target, MagicOf(target.GetType())[(int)magic]);

    // A failing script method is logged and the loop goes on, as in Unity.
    private static void Call(Object target, MethodInfo m)
    {
        if (m == null) return;
        try { m.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }

    internal static void Register(Component c)
    {
        if (c is MonoBehaviour mb) s_behaviours.Add(mb);
        else if (c is Collider col) s_colliders.Add(col);
        else if (c is Rigidbody rb) s_bodies.Add(rb);
    }

    // Brings one behaviour's Awake/OnEnable/OnDisable in line with its active and enabled state.
    internal static void Refresh(MonoBehaviour b)
    {
        if (b.m_destroyed) return;
        bool active = b.gameObject.activeInHierarchy;
        if (active && !b.m_awoken)
        {
            b.m_awoken = true;
            CallMagic(b, Magic.Awake);
            if (b.m_destroyed) return;
            active = b.gameObject.activeInHierarchy;
        }
        bool on = active && b.m_enabled;
        if (on && !b.m_enableCalled)
        {
            b.m_enableCalled = true;
            CallMagic(b, Magic.OnEnable);
        }
        else if (!on && b.m_enableCalled)
        {
            b.m_enableCalled = false;
            CallMagic(b, Magic.OnDisable);
        }
        if (!active) StopCoroutines(b);
    }

    internal static void Activate(GameObject root)
    {
        foreach (GameObject g in root.Below(true).ToList())
            foreach (MonoBehaviour b in g.m_components.OfType<MonoBehaviour>().ToList()) Refresh(b);
    }

    internal static void DestroyNow(Object obj)
    {
        if (!obj) return;
        if (obj is Transform)
        {
            Debug.LogError("Destroying the transform component is not allowed.");
            return;
        }
        if (obj is GameObject go)
        {
            List<GameObject> tree = go.Below(true).ToList();
            foreach (GameObject g in tree)
                foreach (MonoBehaviour b in g.m_components.OfType<MonoBehaviour>().ToList()) Disable(b);
            foreach (GameObject g in tree)
                foreach (MonoBehaviour b in g.m_components.OfType<MonoBehaviour>().ToList())
                    if (b.m_awoken && !b.m_destroyed) CallMagic(b, Magic.OnDestroy);
            go.transform.AttachTo(null);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_components) Forget(c);
                g.m_destroyed = true;
                s_objects.Remove(g.m_instanceId);
            }
            return;
        }
        if (obj is Component comp)
        {
            if (comp is MonoBehaviour b)
            {
                Disable(b);
                if (b.m_awoken) CallMagic(b, Magic.OnDestroy);
            }
            comp.gameObject.m_components.Remove(comp);
            Forget(comp);
            return;
        }
        obj.m_destroyed = true;
        s_objects.Remove(obj.m_instanceId);
    }

    private static void Disable(MonoBehaviour b)
    {
        if (b.m_enableCalled)
        {
            b.m_enableCalled = false;
            CallMagic(b, Magic.OnDisable);
        }
        StopCoroutines(b);
    }

    private static void Forget(Component c)
    {
        c.m_destroyed = true;
        if (c is MonoBehaviour mb)
        {
            s_invokes.RemoveAll(i => i.Owner == mb);
            StopCoroutines(mb);
        }
        else if (c is Collider col)
        {
            s_colliders.Remove(col);
            Physics.Forget(col);
        }
        else if (c is Rigidbody rb) s_bodies.Remove(rb);
    }

    private static void ProcessDestroys(bool all)
    {
        List<(Object obj, double due)> due = s_pendingDestroys.Where(p => all || p.due <= Time.s_time).ToList();
        s_pendingDestroys.RemoveAll(p => all || p.due <= Time.s_time);
        foreach ((Object obj, double _) in due) DestroyNow(obj);
        s_behaviours.RemoveAll(b => b.m_destroyed);
        s_coroutines.RemoveAll(c => c.m_done);
    }

    internal static IEnumerable<Object> Find(Type type, bool includeInactive)
    {
        foreach (Object o in s_objects.Values.ToArray())
        {
            if (o is GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (Component c in g.m_components.ToArray())
                    if (type.IsInstanceOfType(c)) yield return c;
            }
            else if (type.IsInstanceOfType(o)) yield return o;
        }
    }

    internal static IEnumerable<Object> FindAll(Type type) => Find(type, true);

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        Coroutine c = new() { m_owner = owner, m_routine = routine };
        c.m_stack.Push(routine);
        s_coroutines.Add(c);
        Advance(c);
        return c;
    }

    internal static void StopCoroutines(MonoBehaviour owner)
    {
        foreach (Coroutine c in s_coroutines)
            if (c.m_owner == owner) c.m_done = true;
    }

    // Runs a coroutine up to its next wait; nested enumerators run in place, as Unity starts them as sub-coroutines.
    private static void Advance(Coroutine c)
    {
        while (!c.m_done)
        {
            IEnumerator top = c.m_stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                c.m_done = true;
                return;
            }
            if (!more)
            {
                c.m_stack.Pop();
                if (c.m_stack.Count == 0) c.m_done = true;
                continue;
            }
            object y = top.Current;
            if (y is IEnumerator nested)
            {
                c.m_stack.Push(nested);
                continue;
            }
            c.m_wait = y;
            c.m_frame = Time.frameCount;
            if (y is WaitForSeconds w) c.m_until = Time.s_time + w.m_seconds;
            return;
        }
    }

    private static void RunCoroutines()
    {
        foreach (Coroutine c in s_coroutines.ToArray())
        {
            if (c.m_done || c.m_frame >= Time.frameCount) continue;
            if (!c.m_owner || !c.m_owner.gameObject.activeInHierarchy) { c.m_done = true; continue; }
            // WaitForEndOfFrame, WaitForFixedUpdate and null all resume here, after Update and
            // before LateUpdate, on a later frame. Unity resumes WaitForEndOfFrame after rendering
            // and WaitForFixedUpdate after the physics step.
            bool ready = c.m_wait switch
            {
                WaitForSeconds => Time.s_time >= c.m_until - 1e-6,
                Coroutine other => other.m_done,
                _ => true,
            };
            if (ready) Advance(c);
        }
    }

    private static void RunInvokes()
    {
        foreach (Invocation i in s_invokes.ToArray())
        {
            if (i.Due > Time.s_time || !s_invokes.Contains(i)) continue;
            if (i.Repeat > 0f) i.Due += i.Repeat;
            else s_invokes.Remove(i);
            MethodInfo m = null;
            for (Type k = i.Owner.GetType(); k != null && m == null; k = k.BaseType)
                m = k.GetMethod(i.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m == null) Debug.LogError($"Trying to Invoke method: {i.Owner.GetType().Name}.{i.Method} couldn't be called.");
            else Call(i.Owner, m);
        }
    }
}

// Simulated clock: each Engine.Step advances every clock by the step, so runs are repeatable.
public static class Time
{
    internal static double s_time, s_unscaled, s_realtime;
    private static float s_deltaTime, s_unscaledDelta, s_fixedDeltaTime = 0.02f;
    private static int s_frameCount;

    internal static void Advance(float dt)
    {
        s_frameCount++;
        s_deltaTime = dt * timeScale;
        // fixedDeltaTime is overwritten on every step, so a value set by a script lasts only until
        // the next Step, and fixedTime below simply equals time. In Unity the value stays as set
        // and fixes the physics interval.
        s_fixedDeltaTime = s_deltaTime;
        s_unscaledDelta = dt;
        s_time += s_deltaTime;
        s_unscaled += dt;
        s_realtime += dt;
    }

    public static float time => (float)s_time;
    public static double timeAsDouble => s_time;
    public static float fixedTime => (float)s_time;
    /// <summary>
    /// timeSinceLevelLoad never restarts, because Engine.Reset leaves the clocks as they are. Unity
    /// restarts it whenever a scene loads.
    /// </summary>
    public static float timeSinceLevelLoad => (float)s_time;
    public static float deltaTime => s_deltaTime;
    /// <summary>
    /// smoothDeltaTime is just deltaTime here, while Unity smooths it over recent frames.
    /// </summary>
    public static float smoothDeltaTime => s_deltaTime;
    public static float fixedDeltaTime { get => s_fixedDeltaTime; set => s_fixedDeltaTime = value; }
    public static float unscaledTime => (float)s_unscaled;
    public static float unscaledDeltaTime => s_unscaledDelta;
    public static float realtimeSinceStartup => (float)s_realtime;
    public static double realtimeSinceStartupAsDouble => s_realtime;
    public static int frameCount => s_frameCount;
    public static float timeScale { get; set; } = 1f;
}

public static class Screen
{
    /// <summary>
    /// Screen size is a settable fixed value here. In Unity these properties are read-only and
    /// follow the actual window.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public static class Application
{
    /// <summary>
    /// These three are fixed at true. In Unity, isBatchMode holds only when the player was started
    /// in batch mode, and isFocused follows the window.
    /// </summary>
    public static bool isPlaying => true;
    public static bool isBatchMode => true;
    public static bool isFocused => true;
    public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
    public static string dataPath { get; set; } = AppContext.BaseDirectory;
    public static string version { get; set; } = "1.0";
    public static int targetFrameRate { get; set; } = -1;
    public static bool quitRequested { get; private set; }
    /// <summary>
    /// Quit only records the request in quitRequested and leaves it to the host to act on. A Unity
    /// player exits.
    /// </summary>
    public static void Quit() => quitRequested = true;
}

public enum LogType { Error, Assert, Warning, Log, Exception }

// Log lines go to stderr so stdout keeps only what the host prints for the player.
public static class Debug
{
    public static event Action<LogType, string> Logged;

    private static void Write(LogType type, object message)
    {
        string text = message?.ToString() ?? "Null";
        Console.Error.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
        Logged?.Invoke(type, text);
    }

    public static void Log(object message) => Write(LogType.Log, message);
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogError(object message) => Write(LogType.Error, message);
    public static void LogException(Exception e) => Write(LogType.Exception, e);
    public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
    public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
    public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
}
