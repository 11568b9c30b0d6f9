/*
 * Shows the known passcodes newest first by reversing the game's acquired-code list only while one
 * list rebuild runs. A postfix on AddPasscode remembers the code learned last. The prefix on
 * UpdateListDisplay reverses the list only when that code sits at its end, and sets a flag. The
 * finalizer then puts the on-screen rows in the reversed order, logs the result and reverses the
 * list back, so outside a rebuild the game's list stays in learned order. The finalizer also
 * switches the search box back on after every rebuild.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SoDPatch;

// The passcodes tab lists the codes in the order you learned them, which means
// what you have just been given appears at the bottom of a screen showing 40.
// Newest first makes what is new readable on the first page; the numbers are untouched.
internal static class PasscodeOrder
{
    /// <summary>
    /// Read on every rebuild, so a change applies to the next rebuild; the SettingChanged handler
    /// only logs.
    /// </summary>
    private static ConfigEntry<bool>? newestFirst;
    /// <summary>
    /// Set by Before only when it reversed the list and cleared by After; it tells After that the
    /// rows must be reordered and the list reversed back.
    /// </summary>
    private static bool turned;
    /// <summary>
    /// One cap counter shared by Before, After and Report, so only the first rebuilds are logged.
    /// </summary>
    private static int logs;
    /// <summary>
    /// Matched by Il2Cpp Pointer, not by digits, so only that very object counts as the newest
    /// code.
    /// </summary>
    private static GameplayController.Passcode? lastAdded;
    /// <summary>
    /// A separate cap, so search-box messages do not use up the list log budget.
    /// </summary>
    private static int boxLogs;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        newestFirst = plugin.Config.Bind("Passcodes", "NewestFirst", true,
            "The passcodes tab lists the codes you learned most recently at the top (the tab shows 40 at most, so recent codes stay in view).");
        newestFirst.SettingChanged += (_, _) => Plugin.Info($"[PASSORDER] newest first now {(newestFirst.Value ? "on" : "off")}");

        MethodInfo? build = AccessTools.Method(typeof(PasscodesController), "UpdateListDisplay");
        // Returning here also leaves AddPasscode unpatched.
        if (build == null) { Plugin.L.LogWarning("[PASSORDER] list builder not found"); return; }
        // A finalizer rather than a postfix, so the list is reversed back even when the builder
        // throws.
        h.Patch(build,
            prefix: new HarmonyMethod(typeof(PasscodeOrder), nameof(Before)),
            finalizer: new HarmonyMethod(typeof(PasscodeOrder), nameof(After)));
        MethodInfo? add = AccessTools.Method(typeof(GameplayController), "AddPasscode");
        // Without this postfix lastAdded stays null, and Before then never reverses.
        if (add != null) h.Patch(add, postfix: new HarmonyMethod(typeof(PasscodeOrder), nameof(Added)));
        Plugin.Info($"[PASSORDER] newest first is {(newestFirst.Value ? "on" : "off")}");
    }

    // What an entry belongs to: the person, the door, the room or the device, and
    // the digits, so the log says which row this is without reading everything.
    private static string Owner(PasscodesEntryController row)
    {
        if (row == null) return "?";
        try
        {
            string code = "";
            Il2CppSystem.Collections.Generic.List<int>? ds = row.passcode?.GetDigits();
            for (int i = 0; ds != null && i < ds.Count; i++) code += ds[i].ToString();
            // Uses the first of human, address, room and interactable that is set, then a space
            // and the digits; for example, a room row with digits 4, 0, 1, 7 gives the room's name
            // followed by " 4017".
            return (row.human != null ? row.human.GetCitizenName()
                  : row.address != null ? row.address.name
                  : row.room != null ? row.room.name
                  : row.interactable != null ? row.interactable.name : "") + " " + code;
        }
        catch { return "?"; }
    }

    // After a turn, for the log: what the window shows, and where the code
    // last learned really is. This is the check that the turn reaches the screen.
    private static void Report(PasscodesController pc,
        Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> known,
        Il2CppSystem.Collections.Generic.List<PasscodesEntryController> rows)
    {
        var order = new System.Collections.Generic.List<(int slot, PasscodesEntryController row)>();
        // Rows are ranked by sibling index, which is their order on screen, not by their place in
        // spawnedEntries.
        for (int i = 0; i < rows.Count; i++) if (rows[i] != null) order.Add((rows[i].transform.GetSiblingIndex(), rows[i]));
        order.Sort((a, b) => a.slot.CompareTo(b.slot));
        var first = new System.Collections.Generic.List<string>();
        for (int i = 0; i < order.Count && i < 3; i++) first.Add(Owner(order[i].row));
        // Stays -1 when the newest code has no row, and the log prints that as row 0.
        int newestRow = -1;
        // Report runs while the list is still reversed, so known[0] is the newest code there.
        GameplayController.Passcode? newest = lastAdded ?? (known.Count > 0 ? known[0] : null);
        for (int i = 0; i < order.Count; i++)
            if (newest != null && order[i].row.passcode != null
                && order[i].row.passcode.Pointer == newest.Pointer) { newestRow = i; break; }
        TMPro.TMP_InputField? box = pc.searchInputField;
        Plugin.Info($"[PASSORDER] {(pc.isMini ? "small list" : "list")}: {rows.Count} rows of {known.Count} codes, "
            + $"newest code is row {newestRow + 1} (0 = not shown), top: {string.Join(", ", first)}; "
            + $"search box {(box == null ? "none" : $"interactable {box.interactable}, read only {box.readOnly}, active {box.gameObject.activeInHierarchy}")}");
    }

    private static void Turn(Il2CppSystem.Collections.Generic.List<GameplayController.Passcode> l)
    {
        // Reverses in place by swapping from both ends inward: with 5 codes it swaps 0 with 4 and
        // 1 with 3, and leaves 2. Counts of 0 or 1 swap nothing. Running it twice restores the
        // order, which After relies on.
        for (int i = 0, j = l.Count - 1; i < j; i++, j--)
        {
            GameplayController.Passcode swap = l[i]; l[i] = l[j]; l[j] = swap;
        }
    }

    private static string Digits(GameplayController.Passcode? c)
    {
        if (c == null) return "none";
        try
        {
            Il2CppSystem.Collections.Generic.List<int>? ds = c.GetDigits();
            string s = "";
            // Digits 1, 2, 3, 4 give "1234"; a null code gives "none" and a throw gives "?".
            for (int i = 0; ds != null && i < ds.Count; i++) s += ds[i].ToString();
            return s;
        }
        catch { return "?"; }
    }

    // The game adds the code at the end of the list, which is the bottom line of the
    // screen. Remember which code that was, to find it again once there is a list of it.
    private static void Added(GameplayController.Passcode newCode)
    {
        // Harmony fills newCode by matching AddPasscode's parameter name; a null keeps the code
        // remembered before.
        if (newCode != null) lastAdded = newCode;
    }

    private static void Before()
    {
        // Cleared first, so a flag left from an earlier rebuild can never make After reverse a
        // list that was not reversed.
        turned = false;
        if (!newestFirst!.Value) return;
        try
        {
            Il2CppSystem.Collections.Generic.List<GameplayController.Passcode>? l = GameplayController.Instance?.acquiredPasscodes;
            // A list of 0 or 1 codes reads the same either way.
            if (l == null || l.Count < 2) return;
            // Its place before the game moves anything, so the log shows what changed
            if (lastAdded == null) return;
            int from = -1;
            for (int i = 0; i < l.Count; i++)
                if (l[i] != null && l[i].Pointer == lastAdded.Pointer) { from = i; break; }
            // Reverses only when the newest code is last, where AddPasscode put it: with 6 codes
            // and the code found at index 5 the list is turned. At index 0, anywhere else, or not
            // found (-1), the list is left alone.
            if (from <= 0 || from < l.Count - 1)
            {
                if (logs++ < 12)
                    Plugin.Info($"[PASSORDER] newest code {Digits(lastAdded)} is at place {from + 1} of {l.Count}: list already newest first, left as it is");
                return;
            }
            // Captured before the turn, so the log can show both ends before and after.
            string endsBefore = Digits(l[0]) + " .. " + Digits(l[l.Count - 1]);
            Turn(l);
            if (logs < 12)
                Plugin.Info($"[PASSORDER] turned {l.Count} codes: first..last was {endsBefore}, now {Digits(l[0])} .. {Digits(l[l.Count - 1])}; newest learned {Digits(lastAdded)}");
            // Set only after Turn returns; if Turn throws, After will not reverse the list again.
            turned = true;
            if (logs++ < 5) Plugin.Info($"[PASSORDER] {l.Count} known codes listed newest first");
        }
        catch (Exception e) { if (logs++ < 20) Plugin.L.LogWarning("[PASSORDER] turn " + e.Message); }
    }

    /// <summary>
    /// Runs after every rebuild, thrown or not. It returns the builder's exception unchanged, so
    /// Harmony rethrows it when there is one.
    /// </summary>
    private static Exception After(PasscodesController __instance, Exception __exception)
    {
        // The search box can come switched off (not interactable or read only),
        // which leaves it unusable; it is switched back on.
        try
        {
            TMPro.TMP_InputField? box = __instance?.searchInputField;
            if (box != null && (!box.interactable || box.readOnly))
            {
                if (boxLogs++ < 5)
                    Plugin.Info($"[PASSORDER] search box was switched off (interactable {box.interactable}, read only {box.readOnly}): switched on");
                box.interactable = true;
                box.readOnly = false;
            }
        }
        catch (Exception e) { if (boxLogs++ < 5) Plugin.L.LogWarning("[PASSORDER] search box " + e.Message); }
        if (turned)
        {
            // Cleared before the work, so a failure below cannot leave the flag set for the next
            // rebuild.
            turned = false;
            try
            {
                Il2CppSystem.Collections.Generic.List<GameplayController.Passcode>? known = GameplayController.Instance?.acquiredPasscodes;
                Il2CppSystem.Collections.Generic.List<PasscodesEntryController>? rows = __instance?.spawnedEntries;
                if (known != null && rows != null && rows.Count > 0)
                {
                    // The window's rows do not follow the list: it builds codes as it needs
                    // them and keeps the ones already on screen. Sorting the list changes
                    // nothing until each row takes the place of the code it belongs to.
                    int start = int.MaxValue;
                    // Rows are placed starting at the lowest sibling index any row has, so
                    // anything under the same parent that sits before the rows keeps its place:
                    // rows at 2, 3 and 4 go back to 2, 3 and 4.
                    for (int i = 0; i < rows.Count; i++) if (rows[i] != null) start = Math.Min(start, rows[i].transform.GetSiblingIndex());
                    // Only reached when every row is null, and then the loop below moves nothing.
                    if (start == int.MaxValue) start = 0;
                    int k = start;
                    // Walks the reversed list newest first and gives each code's row the next
                    // index. A code with no row is skipped without using up an index, so the rows
                    // stay packed together.
                    for (int i = 0; i < known.Count; i++)
                    {
                        GameplayController.Passcode? code = known[i];
                        if (code == null) continue;
                        for (int j = 0; j < rows.Count; j++)
                        {
                            PasscodesEntryController? row = rows[j];
                            if (row == null || row.passcode == null || row.passcode.Pointer != code.Pointer) continue;
                            row.transform.SetSiblingIndex(k++);
                            break;
                        }
                    }
                    // Called before the list is turned back, while known is still newest first.
                    if (logs++ < 12) Report(__instance!, known, rows);
                }
            }
            catch (Exception e) { if (logs++ < 20) Plugin.L.LogWarning("[PASSORDER] rows " + e.Message); }
            // In its own try, so the list is turned back even when reordering the rows failed.
            try
            {
                Il2CppSystem.Collections.Generic.List<GameplayController.Passcode>? l = GameplayController.Instance?.acquiredPasscodes;
                if (l != null) Turn(l);
            }
            catch (Exception e) { Plugin.L.LogWarning("[PASSORDER] turn back " + e.Message); }
        }
        return __exception;
    }
}
