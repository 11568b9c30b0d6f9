/*
 * Puts a business's opening hours in the title of its place card. Apply binds the switch and
 * installs a postfix on InfoWindow.Setup; the postfix reads the place behind the window's evidence
 * as LocationButtons does and appends the compact form of ClosedDoors.HoursText to the title.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Reflection;

namespace SoDPatch;

// A business's place card shows when it is open.
internal static class AddressHours
{
    private static ConfigEntry<bool> on;
    /// <summary>
    /// Caps information and warning lines at 30 in total.
    /// </summary>
    private static int logs;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Places", "HoursOnPlaceCards", true,
            "A business's place card shows its opening hours in its title.");
        MethodInfo setup = AccessTools.Method(typeof(InfoWindow), "Setup");
        if (setup == null) { Plugin.L.LogWarning("[HOURS] window setup not found"); return; }
        h.Patch(setup, postfix: new HarmonyMethod(typeof(AddressHours), nameof(After)));
        Plugin.Info("[HOURS] opening hours on place cards: " + (on.Value ? "on" : "off"));
    }

    private static void After(InfoWindow __instance)
    {
        try
        {
            if (!on.Value || __instance == null) return;
            NewGameLocation loc = __instance.passedEvidence?.TryCast<EvidenceLocation>()?.locationController;
            Company c = loc?.thisAsAddress?.company;
            var sd = SessionData.Instance;
            if (c?.preset == null || sd == null || __instance.titleText == null) return;
            // Always-on businesses give no text and keep their title as it is.
            string hours = ClosedDoors.HoursText(c, sd, compact: true);
            if (hours == null) return;
            __instance.titleText.text = __instance.titleText.text + " (" + hours + ")";
            if (logs++ < 30) Plugin.Info($"[HOURS] {c.name}: {hours}");
        }
        catch (Exception e) { if (logs++ < 30) Plugin.L.LogWarning("[HOURS] " + e.GetType().Name + " " + e.Message); }
    }
}
