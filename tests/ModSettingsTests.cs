/*
 * J4: the Mod Settings menu, on a Settings screen and graphics window built in the stand-in, with a
 * second plug-in (TestMod) whose settings are listed, changed and saved to its own .cfg.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SoDPatch.Tests;

/// <summary>
/// A second plug-in with six settings, one of each kind the menu handles: a bool, an enum, an int
/// limited to a range, a KeyCode, a string, and a byte with no range.
/// </summary>
[BepInPlugin("test.other", "Other Mod", "1.0")]
public class TestMod : BasePlugin
{
    /// <summary>
    /// Three values, so pressing the Speed row cycles Slow, Fast, Off and then wraps back to Slow.
    /// </summary>
    public enum Pace { Slow, Fast, Off }
    public ConfigEntry<bool> On;
    public ConfigEntry<Pace> Speed;
    public ConfigEntry<int> Volume;
    public ConfigEntry<KeyCode> Key;
    public ConfigEntry<string> Title;
    public ConfigEntry<byte> Level;

    public override void Load()
    {
        On = Config.Bind("General", "Enabled", true, "Turns it on.");
        Speed = Config.Bind("General", "Speed", Pace.Slow, "How fast.");
        // The 0-100 range makes each left or right step 10, a tenth of the range.
        Volume = Config.Bind("Sound", "Volume", 50, new ConfigDescription("How loud.", new AcceptableValueRange<int>(0, 100)));
        Key = Config.Bind("Keys", "OpenMenu", KeyCode.F7, "Opens it.");
        Title = Config.Bind("Keys", "Title", "Hello", "Its title.");
        Level = Config.Bind("Keys", "Level", (byte)0, "Its level.");
    }
}

/// <summary>
/// xUnit creates a new instance for each test and calls Dispose after it. Dispose clears the menu,
/// popup and input singletons and releases all keys, so no test inherits another's screen.
/// </summary>
public class ModSettingsTests : IDisposable
{
    /// <summary>
    /// Shared by every test in the class and created only on first use. The field m picks it up
    /// through Mod() each time, which also resets its values.
    /// </summary>
    static TestMod mod;
    readonly TestMod m = Mod();

    /// <summary>The second plug-in, listed in the chainloader once, with every value at its default.</summary>
    static TestMod Mod()
    {
        if (mod == null)
        {
            _ = Harness.Plugin;
            mod = new TestMod();
            mod.Load();
            // Registered in the chainloader under its GUID. The metadata is read from its own
            // attribute, so the menu lists it as "Other Mod" and names its file test.other.cfg.
            IL2CPPChainloader.Instance.Plugins["test.other"] = new PluginInfo { Metadata = typeof(TestMod).GetCustomAttribute<BepInPlugin>(), Instance = mod };
        }
        // Every entry is put back to its default, because the instance is shared. A value changed
        // in one test would otherwise show up in the next test's rows and hints.
        foreach (var (_, e) in mod.Config) e.BoxedValue = e.DefaultValue;
        InputController.Instance = null;
        PopupMessageController.Instance = null;
        UnityEngine.Input.ReleaseAll();
        return mod;
    }

    public void Dispose()
    {
        UnityEngine.Input.ReleaseAll();
        MainMenuController.Instance = null;
        PopupMessageController.Instance = null;
        InputController.Instance = null;
    }

    /// <summary>
    /// Creates a GameObject with a RectTransform. When a parent is given, it is attached with
    /// worldPositionStays false, keeping its local layout.
    /// </summary>
    static RectTransform Rt(string name, Transform parent)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        if (parent != null) rt.SetParent(parent, false);
        return rt;
    }

    /// <summary>
    /// A game-style button: a ButtonController with a Button and a child TextMeshPro label named
    /// "Text".
    /// </summary>
    static ButtonController Btn(string name, Transform parent)
    {
        var rt = Rt(name, parent);
        var b = rt.gameObject.AddComponent<ButtonController>();
        b.button = rt.gameObject.AddComponent<Button>();
        b.text = Rt("Text", rt).gameObject.AddComponent<TextMeshProUGUI>();
        return b;
    }

    /// <summary>The game's Settings screen (component 2) and graphics window (component 9), with
    /// the Settings screen showing, left two seconds for the button to be added (and five for an
    /// earlier test's note to end).</summary>
    static MainMenuController Screen(bool window = true, bool label = true)
    {
        var mm = Harness.Make<MainMenuController>();
        MainMenuController.Instance = mm;
        mm.mainMenuActive = true;
        mm.mouseOverText = Harness.Make<TextMeshProUGUI>();
        var canvas = Rt("Canvas", null);
        var settings = Rt("SettingsScreen", canvas);
        var area = Rt("ButtonArea", settings);
        // The Settings screen starts with two buttons, Graphics and Back. The first test expects
        // the mod button to be inserted between them, both among the siblings and in this buttons
        // list.
        mm.components.Add(new MainMenuController.MenuComponent { component = (MainMenuController.Component)2, rect = settings, buttons = new() { Btn("Graphics", area), Btn("Back", area) } });
        if (window)
        {
            var win = Rt("GraphicsWindow", canvas);
            // The header's title label carries a MenuAutoTextController.
            Rt("PanelTitle", Rt("Header", win)).gameObject.AddComponent<TextMeshProUGUI>().gameObject.AddComponent<MenuAutoTextController>();
            var view = Rt("Scroll View", Rt("Components", win));
            view.gameObject.AddComponent<ScrollRect>();
            // The graphics window's content holds a single VsyncToggle row, 1000 by 50, with a
            // LabelText label. Without the label, the plug-in logs that it has no label to copy
            // and adds no button.
            var vsync = Rt("VsyncToggle", Rt("Content", Rt("Viewport", view)));
            vsync.sizeDelta = new Vector2(1000, 50);
            if (label) Rt("LabelText", vsync).gameObject.AddComponent<TextMeshProUGUI>();
            Btn("Apply", Rt("ButtonArea", win));
            // The window's Back button is placed under the ButtonArea created on the line above,
            // found by name.
            Btn("Back", win.Find("ButtonArea"));
            // The window starts hidden and is registered as menu component 9.
            win.gameObject.SetActive(false);
            mm.components.Add(new MainMenuController.MenuComponent { component = (MainMenuController.Component)9, rect = win, buttons = new() });
        }
        mm.SetMenuComponent((MainMenuController.Component)2);
        Harness.Make<EventSystem>();
        Harness.Run(5.1f);
        return mm;
    }

    /// <summary>
    /// Looks for the added button under the Settings screen's ButtonArea. It is null when the
    /// plug-in gave up adding it.
    /// </summary>
    static ButtonController ModButton(MainMenuController mm) => mm.components[0].rect.Find("ButtonArea/ModSettings")?.GetComponent<ButtonController>();

    static void Click(ButtonController b, PointerEventData.InputButton which = PointerEventData.InputButton.Left)
    {
        // Calls the button's click handler directly with the chosen mouse button, then runs one
        // short frame so the menu can react.
        b.OnPointerClick(new PointerEventData(EventSystem.current) { button = which });
        Harness.Run(0.02f);
    }

    /// <summary>
    /// Holds the key for the given time, releases it, and runs one more frame so the release is
    /// seen. A hold of 0.6 s is long enough for the key to repeat.
    /// </summary>
    static void Key(KeyCode k, float seconds = 0.02f)
    {
        UnityEngine.Input.Press(k);
        Harness.Run(seconds);
        UnityEngine.Input.Release(k);
        Harness.Run(0.02f);
    }

    /// <summary>The rows of the page now showing: the mods of the list, or one mod's settings.</summary>
    static ButtonController[] Rows(MainMenuController mm)
    {
        // The page in use is laid out like the graphics window, and its entries are the children
        // named "Row" under the scroll view's content, taken in child order.
        var body = mm.currentComponent.rect.Find("Components/Scroll View/Viewport/Content");
        return Enumerable.Range(0, body.childCount).Select(body.GetChild).Where(t => t.name == "Row").Select(t => t.GetComponent<ButtonController>()).ToArray();
    }

    /// <summary>
    /// Opens the mod list, then the row whose text begins with "Other Mod", and returns that mod's
    /// setting rows.
    /// </summary>
    static ButtonController[] OpenOtherMod(MainMenuController mm)
    {
        Click(ModButton(mm));
        Click(Rows(mm).Single(r => r.text.text.StartsWith("Other Mod")));
        return Rows(mm);
    }

    /// <summary>
    /// The hint shown for the selected row or the last action is read from the main menu's
    /// mouse-over text.
    /// </summary>
    static string Hint(MainMenuController mm) => mm.mouseOverText.text;

    [Fact]
    public void J4_ModSettings_ButtonOpensListAndModAndSavesAPress()
    {
        var mm = Screen();
        var button = ModButton(mm);
        Assert.Equal("Mod Settings", button.text.text);
        // The new button sits at index 1, between Graphics and Back, both among the transform's
        // children and in the component's button list.
        Assert.Equal("ModSettings", button.transform.parent.GetChild(1).name);
        Assert.Same(button, mm.components[0].buttons[1]);

        var log = Harness.During(() => Click(button));
        var list = Rows(mm);
        Assert.Contains($"Info: [MODSET] list opened, {list.Length} mods", log);
        Assert.Contains(list, r => r.text.text.StartsWith("Alnotra's Assortment  <alpha=#88>"));
        // A list row is the mod's name, two spaces, then its setting count drawn dimmed by the
        // alpha tags and set back to full alpha afterwards.
        var other = Array.FindIndex(list, r => r.text.text == "Other Mod  <alpha=#88>6 settings<alpha=#FF>");
        EventSystem.current.SetSelectedGameObject(list[other].gameObject);
        Harness.Run(0.02f);
        // Selecting a row, rather than clicking it, changes only the hint: the name, the count and
        // the config file name, which is the GUID plus ".cfg".
        Assert.Equal("Other Mod: 6 settings in test.other.cfg", Hint(mm));

        log = Harness.During(() => Click(list[other]));
        Assert.Contains("Info: [MODSET] opened Other Mod, 6 settings", log);
        var rows = Rows(mm);
        // Setting rows read "Key:  value". A key such as OpenMenu is split at its capital into
        // "Open Menu", and a bool is shown as On or Off.
        Assert.Equal(new[] { "Enabled:  On", "Speed:  Slow", "Volume:  50", "Open Menu:  F7", "Title:  Hello", "Level:  0" }, rows.Select(r => r.text.text));
        Assert.Equal("Turns it on. Default: On. A, Enter or left/right to change.", Hint(mm));

        log = Harness.During(() => Click(rows[0]));
        Assert.False(m.On.Value);
        // The leading "* " marks a value that differs from its default. The new value is written
        // to the mod's .cfg file at once, as the next assert reads.
        Assert.Equal("* Enabled:  Off", rows[0].text.text);
        Assert.Contains("Info: [MODSET] test.other General/Enabled: On -> Off", log);
        Assert.Contains("Enabled = false", File.ReadAllText(m.Config.ConfigFilePath));

        // Escape goes back to the list, on this mod's row; the page's Back to the Settings screen.
        Key(KeyCode.Escape);
        Assert.StartsWith("Other Mod", Rows(mm)[other].text.text);
        Assert.Same(Rows(mm)[other].gameObject, EventSystem.current.currentSelectedGameObject);
        Click(mm.currentComponent.rect.Find("ButtonArea/Back").GetComponent<ButtonController>());
        // Component 2 is the game's Settings screen.
        Assert.Equal(2, (int)mm.currentComponent.component);
    }

    [Fact]
    public void J4_ModSettings_PressCyclesAndLeftRightSteps()
    {
        var mm = Screen();
        var rows = OpenOtherMod(mm);
        // An enum cycles forward and wraps; left steps back and wraps the other way.
        Click(rows[1]);
        Click(rows[1]);
        Assert.Equal(TestMod.Pace.Off, m.Speed.Value);
        Click(rows[1]);
        // Three presses go Slow, Fast, Off and back to Slow. Slow is the default, so the row has
        // no "*".
        Assert.Equal("Speed:  Slow", rows[1].text.text);
        EventSystem.current.SetSelectedGameObject(rows[1].gameObject);
        Harness.Run(0.02f);
        // Left from Slow wraps backwards to Off.
        Key(KeyCode.LeftArrow);
        Assert.Equal("* Speed:  Off", rows[1].text.text);

        // A ranged number steps by a tenth of its range, repeats while held and stops at its top.
        EventSystem.current.SetSelectedGameObject(rows[2].gameObject);
        Harness.Run(0.02f);
        Assert.Equal("How loud. Default: 50. Left/right to change, A or Enter to type a value.", Hint(mm));
        // One right step moves 50 to 60, a tenth of the 0-100 range.
        Key(KeyCode.RightArrow);
        Assert.Equal(60, m.Volume.Value);
        // Holding the key for 0.6 s gives the first step and then repeats, each logged once, and
        // stops at the top: 60, 70, 80, 90, 100.
        var log = Harness.During(() => Key(KeyCode.RightArrow, 0.6f));
        Assert.Equal(new[] { "60 -> 70", "70 -> 80", "80 -> 90", "90 -> 100" }, log.Where(l => l.Contains("Sound/Volume")).Select(l => l.Split(": ").Last()));
        // At 100, a further step is refused without any log line.
        log = Harness.During(() => Key(KeyCode.RightArrow));
        Assert.DoesNotContain(log, l => l.Contains("[MODSET]"));
        // Left from 100 gives 90, which is saved to the file, and the same row stays selected.
        Key(KeyCode.LeftArrow);
        Assert.Equal("* Volume:  90", rows[2].text.text);
        Assert.Contains("Volume = 90", File.ReadAllText(m.Config.ConfigFilePath));
        Assert.Same(rows[2].gameObject, EventSystem.current.currentSelectedGameObject);

        // A byte with no range takes no step below 0, its type's own limit.
        EventSystem.current.SetSelectedGameObject(rows[5].gameObject);
        Harness.Run(0.02f);
        // The byte is already at 0, its lowest value, so pressing left changes nothing and writes
        // nothing to the log.
        log = Harness.During(() => Key(KeyCode.LeftArrow));
        Assert.Equal(new string[0], log);
        Assert.Equal("Level:  0", rows[5].text.text);
    }

    [Fact]
    public void J4_ModSettings_KeyCapturedCancelledAndCleared()
    {
        var mm = Screen();
        var rows = OpenOtherMod(mm);
        EventSystem.current.SetSelectedGameObject(rows[3].gameObject);
        Harness.Run(0.02f);
        Assert.Equal("Opens it. Default: F7. A or Enter, then press the new key.", Hint(mm));
        Click(rows[3]);
        // Clicking a key row starts a capture. The row shows a bold prompt and the dimmed help
        // text for cancelling or clearing the key.
        Assert.Equal("Open Menu:  <b>press a key</b>  <alpha=#99>(Esc or B cancels, Delete sets None)<alpha=#FF>", rows[3].text.text);
        // While a key is awaited, other rows take no click.
        Click(rows[0]);
        Assert.True(m.On.Value);
        Harness.Run(0.3f);
        var log = Harness.During(() => Key(KeyCode.P));
        Assert.Equal(KeyCode.P, m.Key.Value);
        Assert.Contains("Info: [MODSET] test.other Keys/OpenMenu: F7 -> P", log);
        // After the change, the hint names the other plug-in settings that are bound to the same
        // key.
        Assert.Equal("Now P. Also used by: Alnotra's Assortment (Unstuck Key).", Hint(mm));
        Assert.Equal("* Open Menu:  P", rows[3].text.text);

        // Escape only ends the capture, and the page stays.
        var page = mm.currentComponent;
        Click(rows[3]);
        Harness.Run(0.3f);
        Key(KeyCode.Escape);
        // Escape during a capture keeps P and does not leave the page, while Escape outside a
        // capture goes back to the list, as in the first test.
        Assert.Equal(KeyCode.P, m.Key.Value);
        Assert.Equal("Key not changed.", Hint(mm));
        Assert.Same(page, mm.currentComponent);
        // Delete sets None.
        Click(rows[3]);
        Harness.Run(0.3f);
        Key(KeyCode.Delete);
        Assert.Equal(KeyCode.None, m.Key.Value);
        Assert.Equal("Now None.", Hint(mm));
    }

    /// <summary>
    /// Types the text into the popup's field, marks the popup inactive, and invokes the right-hand
    /// (OK) callback the plug-in set. Then it runs a frame for the result.
    /// </summary>
    static void Ok(PopupMessageController p, string text)
    {
        p.inputField.text = text;
        p.active = false;
        p.OnRightButton();
        Harness.Run(0.02f);
    }

    [Fact]
    public void J4_ModSettings_TextBoxSavesOrRefuses()
    {
        var mm = Screen();
        var rows = OpenOtherMod(mm);
        // No text box in this scene.
        Click(rows[4]);
        Assert.Equal("The text box is not available here.", Hint(mm));

        // With a popup controller present, the ranged Volume row opens a text box holding its
        // current value, titled with the setting's name.
        var p = PopupMessageController.Instance = Harness.Make<PopupMessageController>();
        p.inputField = Harness.Make<TMP_InputField>();
        p.titleText = Harness.Make<TextMeshProUGUI>();
        Click(rows[2]);
        Assert.True(p.active);
        Assert.Equal("50", p.inputField.text);
        Assert.Equal("Volume", p.titleText.text);
        // 150 is above the 0-100 range and is refused, so the value stays 50.
        Ok(p, "150");
        Assert.Equal("That value is outside what this setting allows. Kept 50.", Hint(mm));
        Click(rows[2]);
        // "loud" cannot be read as an int, so the value stays 50 and the hint says so.
        Ok(p, "loud");
        Assert.Equal("That is not a valid value here. Kept 50.", Hint(mm));
        Click(rows[2]);
        p.active = false;
        // The left-hand callback cancels the text box without a change.
        p.OnLeftButton();
        Harness.Run(0.02f);
        Assert.Equal("Not changed.", Hint(mm));
        Assert.Equal(50, m.Volume.Value);

        Click(rows[4]);
        // The typed text is trimmed, so " World " is saved as "World" and shown with the "*" mark.
        var log = Harness.During(() => Ok(p, " World "));
        Assert.Equal("World", m.Title.Value);
        Assert.Equal("Saved: World.", Hint(mm));
        Assert.Equal("* Title:  World", rows[4].text.text);
        Assert.Contains("Info: [MODSET] test.other Keys/Title: Hello -> World", log);
        Assert.Contains("Title = World", File.ReadAllText(m.Config.ConfigFilePath));

        // A text box closed another way is let go half a second later.
        Click(rows[4]);
        p.active = false;
        Harness.Run(0.6f);
        // Once the text box is released, both callbacks on the popup are cleared.
        Assert.Null(p.OnRightButton);
        Assert.Null(p.OnLeftButton);
    }

    [Fact]
    public void J4_ModSettings_ClicksAndMissingScreenParts()
    {
        var mm = Screen();
        var button = ModButton(mm);
        // A right click, and a keyboard press on a button that is not the highlighted one, do nothing.
        Click(button, PointerEventData.InputButton.Right);
        InputController.Instance = Harness.Make<InputController>();
        InterfaceController.Instance = Harness.Make<InterfaceController>();
        // With an InputController present, a press is taken only when the pressed button is the
        // one the interface has highlighted. Here Graphics is highlighted, so nothing opens.
        InterfaceController.Instance.selectedElement = mm.components[0].buttons[0];
        Click(button);
        Assert.Equal(2, (int)mm.currentComponent.component);
        InterfaceController.Instance.selectedElement = button;
        Click(button);
        // Once the mod button itself is highlighted, the press opens the mod page.
        Assert.NotEqual(2, (int)mm.currentComponent.component);
        // The game's back action on our page goes back through the list.
        mm.PreviousMenu();
        Assert.Equal(2, (int)mm.currentComponent.component);

        // Without the graphics window there is nothing to build the page from, so the plug-in
        // warns and adds no button.
        var log = Harness.During(() => mm = Screen(window: false));
        Assert.Contains("Warning: [MODSET] the Settings screen or the graphics window is missing", log);
        Assert.Null(ModButton(mm));
        // With the window but no label on the Vsync row, the plug-in warns and again adds no
        // button.
        log = Harness.During(() => mm = Screen(label: false));
        Assert.Contains("Warning: [MODSET] no button or label to copy", log);
        Assert.Null(ModButton(mm));
    }
}
