/*
 * Reorders the rows of a shop's buy or sell list after the game builds them, and puts a bar of
 * Name, Price and Type buttons above them. Apply hooks a postfix onto
 * BuyInterfaceController.UpdateElements. After reads the stored choice for the current mode, swaps
 * the anchored positions of the movable rows among their own slots, then calls Bar to push every
 * row down and build the buttons. A press goes to Pick, which updates the static choice and calls
 * UpdateElements again, so After runs once more and the bar is rebuilt. Buy and sell keep separate
 * choices for the whole session.
 */
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppList = Il2CppSystem.Collections.Generic.List<ShopSelectButtonController>;

namespace SoDPatch;

// Buttons at the top of each shop list to sort its rows by Name, by Price or by Type. Pressing the
// one already chosen turns the order round.
internal static class ShopSort
{
    /// <summary>
    /// Read only in Apply; when it is false nothing is patched, so the buttons never appear.
    /// </summary>
    private static ConfigEntry<bool> buttons;

    /// <summary>
    /// Game leaves the game's own order untouched and has no button; it is the starting choice for
    /// both lists.
    /// </summary>
    private enum By { Game, Name, Price, Type }
    private static By buyBy = By.Game;
    private static By sellBy = By.Game;
    /// <summary>
    /// Pick clears these whenever a different button is chosen, so a new choice always starts
    /// ascending.
    /// </summary>
    private static bool buyDown, sellDown;        // turned round, so that pressing again comes back
    /// <summary>
    /// One counter shared by every message here: information lines stop once it reaches 80,
    /// warnings once it reaches 20.
    /// </summary>
    private static int logs;

    /// <summary>
    /// Also the name of the bar object under the page, which Bar looks up to destroy the bar it
    /// made before.
    /// </summary>
    private const string BarName = "SortButtons";
    /// <summary>
    /// Vertical space added above the rows; the bar itself is 4 units shorter, leaving a gap below
    /// it.
    /// </summary>
    private const float BarHeight = 34f;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        buttons = plugin.Config.Bind("Shops", BarName, true, "Name, Price and Type buttons at the top of shop Buy and Sell lists. Press the chosen one again to turn the order round.");
        if (!buttons.Value) return;

        // AccessTools.Method gives null when the game has no such method, and then nothing is
        // patched.
        MethodInfo updateElements = AccessTools.Method(typeof(BuyInterfaceController), "UpdateElements");
        if (updateElements == null)
        {
            Plugin.L.LogWarning("[SHOPSORT] UpdateElements not found");
            return;
        }
        // After everything else has put the list together, and before it goes on screen.
        h.Patch(updateElements, postfix: new HarmonyMethod(typeof(ShopSort), nameof(After)) { priority = Priority.Last });
        Plugin.Info("[SHOPSORT] sort buttons on");
    }

    // The 'Sync Disk Labels' plugin may already sort the sync disk rows by name. If it is loaded,
    // its setting is read once; a missing setting counts as on.
    private static bool? labelsSortDisks;
    private static bool LabelsSortDisks()
    {
        // Nullable so that a false result is cached too and the plugin table is searched only
        // once.
        if (labelsSortDisks.HasValue) return labelsSortDisks.Value;
        bool yes = false;
        try
        {
            if (BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.TryGetValue(
                    "alnotra.sod.disklabels", out var p) && p.Instance is BasePlugin bp)
            {
                // True when the plugin is loaded and its setting is either absent or on; any
                // exception leaves it false, so disk rows are then sorted here.
                yes = !bp.Config.TryGetEntry<bool>("Shops", "SortDisksAlphabetically", out var e) || e.Value;
            }
        }
        catch { }
        labelsSortDisks = yes;
        Plugin.Info("[SHOPSORT] sync disk rows " + (yes ? "left to Sync Disk Labels" : "sorted here too"));
        return yes;
    }

    // The sync disk of a row, from the row itself or from the item being sold.
    private static SyncDiskPreset Disk(ShopSelectButtonController r)
    {
        // Any exception while reading the row counts as no disk.
        try { return r.syncDisk ?? r.sellInteractable?.syncDisk; } catch { return null; }
    }

    private static InteractablePreset Preset(ShopSelectButtonController r)
    {
        // Same fallback as Disk, from the row's preset to the preset of the item being sold;
        // failure gives null.
        try { return r.preset ?? r.sellInteractable?.preset; } catch { return null; }
    }

    // The label on a row as it reads on screen, without rich text tags.
    private static string Visible(ShopSelectButtonController r)
    {
        string raw = "";
        try { raw = r.text != null ? (r.text.text ?? "") : ""; } catch { }

        var b = new StringBuilder(raw.Length);
        // Everything from a '<' up to the next '>' is dropped, so "<b>Pistol</b> " reads as
        // "Pistol".
        bool tag = false;
        foreach (char c in raw)
        {
            if (c == '<') tag = true;
            else if (c == '>') tag = false;
            else if (!tag) b.Append(c);
        }
        return b.ToString().Trim();
    }

    // What kind of thing the row is, for sorting by it: a sync disk, the retail menu category, or
    // the desire category where the menu category is "Value".
    private static string TypeOf(ShopSelectButtonController r)
    {
        if (Disk(r) != null) return "Sync disk";
        try
        {
            InteractablePreset p = Preset(r);
            // Items with no retail preset fall back to the preset name; a failure gives "", which
            // sorts before every other type.
            if (p?.retailItem is RetailItemPreset ri)
            {
                return ri.menuCategory == RetailItemPreset.MenuCategory.Value
                    ? ri.desireCategory.ToString()
                    : ri.menuCategory.ToString();
            }
            return p?.name ?? "";
        }
        catch { return ""; }
    }

    // After the game has put the list together, the rows that are not today only are moved into
    // the order that was asked for.
    private static void After(BuyInterfaceController __instance)
    {
        try
        {
            var bic = __instance;
            Il2CppList all = bic?.spawned;
            RectTransform page = bic?.pageRect;
            // Any missing piece ends the postfix early, with no bar drawn.
            if (bic == null || all == null || page == null) return;

            bool sell = bic.sellMode;
            By by = sell ? sellBy : buyBy;
            bool down = sell ? sellDown : buyDown;

            // Every spawned row that has a RectTransform.
            var rows = new List<(ShopSelectButtonController r, RectTransform rt)>();

            for (int n = 0; n < all.Count; n++)
            {
                ShopSelectButtonController r = all[n];
                // Null rows and rows without a RectTransform are left out entirely: they are
                // neither sorted nor shifted down.
                RectTransform rt = r != null ? r.GetComponent<RectTransform>() : null;
                if (rt == null) continue;
                rows.Add((r, rt));
            }

            // Logs the rows as the game laid them out.
            if (by != By.Game && logs++ < 80)
            {
                Plugin.Info($"[SHOPSORT] {(sell ? "sell" : "buy")} {by}: {rows.Count} rows: "
                            + string.Join(", ", rows.Select(x =>
                                $"'{Visible(x.r)}' h{x.rt.sizeDelta.y:0} x{x.rt.anchoredPosition.x:0}{(x.r.todayOnly ? " today" : "")}")));
            }

            // The bar is still drawn when no sort is chosen or there is a single row, so the
            // player can pick one.
            if (by == By.Game || rows.Count <= 1) { Bar(bic, page, rows, sell, by, down); return; }

            // Only rows that are not today only move, and they move into the slots those rows had.
            bool skipDisks = LabelsSortDisks();
            // Disk rows are kept out only for a Name sort, and only when Sync Disk Labels sorts
            // them itself.
            var ours = rows.Where(x => !x.r.todayOnly
                    && !(skipDisks && by == By.Name && Disk(x.r) != null)).ToList();
            // With fewer than two rows there is nothing to swap.
            if (ours.Count < 2)
            {
                if (logs++ < 80)
                    Plugin.Info($"[SHOPSORT] {(sell ? "sell" : "buy")} list: only {ours.Count} of {rows.Count} rows can move ({rows.Count(x => x.r.todayOnly)} today only)");
                Bar(bic, page, rows, sell, by, down);
                return;
            }

            // Only the rows of the most common height and column move; the others stay where the
            // game put them.
            var group = ours
                .GroupBy(x => new { h = Mathf.Round(x.rt.sizeDelta.y * 10f), x = Mathf.Round(x.rt.anchoredPosition.x * 10f) })
                .OrderByDescending(g => g.Count())
                .First();
            float gh = group.First().rt.sizeDelta.y, gx = group.First().rt.anchoredPosition.x;
            // The group's rows are taken again by a 0.01 tolerance against its first row, not by
            // group membership.
            ours = ours.Where(x => Mathf.Abs(x.rt.sizeDelta.y - gh) < .01f && Mathf.Abs(x.rt.anchoredPosition.x - gx) < .01f).ToList();

            // Slots run top to bottom by y, so with rows at y -10, -50 and -90 the first sorted
            // row takes -10.
            var slots = ours.Select(x => x.rt.anchoredPosition).OrderByDescending(p => p.y).ToList();

            List<(ShopSelectButtonController r, RectTransform rt)> sorted;
            switch (by)
            {
                case By.Price:
                    // Cheapest first; equal prices fall back to the visible label.
                    sorted = ours.OrderBy(x => x.r.price).ThenBy(x => Visible(x.r), StringComparer.CurrentCultureIgnoreCase).ToList();
                    break;
                case By.Type:
                    sorted = ours.OrderBy(x => TypeOf(x.r), StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(x => Visible(x.r), StringComparer.CurrentCultureIgnoreCase).ToList();
                    break;
                default:
                    sorted = ours.OrderBy(x => Visible(x.r), StringComparer.CurrentCultureIgnoreCase).ToList();
                    break;
            }
            // Reversing the finished list also reverses the order of ties.
            if (down) sorted.Reverse();

            // Only positions change; the order of rows in spawned and their sibling order stay as
            // the game made them.
            for (int n = 0; n < sorted.Count; n++) sorted[n].rt.anchoredPosition = slots[n];
            if (logs++ < 80)
                Plugin.Info($"[SHOPSORT] {(sell ? "sell" : "buy")} list: {sorted.Count} rows by {by}{(down ? " (turned round)" : "")}, first '{Visible(sorted[0].r)}'");

            Bar(bic, page, rows, sell, by, down);
        }
        catch (Exception e) { if (logs++ < 20) Plugin.L.LogWarning("[SHOPSORT] " + e.GetType().Name + " " + e.Message); }
    }

    // Adds a row of three buttons at the top of the list, and makes room for it by moving the
    // whole list down and making the page a bit taller, so nothing already on screen is covered.
    private static void Bar(BuyInterfaceController bic, RectTransform page,
        List<(ShopSelectButtonController r, RectTransform rt)> all, bool sell, By by, bool down)
    {
        if (all.Count == 0) return;
        // The top row is chosen before the shift; after it every row is BarHeight lower, so a top
        // row at y -5 moves to -39 and the bar sits at -5.
        var top = all.OrderByDescending(x => x.rt.anchoredPosition.y).First();

        foreach (var x in all)
            x.rt.anchoredPosition -= new Vector2(0f, BarHeight);
        // The page grows by the same amount, so the bottom row can still be scrolled to.
        var ps = page.sizeDelta; ps.y += BarHeight; page.sizeDelta = ps;

        Transform old = page.Find(BarName);
        // Object.Destroy takes effect at the end of the frame, so the old and new bars exist side
        // by side only until then.
        if (old != null) UnityEngine.Object.Destroy(old.gameObject);

        var go = new GameObject(BarName);
        var bar = go.AddComponent<RectTransform>();
        bar.SetParent(page, false);
        // Anchors, pivot and width come from the top row so the bar lines up with the rows.
        bar.anchorMin = top.rt.anchorMin; bar.anchorMax = top.rt.anchorMax; bar.pivot = top.rt.pivot;
        bar.sizeDelta = new Vector2(top.rt.sizeDelta.x, BarHeight - 4f);
        bar.anchoredPosition = top.rt.anchoredPosition + new Vector2(0f, BarHeight);

        var lay = go.AddComponent<HorizontalLayoutGroup>();
        // Forced expansion gives the three buttons equal widths with 6 units between them.
        lay.spacing = 6f; lay.childForceExpandWidth = true; lay.childForceExpandHeight = true;
        lay.childControlWidth = true; lay.childControlHeight = true;

        TMP_Text label = null;
        // The font is borrowed from the top row's label; if that fails the default font is used at
        // size 18.
        try { label = top.r.text; } catch { }

        foreach (By b in new[] { By.Name, By.Price, By.Type })
        {
            var cell = new GameObject("Sort" + b);
            var crt = cell.AddComponent<RectTransform>();
            crt.SetParent(bar, false);
            var img = cell.AddComponent<Image>();
            bool on = b == by;
            // The chosen button is light with black text; the others are dark with white text.
            img.color = on ? new Color(.85f, .85f, .85f, .95f) : new Color(.25f, .25f, .25f, .85f);
            var btn = cell.AddComponent<Button>();
            btn.targetGraphic = img;

            var text = new GameObject("Text");
            var trt = text.AddComponent<RectTransform>();
            trt.SetParent(cell.transform, false);
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            var t = text.AddComponent<TextMeshProUGUI>();
            // The row's font size is capped at 20 to fit the shorter bar.
            if (label != null) { t.font = label.font; t.fontSize = Math.Min(label.fontSize, 20f); }
            else t.fontSize = 18f;
            t.alignment = TextAlignmentOptions.Center;
            t.color = on ? Color.black : Color.white;
            // The label takes no clicks, so they reach the button's image.
            t.raycastTarget = false;
            // Only the chosen button gets an arrow: ▲ in normal order, ▼ when turned round.
            t.text = b.ToString() + (on ? (down ? " ▼" : " ▲") : "");

            // A fresh local on each pass, so each listener keeps its own button's value.
            By chosen = b;
            btn.onClick.AddListener(new Action(() => Pick(bic, chosen)));
        }
    }

    private static void Pick(BuyInterfaceController bic, By b)
    {
        try
        {
            if (bic.sellMode)
            {
                // Pressing the chosen button flips the direction; another button becomes the
                // choice, ascending. For example, Name then Name gives Name ▼, and Price then
                // gives Price ▲.
                if (sellBy == b) sellDown = !sellDown; else { sellBy = b; sellDown = false; }
            }
            else
            {
                if (buyBy == b) buyDown = !buyDown; else { buyBy = b; buyDown = false; }
            }
            // Rebuilding the list runs After again through the patch, which applies the new order
            // and redraws the bar.
            bic.UpdateElements();
        }
        catch (Exception e) { if (logs++ < 20) Plugin.L.LogWarning("[SHOPSORT] pick " + e.Message); }
    }
}
