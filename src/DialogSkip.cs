/*
 * Ends the line being spoken to the player on a left click, so the next line comes at once.
 * Apply binds the switch; Frame runs from FrameTicker every frame and reads the mouse through the
 * legacy Unity Input class, found by reflection once, as Unstuck finds its keys. IsOn and Toggle
 * serve the Functions menu entry.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDPatch;

// A click skips the rest of a line of dialog.
internal static class DialogSkip
{
    private static ConfigEntry<bool> on;
    private static MethodInfo click;
    /// <summary>
    /// Set before the lookup so reflection is tried only once, even when it finds nothing.
    /// </summary>
    private static bool looked;
    private static int logs;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Dialog", "SkipLinesWithClick", true,
            "A left click ends the line being spoken to you, so the next one comes at once.");
        if (on.Value) Plugin.Info("[DIALOGSKIP] a click skips a line of dialog");
    }

    /// <summary>
    /// False until Apply has bound the entry.
    /// </summary>
    internal static bool IsOn => on != null && on.Value;

    internal static void Toggle()
    {
        on.Value = !on.Value;
    }

    internal static void Frame()
    {
        if (!IsOn) return;
        var sd = SessionData.Instance;
        var ic = InterfaceController.Instance;
        if (sd == null || !sd.startedGame || ic == null || ic.playerTextInputActive) return;
        if (!looked)
        {
            looked = true;
            var t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule");
            click = t?.GetMethod("GetMouseButtonDown", new[] { typeof(int) });
            if (click == null) Plugin.L.LogWarning("[DIALOGSKIP] mouse not found");
        }
        if (click == null || !(bool)click.Invoke(null, new object[] { 0 })) return;
        var bubbles = ic.activeSpeechBubbles;
        if (bubbles == null) return;
        for (int i = bubbles.Count - 1; i >= 0; i--)
        {
            var b = bubbles[i];
            if (b == null || !b.dialog) continue;
            b.EndSpeech();
            if (logs++ < 30) Plugin.Info("[DIALOGSKIP] line skipped");
            return;
        }
    }
}
