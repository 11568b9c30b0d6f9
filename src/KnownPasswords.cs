/*
 * Keeps the player's acquired passcode list in line with the city's current passcodes, and fills
 * known codes into keypads. Tick must be called repeatedly. It watches the list object and its
 * size, and every five minutes, or at once for a newly seen list, it looks up each card's owner
 * through Live and relinks, replaces or removes the card. Known and SameDigits decide whether a
 * passcode counts as known, and the keypad hook relies on them to type a code as a keypad opens.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SoDPatch
{
    // Passwords can change during a run, while the player's list of acquired passcodes
    // keeps the card as it was found. The list is checked against each owner's current
    // passcode: stale cards are relinked or replaced, duplicates are dropped, and the
    // player is told about a change. A keypad whose code is known gets it typed in.
    internal static class KnownPasswords
    {
        private static ConfigEntry<bool> follow;
        private static ConfigEntry<bool> keypads;
        /// <summary>
        /// -1 means no size has been recorded for the current list yet, so the shrink warning is
        /// skipped.
        /// </summary>
        private static int lastCount = -1;
        private static float nextCheck;
        /// <summary>
        /// Native pointer of the last list seen; a different pointer means another list object and
        /// resets the state below.
        /// </summary>
        private static nint seenList;
        private static int logs;
        private static bool firstCheck;

        /// <summary>
        /// Joins the digits with no separator for log text, so [4,0,1,7] reads as 4017; a null list
        /// gives "?".
        /// </summary>
        private static string Digits(Il2CppSystem.Collections.Generic.List<int> d)
        { if (d == null) return "?"; var b = new System.Text.StringBuilder(); for (int i = 0; i < d.Count; i++) b.Append(d[i]); return b.ToString(); }

        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            follow = plugin.Config.Bind("Passwords", "FollowChangedPasswords", true,
                "When a password you know has changed in the game, replace your copy with the new one and tell you. Off = only log it.");
            keypads = plugin.Config.Bind("Passwords", "FillKnownDoorCodes", true,
                "When you open a door keypad and know its code, type it in.");
            // The follow setting is bound either way because Tick reads it; only the keypad hook
            // depends on this one.
            if (!keypads.Value) return;

            var onEnable = AccessTools.Method(typeof(KeypadController), "OnEnable");
            if (onEnable == null) { Plugin.L.LogWarning("[PASSCODES] keypad OnEnable not found"); return; }
            h.Patch(onEnable, postfix: new HarmonyMethod(typeof(KnownPasswords), nameof(KeypadOpened)));
        }

        // two digit lists match when neither is empty and every digit is equal
        internal static bool SameDigits(Il2CppSystem.Collections.Generic.List<int> a,
            Il2CppSystem.Collections.Generic.List<int> b)
        {
            if (a == null || b == null || a.Count != b.Count || a.Count == 0) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// A passcode counts as known when the list holds the very same object, a card of the same
        /// type and id, or any card with equal non-empty digits; a null code or a missing list
        /// gives false.
        /// </summary>
        internal static bool Known(GameplayController.Passcode code)
        {
            var list = GameplayController.Instance?.acquiredPasscodes;
            if (code == null || list == null) return false;
            var digits = code.GetDigits();
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p == null) continue;
                if (p.Pointer == code.Pointer
                    || (p.type == code.type && p.id == code.id)
                    || SameDigits(p.GetDigits(), digits)) return true;
            }
            return false;
        }

        // the owner's current passcode for a card, with the owner's name
        private static GameplayController.Passcode Live(GameplayController.Passcode k, out string owner)
        {
            owner = "";
            var cd = CityData.Instance;
            if (cd == null) return null;
            // Each type has its own city dictionary keyed by the card's id; a missing dictionary,
            // a missing entry or an unknown type gives null with the owner left empty.
            switch (k.type)
            {
                case GameplayController.PasscodeType.Citizen:
                    if (cd.citizenDictionary == null || !cd.citizenDictionary.ContainsKey(k.id)) return null;
                    var person = cd.citizenDictionary[k.id];
                    owner = person?.GetCitizenName() ?? "";
                    return person?.passcode;
                case GameplayController.PasscodeType.Address:
                    if (cd.addressDictionary == null || !cd.addressDictionary.ContainsKey(k.id)) return null;
                    var place = cd.addressDictionary[k.id];
                    owner = place?.name ?? "";
                    return place?.passcode;
                case GameplayController.PasscodeType.Room:
                    if (cd.roomDictionary == null || !cd.roomDictionary.ContainsKey(k.id)) return null;
                    var room = cd.roomDictionary[k.id];
                    owner = room?.name ?? "";
                    return room?.passcode;
                case GameplayController.PasscodeType.Interactable:
                    if (cd.savableInteractableDictionary == null || !cd.savableInteractableDictionary.ContainsKey(k.id)) return null;
                    var it = cd.savableInteractableDictionary[k.id];
                    owner = it?.GetName() ?? "";
                    return it?.passcode;
                default:
                    return null;
            }
        }

        internal static void Tick()
        {
            var list = GameplayController.Instance?.acquiredPasscodes;
            if (list == null) return;
            // A new list object starts over: there is no shrink warning against the old size, and
            // the full check runs on this call, flagged in its log as the first after a load.
            if (list.Pointer != seenList)
            { seenList = list.Pointer; lastCount = -1; nextCheck = 0f; firstCheck = true; }

            // warn when the list shrinks
            if (lastCount >= 0 && list.Count < lastCount)
                Plugin.L.LogWarning($"[PASSCODES] your password list shrank from {lastCount} to {list.Count}");
            lastCount = list.Count;

            // every five minutes, and right away for a newly seen list, point each card
            // at its owner's current passcode and drop the duplicates that leaves
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 300f;
            bool first = firstCheck; firstCheck = false;
            int updated = 0, conflicts = 0, duplicates = 0, gone = 0;
            // Walking from the end means RemoveAt(i) only shifts entries that were already
            // visited.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var mine = list[i];
                if (mine == null) continue;
                var cur = Live(mine, out string owner);
                if (cur == null) { gone++; continue; }                                 // the owner is gone
                if (cur.Pointer == mine.Pointer) continue;                            // still the same one
                bool lost = false;
                // lost is set when another entry already points at the owner's current passcode
                // object, so keeping this one would leave two cards for the same code.
                for (int j = 0; j < list.Count; j++)
                    if (j != i && list[j] != null && list[j].Pointer == cur.Pointer) { lost = true; break; }
                if (SameDigits(mine.GetDigits(), cur.GetDigits()))                     // same digits: relink or drop the duplicate
                {
                    if (lost) { list.RemoveAt(i); duplicates++; } else { list[i] = cur; updated++; }
                }
                else if (cur.GetDigits() != null && cur.GetDigits().Count > 0)
                {
                    // Differing digits are counted and logged only when the current passcode has
                    // digits; a current passcode with no digits leaves the card as it is.
                    conflicts++;
                    string when = "";
                    // decimalClock holds hours with a fraction, so 14.5 prints as 14:30; if the
                    // session data cannot be read, the time is left out.
                    try { var s = SessionData.Instance; when = $"day {s.dayInt} {(int)s.decimalClock:00}:{(int)((s.decimalClock % 1f) * 60f):00}"; } catch { }
                    Plugin.Info($"[PASSCODES] the {mine.type} password of '{owner}' (id {mine.id}) is no longer the one you found: was {Digits(mine.GetDigits())}, now {Digits(cur.GetDigits())}, {when}, {(first ? "first check after a load" : "during play")}");
                    // With following off, the old card stays and only the log line above records
                    // the change.
                    if (follow.Value)
                    {
                        if (lost) { list.RemoveAt(i); duplicates++; } else { list[i] = cur; }
                        Plugin.Toast("The password of " + (owner == "" ? "a place you know" : owner) + " has changed. Your list has the new one.");
                    }
                }
            }
            // Set again after removals, so the next call does not warn about a shrink this check
            // caused itself.
            lastCount = list.Count;
            if (updated + conflicts + duplicates > 0 || gone > 0)
                if (logs++ < 50)
                    Plugin.Info($"[PASSCODES] {list.Count} known: relinked {updated}, changed {conflicts}, duplicates removed {duplicates}, owner not found {gone}");
        }

        // types a known code into a keypad as it opens
        private static void KeypadOpened(KeypadController __instance)
        {
            try
            {
                if (__instance.isTelephone || __instance.inputCodeActive) return; // phones need the number, not a code
                var it = InteractionController.Instance?.currentLookingAtInteractable?.interactable;
                // The code comes from the interactable the player is looking at as the keypad
                // opens. Its current digits are typed, so a match by type and id also works when
                // the stored card's digits are older.
                var code = it?.GetPasswordSource();
                if (code == null || !Known(code)) return;
                __instance.OnInputCode(code.GetDigits());
                Plugin.Info("[PASSCODES] typed a known code into a keypad");
            }
            catch (Exception e) { if (logs++ < 60) Plugin.L.LogWarning("[PASSCODES] keypad " + e.GetType().Name + " " + e.Message); }
        }
    }
}
