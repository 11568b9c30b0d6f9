/*
 * Adds one extra button to the game's Settings screen and builds two menu pages of its own when it
 * is pressed: a list of mods and a page of one mod's settings. Once a frame, Frame either places
 * the button on a menu controller it has not seen yet or drives the open page. It does that by
 * stepping the menu motion, filling the hint text, reading sideways input, key capture and text
 * boxes, and keeping the Up/Down links. Pages are cloned from the game's graphics window and
 * registered as extra menu components under spare ids. Clicks on our buttons are routed through
 * the clicks table by a Harmony prefix on the game's button handler. All of this state is static
 * and is dropped by Forget whenever a new menu controller appears.
 */
namespace SoDPatch;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// A Mod Settings button on the Settings screen (title screen and pause menu), which
/// opens pages listing every mod's settings so they can be changed in game. Stays off
/// when CatCar Lib is loaded, which has its own Mods page.
/// </summary>
internal static class ModSettingsMenu
{
    /// <summary>
    /// Component numbers looked up with Find. The first is the screen that gets the button and that
    /// the list returns to; the second is the window every page is cloned from and whose rows set
    /// the page width.
    /// </summary>
    private const int SettingsScreen = 2, WindowScreen = 9;

    /// <summary>
    /// Bound in Apply; read only there, so changing it takes effect on the next start.
    /// </summary>
    private static ConfigEntry<bool> enabled = null;
    /// <summary>
    /// Once set, Frame, OnOurPage and Click do nothing. Apply and Frame set it and nothing clears
    /// it.
    /// </summary>
    private static bool off;
    /// <summary>
    /// Set when the other loader has already been reported, so Frame does not log it a second time.
    /// </summary>
    private static bool offLogged;

    /// <summary>
    /// One of our menu pages: its cloned window, the menu component registered for it, and the rows
    /// laid out in its body.
    /// </summary>
    private sealed class Page
    {
        public GameObject Root;
        public MainMenuController.MenuComponent Comp;
        public RectTransform Body, Viewport;
        public ScrollRect Scroll;
        public ButtonController Back;
        /// <summary>
        /// Id is the component number this page is shown under; ReturnTo is written to the
        /// controller's previousComponent when the page is shown.
        /// </summary>
        public int Id, ReturnTo;
        public float Width;
        /// <summary>
        /// Running top offset for the next row or label, growing downward from 12; Finish sizes the
        /// body from it.
        /// </summary>
        public float Y;
        /// <summary>
        /// Buttons in Up/Down order, rebuilt by Finish: every row button from top to bottom, then
        /// Back.
        /// </summary>
        public readonly List<ButtonController> Order = new();
        /// <summary>
        /// Every row and label in build order. Labels have null button, mod and entry; hub rows
        /// have a mod and no entry; detail rows have both.
        /// </summary>
        public readonly List<(GameObject root, ButtonController button, ModCfg.Mod mod,
            ConfigEntryBase entry)> Rows = new();
    }

    /// <summary>
    /// Pointer of the menu controller that already has the button; a different controller means the
    /// button must be added again.
    /// </summary>
    private static nint builtFor;
    /// <summary>
    /// Time a new controller was first seen, or -1 while no wait is running.
    /// </summary>
    private static float seenAt = -1f;
    /// <summary>
    /// Next id to try for a page component; FreeId skips any id the controller already uses.
    /// </summary>
    private static int nextId = 61000;

    /// <summary>
    /// The list page and the page of the open mod; either is null until built and after Forget.
    /// </summary>
    private static Page hub, detail;
    /// <summary>
    /// Mod list read when the list opens; lastModIndex is an index into it.
    /// </summary>
    private static List<ModCfg.Mod> mods = new();
    private static ModCfg.Mod openMod;
    /// <summary>
    /// Position of the last opened mod in mods, so Back returns the highlight to that mod's row.
    /// </summary>
    private static int lastModIndex;
    /// <summary>
    /// Row width, measured from the graphics window in AddEntry; 900 is used only before that.
    /// </summary>
    private static float modelWidth = 900f;
    /// <summary>
    /// Settings button cloned for every row, and graphics window label cloned for every label; both
    /// are set by AddEntry and cleared by Forget.
    /// </summary>
    private static ButtonController modelButton;
    private static TextMeshProUGUI modelLabel;

    // Click actions of our own buttons, by their pointer.
    private static readonly Dictionary<nint, Action> clicks = new();

    /// <summary>
    /// Called once at load. When the setting is off or the other loader is found, it returns before
    /// any patch or the pump is added, so nothing of this class runs later.
    /// </summary>
    internal static void Apply(Harmony h, BasePlugin p)
    {
        enabled = p.Config.Bind("Menus", "ModSettings", true,
            "Adds a Mod Settings button to the Settings screen (title screen and pause menu) " +
            "to change every mod's settings in game. Turns itself off when CatCar Lib (the Steam " +
            "Workshop loader) is loaded, which has its own Mods page.");
        if (!enabled.Value)
        {
            Plugin.Info("[MODSET] off in the settings");
            off = true;
            return;
        }
        // Checked here and again in Frame, since the other loader may register after this plugin.
        if (CatCar())
        {
            off = true;
            offLogged = true;
            Plugin.Info("[MODSET] CatCar Lib is loaded and has its own Mods page: Mod Settings stays off");
            return;
        }

        // Three prefixes: button clicks go to Click, the menu's back action to Previous, and the
        // input controller's Update to Input.
        h.Patch(AccessTools.Method(typeof(ButtonController), nameof(ButtonController.OnPointerClick)),
            prefix: new HarmonyMethod(typeof(ModSettingsHooks), nameof(ModSettingsHooks.Click)));
        h.Patch(AccessTools.Method(typeof(MainMenuController), nameof(MainMenuController.PreviousMenu)),
            prefix: new HarmonyMethod(typeof(ModSettingsHooks), nameof(ModSettingsHooks.Previous)));
        h.Patch(AccessTools.Method(typeof(InputController), "Update"),
            prefix: new HarmonyMethod(typeof(ModSettingsHooks), nameof(ModSettingsHooks.Input)));
        // The pump component is what calls Frame every frame.
        p.AddComponent<ModSettingsPump>();
        Plugin.Info("[MODSET] on");
    }

    /// <summary>
    /// CatCar Lib counts as loaded if it is in the chainloader's plugin list, or if the
    /// BepInEx or game folder lies inside a catcarlib folder.
    /// </summary>
    private static bool CatCar()
    {
        // Each check has its own try, so a failing plugin lookup still falls through to the folder
        // check.
        try
        {
            if (IL2CPPChainloader.Instance.Plugins.ContainsKey(CatCarGuid)) return true;
        }
        catch
        {
        }
        try
        {
            // Both roots are joined with '|' so one Contains covers both; backslashes become
            // slashes and the text is lowercased so a Windows path with any casing matches the
            // folder name.
            var paths = (Paths.BepInExRootPath + "|" + Paths.GameRootPath)
                .Replace('\\', '/').ToLowerInvariant();
            return paths.Contains("/catcarlib/");
        }
        catch { return false; }
    }
    private const string CatCarGuid = "catcar.lib";

    /// <summary>
    /// Once a frame. On a new menu controller the button is added after it has been
    /// there for two seconds; otherwise our open page is kept up to date.
    /// </summary>
    internal static void Frame()
    {
        // Nothing below runs once off is set, including when the other loader is found during the
        // wait.
        if (off) return;

        MainMenuController mm;
        try { mm = MainMenuController.Instance; } catch { return; }
        if (mm == null || mm.components == null) return;

        // A controller pointer different from builtFor means a new menu (first start, or a scene
        // change) whose button is not there yet.
        if (mm.Pointer != builtFor)
        {
            // Wait a moment before building, and ask about CatCar Lib again then.
            if (seenAt < 0f) { seenAt = Time.unscaledTime; return; }
            // Example: the new controller is first seen at 10.0 s; frames up to 12.0 s return
            // here, and the next one builds, resetting seenAt for the next controller.
            if (Time.unscaledTime - seenAt < 2f) return;
            seenAt = -1f;

            if (CatCar())
            {
                off = true;
                if (!offLogged)
                {
                    offLogged = true;
                    Plugin.Info("[MODSET] CatCar Lib is loaded and has its own Mods page: Mod Settings stays off");
                }
                return;
            }

            // Old pages and click entries belonged to the previous controller, so they are dropped
            // before building for the new one.
            Forget();
            builtFor = mm.Pointer;
            try { AddEntry(mm); }
            catch (Exception e) { Plugin.L.LogWarning("[MODSET] could not add the button: " + e); }
            return;
        }

        // Runs on every frame after building, even when none of our pages is current, since it
        // only acts within 1.5 s of a page change.
        Motion(mm);

        var current = Current(mm);
        if (current == null)
        {
            // Leaving our pages in the middle of a capture ends it, so Binding stops blocking
            // input.
            if (capturing != null) EndCapture();
            return;
        }

        Hint(mm, current);

        // While capturing, keys go only to Capture; Escape, sideways and Up/Down handling wait
        // until it ends.
        if (capturing != null) { Capture(); return; }
        if (Popup())
        {
            // While a text box is open, keep what is selected so the highlight comes
            // back where it was.
            lastSel = Selected();
            return;
        }
        // The 0.5 s grace covers the frames right after TypeIn, before the popup reports itself
        // active.
        if (typing && Time.unscaledTime - typingAt > 0.5f)
        {
            // The popup was closed without its buttons: unhook them.
            unhook?.Invoke();
        }
        // Escape is handled before Sideways and Nav so one press only goes back and changes
        // nothing else.
        if (ModSettingsInput.Key(KeyCode.Escape)) { Back(); return; }
        Sideways(current);
        Nav(current);
    }

    /// <summary>Everything is destroyed: a new settings screen, or the title to the game.</summary>
    private static void Forget()
    {
        // Only references are dropped here; the pages are not disposed, and clicks loses every
        // entry, including the Mod Settings button's.
        detail = null;
        hub = null;
        clicks.Clear();
        modelButton = null;
        modelLabel = null;
        capturing = null;
        typing = false;
        unhook = null;
    }

    private static Page Current(MainMenuController mm)
    {
        // A page counts only when its component is current and its root is active; any other menu
        // returns null and Frame leaves the input alone.
        if (!mm.mainMenuActive) return null;
        var cur = mm.currentComponent;
        if (cur == null) return null;
        if (hub != null && cur.Pointer == hub.Comp.Pointer && hub.Root != null && hub.Root.activeInHierarchy) return hub;
        if (detail != null && cur.Pointer == detail.Comp.Pointer && detail.Root != null && detail.Root.activeInHierarchy) return detail;
        return null;
    }

    /// <summary>Whether one of our pages is on screen right now.</summary>
    internal static bool OnOurPage()
    {
        // Any failure reading the controller counts as not on our page.
        if (off) return false;
        try
        {
            var mm = MainMenuController.Instance;
            return mm != null && Current(mm) != null;
        }
        catch { return false; }
    }

    /// <summary>True while a key is being captured, and on the frame the capture ends.</summary>
    internal static bool Binding => capturing != null || releaseFrame == Time.frameCount;

    /// <summary>
    /// Frame number on which EndCapture ran, so Binding stays true until that frame is over.
    /// </summary>
    private static int releaseFrame = -1;

    // ---------------- the game's motion ----------------

    /// <summary>
    /// For a short while after a page change, in a started and paused game, steps the
    /// menu's motion so the current page reaches its on-screen position.
    /// </summary>
    private static float motionUntil;

    /// <summary>
    /// Runs only while motionUntil lasts, in a started game with timeScale at 0, and only while the
    /// current page is more than one unit from its on-screen position.
    /// </summary>
    private static void Motion(MainMenuController mm)
    {
        if (Time.unscaledTime > motionUntil) return;
        var session = SessionData.Instance;
        if (session == null || !session.startedGame || !mm.mainMenuActive || Time.timeScale != 0f) return;

        var cur = mm.currentComponent;
        if (cur?.rect == null ||
            Vector2.Distance(cur.rect.anchoredPosition, cur.onscreenAnchoredPosition) <= 1f) return;

        var pass = mm.MenuMotion(true);
        // Each call drains at most 128 steps of a fresh motion enumerator, so one frame never
        // spins without limit.
        for (var i = 0; i < 128 && pass.MoveNext(); i++) { }
    }

    // ---------------- building ----------------

    private static MainMenuController.MenuComponent Find(MainMenuController mm, int id)
    {
        // Linear search by component number; returns the first match or null.
        for (var i = 0; i < mm.components.Count; i++)
        {
            var c = mm.components[i];
            if (c != null && (int)c.component == id) return c;
        }
        return null;
    }

    private static void AddEntry(MainMenuController mm)
    {
        // Rows copy a Settings screen button, labels copy a label of the graphics
        // window, and the page width comes from that window's rows.
        var settings = Find(mm, SettingsScreen);
        var window = Find(mm, WindowScreen);
        if (settings?.rect == null || window?.rect == null)
        {
            Plugin.L.LogWarning("[MODSET] the Settings screen or the graphics window is missing");
            return;
        }
        var area = settings.rect.Find("ButtonArea");
        var from = (area?.Find("Streaming") ?? area?.Find("Graphics"))?.GetComponent<ButtonController>();
        var row = window.rect.Find("Components/Scroll View/Viewport/Content/VsyncToggle");
        var label = row?.Find("LabelText")?.GetComponent<TextMeshProUGUI>();
        if (from == null || label == null)
        {
            Plugin.L.LogWarning("[MODSET] no button or label to copy");
            return;
        }
        modelButton = from;
        modelLabel = label;
        // The width is the VsyncToggle row's width less 9, but never under 600: a 1000-wide row
        // gives 991, a 500-wide row gives 600.
        modelWidth = Math.Max(600f, row.GetComponent<RectTransform>().sizeDelta.x - 9f);

        ButtonController back = null;
        for (var i = 0; i < settings.buttons.Count; i++)
        {
            if (settings.buttons[i] != null && settings.buttons[i].name == "Back") back = settings.buttons[i];
        }

        // The Mod Settings button is a clone of the row model, placed under the same parent.
        var go = UnityEngine.Object.Instantiate(from.gameObject, from.transform.parent);
        go.name = "ModSettings";
        // Taking Back's sibling index puts the new button just above Back on screen and moves Back
        // down by one.
        if (back != null && back.transform.parent == go.transform.parent)
        {
            go.transform.SetSiblingIndex(back.transform.GetSiblingIndex());
        }
        var b = go.GetComponent<ButtonController>();
        Prepare(b, "Mod Settings");
        // The click table is keyed by the button's native pointer, which is what Click looks up.
        clicks[b.Pointer] = OpenHub;

        // The button also goes into the screen's buttons list at Back's position, or at the end if
        // there is no Back.
        var at = back != null ? settings.buttons.IndexOf(back) : settings.buttons.Count;
        settings.buttons.Insert(Math.Max(0, at), b);
        Plugin.Info($"[MODSET] button added to the Settings screen; pages copy '{window.rect.name}', rows copy '{from.name}', width {modelWidth:0}");
    }

    private static int FreeId(MainMenuController mm)
    {
        while (Find(mm, nextId) != null) nextId++;
        // Returns the id and moves past it, so two pages built in a row never share an id.
        return nextId++;
    }

    private static Page NewPage(MainMenuController mm, string title, int depth, int returnTo)
    {
        var src = Find(mm, WindowScreen);
        // Rows start 12 units below the top of the body.
        var pg = new Page { Id = FreeId(mm), ReturnTo = returnTo, Width = modelWidth, Y = 12f };

        // Clone of the graphics window, kept hidden until the controller shows it as this page's
        // component.
        pg.Root = UnityEngine.Object.Instantiate(src.rect.gameObject, src.rect.parent, false);
        pg.Root.name = "ModSettingsPage";
        pg.Root.SetActive(false);

        // The game's auto text on the title would put its own text back, so it is
        // removed before the title is set.
        var head = pg.Root.transform.Find("Header/PanelTitle");
        if (head != null)
        {
            Literal(head.gameObject);
            var txt = head.GetComponent<TextMeshProUGUI>();
            if (txt != null) txt.text = title;
        }

        pg.Body = pg.Root.transform.Find("Components/Scroll View/Viewport/Content").Cast<RectTransform>();
        // The Viewport's rectangle is used to bring a highlighted row back into view.
        pg.Viewport = pg.Body.parent?.TryCast<RectTransform>();
        pg.Scroll = pg.Root.GetComponentInChildren<ScrollRect>(true);
        while (pg.Body.childCount > 0) UnityEngine.Object.DestroyImmediate(pg.Body.GetChild(0).gameObject);

        // Layout groups and the size fitter are removed so the positions set by Position and the
        // size set by Finish are not overwritten.
        foreach (var lg in pg.Body.GetComponents<LayoutGroup>()) UnityEngine.Object.DestroyImmediate(lg);
        var csf = pg.Body.GetComponent<ContentSizeFitter>();
        if (csf != null) UnityEngine.Object.DestroyImmediate(csf);

        // The list page (depth 0) gets the window's xPhase and the detail page (depth 1) one more;
        // both share the window's on-screen position.
        pg.Comp = new MainMenuController.MenuComponent
        {
            component = (MainMenuController.Component)pg.Id,
            rect = pg.Root.GetComponent<RectTransform>(),
            xPhase = src.xPhase + depth,
            onscreenAnchoredPosition = src.onscreenAnchoredPosition,
            skipMotion = false,
            buttons = new Il2CppSystem.Collections.Generic.List<ButtonController>()
        };
        // Registering the component lets SetMenuComponent and Find treat the page like a game
        // screen under its Id.
        mm.components.Add(pg.Comp);

        var area = pg.Root.transform.Find("ButtonArea");
        // Only Back stays visible in the cloned button area; the window's other buttons are
        // hidden.
        for (var i = 0; area != null && i < area.childCount; i++)
        {
            var c = area.GetChild(i);
            if (c.name != "Back" && c.GetComponent<ButtonController>() != null) c.gameObject.SetActive(false);
        }
        pg.Back = pg.Root.transform.Find("ButtonArea/Back").GetComponent<ButtonController>();
        Prepare(pg.Back, "Back");
        pg.Back.buttonType = ButtonController.ButtonAudioType.Main_Back;
        // Back on either page runs our Back, which picks the list or the Settings screen.
        clicks[pg.Back.Pointer] = Back;
        return pg;
    }

    private static void Dispose(Page pg)
    {
        // A null page is ignored, so the first OpenHub can dispose pages that were never built.
        if (pg == null) return;
        try
        {
            var mm = MainMenuController.Instance;
            // The component leaves the controller's list and the click entries go before the root
            // is destroyed, so no stale pointer keeps an action.
            if (mm?.components != null) mm.components.Remove(pg.Comp);
            foreach (var r in pg.Rows) if (r.button != null) clicks.Remove(r.button.Pointer);
            if (pg.Back != null) clicks.Remove(pg.Back.Pointer);
            if (pg.Root != null) UnityEngine.Object.Destroy(pg.Root);
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[MODSET] could not remove a page: " + e.Message);
        }
    }

    private static ButtonController Row(Page pg, string text, Action click, ModCfg.Mod mod, ConfigEntryBase entry)
    {
        // Needs modelButton from AddEntry; the copy is parented to the body, keeping its local
        // layout.
        var go = UnityEngine.Object.Instantiate(modelButton.gameObject, pg.Body, false);
        go.name = "Row";
        var b = go.GetComponent<ButtonController>();
        Prepare(b, text);
        b.buttonType = ButtonController.ButtonAudioType.Normal;
        if (b.text != null)
        {
            b.text.richText = true;
            b.text.enableAutoSizing = true;
            b.text.fontSizeMin = 14f;
            b.text.alignment = TextAlignmentOptions.MidlineLeft;
        }
        clicks[b.Pointer] = click;

        // The row sits at the running offset across the full page width; then the offset moves
        // down by the row height plus the gap, 56 in all.
        Position(go.GetComponent<RectTransform>(), 0f, pg.Y, pg.Width, RowH);
        go.SetActive(true);
        pg.Y += RowH + Gap;

        // Added to the component's buttons for the game, and to Rows for lookup by RowOf, Relabel
        // and Show.
        pg.Comp.buttons.Add(b);
        pg.Rows.Add((go, b, mod, entry));
        return b;
    }

    private const float RowH = 50f, Gap = 6f;

    private static void Label(Page pg, string text, float h, bool center)
    {
        // Built like a row but from the label model and with its own height; the auto text is
        // stripped so the game does not replace the text.
        var go = UnityEngine.Object.Instantiate(modelLabel.gameObject, pg.Body, false);
        go.name = "Label";
        Literal(go);
        var txt = go.GetComponent<TextMeshProUGUI>();
        txt.richText = true;
        txt.text = text;
        txt.enableAutoSizing = true;
        txt.fontSizeMin = 12f;
        txt.alignment = center ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft;
        Position(go.GetComponent<RectTransform>(), 0f, pg.Y, pg.Width, h);
        go.SetActive(true);
        pg.Y += h + Gap;
        // Labels go into Rows with no button, which Show, Finish and RowOf skip.
        pg.Rows.Add((go, null, null, null));
    }

    private static void Finish(Page pg)
    {
        // Back is added last, after every row, in both the component's buttons and Order.
        pg.Comp.buttons.Add(pg.Back);
        // The body is at least 460 tall: a list with one 36 label and three rows ends at Y 222, so
        // 234 is raised to 460.
        pg.Body.sizeDelta = new Vector2(pg.Width, Math.Max(460f, pg.Y + 12f));

        // Navigation order: the rows from top to bottom, then Back.
        pg.Order.Clear();
        foreach (var r in pg.Rows) if (r.button != null) pg.Order.Add(r.button);
        pg.Order.Add(pg.Back);

        // The game's own auto scrolling and navigation refresh stay off for these
        // buttons; the links are set here instead.
        foreach (var b in pg.Order)
        {
            b.scrollRectAutoScroll = false;
            b.refreshControllerNavigationOnSetup = false;
            b.refreshControllerNavigationOnSelect = false;
            b.refreshControllerNavigationOnPress = false;
        }
        // Finish must run after the last Row and before Show, because Order and the links are only
        // built here.
        Links(pg);
    }

    /// <summary>
    /// Up and Down run over this page's own order, wrapping around at both ends.
    /// </summary>
    private static void Links(Page pg)
    {
        // Indexes wrap both ways: with four buttons, Up from the top row goes to Back (index 3)
        // and Down from Back goes to the top row.
        var n = pg.Order.Count;
        for (var i = 0; i < n; i++)
        {
            var b = pg.Order[i].button;
            if (b == null) continue;
            var nav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = pg.Order[(i - 1 + n) % n].button,
                selectOnDown = pg.Order[(i + 1) % n].button
            };
            b.navigation = nav;
        }
    }

    /// <summary>
    /// Put the page's own Up and Down links back if the game has replaced them.
    /// </summary>
    private static void KeepLinks(Page pg)
    {
        var n = pg.Order.Count;
        // A page with a single button has nothing to link.
        if (n < 2) return;
        for (var i = 0; i < n; i++)
        {
            var b = pg.Order[i].button;
            if (b == null) continue;
            var nav = b.navigation;
            var up = pg.Order[(i - 1 + n) % n].button;
            var down = pg.Order[(i + 1) % n].button;
            // The first button whose mode or either target differs from the page order rebuilds
            // every link at once.
            if (nav.mode != Navigation.Mode.Explicit || nav.selectOnUp == null || up == null ||
                nav.selectOnUp.Pointer != up.Pointer || nav.selectOnDown == null || down == null ||
                nav.selectOnDown.Pointer != down.Pointer)
            {
                Links(pg);
                // Logging stops after ten rebuilds; the links are still rebuilt every time.
                if (linkLogs++ < 10)
                {
                    Plugin.Info("[MSNAV] links of '" + pg.Order[i].name + "' changed by the game, set again");
                }
                return;
            }
        }
    }
    private static int linkLogs;

    /// <summary>
    /// Scroll the body so the selected row lies inside the viewport, with a small
    /// margin. A row that is already inside leaves the body where it is.
    /// </summary>
    private static void KeepInView(Page pg, GameObject sel)
    {
        // Only rows that are direct children of this page's body are scrolled to.
        if (pg.Viewport == null || sel.transform.parent == null ||
            sel.transform.parent.Pointer != pg.Body.Pointer) return;

        // The row's corners are turned into the viewport's local space, so its top and bottom
        // compare with the viewport rectangle directly.
        var c = new Il2CppStructArray<Vector3>(4);
        sel.GetComponent<RectTransform>().GetWorldCorners(c);
        var top = pg.Viewport.InverseTransformPoint(c[1]).y;      // corner TL
        var bottom = pg.Viewport.InverseTransformPoint(c[0]).y;   // corner BL
        var r = pg.Viewport.rect;

        // With the viewport from -200 to 200 and an 8 margin, a row top at 230 gives dy -38,
        // moving the content down until that top sits at 192; a row bottom at -215 gives dy 23.
        float dy = 0f;
        const float margin = 8f;
        if (top > r.yMax - margin) dy = -(top - (r.yMax - margin));
        else if (bottom < r.yMin + margin) dy = r.yMin + margin - bottom;
        if (dy == 0f) return;

        // The body's y offset is kept between 0 (top) and the body height less the viewport
        // height: 1000 against 460 allows 0 to 540.
        var max = Mathf.Max(0f, pg.Body.rect.height - r.height);
        var p = pg.Body.anchoredPosition;
        pg.Body.anchoredPosition = new Vector2(p.x, Mathf.Clamp(p.y + dy, 0f, max));
        if (pg.Scroll != null) pg.Scroll.velocity = Vector2.zero;
    }

    private static void ScrollEnd(Page pg, bool bottom)
    {
        if (pg.Viewport == null) return;
        // Same range as in KeepInView; the top row jumps to 0 and the last row to the largest
        // offset.
        var max = Mathf.Max(0f, pg.Body.rect.height - pg.Viewport.rect.height);
        var p = pg.Body.anchoredPosition;
        pg.Body.anchoredPosition = new Vector2(p.x, bottom ? max : 0f);
        if (pg.Scroll != null) pg.Scroll.velocity = Vector2.zero;
    }

    /// <summary>
    /// Object that Nav last handled, so scrolling and logging happen once per change of highlight.
    /// </summary>
    private static GameObject navSeen;

    private static void Nav(Page pg)
    {
        KeepLinks(pg);

        var sel = Selected();
        // With mouse input, or no input controller, only the current object is noted; no selection
        // is forced and nothing scrolls.
        var mouse = InputController.Instance == null || InputController.Instance.mouseInputMode;
        if (mouse) { navSeen = sel; return; }
        // A highlight on nothing or outside this page is moved to the first button, unless a text
        // box is open or typing is pending.
        if (sel == null || !Ours(pg, sel))
        {
            if (Popup() || typing) return;
            var first = pg.Order.Count > 0 ? pg.Order[0].gameObject : null;
            if (first == null) return;
            Plugin.Info("[MSNAV] highlight on " + (sel == null ? "nothing" : "'" + sel.name + "'") +
                        ", back to the top row");
            EventSystem.current?.SetSelectedGameObject(first);
            sel = first;
        }
        if (navSeen != null && navSeen.Pointer == sel.Pointer) return;

        // -1 when the selection is not in Order.
        var i = pg.Order.FindIndex(b => b != null && b.gameObject.Pointer == sel.Pointer);
        var n = pg.Order.Count;
        var last = n - 1;

        // A move away from Back that did not land on the top row or the last row is
        // corrected to where the pressed direction should have gone.
        if (navSeen != null && pg.Back != null && navSeen.Pointer == pg.Back.gameObject.Pointer && n > 1 &&
            i >= 0 && i != 0 && i != last - 1)
        {
            // From Back, Up leads to the last row and Down wraps to the top row; a positive
            // reading is sent to the last row, a negative one to the top row, and zero leaves the
            // game's choice.
            var dir = ModSettingsInput.Vert();
            var at = dir > 0 ? last - 1 : (dir < 0 ? 0 : -1);
            if (at >= 0)
            {
                Plugin.Info($"[MSNAV] game moved from Back to {i + 1}/{n}, corrected to {at + 1}/{n}");
                sel = pg.Order[at].gameObject;
                i = at;
                EventSystem.current?.SetSelectedGameObject(sel);
            }
        }
        // Stored after any correction, so the corrected row is not handled again next frame.
        navSeen = sel;

        // The top row scrolls to the top, the last row to the bottom, any other row
        // just into view.
        if (i == 0) ScrollEnd(pg, false);
        else if (i == last - 1) ScrollEnd(pg, true);
        else KeepInView(pg, sel);

        var text = "";
        try { text = sel.GetComponentInChildren<TextMeshProUGUI>()?.text ?? ""; }
        catch { }
        // Rich text tags are stripped and the text cut to 40 characters for the log only.
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");
        if (text.Length > 40) text = text.Substring(0, 40);
        Plugin.Info($"[MSNAV] {(pg == hub ? "list" : "mod")} {i + 1}/{pg.Order.Count} '{text}'");
    }

    private static bool Ours(Page pg, GameObject go)
    {
        // Matched by native pointer, as every object comparison in this class is.
        foreach (var b in pg.Order)
        {
            if (b != null && b.gameObject.Pointer == go.Pointer) return true;
        }
        return false;
    }

    private static void Show(Page pg, int select)
    {
        var mm = MainMenuController.Instance;
        // The component number is the page's own Id, accepted by the game as a cast enum value.
        mm.SetMenuComponent((MainMenuController.Component)pg.Id);
        // Setting previousComponent makes the game's own back action land on ReturnTo: the
        // Settings screen for the list, the list for a mod.
        mm.previousComponent = (MainMenuController.Component)pg.ReturnTo;
        // Opens the 1.5 s window in which Motion pushes the page into place.
        motionUntil = Time.unscaledTime + 1.5f;

        var bs = pg.Rows.Where(r => r.button != null).ToList();
        if (bs.Count > 0)
        {
            // The index counts only rows with buttons and is clamped: 7 with five rows selects the
            // fifth, and -1 from a failed IndexOf selects the first.
            select = Math.Max(0, Math.Min(select, bs.Count - 1));
            try { EventSystem.current?.SetSelectedGameObject(bs[select].root); } catch { }
        }
    }

    // ---------------- pages ----------------

    private static void OpenHub()
    {
        try
        {
            var mm = MainMenuController.Instance;
            // The mod list is read again on every open, so both pages are rebuilt from scratch
            // rather than reused.
            mods = ModCfg.Mods();
            Dispose(hub);
            Dispose(detail);
            detail = null;
            openMod = null;

            // The list's back goes to the Settings screen.
            hub = NewPage(mm, "Mod Settings", 0, SettingsScreen);
            var n = mods.Sum(m => m.Entries.Count);
            Label(hub, $"{mods.Count} mods with {n} settings. Pick a mod.", 36f, true);
            foreach (var m in mods)
            {
                var count = m.Entries.Count;
                Row(hub, $"{m.Name}  <alpha=#88>{count} setting{(count == 1 ? "" : "s")}<alpha=#FF>",
                    () => OpenMod(m), m, null);
            }
            Finish(hub);
            Show(hub, 0);
            Plugin.Info($"[MODSET] list opened, {mods.Count} mods");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[MODSET] open failed: " + e);
        }
    }

    private static void OpenMod(ModCfg.Mod m)
    {
        try
        {
            var mm = MainMenuController.Instance;
            // The detail page is built only from an existing list, which it returns to.
            if (hub == null) return;
            // Stored so Back can reselect this mod's row in the list.
            lastModIndex = mods.IndexOf(m);
            openMod = m;
            Dispose(detail);
            detail = NewPage(mm, m.Name, 1, hub.Id);

            Label(detail, "<size=80%><alpha=#AA>Left/right or A to change. * = changed from default. Grey: only in the .cfg file for now.<alpha=#FF></size>", 30f, true);
            string section = "";
            foreach (var e in m.Entries)
            {
                // A heading is added whenever the section differs from the previous entry's, so a
                // section that comes back after another gets a second heading.
                if (e.Definition.Section != section)
                {
                    section = e.Definition.Section;
                    Label(detail, "<alpha=#AA>" + ModCfg.Words(section) + "<alpha=#FF>", 34f, true);
                }
                Row(detail, Text(e), () => Press(e), m, e);
            }
            Finish(detail);
            Show(detail, 0);
            Plugin.Info($"[MODSET] opened {m.Name}, {m.Entries.Count} settings");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[MODSET] open failed: " + e);
        }
    }

    internal static void Back()
    {
        try
        {
            // Back during a capture only cancels it and stays on the page.
            if (capturing != null)
            {
                EndCapture();
                Note("Key not changed.");
                return;
            }
            var mm = MainMenuController.Instance;
            var cur = mm != null ? Current(mm) : null;
            if (cur == null) return;
            // From a mod the list is shown again on its last mod; from the list, the game's
            // Settings screen.
            if (cur == detail && hub != null)
            {
                openMod = null;
                Show(hub, lastModIndex);
            }
            else
            {
                mm.SetMenuComponent((MainMenuController.Component)SettingsScreen);
                motionUntil = Time.unscaledTime + 1.5f;
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[MODSET] back failed: " + e.Message);
        }
    }

    // ---------------- rows and changes ----------------

    private static string Text(ConfigEntryBase e)
    {
        // Changed entries start with "* "; entries the code cannot edit are drawn at lower alpha.
        var gray = !ModCfg.Editable(e);
        var text = (ModCfg.Changed(e) ? "* " : "") + ModCfg.Words(e.Definition.Key) + ":  " + ModCfg.Show(e);
        return gray ? "<alpha=#77>" + text + "<alpha=#FF>" : text;
    }

    private static void Relabel(ConfigEntryBase e)
    {
        if (detail == null) return;
        foreach (var r in detail.Rows)
        {
            if (r.entry == e && r.button?.text != null) r.button.text.text = Text(e);
        }
    }

    private static void Press(ConfigEntryBase e)
    {
        // Presses are ignored while a key is captured or a text box is pending.
        if (openMod == null || capturing != null || typing) return;
        switch (ModCfg.KindOf(e))
        {
            case ModCfg.Kind.Step:
                // A numeric step entry is typed in on press; other step entries are changed by
                // ModCfg.Press and relabelled only when that returns true.
                if (ModCfg.IsNumber(e)) { TypeIn(e); break; }
                if (ModCfg.Press(openMod, e)) Relabel(e); else return;
                break;
            case ModCfg.Kind.Key: StartCapture(e); break;
            case ModCfg.Kind.Text: TypeIn(e); break;
            default: return;
        }
    }

    // ---------------- key capture ----------------

    private static ConfigEntryBase capturing;
    /// <summary>
    /// Time the capture began, used for the quarter second delay in Capture.
    /// </summary>
    private static float captureAt;

    private static GameObject Selected()
    {
        try { return EventSystem.current?.currentSelectedGameObject; }
        catch { return null; }
    }

    /// <summary>
    /// Row selected before the current sideways press, so the game's own sideways move does not
    /// change which setting steps.
    /// </summary>
    private static GameObject lastSel;
    /// <summary>
    /// Direction of the key being held (-1, 0 or 1) and the time of its next repeat.
    /// </summary>
    private static int holdDir;
    private static float repeatAt;

    private static void Sideways(Page cur)
    {
        var sel = Selected();
        var d = ModSettingsInput.Dir();
        // No direction, or not on the mod page, resets the hold and just notes the selection.
        if (d == 0 || cur != detail || openMod == null) { holdDir = 0; lastSel = sel; return; }

        var now = Time.unscaledTime;
        // A new direction steps at once and waits 0.4 s; a held one then repeats every 0.08 s.
        // Pressed at 0 s, steps come at 0, 0.4 and 0.48 s.
        var fresh = d != holdDir || now >= repeatAt;
        if (d != holdDir) { holdDir = d; repeatAt = now + 0.4f; }
        else if (fresh) repeatAt = now + 0.08f;

        // The row changed is the one selected before the key went down, so the
        // game's own sideways move cannot shift it; the selection is put back on it.
        var at = RowOf(lastSel) ?? RowOf(sel);
        // A label or a list row has no entry, so there is nothing to step.
        if (at == null || at.Value.entry == null) { lastSel = sel; return; }
        var e = at.Value.entry;
        // Only step entries move sideways, and the label changes only when StepBy reports a
        // change.
        if (fresh && ModCfg.KindOf(e) == ModCfg.Kind.Step && ModCfg.StepBy(openMod, e, d)) Relabel(e);

        // The selection is put back on the row that was stepped if the game moved it.
        if (sel == null || sel.Pointer != at.Value.root.Pointer)
            EventSystem.current?.SetSelectedGameObject(at.Value.root);
        lastSel = at.Value.root;
    }

    private static (GameObject root, ButtonController button, ModCfg.Mod mod, ConfigEntryBase entry)? RowOf(GameObject go)
    {
        if (go == null) return null;
        // The mod page is searched first, then the list; null when the object is in neither.
        foreach (var pg in new[] { detail, hub })
        {
            if (pg == null) continue;
            foreach (var r in pg.Rows)
                if (r.root != null && r.root.Pointer == go.Pointer) return r;
        }
        return null;
    }

    private static void StartCapture(ConfigEntryBase e)
    {
        capturing = e;
        captureAt = Time.unscaledTime;
        // The row text shows a prompt instead of the value until EndCapture relabels it.
        if (detail == null) return;
        foreach (var r in detail.Rows)
        {
            if (r.entry == e && r.button?.text != null)
                r.button.text.text = ModCfg.Words(e.Definition.Key) + ":  <b>press a key</b>  <alpha=#99>(Esc or B cancels, Delete sets None)<alpha=#FF>";
        }
    }

    private static void EndCapture()
    {
        var e = capturing;
        // Cleared before relabelling, and releaseFrame keeps Binding true for the rest of this
        // frame.
        capturing = null;
        releaseFrame = Time.frameCount;
        if (e != null) Relabel(e);
    }

    /// <summary>
    /// Read a key for the entry being captured, a quarter second after the capture
    /// began. Escape or the pad's cancel ends it, Delete sets None.
    /// </summary>
    private static void Capture()
    {
        // The first quarter second is skipped, so the press that started the capture is not read
        // as the new key.
        if (Time.unscaledTime - captureAt < 0.25f) return;
        var e = capturing;
        if (ModSettingsInput.Key(KeyCode.Escape) || ModSettingsInput.PadCancel())
        {
            EndCapture();
            Note("Key not changed.");
            return;
        }
        // Delete stores None; otherwise AnyKey gives the pressed key, or null to keep waiting.
        var pressed = ModSettingsInput.Key(KeyCode.Delete) ? KeyCode.None : ModSettingsInput.AnyKey();
        if (pressed == null) return;
        // The note lists other entries using the same key; a failed SetKey still ends the capture
        // without a note.
        if (openMod != null && ModCfg.SetKey(openMod, e, pressed.Value))
        {
            var used = ModCfg.KeyUsers(pressed.Value, e);
            Note(used.Count == 0 ? $"Now {pressed.Value}." : $"Now {pressed.Value}. Also used by: {string.Join(", ", used)}.");
        }
        EndCapture();
    }

    // ---------------- the text box ----------------

    private static bool typing;
    /// <summary>
    /// Time the text box was requested; unhook is End while it is open, so Frame can detach the
    /// handlers if it closes without its buttons.
    /// </summary>
    private static float typingAt;
    private static Action unhook;

    private static void TypeIn(ConfigEntryBase e)
    {
        var popup = PopupMessageController.Instance;
        // Without a popup controller or an open mod, nothing is hooked and a note is shown
        // instead.
        if (popup == null || openMod == null)
        {
            Note("The text box is not available here.");
            return;
        }
        var m = openMod;
        string now;
        // The current value fills the input field, from the serialized text or, if that throws,
        // from the boxed value.
        try { now = e.GetSerializedValue(); }
        catch { now = e.BoxedValue?.ToString() ?? ""; }
        var info = (e.Description?.Description ?? "").Replace('\n', ' ').Trim();
        // The description goes on one line and is cut at 220 characters with an ellipsis.
        if (info.Length > 220) info = info.Substring(0, 220) + "...";

        PopupMessageController.RightButton ok = null;
        PopupMessageController.LeftButton cancel = null;
        // Clears the typing state and detaches both handlers; each button handler calls it first,
        // so a later popup does not run them.
        void End()
        {
            typing = false;
            unhook = null;
            try
            {
                if (ok != null) popup.OnRightButton -= ok;
                if (cancel != null) popup.OnLeftButton -= cancel;
            }
            catch { }
        }
        // The field text is read before End so the value is taken while the popup still holds it.
        ok = DelegateSupport.ConvertDelegate<PopupMessageController.RightButton>((Action)(() =>
        {
            string v = "";
            try { v = popup.inputField != null ? popup.inputField.text : ""; }
            catch { }
            End();
            if (ModCfg.SetText(m, e, v, out var why))
            {
                Relabel(e);
                Note("Saved: " + ModCfg.Show(e) + ".");
            }
            else Note(why + " Kept " + ModCfg.Show(e) + ".");
        }));
        cancel = DelegateSupport.ConvertDelegate<PopupMessageController.LeftButton>((Action)(() =>
        {
            End();
            Note("Not changed.");
        }));
        // The handlers are attached before the popup opens, and typing is set so Press, Click and
        // Nav hold off until the popup ends.
        popup.OnRightButton += ok;
        popup.OnLeftButton += cancel;
        typing = true;
        typingAt = Time.unscaledTime;
        unhook = End;

        popup.PopupMessage(
            ModCfg.Words(e.Definition.Key) + "\n<size=70%>" + info + "</size>",
            true, true, "Cancel", "OK", true,
            PopupMessageController.AffectPauseState.AffectPauseMenu,
            true, now,
            false, false, false, false,
            "", "", false, "", false, "", "",
            e.SettingType == typeof(string));

        // The title is set again after the popup has filled in its own.
        try { if (popup.titleText != null) popup.titleText.text = ModCfg.Words(e.Definition.Key); }
        catch { }
    }

    /// <summary>
    /// Any failure counts as no popup.
    /// </summary>
    internal static bool Popup()
    {
        try
        {
            var p = PopupMessageController.Instance;
            return p != null && p.active;
        }
        catch { return false; }
    }

    /// <summary>
    /// Message shown in the hint area for 5 s, taking the place of the row hint.
    /// </summary>
    private static string note = "";
    private static float noteUntil;

    private static void Note(string text)
    {
        note = text;
        noteUntil = Time.unscaledTime + 5f;
    }

    /// <summary>The game's own hint text, filled for the selected row of our pages.</summary>
    private static void Hint(MainMenuController mm, Page cur)
    {
        // The hint is built from the selected row: for a setting its description, default and how
        // to change it; for a list row the mod's count and config file name.
        if (mm.mouseOverText == null) return;
        var text = "";
        var at = RowOf(Selected());
        if (at != null && at.Value.entry != null)
        {
            var e = at.Value.entry;
            var info = (e.Description?.Description ?? "").Replace('\n', ' ').Trim();
            // A bool default shows as On or Off; other defaults use their ToString, and null shows
            // as nothing.
            var def = "Default: " + (e.DefaultValue is bool b ? (b ? "On" : "Off") : (e.DefaultValue?.ToString() ?? "")) + ".";
            var how = ModCfg.KindOf(e) switch
            {
                ModCfg.Kind.Step => ModCfg.IsNumber(e) ? "Left/right to change, A or Enter to type a value." : "A, Enter or left/right to change.",
                ModCfg.Kind.Key => "A or Enter, then press the new key.",
                ModCfg.Kind.Text => "A or Enter to type a new value.",
                _ => "Change this one in the .cfg file for now.",
            };
            text = info + " " + def + " " + how;
        }
        else if (at != null && at.Value.mod != null)
        {
            var m = at.Value.mod;
            text = $"{m.Name}: {m.Entries.Count} settings in {Path.GetFileName(m.File.ConfigFilePath)}";
        }
        if (Time.unscaledTime < noteUntil) text = note;
        // Written only when it differs, so the text is not reset every frame.
        if (mm.mouseOverText.text != text) mm.mouseOverText.text = text;
    }

    internal static bool Click(ButtonController b, PointerEventData ev)
    {
        // true lets the game's own click handler run; false skips it.
        if (off || b == null) return true;
        // While a key is being captured on our page, no click goes through.
        if (Binding && OnOurPage()) return false;
        // Buttons not in the table belong to the game and go through untouched.
        if (!clicks.TryGetValue(b.Pointer, out var act)) return true;
        // On our buttons, only the left mouse button acts; other buttons are swallowed.
        if (ev != null && ev.button != PointerEventData.InputButton.Left) return false;
        // One action per frame, so a second click event in the same frame does nothing.
        if (!b.interactable || clickFrame == Time.frameCount) return false;
        if (Popup() || typing) return false;

        var ctl = InputController.Instance;
        // Without mouse input, a click on any button but the one the game has selected is dropped.
        if (ctl != null && !ctl.mouseInputMode)
        {
            var on = InterfaceController.Instance?.selectedElement;
            if (on == null || on.Pointer != b.Pointer) return false;
        }
        clickFrame = Time.frameCount;

        Sound(b);
        // The action runs after the sound; its errors are logged up to 20 times and then only
        // swallowed.
        try { act(); } catch (Exception e) { if (errors++ < 20) Plugin.L.LogWarning("[MODSET] click failed: " + e.Message); }
        // Our buttons never reach the game's handler.
        return false;
    }
    private static int clickFrame = -1;
    private static int errors;

    private static void Sound(ButtonController b)
    {
        try
        {
            // The button's own click sound, replaced by the shared sound for its type when it uses
            // generic audio.
            var ev = b.clickPrimary;
            var ac = AudioControls.Instance;
            if (b.useGenericAudioSounds && ac != null)
                ev = b.buttonType switch
                {
                    ButtonController.ButtonAudioType.Main_Forward => ac.mainButtonForward,
                    ButtonController.ButtonAudioType.Main_Back => ac.mainButtonBack,
                    ButtonController.ButtonAudioType.Tickbox => ac.tickbox,
                    _ => ac.mainButton,
                };
            var a = AudioController.Instance;
            // Playing the sound is best effort: a missing method or any failure is ignored.
            if (ev != null && a != null)
            {
                // Play2DSound is looked up by its three parameters.
                typeof(AudioController).GetMethods()
                    .FirstOrDefault(x => x.Name == "Play2DSound" && x.GetParameters().Length == 3)
                    ?.Invoke(a, new object[] { ev, null, 1f });
            }
        }
        catch
        {
        }
    }

    private static void Literal(GameObject root)
    {
        // Removes every auto text component below the object, so the text set next stays.
        foreach (var t in root.GetComponentsInChildren<MenuAutoTextController>(true))
            UnityEngine.Object.DestroyImmediate(t);
    }

    private static void Prepare(ButtonController b, string label)
    {
        // Readies a cloned button for our use: the copied click listeners are replaced by an empty
        // event, and automatic text is off.
        Literal(b.gameObject);
        b.button = b.GetComponent<Button>() ?? b.GetComponentInChildren<Button>(true);
        if (b.button != null) b.button.onClick = new Button.ButtonClickedEvent();
        // The label is searched again when it is missing or lies outside this button.
        if (b.text == null || !b.text.transform.IsChildOf(b.transform))
            b.text = b.GetComponentInChildren<TextMeshProUGUI>(true);
        b.useAutomaticText = false;
        b.textReference = "";
        b.menuMouseoverReference = "";
        b.additionalHighlightRect = null;
        var hl = b.transform.Find("ButtonAdditionalHighlight(Clone)");
        if (hl != null) UnityEngine.Object.DestroyImmediate(hl.gameObject);
        if (b.text != null)
        {
            b.text.text = label;
            b.text.richText = false;
        }
        foreach (var img in b.GetComponentsInChildren<Image>(true))
        {
            // An image whose material has no _Stencil property falls back to the default UI
            // material.
            if (img.material != null && !img.material.HasProperty("_Stencil")) img.material = null;
        }
        b.SetInteractable(true);
    }

    private static void Position(RectTransform rt, float x, float y, float w, float h)
    {
        // Top-left anchor and pivot, so x and y are offsets from the body's top-left corner and y
        // grows downward.
        var tl = new Vector2(0, 1);
        rt.anchorMin = tl;
        rt.anchorMax = tl;
        rt.pivot = tl;
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        rt.localScale = Vector3.one;
    }
}
