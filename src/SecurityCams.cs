/*
 * Patches the Security app's Update with a prefix and a postfix, but only when the configured
 * interval is over the game's one second. The prefix records the refresh timer. When the postfix
 * sees that timer go from zero or below to above zero, it adds the extra seconds. With the default
 * of 3, the added 2 s make a reset to 1 s last about 3 s.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Reflection;

// The Security app fetches a picture from every camera on a schedule, and on big maps that
// job is heavy. The timer is stretched after each fetch so the pictures update less often.

namespace SoDPatch;

internal static class SecurityCams
{
    private const float GameInterval = 1f;
    private static ConfigEntry<float> seconds = null!;
    private static float before;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        seconds = plugin.Config.Bind("Cameras", "SecurityRefreshSeconds", 3f,
            "Seconds between picture updates in the Security app (game default 1). Longer means "
            + "fewer stutters while it is open.");
        // Values of 1 or less install nothing, so the game keeps its own timing; this check reads
        // the setting once, though each reset reads it again.
        if (seconds.Value <= GameInterval)
        {
            Plugin.Info("[SECCAM] game default kept");
            return;
        }
        MethodInfo? update = AccessTools.Method(typeof(SecurityApp), "Update");
        if (update == null)
        {
            Plugin.L.LogWarning("[SECCAM] Update not found");
            return;
        }
        h.Patch(update,
            prefix: new HarmonyMethod(typeof(SecurityCams), "BeforeUpdate"),
            postfix: new HarmonyMethod(typeof(SecurityCams), "AfterUpdate"));
        Plugin.Info("[SECCAM] picture updates every " + seconds.Value + " s");
    }

    private static void BeforeUpdate(SecurityApp __instance)
    {
        before = __instance.camUpdateTimer;
    }

    private static void AfterUpdate(SecurityApp __instance)
    {
        // The timer was reset this tick: stretch it to the configured interval.
        if (before <= 0f && __instance.camUpdateTimer > 0f)
        {
            __instance.camUpdateTimer += seconds.Value - GameInterval;
        }
    }
}
