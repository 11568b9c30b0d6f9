// Stand-in for UnityEngine.PhysicsModule: colliders as boxes and the three queries that Phys.cs looks up by reflection, as plain box arithmetic on world-space bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

public class Collider : Component
{
    public Collider() { }
    public Collider(IntPtr pointer) : base(pointer) { }
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
}

public class BoxCollider : Collider
{
    public BoxCollider() { }
    public BoxCollider(IntPtr pointer) : base(pointer) { }
    public Vector3 center = Vector3.zero, size = Vector3.one;
    public override Bounds bounds => Bounds.World(transform, center, size);
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider?.transform;
}

public static class Physics
{
    static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q) => Engine.Find<Collider>(false)
        .Where(c => c.enabled && c.gameObject != null && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

    /// <summary>
    /// The orientation is ignored and the box stays axis-aligned, unlike Unity, which rotates it.
    /// </summary>
    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var box = new Bounds(center, halfExtents * 2f);
        return new(Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray());
    }

    /// <summary>
    /// Unlike Unity, whose results come in no set order and skip colliders the ray starts inside,
    /// hits here are sorted by distance, a start inside gives distance 0, and the normal is the
    /// reversed ray rather than the surface normal.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var d = direction.normalized; var hits = new List<RaycastHit>();
        foreach (var c in Live(layerMask, queryTriggerInteraction))
        {
            Bounds b = c.bounds; float near = 0, far = maxDistance; bool miss = false;
            for (int a = 0; a < 3 && !miss; a++)
            {
                float o = a == 0 ? origin.x : a == 1 ? origin.y : origin.z, v = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float lo = a == 0 ? b.min.x : a == 1 ? b.min.y : b.min.z, hi = a == 0 ? b.max.x : a == 1 ? b.max.y : b.max.z;
                if (Math.Abs(v) < 1e-9f) { miss = o < lo || o > hi; continue; }
                float t1 = (lo - o) / v, t2 = (hi - o) / v;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2)); miss = near > far;
            }
            if (!miss) hits.Add(new RaycastHit { point = origin + d * near, distance = near, collider = c, normal = -d });
        }
        return hits.OrderBy(h => h.distance).ToArray();
    }

    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        Bounds a = colliderA.bounds, b = colliderB.bounds;
        a.center += positionA - colliderA.transform.position; b.center += positionB - colliderB.transform.position;
        Vector3 o = Vector3.Min(a.max, b.max) - Vector3.Max(a.min, b.min), s = a.center - b.center;
        direction = Vector3.zero; distance = 0;
        if (o.x <= 0 || o.y <= 0 || o.z <= 0) return false;
        if (o.x <= o.y && o.x <= o.z) { distance = o.x; direction = new Vector3(s.x < 0 ? -1 : 1, 0, 0); }
        else if (o.y <= o.z) { distance = o.y; direction = new Vector3(0, s.y < 0 ? -1 : 1, 0); }
        else { distance = o.z; direction = new Vector3(0, 0, s.z < 0 ? -1 : 1); }
        return true;
    }
}
