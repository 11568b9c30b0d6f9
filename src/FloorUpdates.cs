/*
 * Makes GenerationController.UpdateGeometryFloor run only on the thread that called Apply. A
 * first-priority prefix lets those calls through, and on any other thread it queues the floor and
 * text and skips the original. A FloorQueue component drains the queue each frame and calls the
 * method again on the main thread, where the prefix lets it through. Report logs and resets the
 * hand-off count. History keeps CCTV footage and building phone logs for 1 to 7 days: it raises
 * the game's capture time, capture memory and call cap, which it reads once, and it deletes calls
 * older than the chosen window.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System;
using UnityEngine;

namespace SoDPatch
{
    // Floor geometry updates raised on furnishing threads are handed to the
    // main thread and run there on the next frame.
    internal static class FloorUpdates
    {
        /// <summary>
        /// Set in Apply, so Apply has to run on the main thread for the comparison in Prefix to
        /// mean anything.
        /// </summary>
        private static int mainThread;
        private static int handed;
        /// <summary>
        /// A concurrent queue, since furnishing threads add to it while the main thread takes from
        /// it.
        /// </summary>
        private static ConcurrentQueue<(NewFloor floor, string text)> waiting =
            new ConcurrentQueue<(NewFloor, string)>();
        private static int logged;
        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            mainThread = Environment.CurrentManagedThreadId;
            MethodInfo update = AccessTools.Method(typeof(GenerationController), "UpdateGeometryFloor");
            if (update == null) { Plugin.L.LogWarning("[FLOORS] floor update not found, fix not active"); return; }
            // Priority.First makes this prefix run before other prefixes on the method.
            h.Patch(update, prefix: new HarmonyMethod(typeof(FloorUpdates), "Prefix") { priority = Priority.First });
            plugin.AddComponent<FloorQueue>();
        }
        /// <summary>
        /// Returning false skips the original method and any later prefixes for calls made on
        /// worker threads.
        /// </summary>
        private static bool Prefix(NewFloor editFloor, string debug)
        {
            if (Environment.CurrentManagedThreadId == mainThread) return true;
            waiting.Enqueue((editFloor, debug));
            Interlocked.Increment(ref handed);
            return false;
        }
        /// <summary>
        /// Items stay queued while GenerationController.Instance is null. Items added during the
        /// loop are handled in the same drain, and a failing item is logged and dropped.
        /// </summary>
        internal static void Drain()
        {
            if (waiting.IsEmpty) return;
            var g = GenerationController.Instance;
            if (g == null) return;
            while (waiting.TryDequeue(out var item))
            {
                try
                {
                    g.UpdateGeometryFloor(item.floor, item.text);
                }
                catch (Exception e)
                {
                    if (logged++ < 10)
                        Plugin.L.LogWarning("[FLOORS] floor update failed: " + e.Message);
                }
            }
        }
        internal static void Report()
        {
            // Read and reset in one step, so a hand-off counted in between is kept for the next report.
            int n = Interlocked.Exchange(ref handed, 0);
            if (n == 0) return;
            Plugin.Info($"[FLOORS] {n} floor updates from furnishing threads passed to the main thread");
        }
    }
    /// <summary>
    /// Il2CppInterop needs the IntPtr constructor for a MonoBehaviour injected from managed code;
    /// Update drains the queue once per frame.
    /// </summary>
    public class FloorQueue : MonoBehaviour
    {
        public FloorQueue(IntPtr ptr) : base(ptr) { }
        private void Update()
        {
            FloorUpdates.Drain();
        }
    }
    internal static class History
    {
        /// <summary>
        /// Calls allowed per day of phone log, so 7 days allow 700 calls per building.
        /// </summary>
        const int CallCapPerDay = 100;
        /// <summary>
        /// Seconds a lowered setting has to stay unchanged during play before it is applied.
        /// </summary>
        private const float Settle = 4f;
        /// <summary>
        /// Rough size of one capture, used only in the size estimate log.
        /// </summary>
        private const int BytesPerCapture = 810;
        /// <summary>
        /// The game's own values are read once, on the first Tick where both singletons exist.
        /// </summary>
        private static bool haveVanilla;
        private static float vTime;
        private static int vMemory;
        private static int vCalls;
        private static float footSince;
        private static float phoneSince;
        private static bool estimated;
        /// <summary>
        /// -1 means nothing is applied yet, so the first application never counts as shrinking and
        /// shows no toast.
        /// </summary>
        private static int footApplied = -1;
        private static int phoneApplied = -1;
        private static int footSeen = -1;
        private static int phoneSeen = -1;
        /// <summary>
        /// Game time of the last prune; -1 makes the next Tick prune.
        /// </summary>
        private static float lastPrune = -1f;
        /// <summary>
        /// The config ranges keep both settings between 1 and 7, and Tick clamps them again.
        /// </summary>
        internal static void Apply(BasePlugin plugin)
        {
            FootageDays = plugin.Config.Bind("History", "FootageDays", 7,
                new ConfigDescription(
                    "Days of CCTV footage kept (1 to 7). The game says 7 but its recording cap runs out after about 5 days; this raises the cap so the days chosen are really kept. Lower values make saves smaller; lowering deletes older recordings.",
                    new AcceptableValueRange<int>(1, 7)));
            PhoneLogDays = plugin.Config.Bind("History", "PhoneLogDays", 7,
                new ConfigDescription(
                    "Days of phone calls kept in building phone logs (1 to 7). The game itself keeps only the last 100 calls per building. Small data.",
                    new AcceptableValueRange<int>(1, 7)));
        }
        internal static string Name(int d) => d == 1 ? "1 day" : d + " days";
        /// <summary>
        /// Cycles 1, 2 through 7 and back to 1, since 7 % 7 + 1 = 1.
        /// </summary>
        internal static void NextFootage()
        {
            FootageDays.Value = FootageDays.Value % 7 + 1;
        }
        internal static void NextPhone()
        {
            PhoneLogDays.Value = PhoneLogDays.Value % 7 + 1;
        }
        // A raised setting is applied at once; a lowered one only after it has
        // stayed the same for a few seconds while the game is playing.
        internal static void Tick()
        {
            GameplayControls g = GameplayControls.Instance;
            SessionData s = SessionData.Instance;
            if (g == null || s == null) return;
            if (!haveVanilla)
            {
                vTime = g.cameraCaptureMaxTime;
                vMemory = g.cameraCaptureMemory;
                vCalls = g.buildingCallLogMax;
                haveVanilla = true;
                Plugin.Info($"[HISTORY] game values: footage {vTime:0.##} h, {vMemory} captures per camera, "
                    + $"capture every {g.captureInterval:0.###} h, {vCalls} calls per building");
                // This skips only the current tick. haveVanilla is already set, and later ticks go
                // on, with vTime floored at 1 in the memory formula.
                if (vTime <= 0 || vMemory <= 0) return;
            }
            float now = Time.unscaledTime;
            bool playing = s.play;
            int footDays = Math.Clamp(FootageDays.Value, 1, 7);
            // footSince restarts on every change, so only the last of several quick presses starts
            // the settle wait.
            if (footDays != footSeen) { footSeen = footDays; footSince = now; }
            if (footDays != footApplied)
            {
                bool shrink = footApplied > 0 && footDays < footApplied;
                if (!shrink || (playing && now - footSince >= Settle))
                {
                    float hours = footDays * 24f;
                    g.cameraCaptureMaxTime = hours;
                    float step = g.captureInterval > 0.0001f ? g.captureInterval : 1f / 12f;
                    // Captures needed with 2% headroom. For 7 days, 168 h at 1/12 h per capture
                    // gives 2016 × 1.02 = 2056.32, rounded up to 2057; the game's own ratio scaled
                    // to 168 h wins if it is larger.
                    int need = (int)Math.Ceiling(hours / step * 1.02f);
                    g.cameraCaptureMemory = Math.Max(need,
                        (int)Math.Ceiling(vMemory * hours / Math.Max(vTime, 1f)));
                    // The size estimate is logged only once per session.
                    if (!estimated)
                    {
                        estimated = true;
                        double growMb = g.cameraCaptureMemory * BytesPerCapture / (1024.0 * 1024);
                        double baseMb = vMemory * BytesPerCapture / (1024.0 * 1024);
                        Plugin.Info($"[HISTORY] footage size estimate: a camera that records all the time holds "
                            + $"up to {growMb:0.0} MB in the save at {Name(footDays)} (game default {baseMb:0.0} MB), "
                            + $"about {BytesPerCapture} bytes per recording; most cameras record far less");
                    }
                    Plugin.Info($"[HISTORY] footage {Name(footDays)}: {g.cameraCaptureMaxTime:0.##} h, "
                        + $"{g.cameraCaptureMemory} captures per camera");
                    if (footApplied > 0)
                        Plugin.Toast("Footage kept: " + Name(footDays) + (shrink ? " (older recordings will be removed)" : ""));
                    footApplied = footDays;
                }
            }
            int phoneDays = Math.Clamp(PhoneLogDays.Value, 1, 7);
            if (phoneDays != phoneSeen) { phoneSeen = phoneDays; phoneSince = now; }
            if (phoneDays != phoneApplied)
            {
                bool shrink = phoneApplied > 0 && phoneDays < phoneApplied;
                if (!shrink || (playing && now - phoneSince >= Settle))
                {
                    // The game's own cap is a floor, so 1 day gives the larger of vCalls and 100.
                    g.buildingCallLogMax = Math.Max(vCalls, phoneDays * CallCapPerDay);
                    Plugin.Info($"[HISTORY] phone logs {Name(phoneDays)}: up to {g.buildingCallLogMax} calls per building");
                    if (phoneApplied > 0)
                        Plugin.Toast("Phone logs kept: " + Name(phoneDays) + (shrink ? " (older calls will be removed)" : ""));
                    phoneApplied = phoneDays;
                    // The prune timer is reset so that the new window is enforced on the next
                    // tick.
                    lastPrune = -1f;
                }
            }
            // Prunes at most once per unit of gameTime, the same unit as the 24-per-day cutoff.
            if (phoneApplied > 0 && (lastPrune < 0f || s.gameTime - lastPrune >= 1f))
            {
                lastPrune = s.gameTime;
                // Example: gameTime 200 with 2 days kept gives a cutoff of 152.
                Prune(s.gameTime - phoneApplied * 24f);
            }
        }
        /// <summary>
        /// Many addresses share one building, so the done set visits each building only once; calls
        /// are walked backwards so that removal does not skip entries.
        /// </summary>
        private static void Prune(float cutoff)
        {
            Il2CppSystem.Collections.Generic.List<NewAddress> places =
                CityData.Instance?.addressDirectory;
            if (places == null) return;
            HashSet<int> done = new HashSet<int>();
            int removed = 0;
            for (int i = 0; i < places.Count; i++)
            {
                NewBuilding b = places[i]?.building;
                if (b == null || !done.Add(b.buildingID) || b.callLog == null) continue;
                for (int c = b.callLog.Count - 1; c >= 0; c--)
                {
                    var call = b.callLog[c];
                    if (call == null || call.time >= cutoff) continue;
                    b.callLog.RemoveAt(c);
                    removed++;
                }
            }
            if (removed > 0)
                Plugin.Info($"[HISTORY] removed {removed} phone log calls older than {Name(phoneApplied)}");
        }
        /// <summary>
        /// Bound in Apply; Tick and the cycling methods dereference them and need Apply to have run
        /// first.
        /// </summary>
        internal static ConfigEntry<int> FootageDays = null, PhoneLogDays = null;
    }
}
