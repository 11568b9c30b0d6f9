// Stand-in for UnityEngine.CoreModule: the engine's player loop (host-side API, not Unity's), Time and KeyCode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    /// <summary>
    /// Advances only by the step passed to Engine.Step, not by wall-clock time as in Unity.
    /// </summary>
    public static float realtimeSinceStartup { get; internal set; }
    public static int frameCount { get; internal set; }
    public static float timeScale { get; set; } = 1f;
}

public static class Engine
{
    internal static readonly List<GameObject> roots = new();
    static readonly List<Object> live = new();
    static readonly List<Object> doomed = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    public static readonly List<Exception> Exceptions = new();
    public static event Action FrameEnd;
    public static IReadOnlyList<GameObject> Roots => roots;
    internal static Vector3 mousePosition;
    internal static List<Object> Live => live.Where(o => !o.destroyed).ToList();
    internal static void Register(Object o) { lock (live) live.Add(o); }

    public static void Step(float deltaTime)
    {
        Time.frameCount++;
        Time.unscaledDeltaTime = deltaTime; Time.deltaTime = deltaTime * Time.timeScale;
        Time.unscaledTime += deltaTime; Time.realtimeSinceStartup += deltaTime; Time.time += Time.deltaTime;
        var run = roots.ToList().SelectMany(g => Below(g, false)).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(m => m.enabledFlag).ToList();
        foreach (var m in run) if (!m.started && m.isActiveAndEnabled && !m.destroyed) { m.started = true; Send(m, "Start"); }
        foreach (var m in run) if (m.isActiveAndEnabled && !m.destroyed) Send(m, "Update");
        foreach (var m in run) if (m.isActiveAndEnabled && !m.destroyed) Send(m, "LateUpdate");
        var d = doomed.ToList(); doomed.Clear();
        foreach (var o in d) Kill(o);
        FrameEnd?.Invoke();
    }
    public static void Run(int frames, float deltaTime) { for (int i = 0; i < frames; i++) Step(deltaTime); }
    public static void Reset()
    {
        foreach (var o in live) o.destroyed = true;
        live.Clear(); roots.Clear(); doomed.Clear(); Exceptions.Clear();
        Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0; Time.frameCount = 0; Time.timeScale = 1; mousePosition = default;
    }

    internal static void Send(MonoBehaviour m, string message)
    {
        MethodInfo mi;
        lock (messages)
            if (!messages.TryGetValue((m.GetType(), message), out mi))
            {
                for (var t = m.GetType(); t != null && t != typeof(MonoBehaviour) && mi == null; t = t.BaseType)
                    mi = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(m.GetType(), message)] = mi;
            }
        if (mi == null) return;
        // A message method is only invoked; for a Start that returns IEnumerator, the enumerator
        // is discarded, whereas Unity runs such a Start as a coroutine.
        try { mi.Invoke(m, null); }
        catch (TargetInvocationException e) { Exceptions.Add(e.InnerException); Debug.LogException(e.InnerException); }
    }

    internal static object New(Type t)
    {
        var c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
        return c != null ? c.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t, true);
    }

    internal static IEnumerable<GameObject> Below(GameObject g, bool includeInactive)
    {
        if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) yield break;
        yield return g;
        foreach (var c in g.transform.children.ToList()) foreach (var x in Below(c.gameObject, includeInactive)) yield return x;
    }

    internal static IEnumerable<T> Find<T>(bool includeInactive) => Live.Where(o => includeInactive || o switch
    {
        GameObject g => g.activeInHierarchy,
        Component c => c.go == null || c.go.activeInHierarchy,
        _ => true
    }).OfType<T>();

    internal static void Added(Component c)
    {
        if (c is MonoBehaviour m && c.go.activeInHierarchy) { m.awoken = true; Send(m, "Awake"); if (m.enabledFlag && !m.destroyed) Send(m, "OnEnable"); }
    }

    internal static void ChangeEnabled(Behaviour b, bool value)
    {
        b.enabledFlag = value;
        if (b is not MonoBehaviour m || b.go == null || !b.go.activeInHierarchy) return;
        if (value) { if (!m.awoken) { m.awoken = true; Send(m, "Awake"); } Send(m, "OnEnable"); } else Send(m, "OnDisable");
    }

    internal static void ChangeActive(GameObject g, Action change)
    {
        var nodes = Below(g, true).ToList();
        var before = nodes.Select(n => n.activeInHierarchy).ToList();
        change();
        for (int i = 0; i < nodes.Count; i++)
        {
            bool now = nodes[i].activeInHierarchy;
            if (now == before[i]) continue;
            foreach (var m in nodes[i].components.OfType<MonoBehaviour>().ToList())
            {
                if (now) { if (!m.awoken) { m.awoken = true; Send(m, "Awake"); } if (m.enabledFlag) Send(m, "OnEnable"); }
                else if (m.enabledFlag && m.awoken) Send(m, "OnDisable");
            }
        }
    }

    internal static void Destroy(Object o, bool now)
    {
        if (o is null || o.destroyed) return;
        if (now) Kill(o); else if (!doomed.Contains(o)) doomed.Add(o);
    }

    static void Kill(Object o)
    {
        if (o.destroyed) return;
        switch (o)
        {
            case GameObject g:
                var nodes = Below(g, true).ToList();
                foreach (var n in nodes) foreach (var m in n.components.OfType<MonoBehaviour>().ToList())
                    { if (m.isActiveAndEnabled && m.awoken) Send(m, "OnDisable"); if (m.awoken) Send(m, "OnDestroy"); }
                var t = g.transform;
                if (t.parentT != null) t.parentT.children.Remove(t); else roots.Remove(g);
                foreach (var n in nodes) { foreach (var c in n.components) Gone(c); Gone(n); }
                break;
            // Destroying a Transform is silently ignored here, while Unity refuses it with a
            // logged error.
            case Transform: break;
            case Component c:
                if (c is MonoBehaviour mb) { if (mb.isActiveAndEnabled && mb.awoken) Send(mb, "OnDisable"); if (mb.awoken) Send(mb, "OnDestroy"); }
                c.go?.components.Remove(c); Gone(c);
                break;
            default: Gone(o); break;
        }
    }
    static void Gone(Object o) { o.destroyed = true; live.Remove(o); }

    internal static T Copy<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        GameObject srcRoot = original as GameObject ?? (original as Component)?.go;
        if (srcRoot == null)
        {
            var o = (Object)New(original.GetType()); map[original] = o;
            CopyFields(original, o, map); o.name = original.name + "(Clone)";
            return (T)o;
        }
        var root = Clone(srcRoot, map);
        foreach (var (s, c) in map.ToList()) if (s is Component) CopyFields(s, c, map);
        root.name = srcRoot.name + "(Clone)";
        var rt = root.transform; var st = srcRoot.transform;
        if (parent != null)
        {
            roots.Remove(root); rt.parentT = parent; parent.children.Add(rt);
            if (worldPositionStays) { rt.position = st.position; rt.rotation = st.rotation; }
        }
        else { rt.localPosition = st.position; rt.localRotation = st.rotation; }
        foreach (var n in Below(root, false)) foreach (var m in n.components.OfType<MonoBehaviour>().ToList())
            { m.awoken = true; Send(m, "Awake"); if (m.enabledFlag && !m.destroyed) Send(m, "OnEnable"); }
        return (T)map[original];
    }

    static GameObject Clone(GameObject src, Dictionary<Object, Object> map)
    {
        var g = new GameObject(src.name, src.transform.GetType(), true) { tag = src.tag, layer = src.layer, activeSelfFlag = src.activeSelfFlag };
        map[src] = g; map[src.transform] = g.transform;
        foreach (var c in src.components.Skip(1)) map[c] = g.AttachNew(c.GetType());
        foreach (var ct in src.transform.children)
        {
            var child = Clone(ct.gameObject, map);
            roots.Remove(child); child.transform.parentT = g.transform; g.transform.children.Add(child.transform);
        }
        return g;
    }

    /// <summary>
    /// Every instance field not marked NonSerialized is copied, private ones included, and
    /// dictionaries and other reference objects are shared rather than duplicated; Unity's
    /// Instantiate copies only serialized fields (public, or marked SerializeField) and leaves the
    /// rest at their initial values.
    /// </summary>
    static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
    {
        for (var t = src.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsDefined(typeof(NonSerializedAttribute), false)) f.SetValue(dst, Remap(f.GetValue(src), map));
    }

    static object Remap(object v, Dictionary<Object, Object> map)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var r) ? r : o;
            // Each UnityEvent in a copy starts out with no listeners, whereas Unity's Instantiate
            // keeps the persistent listeners of a cloned event and drops only those added at
            // runtime.
            case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType(), true);
            case Array a when !a.GetType().GetElementType().IsValueType:
                var na = (Array)a.Clone(); for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i); return na;
        }
        var type = v.GetType();
        if (type.IsValueType && !type.IsPrimitive && !type.IsEnum)
        {
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsValueType) f.SetValue(v, Remap(f.GetValue(v), map));
            return v;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() is var d && (d == typeof(List<>) || d == typeof(Il2CppSystem.Collections.Generic.List<>)))
        {
            var n = Activator.CreateInstance(type); var add = type.GetMethod("Add");
            foreach (var x in (IEnumerable)v) add.Invoke(n, new[] { Remap(x, map) });
            return n;
        }
        return v;
    }
}

/// <summary>
/// Only part of Unity's KeyCode is declared; joystick buttons and most punctuation keys, for
/// example, are absent, so parsing their names fails here.
/// </summary>
public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}
