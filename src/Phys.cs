/*
 * Wraps four Unity physics operations through reflection on the UnityEngine.PhysicsModule
 * assembly: collider penetration, raycasts returning all hits, box overlap, and collecting the
 * colliders under a transform. Ready finds the types, methods and properties once and caches
 * whether all of them were found. The other methods use those members with no null checks, so
 * callers must get true from Ready first. Every query covers all layers and leaves trigger
 * colliders out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SoDPatch;

// The physics queries, called by reflection. The methods are looked up once, on first use,
// rather than written in.
internal static class Phys
{
    /// <summary>
    /// looked makes the lookup run once and ok caches its outcome, so a failed lookup is never
    /// retried.
    /// </summary>
    private static bool looked, ok;
    private static Type? physics, collider, qti;
    private static MethodInfo? penetration, raycastAll, overlapBox, getColliders;
    private static PropertyInfo? cEnabled, cTrigger, hPoint, hTransform;
    private static object? ignore;

    internal static bool Ready()
    {
        if (looked) return ok;
        looked = true;
        try
        {
            // Matched by simple name among the assemblies already loaded. If the module has not
            // loaded yet, the lookup fails and stays failed, because looked is already set.
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "UnityEngine.PhysicsModule");
            physics = assembly?.GetType("UnityEngine.Physics");
            collider = assembly?.GetType("UnityEngine.Collider");
            qti = assembly?.GetType("UnityEngine.QueryTriggerInteraction");
            Type? hit = assembly?.GetType("UnityEngine.RaycastHit");
            if (physics == null || collider == null || qti == null || hit == null)
            {
                Plugin.L.LogWarning("[CLIP] physics not found");
                return false;
            }
            // Value 1 of QueryTriggerInteraction is Ignore; it is passed to the raycast and
            // overlap so trigger colliders are not reported.
            ignore = Enum.ToObject(qti, 1);
            MethodInfo[] all = physics.GetMethods(BindingFlags.Public | BindingFlags.Static);
            // The eight-parameter overload ends with the out direction and the out distance.
            penetration = all.FirstOrDefault(m => m.Name == "ComputePenetration" && m.GetParameters().Length == 8);
            // The five-parameter overload that starts with a Vector3 takes origin, direction,
            // distance, layer mask and trigger handling, the order RaycastAll passes them in.
            raycastAll = all.FirstOrDefault(m => m.Name == "RaycastAll" && m.GetParameters().Length == 5
                && m.GetParameters()[0].ParameterType == typeof(Vector3));
            overlapBox = all.FirstOrDefault(m => m.Name == "OverlapBox" && m.GetParameters().Length == 5);
            // The parameterless generic GetComponentsInChildren, closed over Collider.
            getColliders = typeof(Component).GetMethods().FirstOrDefault(m => m.Name == "GetComponentsInChildren"
                && m.IsGenericMethod && m.GetParameters().Length == 0)?.MakeGenericMethod(collider);
            cEnabled = collider.GetProperty("enabled");
            cTrigger = collider.GetProperty("isTrigger");
            hPoint = hit.GetProperty("point");
            hTransform = hit.GetProperty("transform");
            // True only when every member was found; one missing member disables all queries.
            ok = penetration != null && raycastAll != null && overlapBox != null
                && getColliders != null && cEnabled != null && cTrigger != null && hPoint != null && hTransform != null;
            if (!ok) Plugin.L.LogWarning($"[CLIP] physics calls missing: pen {penetration != null}, ray {raycastAll != null}, box {overlapBox != null}, cols {getColliders != null}");
        }
        catch (Exception e) { Plugin.L.LogWarning("[CLIP] physics " + e.Message); ok = false; }
        return ok;
    }

    private static IEnumerable<object> Each(object? arr)
    {
        // A null or non-enumerable result yields nothing, and null elements are dropped.
        if (arr is IEnumerable list) foreach (object o in list) if (o != null) yield return o;
    }

    internal static object[] Colliders(Transform t)
    {
        var list = new List<object>();
        foreach (object c in Each(getColliders!.Invoke(t, null)))
        {
            // Keeps enabled, non-trigger colliders; a collider whose properties cannot be read is
            // skipped instead of failing the call.
            try { if ((bool)cEnabled!.GetValue(c) && !(bool)cTrigger!.GetValue(c)) list.Add(c); } catch { }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Gives null for anything that is not a Component.
    /// </summary>
    internal static Transform? TransformOf(object collider) => (collider as Component)?.transform;

    internal static float Penetration(object a, Vector3 offA, object b)
    {
        Transform? ta = TransformOf(a), tb = TransformOf(b);
        if (ta == null || tb == null) return 0f;
        // Collider a is tested as if moved by offA. The last two slots receive the out direction
        // and distance, because reflection writes out parameters back into the argument array.
        object?[] args = { a, ta.position + offA, ta.rotation, b, tb.position, tb.rotation, Vector3.zero, 0f };
        // Gives 0 when the colliders do not overlap, when either transform is missing, or when the
        // call throws.
        try { if ((bool)penetration!.Invoke(null, args)) return (float)args[7]!; } catch { }
        return 0f;
    }

    internal static List<(Vector3 point, Transform transform)> RaycastAll(Vector3 from, Vector3 dir, float dist)
    {
        var list = new List<(Vector3, Transform)>();
        // A layer mask of -1 selects every layer; hits with no transform are skipped.
        foreach (object h in Each(raycastAll!.Invoke(null, new object?[] { from, dir, dist, -1, ignore })))
        {
            try
            {
                Transform? t = hTransform!.GetValue(h) as Transform;
                if (t != null) list.Add(((Vector3)hPoint!.GetValue(h)!, t));
            }
            catch { }
        }
        return list;
    }

    internal static List<object> OverlapBox(Vector3 centre, Vector3 half) =>
        Each(overlapBox!.Invoke(null, new object?[] { centre, half, Quaternion.identity, -1, ignore })).ToList();
}
