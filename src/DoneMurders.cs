/*
 * Moves a murder that has reached its last state from the murder controller's active list to its
 * finished list. Apply binds the switch and installs a postfix on Murder.SetMurderState; the
 * postfix finds the murder in activeMurders by its native pointer, so a copy of the wrapper still
 * matches. A missing hook only logs a warning.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Reflection;

namespace SoDPatch;

// A finished murder no longer counts as active, so the murder director goes on to the next one.
internal static class DoneMurders
{
    private static ConfigEntry<bool> on;
    /// <summary>
    /// Caps information and warning lines at 20 in total.
    /// </summary>
    private static int logs;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Murders", "MoveDoneMurders", true,
            "A murder that has reached its end leaves the list of active murders for the finished list, so the next one can begin.");
        MethodInfo set = AccessTools.Method(typeof(MurderController.Murder), "SetMurderState");
        if (set == null) { Plugin.L.LogWarning("[DONEMURDERS] murder state change not found"); return; }
        h.Patch(set, postfix: new HarmonyMethod(typeof(DoneMurders), nameof(After)));
        Plugin.Info("[DONEMURDERS] finished murders leave the active list: " + (on.Value ? "on" : "off"));
    }

    private static void After(MurderController.Murder __instance, MurderController.MurderState newState)
    {
        try
        {
            // The setting is read on each call, so a change takes effect with the next state change.
            if (!on.Value || __instance == null) return;
            // Only the last state of the enum counts as done.
            var states = (MurderController.MurderState[])Enum.GetValues(typeof(MurderController.MurderState));
            if (newState != states[states.Length - 1]) return;
            var mc = MurderController.Instance;
            if (mc?.activeMurders == null) return;
            for (int i = 0; i < mc.activeMurders.Count; i++)
            {
                var m = mc.activeMurders[i];
                if (m == null || m.Pointer != __instance.Pointer) continue;
                mc.activeMurders.RemoveAt(i);
                mc.inactiveMurders?.Add(m);
                if (logs++ < 20) Plugin.Info($"[DONEMURDERS] a murder is done: {mc.activeMurders.Count} active, {mc.inactiveMurders?.Count ?? 0} finished");
                return;
            }
        }
        catch (Exception e) { if (logs++ < 20) Plugin.L.LogWarning("[DONEMURDERS] " + e.GetType().Name + " " + e.Message); }
    }
}
