/*
 * Tick compares the city constructor's current load state with the last one it saw, and on each
 * change it logs how long the previous state lasted. On reaching the done state it logs the total
 * time. The static fields carry this between calls, and a missing constructor resets them.
 * Patchers builds the warning's mod list from Harmony's patch records. CheckConfigs reads other
 * mods' files straight from the config folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch;

// The game can freeze for a minute or more while the city generates. Nothing inside generation logs, so
// it is hard to tell whether a step is slow on its own or waits for something outside it.
//
// This logs how long each load state lasts and how long the whole load took. The first time one state
// lasts over two minutes it warns with that state and the mods that patch the city's own code.
// Nothing here changes the game.
static class LoadWatch
{
    // The load state the city constructor reports once loading is done.
    const int LoadDone = 22;

    /// <summary>
    /// -1 means no state has been seen yet, so the first state observed only starts the timer and
    /// logs nothing.
    /// </summary>
    static int lastState = -1;
    /// <summary>
    /// The unscaled time at which lastState was first seen.
    /// </summary>
    static float since;
    static bool warned;
    /// <summary>
    /// Turns on at the first state change after a state was seen, and turns off at the done state
    /// or when the constructor is gone; the stall warning and the total both need it.
    /// </summary>
    static bool loading;
    /// <summary>
    /// The since value of the first timed state, so the total counts from when that state began.
    /// </summary>
    static float started;

    internal static void Tick()
    {
        var cc = CityConstructor.Instance;
        // With no constructor there is no load in progress; resetting lastState makes the next
        // load start fresh instead of timing from an old state.
        if (cc == null)
        {
            lastState = -1;
            loading = false;
            return;
        }
        int state = (int)cc.loadState;
        if (state == lastState)
        {
            // unscaledTime ignores time scale, so a slowed game still counts real seconds. warned
            // stops repeats until the state changes. Because loading must be on, a stall in the
            // very first state seen is never reported.
            if (loading && !warned && Time.unscaledTime - since > 120f)
            {
                warned = true;
                Plugin.L.LogWarning($"[LOADWATCH] still at {cc.loadState} after {Time.unscaledTime - since:0} s. Mods patching city code: {Patchers()}");
            }
            return;
        }
        float now = Time.unscaledTime;
        if (lastState >= 0)
        {
            if (!loading)
            {
                loading = true;
                // Example: the first state is seen at 10 s and the next at 14 s, so started is 10
                // and the log reads 4.0 s.
                started = since;
            }
            Plugin.Info($"[LOADWATCH] {(CityConstructor.LoadState)lastState} took {now - since:0.0} s");
        }
        lastState = state;
        since = now;
        warned = false;
        // Reaching the done state without any earlier change logs no total, because loading was
        // never set.
        if (state == LoadDone && loading)
        {
            loading = false;
            Plugin.Info($"[LOADWATCH] load finished in {now - started:0} s");
        }
    }

    // Every Harmony owner that patches city, generation, building, floor or interior code, with up to
    // eight of the methods each one patches.
    static string Patchers()
    {
        var owners = new SortedDictionary<string, SortedSet<string>>();
        foreach (MethodBase method in Harmony.GetAllPatchedMethods())
        {
            // Only the type's simple name is tested, so types such as CityX or FooGenerator match;
            // a method with no declaring type gets an empty name and is skipped.
            string type = method.DeclaringType?.Name ?? "";
            if (!(type.StartsWith("City") || type.Contains("Generat") || type.StartsWith("NewBuilding")
                || type.StartsWith("NewFloor") || type.StartsWith("Interior"))) continue;
            var info = Harmony.GetPatchInfo(method);
            if (info == null) continue;
            foreach (string owner in info.Owners)
            {
                // The sorted dictionary and sets keep owners and methods in order and drop a
                // method listed twice for one owner, so the text comes out the same each time.
                if (!owners.TryGetValue(owner, out var methods)) owners[owner] = methods = new SortedSet<string>();
                methods.Add(type + "." + method.Name);
            }
        }
        if (owners.Count == 0) return "none";
        // Example: two owners give "a: CityA.M1, CityB.M2; b: InteriorC.M3"; an owner with twelve
        // methods shows only its first eight.
        return string.Join("; ", owners.Select(kv => kv.Key + ": " + string.Join(", ", kv.Value.Take(8))));
    }

    // Settings in other mods' config files worth a line in the log.
    internal static void CheckConfigs()
    {
        // Any failure reading the folder or a file is logged and swallowed, so the caller carries
        // on.
        try
        {
            string dir = BepInEx.Paths.ConfigPath;
            // This check warns only on a value equal to true in any case; the next passes null, so
            // its value is logged whatever it is, filling {0}.
            Warn(dir, "alnotra.sod.caseboardexpanded.cfg", "DragProbe", "true", "Caseboard Expanded DragProbe is on: switch it off before a release");
            Warn(dir, "alnotra.sod.diskavailability.cfg", "Mode", null, "Disk Availability Mode is {0}");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[CONFIGCHECK] " + e.GetType().Name + " " + e.Message);
        }
    }

    // With no bad value the setting's value is only reported; otherwise the message is a warning when
    // the setting holds the bad value.
    static void Warn(string dir, string file, string key, string bad, string message)
    {
        string path = Path.Combine(dir, file);
        if (!File.Exists(path)) return;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            // Requiring a space or '=' after the key keeps a longer key with the same start from
            // matching. Only the first matching line counts, since every branch below returns.
            if (!line.StartsWith(key + " ") && !line.StartsWith(key + "=")) continue;
            // Everything after the first '=' is the value, trimmed, so "Mode = Fast" gives "Fast".
            string value = line.Substring(line.IndexOf('=') + 1).Trim();
            if (bad == null)
            {
                Plugin.Info("[CONFIGCHECK] " + string.Format(message, value));
                return;
            }
            if (string.Equals(value, bad, StringComparison.OrdinalIgnoreCase))
                Plugin.L.LogWarning("[CONFIGCHECK] " + message);
            return;
        }
    }
}
