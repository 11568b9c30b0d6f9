/*
 * Extends the game's decor mode in three ways, all wired up by Apply through Harmony patches.
 * Button patches let decor mode open away from home. A placement postfix turns a refused placement
 * into an allowed one when every covered square shares the decorated location. Prefixes and
 * finalizers around each shop list rebuild mark hidden presets as listable, then restore their
 * flags. Window open, close and pick patches feed shared per-kind records of tab, page and search.
 * Frame samples these, writes them to a text file and puts them back through a retry queue, while
 * the frozen set keeps sampling and restoring from fighting each other.
 */
namespace SoDPatch
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Unity.IL2CPP;
    using HarmonyLib;
    using Il2CppSystem.Reflection;
    using TMPro;
    using UnityEngine;

    // Decorating outside the apartment, hidden decor pieces, and remembered decor list views.
    // BioScreenController.UpdateDecorEditButton hides the Decor button away from home, and
    // DecorEditButton only starts decor mode from the apartment. Patched out, decor mode may open
    // anywhere. Furniture the game refuses is allowed after all when every square it covers lies
    // in the place being decorated.
    internal static class Decor
    {
        /// <summary>
        /// Read by the button patches and the placement postfix on every call, so toggling it takes
        /// effect without re-patching.
        /// </summary>
        internal static ConfigEntry<bool> Anywhere;
        /// <summary>
        /// Checked at the start of each shop list rebuild, so a change shows the next time a list
        /// is redrawn.
        /// </summary>
        internal static ConfigEntry<bool> Restricted;
        private const string OtherShopMod = "MailOrderMayhem"; // mod guid that already lists the hidden decor
        private const char Tab = '\t';
        // The tab, page and search you used in each decor window (furnishing list, clutter items, decor type).
        private static ConfigEntry<bool> remember;
        private static readonly Dictionary<string, (int list, int page, string search)> lists = new Dictionary<string, (int, int, string)>(); // the last tab, page and search per window
        private static readonly HashSet<string> frozen = new HashSet<string>(); // windows whose view is being put back: their changes are not recorded meanwhile
        private static readonly List<MonoBehaviour> open = new List<MonoBehaviour>(); // shop-type windows (furnishings, item shop, decor type) currently open
        private static readonly Dictionary<string, (int list, int page, string search)> seen = new Dictionary<string, (int, int, string)>(); // last tab seen in each shop window
        private static readonly List<(MonoBehaviour shop, float at, int tries)> again = new List<(MonoBehaviour, float, int)>(); // until when to put each shop's tab back, how many tries spent
        /// <summary>
        /// Unscaled time before which Sample does nothing, so a view is read at most every quarter
        /// second even while the game is paused.
        /// </summary>
        private static float nextSample;
        /// <summary>
        /// Log caps: each counter grows with every message and logging stops past a fixed number,
        /// so a repeating situation cannot flood the log.
        /// </summary>
        private static int restoreLogs;
        private static int viewLogs;
        /// <summary>
        /// Lives under the BepInEx root, so it survives game reloads; one line per window kind.
        /// </summary>
        private static string ViewFile => Path.Combine(Paths.BepInExRootPath, "alnotra-patch-decorview.txt");
        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            // Bound first because the button, placement and pause patches below read it from their
            // first call.
            Anywhere = plugin.Config.Bind("Decor", "PlaceAnywhere", true,
                "Decor mode opens anywhere in the city, not only at home, and lets you place furniture where the game normally refuses it: " +
                "overlapping other furniture, without floor or ceiling, on stairwell squares. Every covered square must be inside the place you are decorating. " +
                "Opening decor mode anywhere is left to GuerrillaDesign when that mod is installed.");
            remember = plugin.Config.Bind("Decor", "RememberLastView", true,
                "Each decor list (furniture, items, decor) reopens on the tab, search and page you used last, " +
                "also after closing decor mode and after a reload. Kept in BepInEx/alnotra-patch-decorview.txt.");
            // Views are loaded before any window can open, so the first ListOpened already finds
            // the saved view.
            LoadViews();
            Restricted = plugin.Config.Bind("Decor", "RestrictedDecor", false,
                "Decor mode shops also list furniture and items the game normally hides from them. Left to MailOrderMayhem when that mod is installed.");
            Anywhere.SettingChanged += (_, _) => Plugin.Info("[DECOR] place anywhere now " + (Anywhere.Value ? "on" : "off"));
            Restricted.SettingChanged += (_, _) => Plugin.Info("[DECOR] restricted decor now " + (Restricted.Value ? "on" : "off"));
            // One try covers all patches: if any lookup or patch throws, the later ones are
            // skipped and a single warning is logged. Each target is looked up first and silently
            // skipped when the method does not exist.
            try
            {
                var m = AccessTools.Method(typeof(PlayerApartmentController), "Update");
                if (m != null)
                    h.Patch(m, postfix: new HarmonyMethod(typeof(Decor), nameof(AfterPlacementCheck)));
                // A finalizer, unlike a postfix, runs even when UpdateListDisplay throws, so the
                // flags flipped by the prefix are always turned back.
                var l = AccessTools.Method(typeof(FurnishingsController), "UpdateListDisplay");
                if (l != null)
                    h.Patch(l, prefix: new HarmonyMethod(typeof(Decor), nameof(FurnitureListBefore)),
                            finalizer: new HarmonyMethod(typeof(Decor), nameof(FurnitureListAfter)));
                var il = AccessTools.Method(typeof(ApartmentItemsController), "UpdateListDisplay");
                if (il != null)
                    h.Patch(il, prefix: new HarmonyMethod(typeof(Decor), nameof(ItemListBefore)),
                            finalizer: new HarmonyMethod(typeof(Decor), nameof(ItemListAfter)));
                var b = AccessTools.Method(typeof(BioScreenController), "UpdateDecorEditButton");
                if (b != null)
                    h.Patch(b, prefix: new HarmonyMethod(typeof(Decor), nameof(ButtonShown)));
                var e = AccessTools.Method(typeof(BioScreenController), "DecorEditButton");
                if (e != null)
                    h.Patch(e, prefix: new HarmonyMethod(typeof(Decor), nameof(ButtonPressed)));
                // Priority.First puts Picked ahead of other prefixes, so it reads the window's
                // tab, page and search before the pick and the original method act on the window.
                foreach (var (type, method) in new[]
                {
                    (typeof(FurnishingsController), "SetSelected"),
                    (typeof(ApartmentItemsController), "PlaceObject"),
                    (typeof(DecorController), "SetSelected"),
                })
                {
                    var target = AccessTools.Method(type, method);
                    if (target != null)
                        h.Patch(target, prefix: new HarmonyMethod(typeof(Decor), nameof(Picked)) { priority = Priority.First });
                }
                var p = AccessTools.Method(typeof(SessionData), "PauseGame");
                if (p != null)
                    h.Patch(p, prefix: new HarmonyMethod(typeof(Decor), nameof(PauseAsked)),
                            postfix: new HarmonyMethod(typeof(Decor), nameof(PauseDone)));
                // A decor window closing can end decor mode while another decor window is still open:
                // watch for that and reopen it.
                var dd = AccessTools.Method(typeof(DecorController), "OnDestroy");
                if (dd != null)
                    h.Patch(dd, postfix: new HarmonyMethod(typeof(Decor), nameof(OldWindowGone)));
                var de = AccessTools.Method(typeof(InteractionController), "StartDecorEdit");
                if (de != null)
                    h.Patch(de, postfix: new HarmonyMethod(typeof(Decor), nameof(DecorOpened)));
                // All three window kinds share the same open and close hooks; the handlers tell
                // the kinds apart by cast.
                foreach (var t in new[] { typeof(FurnishingsController), typeof(ApartmentItemsController), typeof(DecorController) })
                {
                    var od = AccessTools.Method(t, "OnDisable");
                    if (od != null)
                        h.Patch(od, prefix: new HarmonyMethod(typeof(Decor), nameof(ListClosing)));
                    var oe = AccessTools.Method(t, "OnEnable");
                    if (oe != null)
                        h.Patch(oe, postfix: new HarmonyMethod(typeof(Decor), nameof(ListOpened)));
                }
                Plugin.Info("[DECOR] ready, place anywhere " + (Anywhere.Value ? "on" : "off") + ", restricted decor " + (Restricted.Value ? "on" : "off"));
            }
            catch (Exception e) { Plugin.L.LogWarning("[DECOR] not patched: " + e.GetType().Name + " " + e.Message); }
        }

        internal static string OnOff(bool v) { return v ? "On" : "Off"; }

        internal static void ToggleAnywhere() { Anywhere.Value = !Anywhere.Value; }
        internal static void ToggleRestricted() { Restricted.Value = !Restricted.Value; }

        // GuerrillaDesign opens decor mode anywhere too; it is left to that mod when installed.
        private static bool? otherDesignMod;
        /// <summary>
        /// The answer is cached after the first lookup, so the plugin list is read once and the log
        /// line appears once.
        /// </summary>
        private static bool OtherDesignModLoaded()
        {
            if (otherDesignMod == null)
            {
                otherDesignMod = IL2CPPChainloader.Instance.Plugins.ContainsKey("GuerillaDesign");
                if (otherDesignMod.Value) Plugin.Info("[DECOR] GuerrillaDesign is installed, leaving decor mode anywhere to it");
            }
            return otherDesignMod.Value;
        }

        private static int openLogs;
        // The Decor button only exists in the apartment; showing and pressing follow anywhere, and the rest as the game decides.
        private static bool ButtonShown(BioScreenController __instance)
        {
            // Returning true runs the game's own method; returning false skips it after forcing
            // the button visible. Any exception falls back to the game's behaviour.
            if (!Anywhere.Value || OtherDesignModLoaded()) return true;
            try { __instance.editDecorButton.gameObject.SetActive(true); return false; }
            catch (Exception e) { Plugin.L.LogWarning("[DECOR] button " + e.Message); return true; }
        }

        private static bool ButtonPressed()
        {
            if (!Anywhere.Value || OtherDesignModLoaded()) return true;
            try
            {
                // StartDecorEdit is what the button reaches when allowed.
                InteractionController.Instance.StartDecorEdit();
                // The post-increment logs the first ten openings only.
                if (openLogs++ < 10)
                    Plugin.Info("[DECOR] decor mode opened from the location screen (anywhere is on)");
                return false;
            }
            catch (Exception e) { Plugin.L.LogWarning("[DECOR] open " + e.Message); return true; }
        }

        // The search box and the tab of each of the three shop windows, by kind.
        private static string KindOf(MonoBehaviour c) => c.GetIl2CppType().Name;
        private static TMP_InputField SearchOf(MonoBehaviour c)
            => c.TryCast<FurnishingsController>() is { } f ? f.searchInputField
            :  c.TryCast<ApartmentItemsController>() is { } i ? i.searchInputField
            :  c.TryCast<DecorController>()?.searchInputField;
        private static WindowContentController WccOf(MonoBehaviour c)
            => c.TryCast<FurnishingsController>() is { } f ? f.wcc
            :  c.TryCast<ApartmentItemsController>() is { } i ? i.wcc
            :  c.TryCast<DecorController>()?.wcc;
        /// <summary>
        /// Returns -1 for any other controller; ApplyView skips tab changes when the saved tab is
        /// negative.
        /// </summary>
        private static int TabOf(MonoBehaviour c)
            => c.TryCast<FurnishingsController>() is { } f ? (int)f.tabState
            :  c.TryCast<ApartmentItemsController>() is { } i ? (int)i.tabState
            :  c.TryCast<DecorController>() is { } d ? (int)d.decorType : -1;

        /// <summary>
        /// Includes inactive children, and only furnishings and item controllers count; a window
        /// holding just a DecorController is not treated as a decor window here.
        /// </summary>
        private static bool IsDecorWindow(InfoWindow w)
        {
            if (w == null) return false;
            return w.GetComponentInChildren<FurnishingsController>(true) != null || w.GetComponentInChildren<ApartmentItemsController>(true) != null;
        }

        // Records the window's current tab, page and search.
        private static void Keep(MonoBehaviour c)
        {
            // Nothing is recorded for a controller without a content controller, since the page
            // would be unknown.
            var wcc = WccOf(c);
            if (wcc == null) return;
            lists[KindOf(c)] = (TabOf(c), wcc.page, SearchOf(c)?.text ?? "");
        }

        private static void Picked(MonoBehaviour __instance)
        {
            if (!remember.Value) return;
            try
            {
                var kind = KindOf(__instance);
                // A kind stays frozen from this pick until Frame finishes putting its view back
                // after the window reopens, or until ListOpened finds nothing to restore. Later
                // picks in between keep the first recorded view.
                if (frozen.Contains(kind)) return;  // its tab is being put back: a page change mid way does not change the saved one
                Keep(__instance);
                frozen.Add(kind);
                // Saved right away, so a pick is remembered even if the game is quit before the
                // next sample.
                SaveViews();
                if (lists.TryGetValue(kind, out var v) && restoreLogs++ < 40)
                    Plugin.Info($"[DECOR] {kind} kept at pick: list {v.list}, page {v.page}{(v.search.Length > 0 ? $", search '{v.search}'" : "")}");
            }
            catch { }
        }

        // A closing window leaves the open list.
        private static void ListClosing(MonoBehaviour __instance)
        {
            try
            {
                // Matched by native pointer, because separate managed wrappers can stand for the
                // same controller. The loop runs backwards, so removing an entry does not skip the
                // next one.
                for (var i = open.Count - 1; i >= 0; i--)
                    if (open[i].Pointer == __instance.Pointer)
                        open.RemoveAt(i);
            }
            catch { }
        }

        // Every quarter second in decor mode, the view of each open shop window that stayed the same over two samples is kept and saved.
        private static void Sample()
        {
            if (Time.unscaledTime < nextSample) return;
            nextSample = Time.unscaledTime + 0.25f;
            var s = SessionData.Instance;
            // Outside decor mode, or while the game runs, the two-sample history is dropped, so a
            // view seen before and after decor mode cannot count as stable.
            if (s == null || !s.isDecorEdit || s.play) { seen.Clear(); return; }
            var saved = false;
            for (var i = open.Count - 1; i >= 0; i--)
            {
                var c = open[i];
                try
                {
                    // Windows that were destroyed or hidden without an OnDisable call leave the
                    // list here.
                    if (c == null || !c.gameObject.activeInHierarchy) { open.RemoveAt(i); continue; }
                    var kind = KindOf(c);
                    if (frozen.Contains(kind) || !Ready(c)) continue; // being put back or not on its list yet: the game's own tab does not count
                    var retried = false;
                    // A window still in the put-back queue shows a view that is being changed, so
                    // it is not sampled yet.
                    foreach (var (shop, _, _) in again) if (shop.Pointer == c.Pointer) { retried = true; break; }
                    if (retried) continue;
                    var wcc = WccOf(c);
                    if (wcc == null) continue;
                    var v = (list: TabOf(c), page: wcc.page, search: SearchOf(c)?.text ?? "");
                    // A view is kept only when two samples a quarter second apart agree and it
                    // differs from the stored one. Example: tab 2 page 3 seen at 0.0 s and again
                    // at 0.25 s is stored; a tab passed through for one sample is not.
                    if (seen.TryGetValue(kind, out var p) && p == v && !(lists.TryGetValue(kind, out var l) && l == v))
                    {
                        lists[kind] = v;
                        saved = true;
                        if (viewLogs++ < 60)
                            Plugin.Info($"[DECOR] {kind} view kept: list {v.list}, page {v.page}{(v.search.Length > 0 ? $", search '{v.search}'" : "")}");
                    }
                    // Updated on every pass, so a view must persist across consecutive samples
                    // before it is stored.
                    seen[kind] = v;
                }
                catch { open.RemoveAt(i); }
            }
            // At most one file write per sample, however many windows changed.
            if (saved) SaveViews();
        }

        private static void SaveViews()
        {
            try
            {
                var lines = new List<string>();
                foreach (var kv in lists)
                    lines.Add(kv.Key + Tab + kv.Value.list + Tab + kv.Value.page + Tab + kv.Value.search.Replace(Tab, ' ').Replace('\n', ' ').Replace('\r', ' '));
                File.WriteAllLines(ViewFile, lines);
            }
            catch (Exception e) { if (viewLogs++ < 60) Plugin.L.LogWarning("[DECOR] save view " + e.Message); }
        }

        private static void LoadViews()
        {
            try
            {
                if (!File.Exists(ViewFile)) return;
                foreach (var line in File.ReadAllLines(ViewFile))
                {
                    var f = line.Split(Tab);
                    // Lines with fewer than three fields or non-numeric tab or page are skipped. A
                    // missing fourth field loads as an empty search.
                    if (f.Length >= 3 && int.TryParse(f[1], out var tab) && int.TryParse(f[2], out var page))
                        lists[f[0]] = (tab, page, f.Length > 3 ? f[3] : "");
                }
                Plugin.Info($"[DECOR] {lists.Count} decor list views kept from last time");
            }
            catch (Exception e) { Plugin.L.LogWarning("[DECOR] read view " + e.Message); }
        }

        /// <summary>
        /// Returns true only when the window already shows the saved view, which tells Frame the
        /// view has settled.
        /// </summary>
        private static bool ApplyView(MonoBehaviour c)
        {
            if (!lists.TryGetValue(KindOf(c), out var v)) return false;
            var f = c.TryCast<FurnishingsController>();
            var i = c.TryCast<ApartmentItemsController>();
            var changed = false;
            var d = c.TryCast<DecorController>();
            // The tab goes first because switching tabs rebuilds the list; the search follows, and
            // the page is set last.
            if (v.list >= 0 && v.list != TabOf(c))
            {
                if (f != null) f.SetTabState(v.list);
                if (i != null) i.SetTabState(v.list);
                if (d != null) d.SetDecorType(v.list);
                changed = true;
            }
            var search = SearchOf(c);
            if (search != null && v.search.Length > 0 && search.text != v.search) { search.text = v.search; changed = true; } // their own change listeners rebuild the list
            var wcc = WccOf(c);
            // A saved page of 0 or less is left to the game. If a tab or search rebuild later
            // moves the page, the next try finds a change and sets it again.
            if (wcc != null && v.page > 0 && v.page != wcc.page) { wcc.SetPage(v.page, true); changed = true; }
            if (changed && viewLogs++ < 60)
                Plugin.Info($"[DECOR] {KindOf(c)} put back on list {v.list}, page {v.page}{(v.search.Length > 0 ? $", search '{v.search}'" : "")}");
            return !changed; // nothing more to put back once its view is already the saved one
        }

        // An opened window is watched, and a saved view is queued to be put back into it.
        private static void ListOpened(MonoBehaviour __instance)
        {
            if (!remember.Value) return;
            try
            {
                var kind = KindOf(__instance);
                var alreadyOpen = false;
                foreach (var o in open) if (o.Pointer == __instance.Pointer) { alreadyOpen = true; break; }
                // A window re-enabled without an intervening close is not added twice.
                if (!alreadyOpen) open.Add(__instance); // dead entries are dropped when sampled or when their window closes
                // Any sample taken before this opening must not pair with the next one, which
                // would store the view the game opened on.
                seen.Remove(kind);
                // Reads as: no saved view, or a saved view equal to tab 0 or less, page 1 or less
                // and no search. Such a view matches what the game opens on, so nothing is queued.
                if (!lists.TryGetValue(kind, out var r) || r.list <= 0 && r.page <= 1 && r.search.Length == 0)
                {
                    frozen.Remove(kind); // nothing saved (or back to the game's own): the window is left entirely alone
                    return;
                }
                // Any earlier queue entry for this window is replaced. The new one is due at once,
                // and its try counter starts at zero.
                for (var j = again.Count - 1; j >= 0; j--)
                    if (again[j].shop.Pointer == __instance.Pointer) again.RemoveAt(j);
                again.Add((__instance, Time.unscaledTime, 0));
            }
            catch (Exception e) { if (viewLogs++ < 30) Plugin.L.LogWarning("[DECOR] restore " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// A controller that is none of the three kinds counts as ready.
        /// </summary>
        private static bool Ready(MonoBehaviour c)
            => c.TryCast<FurnishingsController>() is { } f ? f.isSetup
            :  c.TryCast<ApartmentItemsController>() is { } i ? i.isSetup
            :  c.TryCast<DecorController>() is not { } d || d.isSetup;

        // A pause wanted while the game is running is being refused: watch PauseGame and say.
        private static bool wasPlaying;
        /// <summary>
        /// Captured before PauseGame runs, so the postfix can compare the state before and after.
        /// </summary>
        private static void PauseAsked(SessionData __instance) { wasPlaying = __instance != null && __instance.play; }
        private static int refusals;
        private static void PauseDone(SessionData __instance, bool delayOverride)
        {
            try
            {
                // Only a call that started unpaused and ended still unpaused, without
                // delayOverride, counts as refused.
                if (!wasPlaying || __instance == null || !__instance.play || delayOverride) return;
                if (refusals++ < 30) Plugin.Info($"[PAUSE] the game refused a pause (just unpaused, delay {__instance.pauseUnpauseDelay}), decor mode {__instance.isDecorEdit}");
            }
            catch { }
        }

        private static int reasserts;
        // Decor mode should keep the game paused: pause it again when it runs.
        // An old decor window closing can end a decor mode another has opened: reopen.
        private static void HoldPause(string why)
        {
            var s = SessionData.Instance;
            // Acts only while decor mode is on and the game is running; otherwise it does nothing.
            if (s == null || !s.isDecorEdit || !s.play) return;
            s.PauseGame(true, true, false);
            if (reasserts++ < 30) Plugin.Info($"[DECOR] decor mode was on but the game ran ({why}): paused it, now paused {!s.play}");
        }

        private static void Reopen()
        {
            var s = SessionData.Instance;
            // Clearing the delay lets the pause in HoldPause take effect right after decor mode
            // has just ended.
            if (s != null) s.pauseUnpauseDelay = 0;  // the time just after closing decor mode refuses the pause (SessionData.PauseGame)
            InteractionController.Instance?.StartDecorEdit();
            HoldPause("reopen");
        }

        private static void OldWindowGone(DecorController __instance)
        {
            try
            {
                var s = SessionData.Instance;
                // Acts only when decor mode has ended while another decor window is still shown.
                if (s == null || s.isDecorEdit || !OtherDecorShown(__instance)) return;
                if (reasserts++ < 30) Plugin.Info("[DECOR] an old decor window closing ended the new decor mode: opened it again");
                Reopen();
            }
            catch (Exception e) { if (reasserts++ < 30) Plugin.L.LogWarning("[DECOR] reopen " + e.GetType().Name + " " + e.Message); }
        }

        // The open windows, copied into a list.
        private static List<InfoWindow> OpenWindows()
        {
            var r = new List<InfoWindow>();
            var il2 = InterfaceController.Instance?.activeWindows;
            // The game's list is copied into a managed list, skipping nulls, so callers can
            // iterate it with foreach.
            for (var i = 0; il2 != null && i < il2.Count; i++)
                if (il2[i] != null)
                    r.Add(il2[i]);
            return r;
        }

        // Whether a decor window other than the one holding this controller is open.
        private static bool OtherDecorShown(DecorController closing)
        {
            // Searches parents including inactive ones. Without an owning window, nothing can be
            // compared, so the answer is false.
            var mine = closing != null ? closing.GetComponentInParent<InfoWindow>(true) : null;
            if (mine == null) return false;
            foreach (var w in OpenWindows())
                if (w != null && w.Pointer != mine.Pointer && w.gameObject.activeInHierarchy && IsDecorWindow(w)) return true;
            return false;
        }

        // Two checks of the windows and the game state after decor mode opens, at half a second and at two seconds.
        private static float checkFrom = -1f;
        private static int checks;

        /// <summary>
        /// Restarts the two timed checks each time decor mode starts.
        /// </summary>
        private static void DecorOpened() { checkFrom = Time.unscaledTime; checks = 0; }

        internal static void Frame()
        {
            if (remember.Value) Sample();
            // Putting a tab back into a freshly filled window: retried until it is taken or settled.
            for (var i = again.Count - 1; i >= 0; i--)
            {
                var (c, at, n) = again[i];
                // Entries added by ListOpened are due at once, but a window opened this frame is
                // usually not ready yet; Ready and the retry cover that.
                if (Time.unscaledTime < at) continue;  // not before, the list is rebuilt only after the window is opened
                again.RemoveAt(i);
                try
                {
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    var kind = KindOf(c);
                    var settled = Ready(c) && ApplyView(c);
                    // A try settles when the window is ready and already shows the saved view. The
                    // high byte counts consecutive settled tries and resets to 0 on any unsettled
                    // one; the low byte counts all tries. Example: a change (n=0x001), settled
                    // (0x102), settled (0x200 reached) ends after three tries.
                    var outcomes = settled ? (n & 0xFF00) + 0x100 : 0; // settled runs in the high byte, tries in the low byte
                    var tries = (n & 0xFF) + 1;
                    // It ends after two settled tries in a row or after 15 tries, about 1.5 s at
                    // 0.1 s spacing. Either way the kind is unfrozen, so sampling resumes.
                    if (outcomes >= 512 || tries >= 15) { frozen.Remove(kind); if (tries >= 15 && !settled && viewLogs++ < 60) Plugin.Info($"[DECOR] {kind} view could not be put back (set up {Ready(c)})"); }
                    else again.Add((c, Time.unscaledTime + 0.1f, outcomes | tries));
                }
                catch (Exception e) { if (viewLogs++ < 60) Plugin.L.LogWarning("[DECOR] put back " + e.GetType().Name + " " + e.Message); }
            }

            if (checkFrom < 0) return;
            var t = Time.unscaledTime - checkFrom;
            // The first check waits for 0.5 s after opening, the second for 2 s; && binds tighter
            // than ||.
            if (checks == 0 && t < 0.5f || checks == 1 && t < 2f) return;
            checks++;
            if (checks >= 2) checkFrom = -1f;
            try
            {
                var any = false;
                foreach (var w in OpenWindows())
                    if (w != null && w.gameObject.activeInHierarchy && IsDecorWindow(w)) { any = true; break; }
                var s = SessionData.Instance;
                // Decor mode is reopened only on the first check; on the second, or whenever decor
                // mode is still on, the pause is only held.
                if (any && s != null && !s.isDecorEdit && checks == 1)
                {
                    if (reasserts++ < 30) Plugin.Info("[DECOR] decor window open but decor mode ended: opened it again");
                    Reopen();
                }
                else if (any)
                    HoldPause("check");
                if (restoreLogs++ < 40)
                    Plugin.Info($"[DECOR] {t:0.0} s after opening: window shown {any}, decor mode {s != null && s.isDecorEdit}, paused {s != null && !s.play}, room {Player.Instance?.currentRoom?.name}");
            }
            catch (Exception e) { checkFrom = -1f; if (restoreLogs++ < 40) Plugin.L.LogWarning("[DECOR] check " + e.GetType().Name + " " + e.Message); }
        }

        // Frames allowed and refused; the log skips repeated lines.
        private static int allowed, refusedOutside;
        /// <summary>
        /// The last logged line, so Note can skip repeats; counts still grow every frame.
        /// </summary>
        private static string lastLogged = "";

        // The game said no: allowed after all when every square the piece covers lies in the place being decorated.
        private static void AfterPlacementCheck(PlayerApartmentController __instance)
        {
            // A postfix on Update: it runs after the game has judged the placement this frame and
            // can only overturn a refusal.
            if (!Anywhere.Value) return;
            try
            {
                var p = __instance;
                if (p == null || !p.furniturePlacementMode || p.isPlacementValid) return;
                var placement = p.furnPlacement;
                var node = p.placementNode;
                var place = p.furnPlacementRoom;
                // Any missing piece of placement state leaves the game's refusal in place.
                if (placement == null || node == null || place == null || placement.preset == null) return;
                var classes = placement.preset.classes;
                if (classes == null || classes.Count == 0 || classes[0] == null) return;
                var location = place.gameLocation;
                var nodeMap = PathFinder.Instance?.nodeMap;
                var toolbox = Toolbox.Instance;
                if (location == null || nodeMap == null || toolbox == null) return;
                // The footprint is the first class's object size. A 2 by 3 piece gives six
                // squares, each offset rotated by the placement angle and rounded onto the grid.
                var size = classes[0].objectSize;
                var covered = new List<NewNode>();
                for (var x = 0; x < size.x; x++)
                    for (var y = 0; y < size.y; y++)
                    {
                        var offset = toolbox.RotateVector2CW(new Vector2(x, y), placement.angle);
                        // Every covered square stays on the anchor node's floor level (z).
                        var coord = new Vector3(node.nodeCoord.x + Mathf.RoundToInt(offset.x), node.nodeCoord.y + Mathf.RoundToInt(offset.y), node.nodeCoord.z);
                        // Locations are compared by native pointer, so two wrappers of the same
                        // location match. The first square that is missing or belongs elsewhere
                        // ends the check with the game's refusal intact.
                        if (!nodeMap.TryGetValue(coord, out var square) || square == null || square.gameLocation == null || square.gameLocation.Pointer != location.Pointer)
                        {
                            Note(placement.preset.name + " still refused: a covered square is outside " + location.name, ref refusedOutside);
                            return;
                        }
                        covered.Add(square);
                    }
                var covers = new Il2CppSystem.Collections.Generic.List<NewNode>();
                foreach (var square in covered)
                    covers.Add(square);
                // The covered squares are set before the placement is marked valid, so a placement
                // accepted this way carries the squares that were checked.
                placement.coversNodes = covers;
                p.isPlacementValid = true;
                Tint(p);
                Note($"{placement.preset.name} allowed at {node.nodeCoord} in {location.name} ({covered.Count} squares)", ref allowed);
            }
            catch (Exception e)
            {
                Note("check failed: " + e.GetType().Name + " " + e.Message, ref refusedOutside);
            }
        }

        // The held piece shows the valid colour.
        private static void Tint(PlayerApartmentController c)
        {
            var mats = c.cloneMaterials;
            if (mats == null) return;
            var color = c.placementValidLerpColour;
            for (var i = 0; i < mats.Count; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                // Both property spellings are set when present, so each material takes the valid
                // colour whichever name its shader uses.
                if (m.HasProperty("_EmissionColour")) m.SetColor("_EmissionColour", color);
                if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", color);
            }
        }

        private static void Note(string text, ref int counter)
        {
            // Counts every call, including repeats that are not logged, so the totals in each line
            // cover all frames.
            counter++;
            // Note is called once per frame while a piece is held, so identical consecutive lines
            // are dropped.
            if (text == lastLogged) return;
            lastLogged = text;
            Plugin.Info($"[DECOR] {text} (allowed {allowed}, refused {refusedOutside} frames so far)");
        }

        private static bool? otherShopMod;
        private static bool OtherShopModLoaded()
        {
            if (otherShopMod == null)
            {
                otherShopMod = IL2CPPChainloader.Instance.Plugins.ContainsKey(OtherShopMod);
                if (otherShopMod.Value) Plugin.Info($"[DECOR] {OtherShopMod} is installed, leaving the hidden shop items to it");
            }
            return otherShopMod.Value;
        }

        private static readonly List<FurniturePreset> furnFlipped = [];
        static void FurnitureListBefore()
        {
            // Cleared even when the feature is off, so FurnitureListAfter never restores flags
            // from an earlier list build.
            furnFlipped.Clear();
            if (!Restricted.Value || OtherShopModLoaded()) return;
            try
            {
                var all = Toolbox.Instance?.allFurniture;
                for (var i = 0; all != null && i < all.Count; i++)
                {
                    var p = all[i];
                    // Only pieces not already purchasable are flipped and recorded, so the
                    // finalizer restores exactly those.
                    if (p == null || p.purchasable) continue;
                    p.purchasable = true;
                    furnFlipped.Add(p);
                }
                // Logged only when the count changes; lastFurn starts at -1, so the first build
                // always logs.
                if (furnFlipped.Count != lastFurn)
                {
                    lastFurn = furnFlipped.Count;
                    Plugin.Info($"[DECOR] furniture shop: {lastFurn} hidden pieces listed");
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[DECOR] furniture list: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// Runs as the finalizer of the list build and sets each flipped piece back to not
        /// purchasable, so the change lasts only while the list is built.
        /// </summary>
        static void FurnitureListAfter()
        {
            foreach (var p in furnFlipped)
            {
                try { if (p != null) p.purchasable = false; }
                catch { }
            }
            furnFlipped.Clear();
        }

        private static readonly List<InteractablePreset> shopFlipped = [], spawnFlipped = [];
        static void ItemListBefore()
        {
            // Both lists are cleared up front, so the finalizer resets only flags flipped in this
            // build.
            shopFlipped.Clear();
            spawnFlipped.Clear();
            if (!Restricted.Value || OtherShopModLoaded()) return;
            try
            {
                var all = Toolbox.Instance?.objectPresetDictionary;
                if (all == null) return;
                // Each preset can be flipped on two flags independently, and each flag is recorded
                // in its own list so it alone is reverted.
                foreach (var kv in all)
                {
                    var p = kv.Value;
                    if (p == null || p.prefab == null) continue; // no prefab, nothing to place
                    if (!p.allowInApartmentShop)
                    {
                        p.allowInApartmentShop = true;
                        shopFlipped.Add(p);
                    }
                    if (!p.spawnable && !p.allowInApartmentStorage) // items never put in storage are made spawnable too while the list is built
                    {
                        p.spawnable = true;
                        spawnFlipped.Add(p);
                    }
                }
                if (shopFlipped.Count != lastItems)
                {
                    lastItems = shopFlipped.Count;
                    Plugin.Info($"[DECOR] item shop: {lastItems} hidden items listed ({spawnFlipped.Count} of them not normally spawnable)");
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[DECOR] item list: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// Reverts the two flags separately, so a preset flipped on only one of them keeps the
        /// other as it was. Each reset is guarded, so one failing preset does not stop the rest.
        /// </summary>
        static void ItemListAfter()
        {
            foreach (var p in shopFlipped)
            {
                try { if (p != null) p.allowInApartmentShop = false; }
                catch { }
            }
            foreach (var p in spawnFlipped)
            {
                try { if (p != null) p.spawnable = false; }
                catch { }
            }
            shopFlipped.Clear();
            spawnFlipped.Clear();
        }
        /// <summary>
        /// Both start at -1, so the first list build of each kind always logs its count.
        /// </summary>
        private static int lastFurn = -1, lastItems = -1;
    }
}
