/*
 * Supplies the extra Functions-menu choices as tuples of action id, label callback and handler,
 * each wired to another feature's settings or state. Labels are callbacks rather than fixed
 * strings, so each one checks InGame and its feature's own flags every time it is asked. A label
 * returns null outside a session, or when its feature has nothing to offer, so the menu can hide
 * that choice. The handlers cycle a preset, flip a toggle or run a one-off action in the owning
 * feature.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SoDPatch
{
    /// <summary>
    /// Extra buttons for the in-game Functions (F5) menu.
    /// </summary>
    public static class QuickMenuHook
    {
        /// <summary>
        /// True only while both the session and the player singletons exist; before a game is
        /// loaded, every label below returns null.
        /// </summary>
        static bool InGame
        {
            get
            {
                return SessionData.Instance != null && Player.Instance != null;
            }
        }

        /// <summary>Hooks the game's Functions menu: the entries are added where it fills its
        /// choices, and a pick of one of ours runs its action instead of the game's handling.</summary>
        internal static void Apply(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(QuickMenuController), nameof(QuickMenuController.UpdateChoices)),
                postfix: new HarmonyMethod(typeof(QuickMenuHook), nameof(Fill)));
            h.Patch(AccessTools.Method(typeof(QuickMenuController), nameof(QuickMenuController.OnChoice)),
                prefix: new HarmonyMethod(typeof(QuickMenuHook), nameof(Pick)));
            Plugin.Info("[QUICKMENU] entries added to the Functions menu");
        }

        static void Fill(QuickMenuController __instance)
        {
            foreach (var e in Entries())
            {
                string label = e.label();
                if (label != null) __instance.choices.Add(new QuickMenuController.Choice { id = e.id, label = label });
            }
        }

        static bool Pick(string id)
        {
            foreach (var e in Entries())
                if (e.id == id) { e.action(); return false; }
            return true;
        }

        /// <summary>The choices to add to the Functions menu, as
        /// (interactable action id, label, handler), in the order they should appear.
        /// A label returning null hides its choice.</summary>
        public static IEnumerable<(string id, Func<string> label, Action action)> Entries()
        {
            // An iterator, so every call yields fresh tuples in this fixed order; each id is a
            // distinct "patch." string.
            yield return ("patch.murderpause", () => InGame
                ? "Murder pause: " + MurderPause.Name(MurderPause.Multiplier.Value) : null,
                MurderPause.Next);

            // Uses the same MurderPause.Name wording as the murder pause entry, but reads
            // KidnapMultiplier and advances it through NextKidnap.
            yield return ("patch.kidnaptime", () => InGame
                ? "Kidnap rescue time: " + MurderPause.Name(MurderPause.KidnapMultiplier.Value) : null,
                MurderPause.NextKidnap);

            // Only offered while something is actually stalled.
            yield return ("patch.restartmurders", () => InGame && MurderWatch.Stalled
                ? "Restart murders (stalled)" : null,
                MurderWatch.Restart);

            // Also hidden whenever Elevators.Active is false, even in game.
            yield return ("patch.elevators", () => InGame && Elevators.Active
                ? "Elevators: " + Elevators.PresetName() : null,
                Elevators.NextPreset);

            yield return ("patch.decoranywhere", () => InGame
                ? "Decor anywhere: " + Decor.OnOff(Decor.Anywhere.Value) : null,
                Decor.ToggleAnywhere);

            yield return ("patch.restricteddecor", () => InGame
                ? "Restricted decor: " + Decor.OnOff(Decor.Restricted.Value) : null,
                Decor.ToggleRestricted);

            // On/off labels for other features reuse Decor.OnOff so every toggle shows the same
            // wording.
            yield return ("patch.ringingphones", () => InGame
                ? "Mark ringing phones: " + Decor.OnOff(RingingPhones.Enabled.Value) : null,
                RingingPhones.Toggle);

            // Both test-call entries appear only while the TestCalls setting is on; the handler
            // passes true for a call to the player and false for a call to someone else.
            yield return ("patch.testcallme", () => InGame && RingingPhones.TestCalls.Value
                ? "Test call for me (nearest phone)" : null,
                () => RingingPhones.TestCall(true));

            yield return ("patch.testcallother", () => InGame && RingingPhones.TestCalls.Value
                ? "Test call for someone else (nearest phone)" : null,
                () => RingingPhones.TestCall(false));

            // History.Name formats the day counts for both the footage entry and the phone log
            // entry.
            yield return ("patch.footagedays", () => InGame
                ? "Footage kept: " + History.Name(History.FootageDays.Value) : null,
                History.NextFootage);

            yield return ("patch.phonelogdays", () => InGame
                ? "Phone logs kept: " + History.Name(History.PhoneLogDays.Value) : null,
                History.NextPhone);

            yield return ("patch.crunchershare", () => InGame
                ? "Use crunchers in use: " + Decor.OnOff(CruncherPeek.On.Value) : null,
                CruncherPeek.Toggle);

            // Reads the IsOn property rather than a config entry's Value as the other toggles do.
            yield return ("patch.dialogskip", () => InGame
                ? "Skip lines with a click: " + Decor.OnOff(DialogSkip.IsOn) : null,
                DialogSkip.Toggle);

            // Shown only while Unstuck.Active holds.
            yield return ("patch.unstuck", () => InGame && Unstuck.Active
                ? "Unstuck (move a step ahead)" : null,
                Unstuck.Run);
        }
    }
}
