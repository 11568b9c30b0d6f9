/*
 * Two postfixes, each catching every exception and capping its own logging. After a correct keypad
 * entry, the first adds the code record of the window's interactable to the game's acquired
 * passcode list if it is missing. The second only logs how the passcode list display compares with
 * the newest acquired entries.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;

namespace SoDPatch
{
    // A code that opens a keypad should go on your passcode list.
    //
    // After every correct keypad submission the code record of the keypad's
    // interactable is added to the list through the game's own
    // GameplayController.AddPasscode, unless it is already there. Telephones
    // are left alone, as are keypads with no code record.
    internal static class KeypadCodes
    {
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// logs is shared by both postfixes and caps their lines at 50; listLogs caps the list
        /// dumps.
        /// </summary>
        private static int logs, listLogs;

        internal static void Apply(HarmonyLib.Harmony h, BasePlugin plugin)
        {
            enabled = plugin.Config.Bind("Passcodes", "AddEnteredCodes", true,
                "A code that opens a keypad goes on your passcode list, also when the game itself misses it.");
            // When the option is off, neither patch is applied.
            if (!enabled.Value) return;
            var m = AccessTools.Method(typeof(KeypadController), "SubmitCode");
            if (m == null) { Plugin.L.LogWarning("[KEYCODES] SubmitCode not found"); return; }
            h.Patch(m, postfix: new HarmonyMethod(typeof(KeypadCodes), nameof(After)));
            // Diagnostic: what the passcode list shows when it updates, against
            // what the game knows.
            var ul = AccessTools.Method(typeof(PasscodesController), "UpdateListDisplay");
            // Priority.Last runs this postfix after other postfixes on the method. If the method
            // is not found, the patch is skipped without a warning.
            if (ul != null) h.Patch(ul, postfix: new HarmonyMethod(typeof(KeypadCodes), nameof(Listed)) { priority = Priority.Last });
            Plugin.Info("[KEYCODES] codes that open a keypad go on the passcode list");
        }

        private static void Listed(PasscodesController __instance)
        {
            try
            {
                // The post-increment test lets 61 dumps through, counts 0 to 60.
                if (__instance == null || listLogs++ > 60) return;
                var rows = __instance.spawnedEntries;
                var pc = GameplayController.Instance?.acquiredPasscodes;
                int n = pc != null ? pc.Count : 0;
                var shown = new System.Collections.Generic.List<string>();
                for (int i = 0; rows != null && i < rows.Count; i++)
                {
                    var e = rows[i];
                    if (e != null && e.passcode != null)
                        shown.Add(e.passcode.type + ":" + e.passcode.id);
                }
                var latest = new System.Collections.Generic.List<string>();
                // Walks back over at most the five newest entries: with n = 8, indices 7 down to
                // 3; with n = 0, none.
                for (int i = n - 1; i >= 0 && i >= n - 5; i--)
                {
                    var p = pc[i];
                    if (p != null) latest.Add(p.type + ":" + p.id);
                }
                var filter = "";
                try { filter = __instance.searchInputField != null ? __instance.searchInputField.text : ""; } catch { }
                // The interactable whose window the list belongs to.
                var win = "";
                try { win = __instance.wcc?.window?.passedInteractable?.preset?.name ?? ""; } catch { }
                Plugin.Info("[KEYCODES-LIST] mini " + __instance.isMini + ", window '" + win + "', search '" + filter
                    + "', known " + n + ", rows " + (rows != null ? rows.Count : 0)
                    + ": shown [" + string.Join(" ", shown) + "] last 5 in the list [" + string.Join(" ", latest) + "]");
            }
            catch (Exception e) { if (logs++ < 50) Plugin.L.LogWarning("[KEYCODES-LIST] " + e.GetType().Name + " " + e.Message); }
        }

        private static void After(KeypadController __instance)
        {
            try
            {
                // As a postfix, correct is read after SubmitCode has run, so only accepted codes
                // get this far.
                if (__instance == null || __instance.isTelephone || !__instance.correct) return;
                var gc = GameplayController.Instance;
                var it = __instance.parentWindow?.passedInteractable;
                if (gc == null || gc.acquiredPasscodes == null || it == null) return;
                var p = it.GetPasswordSource();
                if (p == null)
                {
                    if (logs++ < 50) Plugin.Info("[KEYCODES] " + it.preset?.name + " (id " + it.id + ") opened, but it has no code record to list");
                    return;
                }
                var list = gc.acquiredPasscodes;
                for (int i = 0; i < list.Count; i++)
                {
                    var e = list[i];
                    if (e == null) continue;
                    // Matching by pointer or by equal type and id keeps a separate record for the
                    // same code from being added twice.
                    if (e.Pointer == p.Pointer || (e.type == p.type && e.id == p.id)) return;
                }
                gc.AddPasscode(p, true);
                if (logs++ < 50) Plugin.Info("[KEYCODES] " + it.preset?.name + " (id " + it.id + ") opened: added its " + p.type + " code, id " + p.id + ", the game had missed it");
            }
            catch (Exception e) { if (logs++ < 50) Plugin.L.LogWarning("[KEYCODES] " + e.GetType().Name + " " + e.Message); }
        }
    }
}
