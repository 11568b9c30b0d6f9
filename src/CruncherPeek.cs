/*
 * Counts, per thread, how many patched computer and interaction calls are running with the setting
 * on. While that count is above zero, the game's two occupancy checks report a citizen's point as
 * free. Enter raises the count as a prefix and records in Harmony state whether it did. Leave, as
 * a finalizer, lowers it again even when the call throws. Occupied and UserAt rewrite both the
 * result and the returned human, and leave a player at the point untouched.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch;

/// <summary>
/// Using a computer that a citizen is using.
///
/// While the player's own use of a computer runs, a usage point that a citizen occupies is treated as
/// free, so the player can still use it. A usage point the player occupies stays occupied.
/// </summary>
internal static class CruncherPeek
{
    internal static ConfigEntry<bool> On;

    private static int logs;

    /// <summary>How many of the patched calls are running on this thread with the setting on. While
    /// it is above zero, a citizen at a usage point does not count as occupying it.</summary>
    [ThreadStatic] private static int scope;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        On = plugin.Config.Bind("Computers", "UseWhileSomeoneIsAtIt", true,
            "Let the player use a cruncher while a citizen is using it, as before game update 42.05.");

        HarmonyMethod enter = new HarmonyMethod(typeof(CruncherPeek), nameof(Enter));
        HarmonyMethod leave = new HarmonyMethod(typeof(CruncherPeek), nameof(Leave));

        // Counts only the patched methods that were found, for the log line at the end.
        int used = 0;

        // the computer's own updates, clicks and apps
        foreach (string name in new[] { "UpdateCursor", "OnClickOnOSElement",
                "SetComputerApp", "OnAppLoaded", "OnAppExit" })
        {
            MethodInfo m = AccessTools.Method(typeof(ComputerController), name);
            if (m == null)
            {
                Plugin.L.LogWarning("[PEEK] ComputerController." + name + " not found");
                continue;
            }
            // Each method gets the same prefix and finalizer, so scope goes up and down around
            // every call to it.
            h.Patch(m, prefix: enter, finalizer: leave);
            used++;
        }

        MethodInfo use = AccessTools.Method(typeof(ActionController), nameof(ActionController.UseComputer));
        if (use != null)
        {
            h.Patch(use, prefix: enter, finalizer: leave);
            used++;
        }

        // the actions an interactable offers
        MethodInfo prompt = AccessTools.Method(typeof(Interactable), nameof(Interactable.UpdateCurrentActions));
        if (prompt != null)
        {
            h.Patch(prompt,
                prefix: new HarmonyMethod(typeof(CruncherPeek), nameof(EnterActions)),
                finalizer: leave);
            used++;
        }

        // and the two places that tell whether a citizen is at a usage point
        h.Patch(AccessTools.Method(typeof(Interactable), nameof(Interactable.IsUsagePointOccupiedByCitizen)),
            postfix: new HarmonyMethod(typeof(CruncherPeek), nameof(Occupied)));
        h.Patch(AccessTools.Method(typeof(Interactable.UsagePoint), nameof(Interactable.UsagePoint.TryGetUserAtSlot)),
            postfix: new HarmonyMethod(typeof(CruncherPeek), nameof(UserAt)));

        Plugin.Info("[PEEK] cruncher sharing hooked into " + used + " places, " + (On.Value ? "on" : "off"));
    }

    /// <summary>Switches the setting on or off.</summary>
    internal static void Toggle()
    {
        On.Value = !On.Value;
    }

    private static void Enter(out bool __state)
    {
        // The setting is read on each call, so a toggle takes effect with the next patched call,
        // and a call started before the toggle still stays balanced.
        __state = On.Value;
        if (__state)
        {
            scope++;
        }
    }

    private static void EnterActions(Interactable __instance, out bool __state)
    {
        // Only a computer's actions are counted; any other interactable leaves scope alone.
        string pn = (__instance?.preset?.name ?? "").ToLowerInvariant();
        if (pn.Contains("computer") || pn.Contains("cruncher"))
        {
            Enter(out __state);
            return;
        }
        __state = false;
    }

    private static Exception Leave(Exception __exception, bool __state)
    {
        // Only a call that raised the count lowers it. For example, UseComputer running
        // SetComputerApp inside it brings scope to 2, and the two finalizers bring it back to 0.
        if (__state && scope > 0)
        {
            scope--;
        }
        // Returning the same exception leaves the game's error as it was.
        return __exception;
    }

    private static void Occupied(ref bool __result, ref Human __1)
    {
        // Outside a patched call, or when nobody occupies the point, the game's answer stands.
        if (scope <= 0 || !__result)
        {
            return;
        }
        // the player at this usage point still occupies it
        if (__1 != null && __1.isPlayer)
        {
            return;
        }
        Note(__1);
        // __1 is the method's second argument. Both the answer and the human handed back are
        // cleared, so callers see a free point with no user.
        __result = false;
        __1 = null;
    }

    private static void UserAt(ref bool __result, ref Human __1)
    {
        if (scope <= 0 || !__result)
        {
            return;
        }
        // same for the user at a slot
        if (__1 != null && __1.isPlayer)
        {
            return;
        }
        Note(__1);
        __result = false;
        __1 = null;
    }

    private static void Note(Human who)
    {
        // Only the first 20 cases are logged.
        if (logs++ < 20)
        {
            Plugin.Info("[PEEK] cruncher in use by " + (who == null ? "someone" : who.GetCitizenName())
                + ", treated as free for the player");
        }
    }
}
