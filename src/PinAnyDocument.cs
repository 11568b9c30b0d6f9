/*
 * Makes evidence-backed document windows pinnable by setting the window preset's pinnable flag
 * only while InfoWindow.Setup runs. The prefix flips the flag on a preset that lacks it and
 * remembers that preset. The finalizer clears the flag on that same preset, so the change lasts
 * only for the window being set up.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SoDPatch;

// The pin button on a case board card is offered only by window presets marked pinnable,
// which is why a receipt could never be put on the board. Every document window with
// evidence behind it is marked pinnable while it is set up, and the mark is taken off again
// right after.
internal static class PinAnyDocument
{
    /// <summary>
    /// Read once in Apply: if it is off at load, nothing is patched.
    /// </summary>
    private static ConfigEntry<bool>? on;
    /// <summary>
    /// Pairs of preset name and evidence type already logged, so each pair is logged once.
    /// </summary>
    private static readonly HashSet<string> told = new();
    /// <summary>
    /// The one preset this patch flipped, or null; the finalizer resets only this one.
    /// </summary>
    private static WindowStylePreset? changed;
    private static int logs;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Cards", "PinAnyDocument", true,
            "Every document with evidence behind it (receipts, sales ledgers, logs) can be pinned to the case board.");
        if (!on.Value) return;
        MethodInfo? setup = AccessTools.Method(typeof(InfoWindow), "Setup");
        if (setup == null) { Plugin.L.LogWarning("[PINDOC] window setup not found"); return; }
        h.Patch(setup,
            prefix: new HarmonyMethod(typeof(PinAnyDocument), nameof(Before)),
            finalizer: new HarmonyMethod(typeof(PinAnyDocument), nameof(After)));
        Plugin.Info("[PINDOC] any document can be pinned");
    }

    /// <summary>
    /// Harmony binds these arguments to Setup's parameters by name.
    /// </summary>
    private static void Before(WindowStylePreset newPreset, Evidence newEv, Interactable newInteractable)
    {
        changed = null;
        try
        {
            // A preset that is already pinnable is neither touched nor remembered, so the
            // finalizer never clears a flag the game set itself.
            if (newPreset == null || newEv == null || newPreset.pinnable) return;
            newPreset.pinnable = true;
            changed = newPreset;
            string key = newPreset.name + "|" + newEv.GetType().Name;
            if (told.Add(key) && logs++ < 40)
                Plugin.Info($"[PINDOC] '{newPreset.name}' window for {newEv.GetType().Name} '{SafeName(newEv)}'" +
                    (newInteractable != null ? " (" + newInteractable.preset?.name + ")" : "") + " given a pin button");
        }
        catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[PINDOC] " + e.Message); }
    }

    private static string SafeName(Evidence ev)
    {
        try { return ev.GetNameForDataKey(Evidence.DataKey.name) ?? ""; } catch { return ""; }
    }

    // Back the way it was, so nothing elsewhere sees a change
    private static Exception? After(Exception? __exception)
    {
        // Runs even when Setup throws, so the flag is always put back; returning the exception
        // lets Harmony rethrow it.
        if (changed != null) { try { changed.pinnable = false; } catch { } changed = null; }
        return __exception;
    }
}
