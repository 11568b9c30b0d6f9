/*
 * Lets a building preset that appears several times in the city give each copy the place kinds
 * tied to it. A prefix around the game's purpose assignment counts the copies of each building
 * preset and raises the maxInstances of every address preset limited to that building, recording
 * the old values. A finalizer restores those values whether or not the assignment threw. Because
 * the raised list is shared, each prefix call must be paired with the finalizer of that same call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDPatch
{
    // A place kind tied to a building (City Hall, the plaza and other one-offs) is
    // allowed only a limited number of instances, so a second copy of that building
    // in the city goes without it. While an address in a building that the city
    // holds n times gets its purpose, the instance limit of each place kind tied to
    // that building is multiplied by n, and put back right after. Off: landmarks
    // keep the shipped limits.
    internal static class LandmarkCopies
    {
        private static ConfigEntry<bool> on;
        /// <summary>
        /// Copies per building preset pointer, recounted only when the size of the address
        /// directory changes.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> copies = new Dictionary<IntPtr, int>();
        private static int countedAt = -1;
        /// <summary>
        /// Presets raised by the current Before call, with their limits beforehand, for After to
        /// restore.
        /// </summary>
        private static readonly List<(AddressPreset preset, int before)> raised = new List<(AddressPreset, int)>();
        /// <summary>
        /// Names already reported, so each raise is logged only once.
        /// </summary>
        private static readonly HashSet<string> told = new HashSet<string>();
        private static int logs;

        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            on = plugin.Config.Bind("Places", "DuplicateLandmarksWork", false,
                "A second City Hall, plaza or other one-off building gets its own offices, staff and stock when the city is generated.");
            if (!on.Value) return;

            var m = AccessTools.Method(typeof(NewAddress), "AssignPurpose");
            if (m == null) { Plugin.L.LogWarning("[LANDMARK] AssignPurpose not found"); return; }
            h.Patch(m, prefix: new HarmonyMethod(typeof(LandmarkCopies), nameof(Before)),
                finalizer: new HarmonyMethod(typeof(LandmarkCopies), nameof(After)));
        }

        /// <summary>
        /// Example: two buildings of one preset, each holding three addresses, give that preset a
        /// count of 2.
        /// </summary>
        private static void Count()
        {
            var dir = CityData.Instance?.addressDirectory;
            if (dir == null || dir.Count == countedAt) return;
            countedAt = dir.Count;
            copies.Clear();
            var seen = new HashSet<int>();
            for (int i = 0; i < dir.Count; i++)
            {
                var b = dir[i]?.building;
                if (b?.preset == null || !seen.Add(b.buildingID)) continue; // a multi-unit building is one copy
                copies[b.preset.Pointer] = copies.TryGetValue(b.preset.Pointer, out int c) ? c + 1 : 1;
            }
        }

        private static void Before(NewAddress __instance)
        {
            raised.Clear();
            try
            {
                var bp = __instance?.building?.preset;
                if (bp == null) return;
                Count();
                // A preset present only once, or not counted at all, keeps its shipped limits.
                if (!copies.TryGetValue(bp.Pointer, out int n) || n < 2) return;

                var list = Toolbox.Instance?.allAddressPresets;
                int tied = 0;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    var p = list[i];
                    var allow = p?.limitToBuildings;
                    // Presets with no building list, or with a limit of zero or less, are skipped,
                    // so those limits are never multiplied.
                    if (p == null || allow == null || p.maxInstances <= 0) continue;
                    bool allowed = false;
                    for (int j = 0; j < allow.Count; j++)
                        if (allow[j] != null && allow[j].Pointer == bp.Pointer) { allowed = true; break; }
                    if (!allowed) continue;

                    tied++;
                    raised.Add((p, p.maxInstances));
                    // Example: a limit of 1 in a city with three copies becomes 3 for this one
                    // assignment.
                    p.maxInstances *= n;
                    if (told.Add(p.name)) if (logs++ < 40)
                        Plugin.Info($"[LANDMARK] {bp.name} is in the city {n} times: '{p.name}' allowed {p.maxInstances} times instead of {p.maxInstances / n}");
                }
                if (tied == 0 && told.Add("none:" + bp.name)) if (logs++ < 40)
                    Plugin.Info($"[LANDMARK] {bp.name} is in the city {n} times, but no place kind is tied to it, so nothing was raised");
            }
            catch (Exception e) { if (logs++ < 40) Plugin.L.LogWarning("[LANDMARK] " + e.Message); }
        }

        /// <summary>
        /// Runs as a finalizer, so the limits are put back even when AssignPurpose throws.
        /// </summary>
        private static Exception After(NewAddress __instance, Exception __exception)
        {
            if (raised.Count > 0)
            {
                foreach (var r in raised) try { r.preset.maxInstances = r.before; } catch { }
                raised.Clear();
                try { if (logs++ < 60) Plugin.Info($"[LANDMARK] {__instance?.building?.preset?.name} place '{__instance?.name}' became '{__instance?.addressPreset?.name}'{(__instance?.company != null ? ", with a company" : "")}"); } catch { }
            }
            return __exception; // let a real failure through untouched
        }
    }
}
