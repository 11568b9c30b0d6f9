/*
 * Detects a murder director that has stopped making progress. On each call, Tick builds a
 * signature from the controller's murders, murderer, victim and loop flags. Any change to it, or a
 * running countdown, counts as activity. Once game time runs more than StallWarningHours past the
 * last activity, Stalled is raised and a warning logged once. Restart runs if auto-restart is on.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDPatch;

static class MurderWatch
{
    static ConfigEntry<float> stallHours;
    static ConfigEntry<bool> autoRestart;

    static string lastState = "";
    static string lastSignature = "";
    static float lastActivity = -1f;
    static IntPtr seen;
    static int logs;

    /// <summary>
    /// This flag latches and is cleared only by new activity, a new controller or Restart, so the
    /// warning is not repeated on every tick.
    /// </summary>
    internal static bool Stalled { get; private set; }

    internal static void Apply(BasePlugin plugin)
    {
        stallHours = plugin.Config.Bind("Murders", "StallWarningHours", 72f,
            "Game hours without any change in the murder director (and no pause running) before the log and the Quick Menu call it stalled.");
        autoRestart = plugin.Config.Bind("Murders", "AutoRestartStalled", false,
            "Restart the murder director by itself when it is stalled. Off = only the warning and the Quick Menu entry.");
    }

    internal static void Tick()
    {
        var mc = MurderController.Instance;
        var sd = SessionData.Instance;
        if (mc == null || sd == null) return;
        float gt = sd.gameTime;
        if (mc.Pointer != seen)
        {
            seen = mc.Pointer;
            lastActivity = gt;
            lastSignature = ""; Stalled = false;
        }

        int active = 0, work = 0;
        if (mc.activeMurders != null)
            for (int i = 0; i < mc.activeMurders.Count; i++)
            {
                var m = mc.activeMurders[i];
                if (m == null) continue;
                active++;
                // Weights each state by its position in the list. For example, two murders in
                // states 2 and 3 give 2×1 + 3×2 = 8.
                work += (int)m.state * (i + 1);
            }
        int finished = mc.inactiveMurders?.Count ?? 0;

        string sig = $"{active}/{work}/{finished}/{mc.currentMurderer?.humanID ?? -1}/{mc.currentVictim?.humanID ?? -1}/{mc.murderRoutineActive}/{mc.procGenLoopActive}";
        // A running pause or kidnap countdown counts as progress even when the signature is
        // unchanged, so waiting out a long pause is never read as a stall.
        if (sig != lastSignature || mc.pauseBetweenMurders > 0f || mc.pauseBeforeKidnapperKill > 0f)
        {
            lastSignature = sig; lastActivity = gt;
            if (Stalled) { Stalled = false; Plugin.Info("[MURDERWATCH] moving again"); }
        }

        string state = $"loop {mc.procGenLoopActive}, routine {mc.murderRoutineActive}, killer {(mc.currentMurderer != null ? "picked" : "none")}, active murders {active}, finished {finished}, regular cases {Game.Instance?.enableRegularMurderCases}";
        // State lines are logged only when they change, and at most 200 times in all, because logs
        // is never reset.
        if (state != lastState && logs < 200)
        {
            logs++; lastState = state;
            Plugin.Info($"[MURDERWATCH] {state}, countdown {mc.pauseBetweenMurders:0.#}");
        }

        // With the default of 72, the stall fires once game time is more than 72 past the last
        // activity.
        if (!Stalled && gt - lastActivity > stallHours.Value)
        {
            Stalled = true;
            Plugin.L.LogWarning($"[MURDERWATCH] STALLED: no change for {gt - lastActivity:0} game hours. {state}");
            if (autoRestart.Value) Restart();
        }
    }

    internal static void Restart()
    {
        var mc = MurderController.Instance;
        if (mc == null) return;
        // The restart is the generation loop switched off and then back on. Activity time is then
        // reset to now, or kept unchanged if SessionData is gone.
        mc.SetProcGenKillerLoop(false);
        mc.SetProcGenKillerLoop(true);
        Stalled = false; lastActivity = SessionData.Instance?.gameTime ?? lastActivity;
        Plugin.Info("[MURDERWATCH] restarted the murder director");
        Plugin.Toast("Murder director restarted.");
    }
}
