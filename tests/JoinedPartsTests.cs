/*
 * Issue 4: the parts that were joined to nothing (J5, J33-J36, J43) and the Elevators check, each
 * through the loaded plug-in.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Xunit;

namespace SoDPatch.Tests;

public class JoinedPartsTests
{
    /// <summary>
    /// Sets FootageDays to 7 so its label can be checked, then picks the entry: from 7 the setting
    /// comes back at 1, and handled stays null because the plug-in took the choice; the finally
    /// restores the setting, which the other tests share.
    /// </summary>
    [Fact]
    public void J5_FunctionsMenu_OurChoicesShowAndRunInGame()
    {
        Harness.NewGame();
        var menu = Harness.Make<QuickMenuController>();
        var days = Harness.Entry<int>("History", "FootageDays");
        int before = days.Value;
        days.Value = 7;
        try
        {
            menu.UpdateChoices();
            var labels = menu.choices.Select(c => c.label).ToArray();
            Assert.Equal("Save game", labels[0]);
            Assert.Contains("Footage kept: 7 days", labels);
            Assert.Contains("Skip lines with a click: " + Decor.OnOff(DialogSkip.IsOn), labels);
            menu.OnChoice("patch.footagedays");
            Assert.Equal(1, days.Value);
            Assert.Null(menu.handled);
            // A game id goes on to the game's own handling.
            menu.OnChoice("save");
            Assert.Equal("save", menu.handled);
        }
        finally { days.Value = before; }
    }

    /// <summary>
    /// With TestCallEntries off, no test-call entry appears, and the restart-murders entry is there
    /// exactly when MurderWatch reports a stall; once EndGame clears the singletons, the menu
    /// offers only the game's own save.
    /// </summary>
    [Fact]
    public void J5_FunctionsMenu_NoneOfOursOutOfGameOrWhenNothingToOffer()
    {
        Harness.NewGame();
        var menu = Harness.Make<QuickMenuController>();
        var calls = Harness.Entry<bool>("RingingPhones", "TestCallEntries");
        bool before = calls.Value;
        calls.Value = false;
        try
        {
            menu.UpdateChoices();
            Assert.DoesNotContain(menu.choices, c => c.id.StartsWith("patch.testcall"));
            Assert.Equal(MurderWatch.Stalled, menu.choices.Any(c => c.id == "patch.restartmurders"));
            Harness.EndGame();
            menu.UpdateChoices();
            Assert.Equal(new[] { "save" }, menu.choices.Select(c => c.id).ToArray());
        }
        finally { calls.Value = before; }
    }

    /// <summary>
    /// Reaches, by reflection, the private static list held by AssetBundleLoader's
    /// Hooks_ErrorsDebugging type; if that assembly, type or field is not found, a null is
    /// dereferenced and the test throws.
    /// </summary>
    static IList FailedContent() => (IList)Type.GetType("AssetBundleLoader.Hooks_ErrorsDebugging, AssetBundleLoader")
        .GetField("ContentThatFailedToLoad", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// One name put in before StartLoading is cleared and reported as dropped; the twelve names
    /// added after it are counted at OnStartGame, but only item1 to item10 are listed, each three
    /// spaces after the tag.
    /// </summary>
    [Fact]
    public void J33_ContentLoadWarning_DroppedAtLoadReportedAtStart()
    {
        Harness.NewGame();
        var list = FailedContent();
        list.Clear();
        list.Add("menu.bundle");
        var log = Harness.During(Harness.Make<CityConstructor>().StartLoading);
        Assert.Empty(list);
        Assert.Contains("Info: [CONTENT] dropped 1 names collected before the load began", log);
        for (int i = 1; i <= 12; i++) list.Add("item" + i);
        try
        {
            log = Harness.During(MurderController.Instance.OnStartGame);
            Assert.Contains("Info: [CONTENT] 12 names found during the load", log);
            Assert.Equal(Enumerable.Range(1, 10).Select(i => "Info: [CONTENT]   item" + i),
                log.Where(l => l.StartsWith("Info: [CONTENT]   ")));
        }
        finally { list.Clear(); }
    }

    /// <summary>
    /// GenerateNewCity by itself empties a list that still holds a name.
    /// </summary>
    [Fact]
    public void J33_ContentLoadWarning_NewCityClearsTooEmptyListQuiet()
    {
        var list = FailedContent();
        list.Add("x.bundle");
        var cc = Harness.Make<CityConstructor>();
        cc.GenerateNewCity();
        Assert.Empty(list);
        // Nothing to drop: no line.
        Assert.DoesNotContain(Harness.During(cc.StartLoading), l => l.Contains("[CONTENT]"));
    }

    /// <summary>
    /// Leaves the watcher with no game and no constructor for about two seconds of frames before a
    /// new constructor goes in, so the load it sees starts from nothing rather than from an earlier
    /// test's state.
    /// </summary>
    static CityConstructor FreshLoad()
    {
        Harness.EndGame();
        CityConstructor.Instance = null;
        Harness.Run(2.1f);
        var cc = CityConstructor.Instance = Harness.Make<CityConstructor>();
        return cc;
    }

    /// <summary>
    /// Takes the one log line that starts with the given text and parses the first space-separated
    /// word after it; it fails when no line matches or more than one does.
    /// </summary>
    static float Seconds(string[] log, string start)
        => float.Parse(Assert.Single(log, l => l.StartsWith(start)).Substring(start.Length).Split(' ')[0]);

    /// <summary>
    /// The warning comes during the 124 s run, after the state has been at 5 for about 120 to 126
    /// s, so its text starts with 'after 12'. By the done state, the load has sat at 5 for 2.1 +
    /// 124 + 4.1 s plus part of the last run, which gives the range of 128 to 133. The total must
    /// equal the start time plus that, within a second.
    /// </summary>
    [Fact]
    public void J34_LoadWatch_StateTimesTotalAndStallWarning()
    {
        var cc = FreshLoad();
        Assert.DoesNotContain(Harness.During(() => Harness.Run(2.1f)), l => l.Contains("[LOADWATCH]"));
        cc.loadState = (CityConstructor.LoadState)5;
        var log = Harness.During(() => Harness.Run(2.1f));
        float first = Seconds(log, "Info: [LOADWATCH] start took ");
        log = Harness.During(() => Harness.Run(124f));
        var stall = Assert.Single(log, l => l.Contains("[LOADWATCH]"));
        Assert.StartsWith("Warning: [LOADWATCH] still at 5 after 12", stall);
        Assert.Contains("Mods patching city code: " + Plugin.GUID + ": ", stall);
        Assert.Contains("CityConstructor.StartLoading", stall);
        // Once a state: no second warning.
        Assert.DoesNotContain(Harness.During(() => Harness.Run(4.1f)), l => l.Contains("[LOADWATCH]"));
        cc.loadState = CityConstructor.LoadState.done;
        log = Harness.During(() => Harness.Run(2.1f));
        float second = Seconds(log, "Info: [LOADWATCH] 5 took ");
        Assert.InRange(second, 128f, 133f);
        Assert.InRange(Seconds(log, "Info: [LOADWATCH] load finished in "), first + second - 1, first + second + 1);
        CityConstructor.Instance = null;
    }

    /// <summary>
    /// A constructor that goes away while at state 5 must end that load's record, not carry it over
    /// to the next constructor.
    /// </summary>
    [Fact]
    public void J34_LoadWatch_ConstructorGoneStartsTheNextLoadAfresh()
    {
        var cc = FreshLoad();
        cc.loadState = (CityConstructor.LoadState)5;
        Harness.Run(2.1f);
        CityConstructor.Instance = null;
        Harness.Run(2.1f);
        // A load seen first at its done state has no earlier state to time and no total.
        CityConstructor.Instance = Harness.Make<CityConstructor>();
        CityConstructor.Instance.loadState = CityConstructor.LoadState.done;
        Assert.DoesNotContain(Harness.During(() => Harness.Run(4.1f)), l => l.Contains("[LOADWATCH]"));
        CityConstructor.Instance = null;
    }

    // The game's room filter type, matched by its name only.
    sealed class RoomTypeFilter { }

    /// <summary>
    /// Adds to the toolbox cache, under the given type, a dictionary holding one 'Bar' entry and
    /// returns it, so the test can see afterwards whether that entry was taken out.
    /// </summary>
    static Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Object> Bucket(Toolbox tb, Type t)
    {
        var d = new Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Object>();
        d.Add("Bar", new Il2CppSystem.Object());
        tb.resourcesCache.Add(Il2CppSystem.Type.From(t), d);
        return d;
    }

    /// <summary>
    /// The run number is the fifth word of the first line: 'Info: [CITIESV2] set-up run 3 finished'
    /// split on spaces gives '3' at index 4. The second set-up must bring in a new Bar preset while
    /// Office stays the same object, drop Bar only from the filter-type bucket, and leave
    /// furnitureRoomTypeRef keyed by just Office and the new Bar.
    /// </summary>
    [Fact]
    public void J35_CitiesV2Reload_SecondSetUpTakesLeftoverRoomsOut()
    {
        Assert.Contains("Info: [CITIESV2] guard for a second city load in one session is on", Harness.Lines);
        var tb = Toolbox.Instance = Harness.Make<Toolbox>();
        var filters = Bucket(tb, typeof(RoomTypeFilter));
        var other = Bucket(tb, typeof(FurniturePreset));
        static void SetUp(params string[] rooms) { BuildingLoader.Postfix(); foreach (var r in rooms) RoomLoader.LoadRoom(r); }
        var log = Harness.During(() => SetUp("Bar", "Office"));
        int first = int.Parse(log[0].Split(' ')[4]);
        Assert.Equal($"Info: [CITIESV2] run {first}: room 'Bar', removed 1 leftover entries and 0 furniture lists", log[1]);
        var rooms = tb.resourcesCache[Il2CppSystem.Type.From(typeof(RoomClassPreset))];
        var (bar, office) = (rooms["Bar"], (RoomClassPreset)rooms["Office"]);
        log = Harness.During(() => SetUp("Bar"));
        Assert.Equal($"Info: [CITIESV2] set-up run {first + 1} finished", log[0]);
        Assert.Equal($"Info: [CITIESV2] run {first + 1}: room 'Bar', removed 1 leftover entries and 1 furniture lists", log[1]);
        Assert.NotSame(bar, rooms["Bar"]);
        Assert.Same(office, rooms["Office"]);
        Assert.False(filters.ContainsKey("Bar"));
        Assert.True(other.ContainsKey("Bar"));
        Assert.True(tb.furnitureRoomTypeRef.Keys.ToHashSet().SetEquals(new[] { office, (RoomClassPreset)rooms["Bar"] }));
    }

    /// <summary>
    /// Used as a Harmony prefix with the lowest priority, so it throws in the patched set-up after
    /// any other prefixes have run.
    /// </summary>
    static void Throw() => throw new InvalidOperationException("bad tile");

    /// <summary>
    /// With no toolbox, loading a room only logs that there is no cache; the finally unpatches by
    /// the test's own id, so later tests call the set-up unpatched.
    /// </summary>
    [Fact]
    public void J35_CitiesV2Reload_NoCacheYetAndFailedSetUp()
    {
        Toolbox.Instance = null;
        var log = Harness.During(() => RoomLoader.LoadRoom("Bar"));
        Assert.Single(log, l => l.StartsWith("Info: [CITIESV2] run ") && l.EndsWith(": no cache yet for 'Bar'"));
        // A set-up that throws is logged as failed and the exception goes on to the caller.
        var h = new Harmony("test.citiesv2");
        var setUp = AccessTools.Method(typeof(BuildingLoader), nameof(BuildingLoader.Postfix));
        h.Patch(setUp, prefix: new HarmonyMethod(typeof(JoinedPartsTests), nameof(Throw)) { priority = Priority.Last });
        try
        {
            log = Harness.During(() => Assert.Throws<InvalidOperationException>(BuildingLoader.Postfix));
            Assert.Single(log, l => l.StartsWith("Info: [CITIESV2] set-up run ") && l.EndsWith(" failed: InvalidOperationException bad tile"));
        }
        finally { h.UnpatchAll("test.citiesv2"); }
    }

    /// <summary>
    /// A fresh RestartSafeController becomes the instance that holds the city name, with a main
    /// menu to drive it.
    /// </summary>
    static (RestartSafeController, MainMenuController) NewCityScreen()
        => (RestartSafeController.Instance = Harness.Make<RestartSafeController>(), Harness.Make<MainMenuController>());

    /// <summary>
    /// A name that was neither rolled nor confirmed is replaced at generation by a new roll, which
    /// must differ from both the stale name and the earlier roll.
    /// </summary>
    [Fact]
    public void J36_CityNameField_StaleNameRolledAfresh()
    {
        var (store, menu) = NewCityScreen();
        menu.RandomCityName();
        string rolled = store.cityName;
        store.cityName = "Old Town";
        var log = Harness.During(menu.SelectGenNewCity);
        Assert.NotEqual("Old Town", store.cityName);
        Assert.NotEqual(rolled, store.cityName);
        Assert.Contains($"Info: [CITYNAME] replaced 'Old Town' with '{store.cityName}'", log);
    }

    /// <summary>
    /// A rolled name, a name confirmed through the rename popup and an empty name all survive
    /// SelectGenNewCity, and the empty one does so without a log line.
    /// </summary>
    [Fact]
    public void J36_CityNameField_RolledTypedOrEmptyNameKept()
    {
        var (store, menu) = NewCityScreen();
        menu.RandomCityName();
        string rolled = store.cityName;
        menu.SelectGenNewCity();
        Assert.Equal(rolled, store.cityName);
        store.cityName = "Typed Town";
        menu.OnChangeCityNamePopupConfirm();
        menu.SelectGenNewCity();
        Assert.Equal("Typed Town", store.cityName);
        store.cityName = "";
        Assert.DoesNotContain(Harness.During(menu.SelectGenNewCity), l => l.Contains("[CITYNAME]"));
        Assert.Equal("", store.cityName);
    }

    /// <summary>
    /// The private static count of logged shop lines; each test sets it back to 0 so that the cap
    /// of 40 counts from zero, since statics are shared across the process.
    /// </summary>
    static readonly FieldInfo ShopLogs = typeof(ShopPasswords).GetField("logs", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// A Human standing at an address named Diner that is its own thisAsAddress; with withPreset
    /// false, the address has no preset.
    /// </summary>
    static Human AtPlace(bool needsPassword, bool withPreset = true)
    {
        var a = Harness.Make<NewAddress>("Diner");
        a.thisAsAddress = a;
        if (withPreset) a.addressPreset = new AddressPreset { needsPassword = needsPassword };
        var h = Harness.Make<Human>();
        h.currentGameLocation = a;
        return h;
    }

    static DialogPreset Dialog(string name)
    {
        var d = new DialogPreset();
        d.name = name;
        return d;
    }

    [Fact]
    public void J43_ShopPasswords_DialogAtBusinessLogged()
    {
        Harness.NewGame();
        ShopLogs.SetValue(null, 0);
        var log = Harness.During(() => Harness.Make<DialogController>().ExecuteDialog(Dialog("AskPassword"), AtPlace(true)));
        Assert.Contains("Info: [SHOPTALK] 'AskPassword' at Diner, needs a password: True", log);
    }

    /// <summary>
    /// Of the 48 dialogs, the Human with no location and the null speaker log nothing, while the
    /// preset-less Diner logs with a password need of False and comes first, so only 39 of the 45
    /// Buy dialogs fit under the cap of 40.
    /// </summary>
    [Fact]
    public void J43_ShopPasswords_OnlyAtAPlaceAndCappedAt40()
    {
        Harness.NewGame();
        ShopLogs.SetValue(null, 0);
        var dc = Harness.Make<DialogController>();
        var log = Harness.During(() =>
        {
            dc.ExecuteDialog(Dialog("Hello"), Harness.Make<Human>());
            dc.ExecuteDialog(Dialog("Hello"), null);
            dc.ExecuteDialog(Dialog("Hello"), AtPlace(true, withPreset: false));
            for (int i = 0; i < 45; i++) dc.ExecuteDialog(Dialog("Buy"), AtPlace(false));
        });
        var talk = log.Where(l => l.Contains("[SHOPTALK]")).ToArray();
        Assert.Equal(40, talk.Length);
        Assert.Equal("Info: [SHOPTALK] 'Hello' at Diner, needs a password: False", talk[0]);
        Assert.Equal("Info: [SHOPTALK] 'Buy' at Diner, needs a password: False", talk[39]);
    }

    /// <summary>
    /// Listing a plug-in under FasterElevators' id in the chainloader makes Elevators.Apply log
    /// that it leaves the work to that mod and patch nothing; the finally removes the entry so
    /// later tests find it absent.
    /// </summary>
    [Fact]
    public void J15_Elevators_LeftToFasterElevatorsWhenListed()
    {
        const string other = "truedartt.fasterelevators";
        IL2CPPChainloader.Instance.Plugins[other] = new PluginInfo();
        try
        {
            var h = new Harmony("test.elevators");
            var log = Harness.During(() => Elevators.Apply(h, Harness.Plugin));
            Assert.Contains("Info: [LIFT] FasterElevators is installed, leaving elevators to it", log);
            Assert.Empty(h.GetPatchedMethods());
        }
        finally { IL2CPPChainloader.Instance.Plugins.Remove(other); }
    }
}
