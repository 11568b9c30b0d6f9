/*
 * Scales the game's murder timings by configured multipliers and caps the murder difficulty. Apply
 * binds the three settings and marks the state dirty whenever one changes. Tick runs repeatedly:
 * on a new MurderController it records the game's difficulty, and when dirty it rewrites every
 * MurderPreset from its first-seen values and rescales the countdowns already running. Next and
 * NextKidnap step the multipliers through Steps.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDPatch;

static class MurderPause
{
    internal static ConfigEntry<float> Multiplier;
    internal static ConfigEntry<float> KidnapMultiplier;
    internal static ConfigEntry<int> MaxDifficulty;
    /// <summary>
    /// Cycle order for Next and NextKidnap: 1, 0.5, 0.25, 2, 4, then back to 1.
    /// </summary>
    internal static readonly float[] Steps = { 1f, 0.5f, 0.25f, 2f, 4f };

    /// <summary>
    /// Holds each preset's first-seen values, keyed by native pointer, so multipliers never
    /// compound. For example, a gap of 10 at 0.5 becomes 5, and switching to 2 gives 20, not 10.
    /// </summary>
    static readonly Dictionary<IntPtr, (float gap, float kidnap)> original = new();
    static int gameDifficulty = int.MinValue;
    static IntPtr seenController;
    /// <summary>
    /// These are the multipliers last written into the countdowns. A value of -1 means none yet,
    /// and that skips the rescale.
    /// </summary>
    static float appliedGap = -1, appliedKid = -1;
    static bool dirty = true;

    internal static void Apply(BasePlugin plugin)
    {
        Multiplier = plugin.Config.Bind("Murders", "PauseMultiplier", 1f,
            "Pause between murders as a multiple of the game's own: 0.5 = twice as often, 2 = half as often, 1 = no change. Also in the Quick Menu.");
        KidnapMultiplier = plugin.Config.Bind("Murders", "KidnapRescueTimeMultiplier", 1f,
            "Time a kidnapper waits before killing, as a multiple of the game's own: 2 = twice as long to find the victim, 1 = no change. Also in the Quick Menu.");
        MaxDifficulty = plugin.Config.Bind("Murders", "MaxDifficultyLevel", -1,
            "Highest murder difficulty level the game may use. -1 = the game's own value (written to the log).");
        Multiplier.SettingChanged += (_, _) => dirty = true;
        KidnapMultiplier.SettingChanged += (_, _) => dirty = true;
        MaxDifficulty.SettingChanged += (_, _) => dirty = true;
        Plugin.Info($"[MURDERPAUSE] pause x{Multiplier.Value}, kidnap rescue time x{KidnapMultiplier.Value}, max difficulty {MaxDifficulty.Value}");
    }

    internal static string Name(float m)
    {
        if (Mathf.Approximately(m, 1f)) return "normal";
        if (Mathf.Approximately(m, 0.5f)) return "half";
        if (Mathf.Approximately(m, 0.25f)) return "quarter";
        if (Mathf.Approximately(m, 2f)) return "double";
        if (Mathf.Approximately(m, 4f)) return "4x";
        return "x" + m;
    }

    static float NextStep(float v)
    {
        // A value that is not in Steps gives index -1, so the next step is Steps[0], which is 1.
        int i = Array.FindIndex(Steps, s => Mathf.Approximately(s, v));
        return Steps[(i + 1) % Steps.Length];
    }

    internal static void Next()
    {
        Multiplier.Value = NextStep(Multiplier.Value);
        Plugin.Toast("Pause between murders: " + Name(Multiplier.Value));
    }

    internal static void NextKidnap()
    {
        KidnapMultiplier.Value = NextStep(KidnapMultiplier.Value);
        Plugin.Toast("Kidnap rescue time: " + Name(KidnapMultiplier.Value));
    }

    internal static void Tick()
    {
        var mc = MurderController.Instance;
        // Clearing this makes any later controller count as new, even one at the same pointer.
        if (mc == null) { seenController = IntPtr.Zero; return; }
        if (mc.Pointer != seenController)
        {
            seenController = mc.Pointer;
            // The game's own value is recorded before any override, so a setting of -1 can restore
            // it later.
            gameDifficulty = mc.maxDifficultyLevel;
            Plugin.Info($"[MURDERPAUSE] game start: countdown {mc.pauseBetweenMurders:0.##}, kidnap countdown {mc.pauseBeforeKidnapperKill:0.##}, game max difficulty {gameDifficulty}");
            appliedGap = appliedKid = -1; dirty = true;
        }
        if (!dirty) return;
        dirty = false;

        float m = Multiplier.Value, km = KidnapMultiplier.Value;
        var presets = Resources.FindObjectsOfTypeAll(Il2CppType.Of<MurderPreset>());
        foreach (var p in presets)
        {
            var mp = p.TryCast<MurderPreset>();
            if (mp == null) continue;
            if (!original.TryGetValue(mp.Pointer, out var orig))
            {
                orig = (mp.minimumTimeBetweenMurders, mp.kidnapperTimeUntilKill);
                original[mp.Pointer] = orig;
                Plugin.Info($"[MURDERPAUSE] preset {mp.name}: gap {orig.gap:0.##}, kidnap wait {orig.kidnap:0.##}");
            }
            mp.minimumTimeBetweenMurders = orig.gap * m;
            mp.kidnapperTimeUntilKill = orig.kidnap * km;
        }
        // The running countdown carries the values it was started with; rescale what is left of it too.
        if (appliedGap > 0f && mc.pauseBetweenMurders > 0f) mc.pauseBetweenMurders *= m / appliedGap;
        if (appliedKid > 0f && mc.pauseBeforeKidnapperKill > 0f) mc.pauseBeforeKidnapperKill *= km / appliedKid;
        appliedGap = m; appliedKid = km;

        // A negative setting restores the value captured when the controller was first seen.
        mc.maxDifficultyLevel = MaxDifficulty.Value >= 0 ? MaxDifficulty.Value : gameDifficulty;
        Plugin.Info($"[MURDERPAUSE] applied: pause {Name(m)}, kidnap rescue time {Name(km)}, max difficulty {mc.maxDifficultyLevel}, countdown now {mc.pauseBetweenMurders:0.##}");
    }
}
