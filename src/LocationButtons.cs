/*
 * Apply binds a setting and, when it is on, patches the card's plot, travel and locate handlers
 * with the static methods here. The plot prefix records in hadRoute whether a route to the place
 * already existed. When the game made none, the postfix has PlotFallback try each node from
 * Candidates until one gives a route. The travel prefix calls the card's own plot handler, which
 * runs through those same patches, before the game's travel runs. The locate postfix centres the
 * map on the first candidate when no map button belongs to the place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace SoDPatch;

// Map, Plot route and Auto travel all take a place from the card's passed evidence. Some places, such as
// ground floor lobbies, give the game nothing to route to or outline on the map. For those this tries
// the place's own nodes instead: its address's destination, its entrances, its anchor and its nodes.
// Whatever fails that sends nothing and says where it stopped.
static class LocationButtons
{
    /// <summary>
    /// Holds the candidate list that Add appends to; Candidates passes it by ref.
    /// </summary>
    struct NodeList { public List<NewNode> list; }

    /// <summary>
    /// Read on every call, so switching it off at run time stops the patches from acting; they are
    /// installed only if it was on when Apply ran.
    /// </summary>
    static ConfigEntry<bool> on;
    /// <summary>
    /// Set by PlotBefore and read by the PlotAfter of the same call; true means a route already
    /// reached the place before the game's handler ran.
    /// </summary>
    static bool hadRoute;
    /// <summary>
    /// Counts log calls; only the first sixty are written.
    /// </summary>
    static int logs;
    /// <summary>
    /// The candidate node that produced the last fallback route.
    /// </summary>
    static NewNode lastNode;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Map", "CardButtonsAlwaysWork", true,
            "Show on map, plot route and auto travel on a place's card also work for places the game " +
            "cannot find on its own (such as ground floor lobbies). Auto travel plots the route itself.");
        // When the setting is off here, nothing is patched.
        if (!on.Value) return;

        // Each patch only carries the side it uses.
        // Plot is patched on both sides: before, to see whether the game made a route, after, to help.
        var p = typeof(EvidenceLocationalControls);
        // AccessTools.Method gives null when a handler is not found; each one that is found is
        // patched on its own, and the log line says which were.
        var plot = AccessTools.Method(p, "OnPlotRoute");
        var travel = AccessTools.Method(p, "OnFastTravel");
        var locate = AccessTools.Method(p, "OnLocateOnMap");
        if (plot != null) h.Patch(plot,
            prefix: new HarmonyMethod(typeof(LocationButtons), nameof(PlotBefore)),
            postfix: new HarmonyMethod(typeof(LocationButtons), nameof(PlotAfter)));
        if (travel != null) h.Patch(travel, prefix: new HarmonyMethod(typeof(LocationButtons), nameof(TravelBefore)));
        if (locate != null) h.Patch(locate, postfix: new HarmonyMethod(typeof(LocationButtons), nameof(LocateAfter)));

        Plugin.Info($"[CARDBUTTONS] place card buttons helped (route {plot != null}, travel {travel != null}, map {locate != null})");
    }

    static void Log(string s)
    {
        // Every call counts, written or not, so after sixty messages nothing more is written.
        if (logs++ < 60) Plugin.Info("[CARDBUTTONS] " + s);
    }

    static NewGameLocation PlaceOf(EvidenceLocationalControls c)
    {
        // Any break in the chain gives null, and every caller then does nothing. That includes
        // evidence that is not a location, where TryCast gives null, and an exception from a
        // released object.
        try { return c?.parentWindow?.passedEvidence?.TryCast<EvidenceLocation>()?.locationController; } catch { return null; }
    }

    static string Name(NewGameLocation loc)
    {
        // Log lines use this fallback text when the name cannot be read.
        try { return loc.name; } catch { return "a place"; }
    }

    // Whether the game's own route, made a moment ago, already ends at this place.
    static bool RouteTo(NewGameLocation loc)
    {
        try
        {
            // Places are compared by Pointer because separate IL2CPP wrappers can point to the
            // same native object. A route counts if either its destination location or its end
            // node's location is this place; any exception counts as no route.
            var r = MapController.Instance?.playerRoute;
            if (r == null) return false;
            var dest = r.GetDestinationLocation();
            if (dest != null && dest.Pointer == loc.Pointer) return true;
            var end = r.end;
            return end?.gameLocation != null && end.gameLocation.Pointer == loc.Pointer;
        }
        catch { return false; }
    }

    // Every node the game records for the place, without duplicates or inaccessible nodes: up to six
    // once the entrances are in, up to ten once the place's own nodes are in.
    static List<NewNode> Candidates(NewGameLocation loc)
    {
        // Sources are tried in a fixed order, each in its own try, so one that throws does not
        // stop the rest. Add drops nulls, no-access nodes and repeats, such as the main entrance
        // turning up again among the entrances.
        var l = new NodeList { list = new List<NewNode>() };
        try { Add(loc.thisAsAddress?.GetDestinationNode(), ref l); } catch { }
        try
        {
            var entry = loc.GetMainEntrance();
            if (entry != null) Add(Inside(entry, loc), ref l);
        }
        catch { }
        try
        {
            var doors = loc.entrances;
            // The caps are checked before each add and the anchor has none. Example: the
            // destination and main entrance give 2, the entrances add 4 to reach 6, the anchor
            // makes 7, and the nodes add 3 to reach 10.
            for (int i = 0; doors != null && i < doors.Count && l.list.Count < 6; i++)
                if (doors[i] != null) Add(Inside(doors[i], loc), ref l);
        }
        catch { }
        try { Add(loc.anchorNode, ref l); } catch { }
        try
        {
            var nodes = loc.nodes;
            for (int i = 0; nodes != null && i < nodes.Count && l.list.Count < 10; i++) Add(nodes[i], ref l);
        }
        catch { }
        return l.list;
    }

    // The side of a door that lies in the place, so a route ends inside it rather than outside.
    static NewNode Inside(NewNode.NodeAccess a, NewGameLocation loc)
    {
        // toNode wins when both sides are in the place. When neither is, toNode is returned, or
        // fromNode if toNode is null, or null if both are; Add then drops the null.
        if (a.toNode?.gameLocation != null && a.toNode.gameLocation.Pointer == loc.Pointer) return a.toNode;
        if (a.fromNode?.gameLocation != null && a.fromNode.gameLocation.Pointer == loc.Pointer) return a.fromNode;
        return a.toNode ?? a.fromNode;
    }

    // A destination by node rather than address. Each candidate is tried in turn; when none gives a
    // route, say how many were tried instead of failing in silence.
    static bool PlotFallback(NewGameLocation loc)
    {
        var map = MapController.Instance;
        if (map == null) return false;
        // Candidates come in the order built above, so the address's destination is tried first
        // and the plain nodes last.
        var candidates = Candidates(loc);
        int n = 0;
        foreach (var node in candidates)
        {
            n++;
            try
            {
                // A route counts as made when playerRoute is set after the call. An exception for
                // one node is logged and the next node is tried. n starts at 1, so "point 2 of 5"
                // means the second candidate worked.
                map.PlotPlayerRoute(node, true, loc);
                if (map.playerRoute != null)
                {
                    lastNode = node;
                    Log($"route to {Name(loc)} plotted through point {n} of {candidates.Count}");
                    return true;
                }
            }
            catch (Exception e) { Log("route " + e.GetType().Name + " " + e.Message); }
        }
        Log($"no route to {Name(loc)}: {candidates.Count} points tried, none reachable");
        return false;
    }

    static void PlotBefore(EvidenceLocationalControls __instance)
    {
        // Runs before the game's handler, so RouteTo here sees only a route that existed before
        // the call.
        var loc = on.Value ? PlaceOf(__instance) : null;
        hadRoute = loc != null && RouteTo(loc);
    }

    static void PlotAfter(EvidenceLocationalControls __instance)
    {
        try
        {
            // Nothing is done when the route already existed, or when the game's handler has just
            // made one.
            if (!on.Value || hadRoute) return;
            var loc = PlaceOf(__instance);
            if (loc == null || RouteTo(loc)) return;
            Log("the game found no route to " + Name(loc) + ", trying its doors and floor");
            if (PlotFallback(loc))
            {
                // After a fallback route the card's after-plot handler is called; a failure there
                // is ignored.
                try { __instance.OnNewRoutePlotted(); } catch { }
            }
        }
        catch (Exception e) { Log("plot " + e.Message); }
    }

    static void TravelBefore(EvidenceLocationalControls __instance)
    {
        try
        {
            if (!on.Value) return;
            var player = Player.Instance;
            // There is nothing to do while auto travel is running or when a route to the place
            // already exists.
            if (player == null || player.autoTravelActive) return;
            var loc = PlaceOf(__instance);
            if (loc == null || RouteTo(loc)) return;
            // Plot a route first so the game's own travel has one to follow.
            hadRoute = false;
            // The call goes through the patched method, so PlotBefore and PlotAfter run and the
            // fallback can supply the route. The prefix returns nothing, so the game's travel
            // handler runs after it.
            __instance.OnPlotRoute();
            // Logs only when some route is now set.
            if (!RouteTo(loc) && MapController.Instance?.playerRoute == null) return;
            Log("auto travel to " + Name(loc) + ": route plotted first");
        }
        catch (Exception e) { Log("travel " + e.Message); }
    }

    static void LocateAfter(EvidenceLocationalControls __instance)
    {
        try
        {
            if (!on.Value) return;
            var loc = PlaceOf(__instance);
            var map = MapController.Instance;
            if (loc == null || map == null) return;
            var buttons = map.buttons;
            // A map button for this place means the game can outline it itself, so the postfix
            // stops.
            for (int i = 0; buttons != null && i < buttons.Count; i++)
                if (buttons[i]?.gameLocation != null && buttons[i].gameLocation.Pointer == loc.Pointer) return;
            var candidates = Candidates(loc);
            if (candidates.Count == 0) { Log(Name(loc) + " has no point to show on the map"); return; }
            // Uses the node from the earliest source that gave one; its coordinate is copied field
            // by field into a Vector3.
            var v = candidates[0].nodeCoord;
            map.CentreOnNodeCoordinate(new UnityEngine.Vector3(v.x, v.y, v.z), false, true);
            Log(Name(loc) + " has no outline on the map, pointed at its floor instead");
        }
        catch (Exception e) { Log("locate " + e.Message); }
    }

    static void Add(NewNode n, ref NodeList l)
    {
        if (n == null || n.noAccess) return;
        // A linear scan by Pointer is enough, since Candidates never holds more than ten nodes.
        foreach (var e in l.list) if (e.Pointer == n.Pointer) return;
        l.list.Add(n);
    }
}
