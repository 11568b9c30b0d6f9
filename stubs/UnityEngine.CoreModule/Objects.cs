// Stand-in for UnityEngine.CoreModule: objects, the hierarchy and components that the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Object : Il2CppSystem.Object
{
    [NonSerialized] internal bool destroyed;
    [NonSerialized] string objName = "";
    public Object() => Engine.Register(this);
    public Object(IntPtr pointer) : base(pointer) => Engine.Register(this);
    public virtual string name { get => objName; set => objName = value ?? ""; }
    public override string ToString() => $"{name} ({GetType().FullName})";
    static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);
    public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
    public override int GetHashCode() => Pointer.GetHashCode();

    public static T Instantiate<T>(T original) where T : Object => Engine.Copy(original, null, false);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Copy(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Engine.Copy(original, parent, worldPositionStays);
    public static void Destroy(Object obj) => Engine.Destroy(obj, false);
    public static void DestroyImmediate(Object obj) => Engine.Destroy(obj, true);
    /// <summary>
    /// Does nothing in this stub, unlike Unity, which moves the object's root into a scene that is
    /// kept across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
    public static T FindObjectOfType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new Il2CppReferenceArray<T>(Engine.Find<T>(false).ToArray());
}

public class ScriptableObject : Object
{
    public ScriptableObject() { }
    public ScriptableObject(IntPtr pointer) : base(pointer) { }
}

public static class Resources
{
    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => new(Engine.Live.Where(o => type.Managed.IsInstanceOfType(o)).ToArray());
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Engine.Live.OfType<T>().ToArray());
}

public class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> components = new();
    [NonSerialized] internal bool activeSelfFlag = true;
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, typeof(Transform), true) { }
    internal GameObject(string name, Type transformType, bool _) { this.name = name; AttachNew(transformType); Engine.roots.Add(this); }
    internal Component AttachNew(Type t) { var c = (Component)Engine.New(t); c.go = this; components.Add(c); return c; }
    public Transform transform => (Transform)components[0];
    public GameObject gameObject => this;
    /// <summary>
    /// Any string is accepted in this stub, unlike Unity, which throws when the tag is not defined
    /// in the project's tag list.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public int layer { get; set; }
    public bool activeSelf => activeSelfFlag;
    public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);
    public void SetActive(bool value) { if (value != activeSelfFlag) Engine.ChangeActive(this, () => activeSelfFlag = value); }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type t)
    {
        if (typeof(Transform).IsAssignableFrom(t))
        {
            if (t.IsInstanceOfType(transform)) return null;
            var old = transform; var n = (Transform)Engine.New(t); n.go = this; components[0] = n; n.TakeOver(old); old.destroyed = true; return n;
        }
        var c = AttachNew(t);
        Engine.Added(c);
        return c;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public Il2CppArrayBase<T> GetComponents<T>() where T : Object => new Il2CppReferenceArray<T>(components.OfType<T>().ToArray());
    public T GetComponentInChildren<T>() where T : Object => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) where T : Object => Engine.Below(this, includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Object => GetComponentsInChildren<T>(false);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Object => new Il2CppReferenceArray<T>(Engine.Below(this, includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray());
    public T GetComponentInParent<T>() where T : Object => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) where T : Object
    {
        for (var t = transform; t != null; t = t.parentT) { var c = includeInactive || t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : null; if (c != null) return c; }
        return null;
    }
    public static GameObject Find(string name) => name.Contains('/') ? Engine.roots.Where(r => r.activeInHierarchy).Select(r => name.StartsWith(r.name + "/") ? r.transform.Find(name.Substring(r.name.Length + 1)) : null).FirstOrDefault(t => t != null && t.gameObject.activeInHierarchy)?.gameObject
        : Engine.Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
}

public class Component : Object
{
    [NonSerialized] internal GameObject go;
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public override string name { get => go?.name ?? base.name; set { if (go != null) go.name = value; else base.name = value; } }
    public T GetComponent<T>() => go.GetComponent<T>();
    public Il2CppArrayBase<T> GetComponents<T>() where T : Object => go.GetComponents<T>();
    public T GetComponentInChildren<T>() where T : Object => go.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) where T : Object => go.GetComponentInChildren<T>(includeInactive);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Object => go.GetComponentsInChildren<T>();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Object => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() where T : Object => go.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) where T : Object => go.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool enabledFlag = true;
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
    public bool enabled { get => enabledFlag; set { if (value != enabledFlag) Engine.ChangeEnabled(this, value); } }
    public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool awoken, started;
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform parentT;
    [NonSerialized] internal readonly List<Transform> children = new();
    public Vector3 localPosition = Vector3.zero;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    public Transform() { }
    public Transform(IntPtr pointer) : base(pointer) { }
    internal virtual void TakeOver(Transform old)
    {
        parentT = old.parentT; children.AddRange(old.children); localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
        foreach (var c in children) c.parentT = this;
        if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
    }
    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int i) => children[i];
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == this || (p != null && p.IsChildOf(this))) return;
        Vector3 wp = position; Quaternion wr = rotation;
        Engine.ChangeActive(go, () =>
        {
            if (parentT != null) parentT.children.Remove(this); else Engine.roots.Remove(go);
            parentT = p;
            if (p != null) p.children.Add(this); else Engine.roots.Add(go);
        });
        // Only position and rotation are restored, and localScale keeps its old value, unlike
        // Unity, which also changes the local scale so the world scale stays the same.
        if (worldPositionStays) { position = wp; rotation = wr; }
    }
    List<Transform> Siblings => parentT?.children ?? Engine.roots.Select(g => g.transform).ToList();
    public int GetSiblingIndex() => Siblings.IndexOf(this);
    public void SetSiblingIndex(int i)
    {
        if (parentT == null) { Engine.roots.Remove(go); Engine.roots.Insert(Math.Clamp(i, 0, Engine.roots.Count), go); return; }
        parentT.children.Remove(this); parentT.children.Insert(Math.Clamp(i, 0, parentT.children.Count), this);
    }
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
        return t;
    }
    /// <summary>
    /// Iterates a copy taken at the call, so reparenting or removing children inside a foreach
    /// skips none of them, unlike Unity, whose enumerator reads the live child list by index.
    /// </summary>
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    public Quaternion rotation { get => parentT == null ? localRotation : parentT.rotation * localRotation; set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
    public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
    public Vector3 position { get => parentT == null ? localPosition : parentT.TransformPoint(localPosition); set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    public Vector3 InverseTransformPoint(Vector3 p) { var l = Quaternion.Inverse(rotation) * (p - position); var s = lossyScale; return new(l.x / s.x, l.y / s.y, l.z / s.z); }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
}

public class RectTransform : Transform
{
    public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f), sizeDelta = new(100, 100);
    public RectTransform() { }
    public RectTransform(IntPtr pointer) : base(pointer) { }
    Rect ParentRect => parentT is RectTransform p ? p.rect : default;
    Vector2 AnchorRef { get { var r = ParentRect; var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot); return r.min + Vector2.Scale(r.size, a); } }
    public Vector2 anchoredPosition { get => (Vector2)localPosition - AnchorRef; set { var p = value + AnchorRef; localPosition = new Vector3(p.x, p.y, localPosition.z); } }
    public Rect rect { get { var s = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta; return new(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { var o = value - offsetMin; sizeDelta -= o; anchoredPosition += Vector2.Scale(o, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { var o = value - offsetMax; sizeDelta += o; anchoredPosition += Vector2.Scale(o, pivot); }
    }
    public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
    {
        var r = rect;
        fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
        fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
    }
    internal bool Contains(Vector2 screen) { var l = InverseTransformPoint(screen); var r = rect; return l.x >= r.xMin && l.x <= r.xMax && l.y >= r.yMin && l.y <= r.yMax; }
}

public static class Debug
{
    public static void Log(object m) => Console.WriteLine(m);
    public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
    public static void LogError(object m) => Console.Error.WriteLine("Error: " + m);
    public static void LogException(Exception e) => Console.Error.WriteLine(e);
}
