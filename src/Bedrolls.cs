/*
 * Gives energy back to the player asleep on a bedroll, at the rate a bed gives it. Apply only
 * binds the switch; Tick runs from PatchTicker every two seconds in a game, measures the game
 * hours since the previous Tick and adds that much energy while the player sleeps on a node that
 * holds an interactable whose preset name contains "bedroll".
 */
using System;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDPatch;

// Sleeping on a bedroll rests you as a bed does.
internal static class Bedrolls
{
    private static ConfigEntry<bool> on;
    /// <summary>
    /// The game time of the previous Tick; -1 before the first one.
    /// </summary>
    private static float last = -1f;
    /// <summary>
    /// Set while one rest is under way, so that it is logged once.
    /// </summary>
    private static bool resting;
    private static int logs;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Player", "RestOnBedrolls", true,
            "Lying asleep on a bedroll gives energy back as a bed does.");
        if (on.Value) Plugin.Info("[BEDROLL] sleeping on a bedroll rests you");
    }

    internal static void Tick()
    {
        var sd = SessionData.Instance;
        Player p = Player.Instance;
        if (sd == null || p == null) return;
        float hours = last < 0f ? 0f : sd.gameTime - last;
        last = sd.gameTime;
        if (!on.Value || !p.isAsleep || !OnBedroll(p)) { resting = false; return; }
        var gc = GameplayControls.Instance;
        if (gc == null || hours <= 0f) return;
        p.AddEnergy(gc.playerEnergyRate * hours);
        if (!resting && logs++ < 20) Plugin.Info($"[BEDROLL] resting on a bedroll, energy rate {gc.playerEnergyRate:0.###}");
        resting = true;
    }

    private static bool OnBedroll(Player p)
    {
        var list = p.currentNode?.interactables;
        if (list == null) return false;
        for (int i = 0; i < list.Count; i++)
            if ((list[i]?.preset?.name ?? "").IndexOf("bedroll", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}
