/*
 * Keeps the case board from zooming, dragging or scrolling while the pointer sits over an open
 * shop window, and leaves every other window and scroll area alone. Apply reads a config switch
 * that is off by default, and only when it is on does it patch ZoomContent.LateUpdate with a
 * prefix and finalizer and three ScrollRect pointer handlers with a prefix. For the zoom,
 * ZoomBefore clears the board's isOver flag for one LateUpdate and ZoomAfter restores it, with
 * held and heldMO carrying state between the pair. For drags and scrolls, ScrollBefore returns
 * false so the original handler is skipped. Both paths ask WindowAt, which raycasts the UI and
 * accepts a hit only inside an InfoWindow that holds a BuyInterfaceController.
 */
using System;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes;

namespace SoDPatch {
    /// The case board does not care about windows. Hover over an open store window and the map keeps
    /// zooming and dragging because its own viewport zone sits underneath the window. Here the zoom
    /// keeps its place and the drags and turns of the board are ignored while the pointer is over an
    /// open window. Only shop windows count; other windows are left as they are.
    internal static class BoardGuard {
        /// <summary>
        /// Nothing is patched when the switch is off. A target that cannot be found is logged and
        /// skipped, so the other patches still attach.
        /// </summary>
        internal static void Apply(Harmony h, BasePlugin plugin) {
            bool enabled = plugin.Config.Bind("Windows", "BoardStillUnderWindows", false,
                "The case board does not zoom or move while the pointer is over an open window, such as a shop.").Value;
            if (!enabled) return;

            // The fourth argument makes ZoomAfter a finalizer, so it runs even when LateUpdate
            // throws and the board's flag is not left cleared.
            MethodInfo zoom = AccessTools.Method(typeof(ZoomContent), "LateUpdate");
            if (zoom != null)
                h.Patch(zoom,
                    new HarmonyMethod(typeof(BoardGuard), nameof(ZoomBefore)), null, null,
                    new HarmonyMethod(typeof(BoardGuard), nameof(ZoomAfter)));
            else Plugin.L.LogWarning("[BOARDGUARD] zoom update not found");

            foreach (string m in new[] { "OnBeginDrag", "OnDrag", "OnScroll" }) {
                MethodInfo handler = AccessTools.Method(typeof(ScrollRect), m);
                if (handler == null) { Plugin.L.LogWarning($"[BOARDGUARD] {m} not found"); continue; }
                // Every ScrollRect in the game gets this prefix, and ScrollBefore narrows it down
                // to the board.
                h.Patch(handler, new HarmonyMethod(typeof(BoardGuard), nameof(ScrollBefore)));
            }
            Plugin.Info("[BOARDGUARD] case board kept still under windows");
        }

        // which part of our UI is the board: the mouse over that ZoomContent writes next frame
        static ViewportMouseOver BoardMO() {
            // Any failure reaching the controller reads as no board, which turns both guards off
            // for that call.
            try { return CasePanelController.Instance?.caseboardMO; } catch { return null; }
        }

        /// <summary>
        /// Matches by native pointer in two ways: the ScrollRect held by the board's ZoomContent,
        /// or else a ZoomContent on or below this ScrollRect whose mouse-over is the board's. Each
        /// test has its own try, so a failure in the first still lets the second decide.
        /// </summary>
        static bool IsBoardScroll(ScrollRect sr) {
            ViewportMouseOver board = BoardMO();
            if (board == null || sr == null) return false;
            try {
                ZoomContent z = board.GetComponentInParent<ZoomContent>();
                if (z != null && z.scroll != null && z.scroll.Pointer == sr.Pointer) return true;
            } catch { }
            try {
                ZoomContent z = sr.GetComponent<ZoomContent>() ?? sr.GetComponentInChildren<ZoomContent>();
                return z != null && z.viewportMouseOver != null && z.viewportMouseOver.Pointer == board.Pointer;
            } catch { return false; }
        }

        /// <summary>
        /// Returns null when there is no event system or input module, and both callers then let
        /// the board act normally.
        /// </summary>
        static Vector2? Pointer() {
            try {
                BaseInput i = EventSystem.current?.currentInputModule?.input;
                if (i != null) return i.mousePosition;
            } catch { }
            return null;
        }

        // the topmost UI element on or under the pointer, only when it is inside an open shop window
        static string WindowAt(Vector2 pos) {
            EventSystem es = EventSystem.current;
            if (es == null) return null;
            PointerEventData click = new PointerEventData(es) { position = pos };
            var hits = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
            es.RaycastAll(click, hits);
            if (hits.Count == 0) return null;
            // RaycastAll sorts its results, so the first hit is the topmost UI element under pos.
            GameObject top = hits[0].gameObject;
            if (top == null) return null;

            InfoWindow w = top.GetComponentInParent<InfoWindow>();
            if (w == null) return null;
            if (w.GetComponentInChildren<BuyInterfaceController>() == null) return null; // a store window, not casework

            // When two windows overlap the pointer hits whatever was opened last, and that can be the
            // lower one. Count out the hit only when the window actually under the mouse is something
            // else and the pointer sits over that.
            try {
                RectTransform hit = top.GetComponent<RectTransform>();
                RectTransform mine = w.rect;
                if (hit != null && mine != null) {
                    hit.GetWorldCorners(hc);
                    mine.GetWorldCorners(wc);
                    // The tolerance is 5% of the window's width plus one unit. For a 400-wide
                    // window, a hit may stick out 21 units on any side and still count as part of
                    // it.
                    float edge = Mathf.Abs(wc[2].x - wc[0].x) * 0.05f + 1f;
                    // Corners 0 and 2 are bottom-left and top-right, so Min and Max give each box
                    // whatever its orientation.
                    if (hc[0].x < Mathf.Min(wc[0].x, wc[2].x) - edge || hc[2].x > Mathf.Max(wc[0].x, wc[2].x) + edge ||
                        Mathf.Min(hc[0].y, hc[2].y) < Mathf.Min(wc[0].y, wc[2].y) - edge ||
                        Mathf.Max(hc[0].y, hc[2].y) > Mathf.Max(wc[0].y, wc[2].y) + edge) return null;
                }
            } catch { }
            // If the box test throws, control falls through to here and the hit is kept.
            return w.name;
        }
        /// <summary>
        /// Scratch corner buffers, shared by every call so that no array is allocated per frame.
        /// Native arrays, as GetWorldCorners fills the array it is given: a managed Vector3[]
        /// would be copied on the way in and stay all zero.
        /// </summary>
        static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> hc = new(4);
        static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> wc = new(4);

        /// <summary>
        /// Shared log cap for the whole class: info lines stop after 40 and warnings after 12, and
        /// both paths count against the same total.
        /// </summary>
        static int logs;
        /// <summary>
        /// held and heldMO pass state from ZoomBefore to ZoomAfter within one LateUpdate. lastWin
        /// only suppresses repeat log lines for the same window.
        /// </summary>
        static bool held;
        static string lastWin;
        static ViewportMouseOver heldMO;

        /// ZoomContent.LateUpdate runs its zoom from the frame before it. Hide the board's mouse-over
        /// for the whole of it while a window is under the mouse and the board holds its value.
        static void ZoomBefore(ZoomContent __instance) {
            // Reset first, so a true left over from an earlier frame never makes ZoomAfter restore
            // a flag that this call did not clear.
            held = false;
            try {
                ViewportMouseOver m = __instance?.viewportMouseOver;
                ViewportMouseOver board = BoardMO();
                // Acts only on the board's own ZoomContent, and only while its mouse-over reports
                // over. Otherwise there is nothing to hide or restore.
                if (m == null || board == null || m.Pointer != board.Pointer || !m.isOver) return;

                Vector2? pos = Pointer();
                if (pos == null) return;
                string win = WindowAt(pos.Value);
                if (win == null) { lastWin = null; return; }

                // Clearing isOver is what makes LateUpdate skip the zoom. held is set after this
                // line, so ZoomAfter restores exactly what was changed.
                m.isOver = false;
                held = true;
                heldMO = m;
                if (win != lastWin && logs++ < 40) Plugin.Info($"[BOARDGUARD] board zoom held under shop window '{win}'");
                lastWin = win;
            } catch (Exception e) {
                if (logs++ < 12) Plugin.L.LogWarning($"[BOARDGUARD] {e.Message}");
            }
        }

        /// Puts the board's mouse-over back after the zoom, whatever happened; an exception is passed on.
        static Exception ZoomAfter(Exception __exception) {
            if (held) {
                held = false;
                try { if (heldMO != null) heldMO.isOver = true; } catch { }
                heldMO = null;
            }
            return __exception;
        }

        /// A drag of the map. The normal ScrollRect methods treat the board's own ScrollRect the way
        /// any other and scroll the map the moment the window sits under the mouse. Return false and
        /// the intelligence screen and tabs keep scrolling, only the board stays put.
        static bool ScrollBefore(ScrollRect __instance, PointerEventData __0) {
            try {
                // Events with no data and scroll areas that are not the board always go through to
                // the original handler.
                if (__0 == null || !IsBoardScroll(__instance)) return true;
                string win = WindowAt(__0.position);
                if (win == null) return true;
                if (logs++ < 40) Plugin.Info($"[BOARDGUARD] board drag or scroll ignored under window '{win}'");
                return false;
            } catch (Exception e) {
                if (logs++ < 12) Plugin.L.LogWarning($"[BOARDGUARD] {e.Message}");
                // On any error the original handler runs, so a fault here never freezes scrolling.
                return true;
            }
        }
    }
}
