/*
 * Adds a postfix to Interactable.OnInteraction that posts a game message with a business's opening
 * hours when the player uses a locked door of that business while it is closed at the current game
 * time. Actions whose names contain pick, barge or kick are skipped. Each door shows its message
 * at most once per 8 seconds of real time, keyed by its native pointer in lastShown. CompanyBehind
 * finds the company from either side of the door's wall, and Hours wraps the text built by
 * HoursText, which also has a compact form, in a sentence.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch {
    /// When the player tries the locked door of a closed business, its opening hours are shown.
    /// Picking, barging or kicking a door stays silent.
    internal static class ClosedDoors {
        static ConfigEntry<bool> enabled;
        static int logs;
        /// <summary>
        /// Each door has its own cooldown entry, and entries are never removed.
        /// </summary>
        static readonly Dictionary<IntPtr, float> lastShown = new Dictionary<IntPtr, float>();

        internal static void Apply(Harmony h, BasePlugin plugin) {
            // The patch always attaches and the switch is read on every call, so the entry's
            // current value decides each time.
            enabled = plugin.Config.Bind("Doors", "ShowOpeningHours", true,
                "When you try the locked door of a closed business, show its opening hours.");
            var m = AccessTools.Method(typeof(Interactable), "OnInteraction",
                new[] { typeof(InteractablePreset.InteractionAction), typeof(Actor), typeof(bool), typeof(float) });
            if (m == null) { Plugin.L.LogWarning("[DOORS] OnInteraction not found"); return; }
            h.Patch(m, postfix: new HarmonyMethod(typeof(ClosedDoors), nameof(After)));
            Plugin.Info("[DOORS] opening hours on closed doors: " + (enabled.Value ? "on" : "off"));
        }

        static void After(Interactable __instance, InteractablePreset.InteractionAction action, Actor who) {
            if (!enabled.Value) return;
            try {
                // Only interactions by the player on objects whose objectRef is a NewDoor go on.
                if (who == null || who.TryCast<Player>() == null || __instance.objectRef == null) return;
                var door = __instance.objectRef.TryCast<NewDoor>();
                if (door == null) return;
                string name = action?.interactionName ?? "";
                if (logs < 15) { logs++; Plugin.Info($"[DOORS] player used '{name}' on a door, locked {door.isLocked}"); }
                if (!door.isLocked) return;
                // These are case-insensitive substring tests on the action name, so both
                // "Lockpick" and "Kick door" match.
                if (name.IndexOf("pick", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("barge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("kick", StringComparison.OrdinalIgnoreCase) >= 0) return;

                Company c = CompanyBehind(door);
                if (c == null) return;
                var sd = SessionData.Instance;
                if (sd == null || c.IsOpenAtThisTime(sd.gameTime)) return;

                IntPtr p = door.Pointer;
                float now = Time.realtimeSinceStartup;
                // With tries at 10.0s and 15.0s, 5 < 8 and the second is dropped. A try at 18.1s
                // shows again, because the time is stored only when a message is shown.
                if (lastShown.TryGetValue(p, out float at) && now - at < 8f) return;
                lastShown[p] = now;

                string line = Hours(c, sd);
                if (line == null) return;

                var ic = InterfaceController.Instance;
                ic?.NewGameMessage(InterfaceController.GameMessageType.normal, 0, line,
                    InterfaceControls.Icon.custom, null, false, default, -1, 0f, null,
                    GameMessageController.PingOnComplete.disabled, null, null, null);
                Plugin.Info("[DOORS] " + line);
            } catch (Exception e) {
                if (logs++ < 20) Plugin.L.LogError("[DOORS] " + e);
            }
        }

        /// The company the door lets you into, whichever side it links.
        static Company CompanyBehind(NewDoor door) {
            // Checks the door's wall first, then the wall on its other side, and takes the first
            // company that has a preset.
            foreach (NewWall w in new[] { door.wall, door.wall?.otherWall }) {
                Company c = w?.node?.gameLocation?.thisAsAddress?.company;
                if (c != null && c.preset != null) return c;
            }
            return null;
        }

        /// The opening hours as one sentence, or null when the preset says this business is always on.
        static string Hours(Company c, SessionData sd) {
            string s = HoursText(c, sd, compact: false);
            return s == null ? null : $"{(string.IsNullOrEmpty(c.name) ? "This business" : c.name)} is closed. {s}";
        }

        /// The same opening hours with no sentence around them, for buttons that have no room for one.
        /// Always-on presets give a zero-length range; those get nothing, the button says nothing.
        internal static string HoursText(Company c, SessionData sd, bool compact = false) {
            Vector2 h = c.retailOpenHours;
            // Equal start and end means no range, so 9 to 9 returns null and no message is shown.
            if (Mathf.Approximately(h.x, h.y)) return null;
            // A span of 23.99 hours or more, such as 0 to 24, reads as open all day. Any other
            // span, such as 9.5 to 17, shows both ends through DecimalToClockString.
            string s = Mathf.Abs(h.y - h.x) >= 23.99f
                ? "Open all day"
                : compact
                    ? $"Open {sd.DecimalToClockString(h.x, false)}-{sd.DecimalToClockString(h.y, false)}"
                    : $"Open {sd.DecimalToClockString(h.x, false)} to {sd.DecimalToClockString(h.y, false)}";
            var closed = new List<int>();
            if (c.daysClosed != null)
                for (int i = 0; i < c.daysClosed.Count; i++) closed.Add((int)c.daysClosed[i]);
            // Sorted so that Days can find runs of consecutive numbers.
            closed.Sort();
            if (closed.Count > 0) {
                if (compact) return s + ", shut " + Days(closed);
                var names = new List<string>();
                foreach (int d in closed) {
                    string n = ((SessionData.WeekDay)d).ToString();
                    // The first letter of each enum name is capitalised, and the names are joined
                    // with "and".
                    names.Add(char.ToUpper(n[0]) + n.Substring(1));
                }
                s += ", closed on " + string.Join(" and ", names);
            }
            return s + (compact ? "" : ".");
        }

        /// Runs of the week: mon-thu, sat
        static string Days(List<int> d) {
            string[] n = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            var runs = new List<string>();
            // A run of three or more consecutive days becomes a range and shorter runs are listed
            // one by one. So [0,1,2,3,5] gives "Mon-Thu, Sat" and [0,1] gives "Mon, Tue".
            for (int i = 0; i < d.Count;) {
                int j = i;
                while (j + 1 < d.Count && d[j + 1] == d[j] + 1) j++;
                if (j - i >= 2) runs.Add(n[d[i]] + "-" + n[d[j]]);
                else for (int k = i; k <= j; k++) runs.Add(n[d[k]]);
                i = j + 1;
            }
            return string.Join(", ", runs);
        }
    }
}
