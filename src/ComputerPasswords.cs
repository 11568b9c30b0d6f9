/*
 * Hooks two game methods at startup and reacts after each one runs. After a user is picked on a
 * login screen, that user's passcode is compared with the known passcodes by object, by type and
 * id, and by digits. A match found only by type and id or by digits is typed in. When nothing
 * matches, PickKnown selects the first listed person whose passcode is known, and the login hook
 * then runs again for that person. After the profile app is set up, the logged in user's passcode
 * is added to the known list unless it is there already.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch;

/// <summary>
/// The login screen that asks for a user and then a passcode. When you pick a user whose passcode you know,
/// the screen does not always type it in by itself. Here the known passcodes are compared by owner and by
/// their digits as well, and a match is typed in.
///
/// When the user picked has no known passcode, a person on the same login screen whose passcode is known is
/// picked instead.
///
/// The System Profile page shows the logged in user and their passcode. Reading that page counts as finding
/// the code, it goes into the list of codes you know.
/// </summary>
internal static class ComputerPasswords
{
    private static ConfigEntry<bool> enabled;
    /// <summary>
    /// Shared by both hooks and PickKnown to cap how many lines they log; it only ever goes up.
    /// </summary>
    private static int logs;

    private static ConfigEntry<bool> learn;
    /// <summary>
    /// Set while PickKnown changes the selection, so the login hook that the change runs again does
    /// not start another pick.
    /// </summary>
    private static bool switching;
    /// <summary>
    /// Counts every run of the login hook; PickKnown compares it before and after SetSelected to
    /// tell whether the hook already ran for the new selection.
    /// </summary>
    private static int calls;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        enabled = plugin.Config.Bind("Computers", "FillKnownPasswords", true,
            "When you pick a user on a computer and you know their password, type it in, even when the game misses it.");
        // Returning here also means the System Profile setting below is never bound or patched.
        if (!enabled.Value)
        {
            Plugin.Info("[LOGIN] off");
            return;
        }
        MethodInfo picked = AccessTools.Method(typeof(ComputerLogin), "OnNewUserSelected");
        // Without this method the mod gets no login hook and, because this return comes first, no
        // profile hook either.
        if (picked == null)
        {
            Plugin.L.LogWarning("[LOGIN] OnNewUserSelected not found");
            return;
        }
        h.Patch(picked, postfix: new HarmonyMethod(typeof(ComputerPasswords), nameof(After)));
        Plugin.Info("[LOGIN] known passwords fill in on computers");

        learn = plugin.Config.Bind("Computers", "LearnFromSystemProfile", true,
            "The System Profile screen on a computer shows the user's passcode. Reading it there counts as finding it, like a note would.");
        MethodInfo setup = AccessTools.Method(typeof(ProfileApp), "OnSetup");
        // The profile hook needs both the setting and the method; otherwise the page only shows
        // the code.
        if (learn.Value && setup != null)
        {
            h.Patch(setup, postfix: new HarmonyMethod(typeof(ComputerPasswords), nameof(ProfileShown)));
        }
    }

    // System Profile shows whoever is logged in, with their passcode in plain text.
    // Reading it there adds it to the known passcodes.
    private static void ProfileShown(ProfileApp __instance)
    {
        try
        {
            Human user = __instance.controller?.loggedInAs;
            GameplayController.Passcode code = user?.passcode;
            GameplayController g = GameplayController.Instance;
            // Any missing link (no controller, nobody logged in, no passcode, no game controller
            // or list) ends the hook quietly.
            if (code == null || g == null || g.acquiredPasscodes == null)
            {
                return;
            }
            TypedCodes.Shown(code, "a System Profile page");
            code.GetDigits();

            // nothing to add when it is known already
            for (int i = 0; i < g.acquiredPasscodes.Count; i++)
            {
                // Here a passcode counts as known only when it is the same object or has the same
                // type and id. Digits are not compared, so an entry with equal digits but another
                // owner still lets this one be added.
                GameplayController.Passcode k = g.acquiredPasscodes[i];
                if (k != null && (k.Pointer == code.Pointer || (k.type == code.type && k.id == code.id)))
                {
                    return;
                }
            }
            g.AddPasscode(code, true);
            Plugin.Info("[LOGIN] System Profile showed " + user.GetCitizenName()
                + "'s passcode (" + code.type + " " + code.id + "): now known");
        }
        catch (Exception e)
        {
            // The catch stops a failure from reaching the game's call; warnings stop after the
            // first ones while the count keeps rising.
            if (logs++ < 40)
            {
                Plugin.L.LogWarning("[LOGIN] profile " + e.GetType().Name + " " + e.Message);
            }
        }
    }

    private static void After(ComputerLogin __instance)
    {
        try
        {
            calls++;
            if (__instance.inputCodeActive)
            {
                return; // the game is typing it in itself
            }
            // The human comes from the row currently selected in the login list; any null step
            // ends the hook.
            Human user = __instance.loginSelection?.selected?.option?.human;
            GameplayController.Passcode code = user?.passcode;
            if (code == null)
            {
                return;
            }
            Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> known = GameplayController.Instance?.acquiredPasscodes;
            if (known == null)
            {
                return;
            }

            // Each known entry is tested as exact object, then same type and id, then same digits,
            // and only the first test it passes sets its flag. For example, one entry with the
            // same type and id plus another with only the same digits sets owner and digits but
            // not exact.
            bool exact = false, owner = false, digits = false;
            Il2CppSystem.Collections.Generic.List<int> shown = code.GetDigits();
            for (int i = 0; i < known.Count; i++)
            {
                GameplayController.Passcode k = known[i];
                if (k == null)
                {
                    continue;
                }
                if (k.Pointer == code.Pointer) { exact = true; }
                else if (k.type == code.type && k.id == code.id) { owner = true; }
                else if (Same(k.GetDigits(), shown)) { digits = true; }
            }

            if (logs < 30)
            {
                logs++;
                Plugin.Info("[LOGIN] user picked " + Who(user) + " (" + code.type + " " + code.id
                    + ", " + (shown != null ? shown.Count : 0) + " digits), known passwords " + known.Count
                    + ": exact " + exact + ", same owner " + owner + ", same digits " + digits);
            }

            if (!exact && !owner && !digits)
            {
                // this user's password is not known, pick one whose password is
                PickKnown(__instance, known);
                // The hook returns even after a switch, because the selection change runs it again
                // for the new person.
                return;
            }
            // An exact match wins over the other two even when they were also found.
            if (exact)
            {
                return; // the game already lined this one up itself, do not interfere
            }
            // Types the picked user's own digits, taken from their passcode rather than from the
            // known entry that matched; 0.15f is passed to the game's method as it stands.
            __instance.OnInputCode(shown, 0.15f);
            Plugin.Info("[LOGIN] typed in a known password the game missed");
        }
        catch (Exception e)
        {
            if (logs++ < 40)
            {
                Plugin.L.LogWarning("[LOGIN] " + e.GetType().Name + " " + e.Message);
            }
        }
    }

    // Looks through the people on the login screen and picks the first one whose password is known,
    // unless that one is picked already.
    private static void PickKnown(ComputerLogin login, Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> known)
    {
        // Set when a pick is already under way further up the stack.
        if (switching)
        {
            return;
        }
        ComputerOSMultiSelect list = login.loginSelection;
        Il2CppSystem.Collections.Generic.List<ComputerOSMultiSelectElement> options = list?.options;
        if (options == null)
        {
            return;
        }
        List<string> names = new List<string>();
        ComputerOSMultiSelectElement knownOne = null;
        // Walks every row so that the log lists all people, but keeps only the first known one in
        // list order.
        for (int i = 0; i < options.Count; i++)
        {
            ComputerOSMultiSelectElement el = options[i];
            Human h = el?.option?.human;
            GameplayController.Passcode code = h?.passcode;
            bool match = code != null && IsKnown(code, known);
            names.Add(Who(h) + (match ? " (known)" : ""));
            if (match && knownOne == null)
            {
                knownOne = el;
            }
        }
        if (logs < 30)
        {
            logs++;
            Plugin.Info("[LOGIN] people on this login screen: " + string.Join(", ", names));
        }
        // Nothing to do when no listed person is known, or when the first known one is already the
        // selected row; this keeps the hook from picking the same row over and over.
        if (knownOne == null || (list.selected != null && knownOne.Pointer == list.selected.Pointer))
        {
            return;
        }

        // Set before SetSelected so that any hook run it causes sees the flag and does not pick
        // again.
        switching = true;
        try
        {
            int before = calls;
            list.SetSelected(knownOne);
            Plugin.Info("[LOGIN] picked " + Who(knownOne.option?.human) + " instead, whose password is known");
            ComputerOSMultiSelectElement now = list.selected;
            // If the counter did not move, the selection change did not run the hook. When the
            // selection really is the wanted row, the hook is run here by hand, with the flag
            // cleared first so that run behaves like a normal pick.
            if (calls == before && now != null && now.Pointer == knownOne.Pointer)
            {
                // SetSelected did not run OnNewUserSelected, run it here
                switching = false;
                login.OnNewUserSelected();
            }
        }
        catch (Exception e)
        {
            if (logs++ < 40)
            {
                Plugin.L.LogWarning("[LOGIN] pick " + e.GetType().Name + " " + e.Message);
            }
        }
        finally
        {
            // Cleared whatever happened, so a failed pick does not block later ones.
            switching = false;
        }
    }

    /// <summary>
    /// Uses the same three tests as the login hook, but stops at the first entry that passes any of
    /// them.
    /// </summary>
    private static bool IsKnown(GameplayController.Passcode code, Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> known)
    {
        Il2CppSystem.Collections.Generic.List<int> shown = code.GetDigits();
        for (int i = 0; i < known.Count; i++)
        {
            GameplayController.Passcode k = known[i];
            if (k != null && (k.Pointer == code.Pointer || (k.type == code.type && k.id == code.id) || Same(k.GetDigits(), shown)))
            {
                return true;
            }
        }
        return false;
    }

    private static string Who(Human h)
    {
        // A name lookup that throws is shown as "someone", so logging never ends a hook.
        try { return h == null ? "nobody" : h.GetCitizenName(); }
        catch { return "someone"; }
    }

    private static bool Same(Il2CppSystem.Collections.Generic.List<int> a, Il2CppSystem.Collections.Generic.List<int> b)
    {
        // Both lists must have the same non-zero length. For example, 1 2 3 4 against 1 2 3 4
        // matches, 1 2 3 against 1 2 3 4 does not, and two empty lists never match.
        if (a == null || b == null || a.Count != b.Count || a.Count == 0)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }
}
