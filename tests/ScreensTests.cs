/*
 * J37-J42: decor mode, the shop lists, sell rows, the case board, document windows and typing
 * mode, each through the loaded plug-in on screens that the test builds in the stand-in.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace SoDPatch.Tests;

public class ScreensTests
{
    /// <summary>
    /// Makes a GameObject with the given name under the parent, with worldPositionStays false so
    /// its local transform starts at defaults, and returns the new component. The helpers below use
    /// it to build nested hierarchies that Find and GetComponentInChildren then walk.
    /// </summary>
    static T Child<T>(Component parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Sets the interaction controller singleton before making the bio screen. The decor button
    /// starts hidden, so a test can see whether UpdateDecorEditButton turns it on.
    /// </summary>
    static BioScreenController Bio()
    {
        InteractionController.Instance = Harness.Make<InteractionController>();
        var bio = Harness.Make<BioScreenController>();
        bio.editDecorButton = Harness.Make<ButtonController>("Decor");
        bio.editDecorButton.gameObject.SetActive(false);
        return bio;
    }

    [Fact]
    public void J37_Decor_ButtonAndDecorModeAwayFromHome()
    {
        Harness.NewGame();
        var bio = Bio();
        // The button starts inactive, so it only shows if the plug-in allows decor editing away
        // from home, as the expected log line states.
        bio.UpdateDecorEditButton();
        Assert.True(bio.editDecorButton.gameObject.activeSelf);
        // The method group is handed to During, which returns the log lines written while it runs;
        // the decor flag is then read straight from the session.
        var log = Harness.During(bio.DecorEditButton);
        Assert.True(SessionData.Instance.isDecorEdit);
        Assert.Contains("Info: [DECOR] decor mode opened from the location screen (anywhere is on)", log);
    }

    // A 2x1 sofa held at (3,4) in the first place; the square it also covers belongs to the second.
    static PlayerApartmentController Placing(NewGameLocation first, NewGameLocation second, int angle = 0)
    {
        // A 2x1 piece at angle 0 covers (3,4) and (4,4); turned 90 it covers (3,4) and (3,3). So
        // `next` is the second covered square for the chosen angle, and only that square carries
        // the second location.
        PathFinder.Instance = Harness.Make<PathFinder>();
        Toolbox.Instance = Harness.Make<Toolbox>();
        var p = Harness.Make<PlayerApartmentController>();
        var sofa = new FurniturePreset { name = "Sofa" };
        sofa.classes.Add(new FurnitureClass { objectSize = new Vector2(2, 1) });
        var next = angle == 0 ? new Vector3(4, 4, 0) : new Vector3(3, 3, 0);
        // The chained assignment stores the node in the coordinate map and also makes it the
        // placement node, so both refer to the same object.
        p.placementNode = PathFinder.Instance.nodeMap[new Vector3(3, 4, 0)] = new NewNode { nodeCoord = new Vector3(3, 4, 0), gameLocation = first };
        PathFinder.Instance.nodeMap[next] = new NewNode { nodeCoord = next, gameLocation = second };
        p.furniturePlacementMode = true;
        // The placement room belongs to the first location, which is the place the covered squares
        // are checked against.
        p.furnPlacementRoom = Harness.Make<NewRoom>();
        p.furnPlacementRoom.gameLocation = first;
        p.furnPlacement = new() { preset = sofa, angle = angle };
        // The material exposes "_EmissiveColor" so the glow written on an accepted placement can
        // be read back; green (0,1,0) is the valid colour the test expects.
        var glow = new Material();
        glow.properties.Add("_EmissiveColor");
        p.cloneMaterials.Add(glow);
        p.placementValidLerpColour = new Color(0, 1, 0);
        return p;
    }

    [Fact]
    public void J37_Decor_RefusedPlacementAcceptedInsideThePlace()
    {
        Harness.NewGame();
        var loft = Harness.Make<NewGameLocation>("Loft");
        var p = Placing(loft, loft);
        // Update is where the placement is judged; the log is captured so the decision message can
        // be checked.
        var log = Harness.During(p.Update);
        Assert.True(p.isPlacementValid);
        // Two covered squares, matching the 2x1 size of the piece.
        Assert.Equal(2, p.furnPlacement.coversNodes.Count);
        Assert.Equal(new Color(0, 1, 0), p.cloneMaterials[0].GetColor("_EmissiveColor"));
        Assert.Contains(log, l => l.StartsWith("Info: [DECOR] Sofa allowed at (3.00, 4.00, 0.00) in Loft (2 squares)"));
        // A covered square of another place keeps the refusal.
        p = Placing(loft, Harness.Make<NewGameLocation>("Hall"));
        // Here (4,4) belongs to Hall, not Loft, so one covered square lies outside the room's
        // place.
        log = Harness.During(p.Update);
        Assert.False(p.isPlacementValid);
        Assert.Contains(log, l => l.StartsWith("Info: [DECOR] Sofa still refused: a covered square is outside Loft"));
        // Turned a quarter, the piece covers the square below.
        p = Placing(loft, loft, 90);
        p.Update();
        Assert.True(p.isPlacementValid);
    }

    static InteractablePreset Item(string name, bool storage, bool prefab = true)
    {
        // A preset with no prefab stands for an item the log counts as not normally spawnable.
        // Each preset is registered in the object dictionary under its own name.
        var p = new InteractablePreset { name = name, allowInApartmentStorage = storage, prefab = prefab ? new GameObject(name) : null };
        Toolbox.Instance.objectPresetDictionary[name] = p;
        return p;
    }

    [Fact]
    public void J37_Decor_HiddenPiecesListedWhileShopListsBuilt()
    {
        Harness.NewGame();
        Toolbox.Instance = Harness.Make<Toolbox>();
        var throne = new FurniturePreset { name = "Throne" };
        var chair = new FurniturePreset { name = "Chair", purchasable = true };
        Toolbox.Instance.allFurniture.Add(throne);
        Toolbox.Instance.allFurniture.Add(chair);
        var bust = Item("Bust", storage: false);
        var vase = Item("Vase", storage: true);
        var ghost = Item("Ghost", storage: false, prefab: false);
        var furn = Harness.Make<FurnishingsController>();
        var items = Harness.Make<ApartmentItemsController>();
        // The restricted-decor setting is turned on only for the list build. The finally block
        // turns it off again even if a build throws, because the later assertions in this test
        // rely on it being off.
        var restricted = Harness.Entry<bool>("Decor", "RestrictedDecor");
        restricted.Value = true;
        string[] log;
        try { log = Harness.During(() => { furn.UpdateListDisplay(); items.UpdateListDisplay(); }); }
        finally { restricted.Value = false; }
        // The throne is listed although it is not purchasable, and the order of the furniture list
        // is kept.
        Assert.Equal(new[] { throne, chair }, furn.listed);
        Assert.Equal(new[] { bust }, items.listed);
        Assert.Contains("Info: [DECOR] furniture shop: 1 hidden pieces listed", log);
        Assert.Contains("Info: [DECOR] item shop: 2 hidden items listed (1 of them not normally spawnable)", log);
        // The flags are back once the lists are built, and with the setting off only the game's own are listed.
        Assert.False(throne.purchasable || bust.allowInApartmentShop || bust.spawnable || vase.allowInApartmentShop || ghost.allowInApartmentShop);
        // With the setting off only the game's own flags decide, so the purchasable chair is
        // listed and no item is allowed in the shop.
        furn.UpdateListDisplay();
        items.UpdateListDisplay();
        Assert.Equal(new[] { chair }, furn.listed);
        Assert.Empty(items.listed);
    }

    /// <summary>
    /// The window content, search field and isSetup flag give the list the tab, page and search
    /// state that the view file records.
    /// </summary>
    static FurnishingsController FurnitureList()
    {
        var f = Harness.Make<FurnishingsController>("Furnishings");
        f.wcc = Harness.Make<WindowContentController>();
        f.searchInputField = Harness.Make<TMP_InputField>();
        f.isSetup = true;
        return f;
    }

    /// <summary>
    /// Each line of the view file is tab-separated: controller type name, tab index, page, and
    /// search text, as the file assertions show.
    /// </summary>
    static string ViewFile => Path.Combine(Harness.Root, "alnotra-patch-decorview.txt");

    [Fact]
    public void J37_Decor_ListViewKeptInFileAndPutBack()
    {
        Harness.NewGame();
        var f = FurnitureList();
        // Tab 1 is TabState.owned, as the put-back assertion confirms.
        f.SetTabState(1);
        f.wcc.page = 3;
        f.searchInputField.text = "lamp";
        // Picking an entry is the moment the current view is written to the file.
        var log = Harness.During(f.SetSelected);
        Assert.Contains("FurnishingsController\t1\t3\tlamp", File.ReadAllLines(ViewFile));
        Assert.Contains("Info: [DECOR] FurnishingsController kept at pick: list 1, page 3, search 'lamp'", log);
        // Closed, opened again on the game's own view, and put back.
        f.gameObject.SetActive(false);
        f.SetTabState(0);
        f.wcc.page = 1;
        f.searchInputField.text = "";
        // Reactivating alone is not checked; half a second of run time is allowed for the view to
        // be put back.
        log = Harness.During(() => { f.gameObject.SetActive(true); Harness.Run(0.5f); });
        Assert.Equal((FurnishingsController.TabState.owned, 3, "lamp"), (f.tabState, f.wcc.page, f.searchInputField.text));
        Assert.Contains("Info: [DECOR] FurnishingsController put back on list 1, page 3, search 'lamp'", log);
        // A page turned in paused decor mode is kept once two samples agree.
        SessionData.Instance.isDecorEdit = true;
        SessionData.Instance.play = false;
        f.wcc.page = 5;
        log = Harness.During(() => Harness.Run(1f));
        Assert.Contains("Info: [DECOR] FurnishingsController view kept: list 1, page 5, search 'lamp'", log);
        Assert.Contains("FurnishingsController\t1\t5\tlamp", File.ReadAllLines(ViewFile));
    }

    [Fact]
    public void J37_Decor_SettingsOffLeaveTheGameAlone()
    {
        Harness.NewGame();
        var bio = Bio();
        var loft = Harness.Make<NewGameLocation>("Loft");
        var p = Placing(loft, loft);
        var f = FurnitureList();
        f.wcc.page = 7;
        var anywhere = Harness.Entry<bool>("Decor", "PlaceAnywhere");
        var remember = Harness.Entry<bool>("Decor", "RememberLastView");
        // Both settings are set in one chained assignment. The finally block turns both back on,
        // because the other decor tests expect them on.
        anywhere.Value = remember.Value = false;
        try
        {
            bio.UpdateDecorEditButton();
            bio.DecorEditButton();
            p.Update();
            f.SetSelected();
        }
        finally { anywhere.Value = remember.Value = true; }
        Assert.False(bio.editDecorButton.gameObject.activeSelf);
        Assert.False(SessionData.Instance.isDecorEdit);
        Assert.False(p.isPlacementValid);
        // The view file may already exist from other tests, so the check is only that no record
        // with page 7 was written.
        Assert.False(File.Exists(ViewFile) && File.ReadAllText(ViewFile).Contains("\t7\t"));
    }

    /// <summary>
    /// Makes a window whose child list component is of type T and registers it in the active
    /// windows. This is how a test makes an open decor window of the given kind.
    /// </summary>
    static InfoWindow DecorWindow<T>() where T : MonoBehaviour
    {
        var w = Harness.Make<InfoWindow>("Decor window");
        Child<T>(w, "List");
        InterfaceController.Instance.activeWindows.Add(w);
        return w;
    }

    [Fact]
    public void J37_Decor_ModeReopenedPausedAndRefusedPauseLogged()
    {
        Harness.NewGame();
        InteractionController.Instance = Harness.Make<InteractionController>();
        var s = SessionData.Instance;
        DecorWindow<FurnishingsController>();
        // Decor mode starts with the furniture window open, so that window is the one that later
        // reopens the mode.
        InteractionController.Instance.StartDecorEdit();
        // Something ends decor mode while its window stays open and the game runs.
        s.isDecorEdit = false;
        // Six tenths of a second of running lets the plug-in notice the open window without decor
        // mode and restore both the mode and the pause.
        var log = Harness.During(() => Harness.Run(0.6f));
        Assert.True(s.isDecorEdit && !s.play);
        Assert.Contains("Info: [DECOR] decor window open but decor mode ended: opened it again", log);
        Assert.Contains("Info: [DECOR] decor mode was on but the game ran (reopen): paused it, now paused True", log);
        // An old decor window closing ends the new decor mode: opened again.
        var old = DecorWindow<DecorController>();
        s.isDecorEdit = false;
        s.play = true;
        // DestroyImmediate closes the old window inside the captured call, so the reopen message
        // falls within this log.
        log = Harness.During(() => Object.DestroyImmediate(old.gameObject));
        Assert.True(s.isDecorEdit && !s.play);
        Assert.Contains("Info: [DECOR] an old decor window closing ended the new decor mode: opened it again", log);
        // A pause refused just after an unpause is logged; one that overrides the delay is not.
        s.play = true;
        // A one-second pause/unpause delay makes the game refuse an ordinary pause request.
        s.pauseUnpauseDelay = 1f;
        log = Harness.During(() => s.PauseGame(true, false, false));
        Assert.Contains("Info: [PAUSE] the game refused a pause (just unpaused, delay 1), decor mode True", log);
        // Passing true as the second argument overrides the delay, so no message is logged and the
        // game ends up paused.
        Assert.Empty(Harness.During(() => s.PauseGame(true, true, false)));
        Assert.False(s.play);
    }

    /// <summary>
    /// The RectTransform is added before the controller so the row has a rect for the layout to
    /// size and move. Every row goes into the spawned list, which is what sorting walks. Today-only
    /// rows are the ones the sort leaves in place.
    /// </summary>
    static ShopSelectButtonController Row(BuyInterfaceController bic, string label, int price, float height = 40f, bool today = false)
    {
        var go = new GameObject(label);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(bic.pageRect, false);
        rt.sizeDelta = new Vector2(300, height);
        var r = go.AddComponent<ShopSelectButtonController>();
        r.text = go.AddComponent<TextMeshProUGUI>();
        r.text.text = label;
        r.price = price;
        r.todayOnly = today;
        bic.spawned.Add(r);
        return r;
    }

    static BuyInterfaceController Shop(bool sell)
    {
        var bic = Harness.Make<BuyInterfaceController>("Shop");
        bic.sellMode = sell;
        bic.pageRect = Child<RectTransform>(bic, "Page");
        return bic;
    }

    /// <summary>
    /// Rows nearer the top have a larger anchored y, which is why Order sorts descending to list
    /// them top to bottom.
    /// </summary>
    static float Y(Component r) => r.GetComponent<RectTransform>().anchoredPosition.y;
    // The labels of the rows that move, top to bottom.
    static string Order(BuyInterfaceController bic)
        => string.Join(",", bic.spawned.ToArray().Where(r => !r.todayOnly).OrderByDescending(Y).Select(r => r.text.text));
    /// <summary>
    /// The sort buttons sit under pageRect at "SortButtons/Sort&lt;by&gt;", each with a child
    /// "Text" holding its label.
    /// </summary>
    static TMP_Text Label(BuyInterfaceController bic, string by) => bic.pageRect.Find("SortButtons/Sort" + by + "/Text").GetComponent<TMP_Text>();

    /// <summary>
    /// Invokes the button's click handler directly, then runs 0.02 seconds so the new layout is
    /// applied before positions are read.
    /// </summary>
    static string[] Press(BuyInterfaceController bic, string by)
        => Harness.During(() => { bic.pageRect.Find("SortButtons/Sort" + by).GetComponent<Button>().onClick.Invoke(); Harness.Run(0.02f); });

    [Fact]
    public void J38_ShopSort_ButtonsSortTheRows()
    {
        Harness.NewGame();
        var bic = Shop(sell: false);
        Row(bic, "Pear", 5);
        var daily = Row(bic, "Daily", 0, today: true);
        Row(bic, "<b>apple</b>", 9);
        Row(bic, "Fig", 1);
        bic.UpdateElements();
        Assert.Equal(new[] { "Name", "Price", "Type" }, new[] { "Name", "Price", "Type" }.Select(b => Label(bic, b).text));
        // Four 40-high rows make 160, and the sort button strip adds 34 above them.
        Assert.Equal(160f + 34f, bic.pageRect.sizeDelta.y);
        // The daily row is second in spawned order, so it sits below the 34-high strip and the
        // 40-high Pear row: -74.
        Assert.Equal(-34f - 40f, Y(daily));
        var log = Press(bic, "Price");
        // Ascending by price: Fig 1, Pear 5, apple 9. The daily row is excluded from Order.
        Assert.Equal("Fig,Pear,<b>apple</b>", Order(bic));
        Assert.Contains("Info: [SHOPSORT] buy list: 3 rows by Price, first 'Fig'", log);
        // Pressed again, the order turns round; the today-only row keeps its slot.
        Press(bic, "Price");
        Assert.Equal("<b>apple</b>,Pear,Fig", Order(bic));
        // The second press reverses the order, and the label gains the descending marker.
        Assert.Equal("Price ▼", Label(bic, "Price").text);
        Assert.Equal(-34f - 40f, Y(daily));
        // By the label as shown, whatever its case.
        Press(bic, "Name");
        // Names are compared as shown, without the bold tags and ignoring case, so "apple" comes
        // first.
        Assert.Equal("<b>apple</b>,Fig,Pear", Order(bic));
        Assert.Equal("Name ▲", Label(bic, "Name").text);
    }

    [Fact]
    public void J38_ShopSort_TypesAndRowsThatStay()
    {
        Harness.NewGame();
        var bic = Shop(sell: true);
        bic.UpdateElements();
        // In sell mode with no rows, UpdateElements adds no sort strip. After rows are added the
        // second call does, since Press then finds the buttons.
        Assert.Null(bic.pageRect.Find("SortButtons"));
        var tall = Row(bic, "Tall", 2, height: 80f);
        Row(bic, "Mop", 9).preset = new InteractablePreset
        {
            retailItem = new RetailItemPreset { menuCategory = RetailItemPreset.MenuCategory.Value, desireCategory = RetailItemPreset.DesireCategory.food }
        };
        Row(bic, "Cup", 3).syncDisk = new SyncDiskPreset();
        Row(bic, "Rag", 5).sellInteractable = new Interactable { preset = new InteractablePreset { name = "Cloth" } };
        bic.UpdateElements();
        // Cloth, food (its desire, as the menu says only Value), Sync disk; the taller row stays on top.
        Press(bic, "Type");
        // The 80-high row stays first. The others follow by type: Rag (Cloth), Mop (food), Cup
        // (Sync disk).
        Assert.Equal("Tall,Rag,Mop,Cup", Order(bic));
        Press(bic, "Price");
        // By price: Cup 3, Rag 5, Mop 9, with the tall row still first.
        Assert.Equal("Tall,Cup,Rag,Mop", Order(bic));
        // The tall row sits directly under the 34-high sort strip.
        Assert.Equal(-34f, Y(tall));
    }

    static ShopSelectButtonController SellRow(string shown, string name, string preset, bool sell = true)
    {
        // Each row carries id 7, so the log line can be matched by id; the shown text, item name,
        // preset name and sell flag are the inputs to naming.
        var r = Harness.Make<ShopSelectButtonController>();
        r.text = r.gameObject.AddComponent<TextMeshProUGUI>();
        r.text.text = shown;
        r.sellMode = sell;
        r.sellInteractable = new Interactable { id = 7, name = name, preset = new InteractablePreset { name = preset } };
        return r;
    }

    /// <summary>
    /// This is the placeholder text a sell row shows before it is named; only rows still showing it
    /// get renamed.
    /// </summary>
    const string Template = "[Shop Item Name]";

    [Fact]
    public void J39_SellRowNames_TemplateRowGetsTheItemName()
    {
        Harness.NewGame();
        var r = SellRow(Template, "Red mug", "Mug");
        var log = Harness.During(r.UpdateButtonText);
        Assert.Equal("Red mug", r.text.text);
        Assert.Contains(log, l => l.StartsWith("Info: [SELLROW] id 7 preset 'Mug'") && l.EndsWith("wrote 'Red mug', now 'Red mug'"));
    }

    [Fact]
    public void J39_SellRowNames_FallbacksAndRowsLeftAlone()
    {
        Harness.NewGame();
        var table = Strings.stringTable;
        // The "evidence.names" table is swapped for one that only localises "Mug". The finally
        // block puts back the original, or removes the entry if there was none.
        bool had = table.TryGetValue("evidence.names", out var before);
        var names = new Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>();
        names["Mug"] = new Strings.DisplayString { displayStr = "Coffee mug" };
        table["evidence.names"] = names;
        try
        {
            // No name of its own: the preset's localised name, else its asset name; with none, the template stays.
            var rows = new[] { SellRow(Template, "", "Mug"), SellRow(Template, Template, "Kettle"), SellRow(Template, " ", ""),
                SellRow(Template, "Mug", "Mug", sell: false), SellRow("Old mug", "Mug", "Mug") };
            foreach (var r in rows) r.UpdateButtonText();
            Assert.Equal(new[] { "Coffee mug", "Kettle", Template, Template, "Old mug" }, rows.Select(r => r.text.text));
        }
        finally { if (had) table["evidence.names"] = before; else table.Remove("evidence.names"); }
    }

    // The case board and an open shop window far from anything other tests draw.
    static (ZoomContent zoom, InfoWindow shop, RectTransform panel) CaseBoard()
    {
        // The event system gets an input module and is made current, since the pointer events and
        // raycasts below rely on it.
        var es = Harness.Make<EventSystem>();
        es.gameObject.AddComponent<BaseInputModule>();
        EventSystem.current = es;
        CasePanelController.Instance = Harness.Make<CasePanelController>();
        var zoom = Harness.Make<ZoomContent>("Board");
        zoom.scroll = zoom.gameObject.AddComponent<ScrollRect>();
        zoom.scroll.content = Child<RectTransform>(zoom, "Content");
        // The board's viewport mouse-over is also the case panel's board mouse-over. isOver is
        // true, so the board would react to input.
        zoom.viewportMouseOver = CasePanelController.Instance.caseboardMO = Child<ViewportMouseOver>(zoom, "Viewport");
        zoom.viewportMouseOver.isOver = true;
        // In these tests each LateUpdate that is not held raises zoom by this step: 1 to 1.5 to 2.
        zoom.zoomStep = 0.5f;
        var go = new GameObject("Shop");
        var rect = go.AddComponent<RectTransform>();
        // The shop window is placed far out at (20000, 20000), 400 by 300 wide. Its
        // BuyInterfaceController child is what marks it as a shop.
        rect.localPosition = new Vector3(20000, 20000);
        rect.sizeDelta = new Vector2(400, 300);
        var shop = go.AddComponent<InfoWindow>();
        shop.rect = rect;
        Child<BuyInterfaceController>(shop, "Buy");
        // The panel's Image gives the pointer something to hit, and its size sets how far the hit
        // area reaches.
        var panel = Child<RectTransform>(shop, "Panel");
        panel.sizeDelta = new Vector2(400, 300);
        panel.gameObject.AddComponent<Image>();
        return (zoom, shop, panel);
    }

    /// <summary>
    /// Every drag carries a (10,0) delta, so an accepted drag moves the content by exactly that.
    /// </summary>
    static PointerEventData Drag(float x, float y) => new(EventSystem.current) { position = new Vector2(x, y), delta = new Vector2(10, 0) };

    /// <summary>
    /// Resets the mouse to zero after destroying the objects, so later tests do not start over the
    /// shop window.
    /// </summary>
    static void Gone(params Component[] cs) { foreach (var c in cs) Object.DestroyImmediate(c.gameObject); Input.mousePosition = Vector3.zero; }

    [Fact]
    public void J40_BoardGuard_BoardStillUnderShopWindow()
    {
        Harness.NewGame();
        var (zoom, shop, _) = CaseBoard();
        try
        {
            // Away from the window the board zooms and drags.
            Input.mousePosition = new Vector3(20000, 20400);
            zoom.LateUpdate();
            zoom.scroll.OnDrag(Drag(20000, 20400));
            Assert.Equal(1.5f, zoom.zoom);
            Assert.Equal(new Vector2(10, 0), zoom.scroll.content.anchoredPosition);
            // Over the shop window it holds still.
            Input.mousePosition = new Vector3(20000, 20000);
            var log = Harness.During(() => { zoom.LateUpdate(); zoom.scroll.OnDrag(Drag(20000, 20000)); });
            Assert.Equal(1.5f, zoom.zoom);
            Assert.True(zoom.viewportMouseOver.isOver);
            Assert.Equal(new Vector2(10, 0), zoom.scroll.content.anchoredPosition);
            Assert.Contains("Info: [BOARDGUARD] board zoom held under shop window 'Shop'", log);
            Assert.Contains("Info: [BOARDGUARD] board drag or scroll ignored under window 'Shop'", log);
        }
        finally { Gone(zoom, shop); }
    }

    [Fact]
    public void J40_BoardGuard_OnlyTheBoardAndOnlyWithinShopWindows()
    {
        Harness.NewGame();
        var (zoom, shop, panel) = CaseBoard();
        try
        {
            Input.mousePosition = new Vector3(20000, 20000);
            // Another scroll area under the shop window still scrolls.
            var list = Harness.Make<ScrollRect>();
            list.content = Child<RectTransform>(list, "Content");
            list.OnDrag(Drag(20000, 20000));
            Assert.Equal(new Vector2(10, 0), list.content.anchoredPosition);
            // A hit sticking out of its window by up to 5% of the width and one unit counts as the window's.
            panel.sizeDelta = new Vector2(440, 300);
            zoom.LateUpdate();
            Assert.Equal(1f, zoom.zoom);
            // One far beyond it is some other window's: the board zooms.
            panel.sizeDelta = new Vector2(1000, 300);
            zoom.LateUpdate();
            Assert.Equal(1.5f, zoom.zoom);
            // A window that is not a shop does not hold the board.
            panel.sizeDelta = new Vector2(400, 300);
            // Without its BuyInterfaceController the window is no longer a shop, so the board
            // zooms again, to 2.
            Object.DestroyImmediate(shop.GetComponentInChildren<BuyInterfaceController>().gameObject);
            zoom.LateUpdate();
            Assert.Equal(2f, zoom.zoom);
            Gone(list);
        }
        finally { Gone(zoom, shop); }
    }

    static InfoWindow DocumentWindow()
    {
        var w = Harness.Make<InfoWindow>();
        // A new GameObject starts active, so the pin button is visible until Setup decides
        // otherwise.
        w.pinButton = new GameObject("Pin");
        return w;
    }

    [Fact]
    public void J41_PinAnyDocument_DocumentWindowGetsThePinButton()
    {
        Harness.NewGame();
        var w = DocumentWindow();
        var receipt = new WindowStylePreset { name = "Receipt" };
        var log = Harness.During(() => w.Setup(receipt, new Evidence { interactable = new Interactable { name = "Diner receipt" } }, null));
        Assert.True(w.pinButton.activeSelf);
        // The button is shown for this window only; the style preset's own pinnable flag stays
        // false.
        Assert.False(receipt.pinnable);
        Assert.Contains("Info: [PINDOC] 'Receipt' window for Evidence 'Diner receipt' given a pin button", log);
    }

    [Fact]
    public void J41_PinAnyDocument_NoEvidenceNoPinAndTheGamesOwnFlagKept()
    {
        Harness.NewGame();
        var w = DocumentWindow();
        var style = new WindowStylePreset { name = "Message" };
        // With no evidence the button is hidden. When the game's own flag is true, the button
        // shows and the flag is kept.
        w.Setup(style, null, null);
        Assert.False(w.pinButton.activeSelf);
        style.pinnable = true;
        w.Setup(style, new Evidence(), null);
        Assert.True(style.pinnable && w.pinButton.activeSelf);
    }

    static InterfaceController Typing()
    {
        // A fresh event system has nothing selected, so typing mode is on with no text box in use.
        EventSystem.current = Harness.Make<EventSystem>();
        InterfaceController.Instance.playerTextInputActive = true;
        return InterfaceController.Instance;
    }

    [Fact]
    public void J42_TextInputGuard_TypingModeWithNoTextBoxSwitchedOff()
    {
        Harness.NewGame();
        var ic = Typing();
        // 1.1 seconds of running gives the guard time to notice and clear the flag.
        var log = Harness.During(() => Harness.Run(1.1f));
        Assert.False(ic.playerTextInputActive);
        Assert.Contains("Info: [TEXTINPUT] the game was still in typing mode with no text box in use: cleared, controller back", log);
    }

    [Fact]
    public void J42_TextInputGuard_KeptWhileABoxDesktopOrComputerIsInUse()
    {
        // Three conditions are tried one at a time, each cleared before the next. A selected input
        // field, desktop mode, or a computer in use each keep typing mode; only when none holds is
        // it switched off.
        var p = Harness.NewGame();
        var ic = Typing();
        var box = Harness.Make<TMP_InputField>();
        EventSystem.current.SetSelectedGameObject(box.gameObject);
        Harness.Run(1.1f);
        Assert.True(ic.playerTextInputActive);
        EventSystem.current.SetSelectedGameObject(null);
        ic.desktopMode = true;
        Harness.Run(1.1f);
        Assert.True(ic.playerTextInputActive);
        ic.desktopMode = false;
        p.computerInteractable = new Interactable();
        Harness.Run(1.1f);
        Assert.True(ic.playerTextInputActive);
        p.computerInteractable = null;
        Harness.Run(1.1f);
        Assert.False(ic.playerTextInputActive);
    }
}
