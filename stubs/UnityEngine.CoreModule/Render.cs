// Stand-in for UnityEngine.CoreModule: bounds, renderers, materials, sprites and the camera as plain state that a test sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityEngine.PhysicsModule")]
[assembly: InternalsVisibleTo("UnityEngine.InputLegacyModule")]

namespace UnityEngine;

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
    public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    internal static Bounds World(Transform t, Vector3 c, Vector3 size)
    {
        var e = size * 0.5f; var w = new Bounds(t.TransformPoint(c), Vector3.zero);
        for (int i = 0; i < 8; i++) w.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        return w;
    }
    public override string ToString() => $"Center: {center}, Extents: {extents}";
}

public class Renderer : Component
{
    public Renderer() { }
    public Renderer(IntPtr pointer) : base(pointer) { }
    public bool enabled { get; set; } = true;
    public Bounds localBounds = new(Vector3.zero, Vector3.one);
    public Bounds bounds => Bounds.World(transform, localBounds.center, localBounds.size);
    /// <summary>
    /// Returns the stored object as it is, unlike Unity, whose getter gives the renderer its own
    /// copy of the shared material on first access.
    /// </summary>
    public Material material { get; set; }
}

public class Material : Object
{
    public Material() { }
    public Material(IntPtr pointer) : base(pointer) { }
    public readonly List<string> properties = new();
    readonly Dictionary<string, Color> colors = new();
    public bool HasProperty(string name) => properties.Contains(name);
    public void SetColor(string name, Color value) => colors[name] = value;
    public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
}

public class Sprite : Object
{
    public Sprite() { }
    public Sprite(IntPtr pointer) : base(pointer) { }
}

public class Camera : Behaviour
{
    public Camera() { }
    public Camera(IntPtr pointer) : base(pointer) { }
    public static Camera main => Engine.Find<Camera>(false).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    public float fieldOfView = 60f, aspect = 16f / 9f;
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float h = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2) * l.z, w = h * aspect;
        return l.z == 0 ? new Vector3(0.5f, 0.5f, 0) : new Vector3(0.5f + l.x / (2 * w), 0.5f + l.y / (2 * h), l.z);
    }
}
