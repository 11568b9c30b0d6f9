/*
 * Lets the player teleport out of a stuck spot and carry on auto travel. Apply binds the two
 * config entries at startup, and Frame is polled each frame. Frame finds the legacy input methods
 * by reflection once, then calls Run when the key goes down with Ctrl and Shift held outside text
 * entry. Run rate-limits itself and picks a free node a few steps along the current map route, or
 * else the closest free neighbour in the node map. It teleports there and, if auto travel was
 * running, restarts it toward the route's end. All state is static and shared by these calls.
 */
using System;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch;

/// Frees you when auto travel is stuck: Ctrl + Shift + P moves you a couple of nodes
/// ahead on the current route (or to the nearest free node), and auto travel goes on from there.
internal static class Unstuck
{
    static BepInEx.Configuration.ConfigEntry<bool> on;
    static BepInEx.Configuration.ConfigEntry<KeyCode> key;
    static MethodInfo down, held;
    /// <summary>
    /// Set before the lookup so reflection is tried only once, even when it finds nothing.
    /// </summary>
    static bool looked;
    /// <summary>
    /// Earliest unscaled time at which Run may act again.
    /// </summary>
    static float next;
    /// <summary>
    /// Counts Log calls; only the first 60 are written.
    /// </summary>
    static int logs;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Travel", "Unstuck", true,
            "Ctrl + Shift + UnstuckKey (and the Quick Menu) frees you when auto travel or walking gets stuck.");
        key = plugin.Config.Bind("Travel", "UnstuckKey", KeyCode.P,
            "Pressed together with Ctrl and Shift.");
        if (on.Value) Plugin.Info("[UNSTUCK] Ctrl + Shift + " + key.Value + " frees you when stuck");
    }

    /// <summary>
    /// Stays false until Apply has bound the entry.
    /// </summary>
    internal static bool Active => on != null && on.Value;

    static void FindKeys()
    {
        if (looked) return;
        looked = true;
        // Resolved by name, so a missing module only leaves both methods null rather than failing
        // to load.
        var t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule");
        down = t?.GetMethod("GetKeyDown", new[] { typeof(KeyCode) });
        held = t?.GetMethod("GetKey", new[] { typeof(KeyCode) });
        if (down == null) Plugin.L.LogWarning("[UNSTUCK] keyboard not found, use the Quick Menu");
    }

    /// <summary>
    /// Any exception from the reflected call counts as the key not being pressed.
    /// </summary>
    static bool Down(KeyCode k) { try { return down != null && (bool)down.Invoke(null, new object[] { k }); } catch { return false; } }
    static bool Held(KeyCode k) { try { return held != null && (bool)held.Invoke(null, new object[] { k }); } catch { return false; } }

    /// Polled every frame. Fires on Ctrl + Shift + key, but not while typing text.
    internal static void Frame()
    {
        if (!Active) return;
        FindKeys();
        // The key-down test comes first, so the modifiers are only queried on the frame the key
        // goes down.
        if (down == null || !Down(key.Value)) return;
        if (!(Held(KeyCode.LeftControl) || Held(KeyCode.RightControl))) return;
        if (!(Held(KeyCode.LeftShift) || Held(KeyCode.RightShift))) return;
        var ic = InterfaceController.Instance;
        if (ic != null && ic.playerTextInputActive) return;
        Run();
    }

    internal static void Run()
    {
        // Half a second of unscaled time, so pause or time scale does not matter: a press at 10.0
        // blocks presses until 10.5.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.5f;
        try
        {
            var p = Player.Instance;
            var sd = SessionData.Instance;
            if (p == null || sd == null || !sd.startedGame) return;
            // Auto travel state and route are read before EndAutoTravel so the restart decision
            // reflects the moment of the press.
            var wasAuto = p.autoTravelActive;
            var route = MapController.Instance?.playerRoute;
            var dest = Ahead(p, route) ?? NearestFree(p);
            if (dest == null) { Log("no free spot found nearby"); return; }
            // Distance is measured before the teleport, from the old position.
            var where = (dest.gameLocation?.name ?? "somewhere") + " (" +
                        Vector3.Distance(p.transform.position, dest.position).ToString("0.0") + " m away)";
            // A failure here is ignored so the teleport still happens.
            if (wasAuto) { try { p.EndAutoTravel(); } catch { } }
            p.Teleport(dest, null, true, false, true);
            if (wasAuto && route?.end != null)
            {
                // A failed restart is logged, and the move is still reported.
                try { p.ExecuteAutoTravel(route.end, false); } catch (Exception e) { Log("restart " + e.Message); }
                Log("moved to " + where + ", auto travel goes on");
            }
            else Log("moved to " + where);
        }
        catch (Exception e) { Log(e.GetType().Name + " " + e.Message); }
    }

    static void Log(string s) { if (logs++ < 60) Plugin.Info("[UNSTUCK] " + s); }

    static bool Free(NewNode n, NewNode cur)
    {
        // Rejects null and noAccess nodes, and the player's own node, compared by native pointer.
        // Also rejects nodes whose walkableNodeSpace exists but is empty; if reading it throws,
        // the node still counts as free.
        if (n == null || n.noAccess) return false;
        if (cur != null && n.Pointer == cur.Pointer) return false;
        try { if (n.walkableNodeSpace != null && n.walkableNodeSpace.Count == 0) return false; } catch { }
        return true;
    }

    /// <summary>A node a couple of steps ahead on the current route.</summary>
    static NewNode Ahead(Player p, MapController.MapRoute route)
    {
        try
        {
            var list = route?.pathData?.accessList;
            if (list == null || list.Count == 0) return null;
            var cur = p.currentNode;
            var i = Math.Max(0, route.routeCursor);
            // With routeCursor 4 and ten entries, this checks indices 6, 5, 4, then 7, 8, 9. A
            // negative cursor is treated as 0, indices past the end are skipped, and any exception
            // returns null.
            for (var k = i + 2; k >= i; k--)
                if (k < list.Count && Free(list[k]?.toNode, cur)) return list[k].toNode;
            for (var k = i + 3; k < list.Count && k < i + 6; k++)
                if (Free(list[k]?.toNode, cur)) return list[k].toNode;
        }
        catch { }
        return null;
    }

    static NewNode NearestFree(Player p)
    {
        var map = PathFinder.Instance?.nodeMap;
        var cur = p.currentNode;
        if (map == null || cur == null) return null;
        var c = cur.nodeCoord;
        NewNode best = null;
        var bd = float.MaxValue;
        // Offsets the first two nodeCoord components by -2 to 2 and keeps the third, giving 24
        // candidates. The one nearest the player in world space wins, and ties keep the earlier.
        for (var dx = -2; dx <= 2; dx++)
            for (var dz = -2; dz <= 2; dz++)
            {
                if (dx == 0 && dz == 0) continue;
                if (!map.TryGetValue(new Vector3(c.x + dx, c.y + dz, c.z), out var n) || !Free(n, cur)) continue;
                var d = Vector3.Distance(p.transform.position, n.position);
                if (d < bd) { bd = d; best = n; }
            }
        return best;
    }
}
