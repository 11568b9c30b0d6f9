/*
 * Gates the game's autofill of known codes: a code fills in only once an accepted keypad or login
 * entry, or a call to Shown, has recorded its digits in a per-city set mirrored to a text file.
 * Around a keypad's OnEnable and a login's OnNewUserSelected, Hide takes unrecorded codes out of
 * the game's acquired list, and Restore puts them back at their old indexes when the outermost
 * read ends. While codes are out, UpdateListDisplay gets them back for its rebuild, and
 * AddPasscode is refused for a code that is only hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDPatch
{
    // While this is on, a known code fills in on keypads and computer logins only once it
    // has been typed (or shown) at least once; the typed codes are kept per city, so the
    // puzzles keep their shape.
    internal static class TypedCodes
    {
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Digit strings of the codes counted as typed for the city in loadedFor.
        /// </summary>
        private static readonly HashSet<string> typed = new HashSet<string>();
        /// <summary>
        /// Key of the city whose file is loaded into typed; empty means none yet.
        /// </summary>
        private static string loadedFor = "";
        private static int logs;

        // The game holds ONE list of the codes gathered in this game and reads it from
        // several places, so the hides are nested and the codes restored only when the last
        // of the reads has looked at it.
        private static int depth;
        /// <summary>
        /// Each entry is the index a code had in the acquired list and the code itself, kept in
        /// ascending index order.
        /// </summary>
        private static readonly List<(int index, GameplayController.Passcode code)> hidden
            = new List<(int index, GameplayController.Passcode code)>();
        // hidden codes the game tried to add again
        private static int readds;
        // the hidden codes were put back for the list display
        private static bool stashed;

        /// <summary>
        /// A hooked method that cannot be found is skipped; the other hooks still apply.
        /// </summary>
        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            enabled = plugin.Config.Bind("Passwords", "FillOnlyAfterTyped", false,
                "Known codes fill in on door keypads, safes and computers only after you have typed that code yourself once (on any of them). Kept per city.");
            enabled.SettingChanged += (_, __) =>
                Plugin.Info("[TYPED] fill only after typed now " + (enabled.Value ? "on" : "off"));

            var typedOnKeypad = AccessTools.Method(typeof(KeypadController), "SubmitCode");
            if (typedOnKeypad != null)
                h.Patch(typedOnKeypad, postfix: new HarmonyMethod(typeof(TypedCodes), nameof(KeypadSubmitted)));
            var typedAtComputer = AccessTools.Method(typeof(ComputerLogin), "SubmitCode");
            if (typedAtComputer != null)
                h.Patch(typedAtComputer, postfix: new HarmonyMethod(typeof(TypedCodes), nameof(LoginSubmitted)));

            // the codes are held back while a keypad or a computer login reads them, and
            // put back after
            var hide = new HarmonyMethod(typeof(TypedCodes), nameof(Hide)) { priority = Priority.First };
            var restore = new HarmonyMethod(typeof(TypedCodes), nameof(Restore));

            var keypadEnable = AccessTools.Method(typeof(KeypadController), "OnEnable");
            if (keypadEnable != null)
                h.Patch(keypadEnable, prefix: hide, finalizer: restore);
            var loginUser = AccessTools.Method(typeof(ComputerLogin), "OnNewUserSelected");
            if (loginUser != null)
                h.Patch(loginUser, prefix: hide, finalizer: restore);

            var listDisplay = AccessTools.Method(typeof(PasscodesController), "UpdateListDisplay");
            if (listDisplay != null)
                h.Patch(listDisplay,
                    prefix: new HarmonyMethod(typeof(TypedCodes), nameof(ListBefore)) { priority = 801 },
                    finalizer: new HarmonyMethod(typeof(TypedCodes), nameof(ListAfter)) { priority = -1 });

            var addCode = AccessTools.Method(typeof(GameplayController), "AddPasscode");
            if (addCode != null)
                h.Patch(addCode, prefix: new HarmonyMethod(typeof(TypedCodes), nameof(AddWhileHidden)) { priority = Priority.First });

            Plugin.Info("[TYPED] fill only after typed is " + (enabled.Value ? "on" : "off"));
        }

        /// <summary>
        /// Joins each entry's decimal text with no separator, e.g. [1,0,4,2] gives "1042"; a null
        /// list gives "".
        /// </summary>
        private static string Digits(Il2CppSystem.Collections.Generic.List<int> l)
        {
            if (l == null) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < l.Count; i++) sb.Append(l[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Name and seed together, so same-named cities with different seeds keep separate files;
        /// invalid file-name characters become '_' and the key is cut to 80 characters.
        /// </summary>
        private static string CityKey()
        {
            CityData c = CityData.Instance;
            if (c == null) return "";
            string k = c.cityName + "_" + c.seed;
            foreach (char bad in Path.GetInvalidFileNameChars()) k = k.Replace(bad, '_');
            return k.Length > 80 ? k.Substring(0, 80) : k;
        }

        private static string FileFor(string key)
        {
            return Path.Combine(BepInEx.Paths.BepInExRootPath, "alnotra-patch-typed", key + ".txt");
        }

        /// <summary>
        /// Reloads typed only when the city key changes; with no city it keeps whatever is already
        /// loaded.
        /// </summary>
        private static void EnsureLoaded()
        {
            string k = CityKey();
            if (k == "" || k == loadedFor) return;
            loadedFor = k;
            typed.Clear();
            try
            {
                string f = FileFor(k);
                if (File.Exists(f))
                    foreach (string line in File.ReadAllLines(f))
                    {
                        // Blank lines are skipped and duplicates fold into the set.
                        string d = line.Trim();
                        if (d.Length > 0)
                            typed.Add(d);
                    }
                Plugin.Info("[TYPED] " + typed.Count + " typed codes kept for this city");
            }
            catch (Exception e) { Plugin.L.LogWarning("[TYPED] read " + e.Message); }
        }

        // a code the rest of the patch shows to the player counts as typed too
        internal static void Shown(GameplayController.Passcode code, string where)
        {
            try { if (code != null) Remember(Digits(code.GetDigits()), where, "shown on"); }
            catch (Exception e) { if (logs++ < 50) Plugin.L.LogWarning("[TYPED] shown " + e.Message); }
        }

        /// <summary>
        /// Empty digits are ignored, and a code already in the set is neither written nor logged
        /// again, so only new codes reach the file.
        /// </summary>
        private static void Remember(string digits, string where, string how = "typed on")
        {
            if (digits.Length == 0) return;
            EnsureLoaded();
            if (!typed.Add(digits)) return;
            try
            {
                string f = FileFor(loadedFor);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.AppendAllText(f, digits + Environment.NewLine);
            }
            catch (Exception e) { Plugin.L.LogWarning("[TYPED] write " + e.Message); }
            if (logs++ < 50) Plugin.Info("[TYPED] a code " + how + " " + where + " counts as typed: it now fills in on doors, safes and computers");
        }

        // A code counts only once it has really been entered: a keypad that accepts it,
        // or a login that accepts it.
        private static void KeypadSubmitted(KeypadController __instance)
        {
            try
            {
                // Telephone keypads and rejected entries are ignored; correct is read after
                // SubmitCode has run, since this is a postfix.
                if (__instance == null || __instance.isTelephone || !__instance.correct) return;
                Interactable src = __instance.parentWindow != null ? __instance.parentWindow.passedInteractable : null;
                // The digits remembered are those of the code behind the interactable the keypad
                // window was opened for.
                GameplayController.Passcode p = src != null ? src.GetPasswordSource() : null;
                if (p != null) Remember(Digits(p.GetDigits()), (src.preset != null ? src.preset.name : "a keypad"));
            }
            catch (Exception e) { if (logs++ < 50) Plugin.L.LogWarning("[TYPED] keypad " + e.Message); }
        }

        private static void LoginSubmitted(ComputerLogin __instance)
        {
            try
            {
                if (__instance == null || !__instance.correct) return;
                // Any missing link in the selected-user chain gives null, and nothing is
                // remembered.
                GameplayController.Passcode p = __instance.loginSelection != null
                    && __instance.loginSelection.selected != null
                    && __instance.loginSelection.selected.option != null
                    && __instance.loginSelection.selected.option.human != null
                        ? __instance.loginSelection.selected.option.human.passcode : null;
                if (p != null) Remember(Digits(p.GetDigits()), "a computer");
            }
            catch (Exception e) { if (logs++ < 50) Plugin.L.LogWarning("[TYPED] login " + e.Message); }
        }

        // The codes not typed yet are taken out of the game's list of known codes while it
        // is read, and put back once the outermost read is done.
        private static void Hide()
        {
            // depth counts nested reads; only the outermost one hides, and it is counted even when
            // the setting is off so that Restore stays balanced.
            depth++;
            if (depth > 1 || !enabled.Value) return;
            HideNow();
        }

        private static void HideNow()
        {
            try
            {
                var list = GameplayController.Instance == null ? null
                    : GameplayController.Instance.acquiredPasscodes;
                if (list == null) return;
                EnsureLoaded();
                for (int i = 0; i < list.Count; i++)
                {
                    var p = list[i];
                    if (p == null) continue;
                    string d = Digits(p.GetDigits());
                    // Codes with no digits, and codes already recorded, stay in the list.
                    if (d.Length == 0 || typed.Contains(d)) continue;
                    // Collected in ascending index order, e.g. a list A,B,C,D with B and D untyped
                    // gives (1,B),(3,D).
                    hidden.Add((i, p));
                }
                // Removed back to front so earlier indexes stay valid: index 3 goes first, then 1,
                // leaving A,C.
                for (int i = hidden.Count - 1; i >= 0; i--)
                    list.RemoveAt(hidden[i].index);
                if (hidden.Count > 0 && logs++ < 50)
                    Plugin.Info("[TYPED] " + hidden.Count + " known codes not typed yet, so not filled in here");
            }
            catch (Exception e)
            {
                if (logs++ < 50) Plugin.L.LogWarning("[TYPED] hide " + e.Message);
                PutBack();
            }
        }

        /// <summary>
        /// Clamped at zero so an extra Restore cannot push depth negative; only the call that
        /// brings it to zero puts codes back.
        /// </summary>
        private static Exception Restore(Exception __exception)
        {
            depth = Math.Max(0, depth - 1);
            if (depth == 0) PutBack();
            return __exception;
        }

        // a hidden code comes back with the others, so the game is kept from adding it twice
        private static bool AddWhileHidden(GameplayController.Passcode newCode)
        {
            try
            {
                // Nothing is blocked while no code is hidden.
                if (hidden.Count == 0 || newCode == null) return true;
                foreach (var entry in hidden)
                {
                    GameplayController.Passcode c = entry.code;
                    // Compared by native object pointer, since two interop wrappers of one code
                    // need not be the same managed object.
                    if (c != null && c.Pointer == newCode.Pointer)
                    {
                        if (readds++ < 20) Plugin.Info("[TYPED] kept a hidden code from being added a second time");
                        return false;
                    }
                }
            }
            catch { }
            return true;
        }

        // UpdateListDisplay clears the on-screen rows and rebuilds one per code in the
        // list, so the codes go back around it and come off again after
        private static void ListBefore()
        {
            // Acts only while a read is in progress with codes out; stashed tells ListAfter to
            // take them off again.
            if (depth > 0 && hidden.Count > 0) { PutBack(); stashed = true; }
        }

        private static Exception ListAfter(Exception __exception)
        {
            // HideNow rebuilds hidden from the current list and typed set rather than reusing the
            // old entries.
            if (stashed) { stashed = false; HideNow(); }
            return __exception;
        }

        private static void PutBack()
        {
            if (hidden.Count == 0) return;
            try
            {
                var list = GameplayController.Instance == null ? null
                    : GameplayController.Instance.acquiredPasscodes;
                // Continuing the example, inserting (1,B) into A,C gives A,B,C, then (3,D) gives
                // A,B,C,D; an index past the end is clamped so the code is appended.
                if (list != null)
                    // put back in the order they were taken out, so they land in their old places
                    foreach (var entry in hidden)
                        list.Insert(Math.Min(entry.index, list.Count), entry.code);
            }
            catch (Exception e) { Plugin.L.LogWarning("[TYPED] put back " + e.Message); }
            // hidden is cleared even when reinsertion fails.
            hidden.Clear();
        }
    }
}
