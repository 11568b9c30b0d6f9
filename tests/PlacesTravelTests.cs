/*
 * J24-J32: places, knocks, card buttons, unstuck, clipping items, phones, tiredness, computers.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static SoDPatch.Tests.Harness;
using Object = UnityEngine.Object;

namespace SoDPatch.Tests;

/// <summary>
/// Each test starts from NewGame, builds only the game objects its feature reads, runs the game
/// code inside During and checks both object state and the Info lines During hands back. Objects
/// built here are kept as locals, so the assertions always read the same instances the game code
/// changed.
/// </summary>
public class PlacesTravelTests
{
    /// <summary>
    /// Presets in these tests are told apart only by their name. For example, J32 builds the same
    /// usage point under "Computer" and under "Chair" to get opposite results.
    /// </summary>
    static T Named<T>(string name) where T : ScriptableObject, new() => new T { name = name };

    /// <summary>
    /// The old value is read before the new one is set, and it is put back in finally. A failing
    /// assertion inside the action therefore cannot leave the setting changed for later tests.
    /// Nested calls unwind in order because each one restores what it read.
    /// </summary>
    static void With<T>(string section, string key, T value, Action a)
    {
        var e = Harness.Entry<T>(section, key);
        T old = e.Value;
        e.Value = value;
        try { a(); } finally { e.Value = old; }
    }

    /// <summary>
    /// UpdateChoices runs when the menu is built, so the choices reflect the settings at that
    /// moment. A test that changes a setting with With must build the menu inside that With to see
    /// its effect, as the test-call entry in J30 does.
    /// </summary>
    static QuickMenuController Menu()
    {
        var m = Make<QuickMenuController>();
        m.UpdateChoices();
        return m;
    }

    // J24 PlaceNames

    const string Plaza = "ShoppingPlazaBuildingPreset";
    /// <summary>
    /// The field is static, so one BuildingPreset per name is shared by every building and place
    /// kind across all tests. Kind indexes this map directly, so it throws KeyNotFoundException
    /// unless a Building with that preset name was made first. Sharing the instance is what lets
    /// limitToBuildings match a building's preset by reference.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, BuildingPreset> kinds = new();

    /// <summary>
    /// Each building gets one floor under key 0 holding one address, and tests reach that address
    /// as floors[0].addresses[0]. With street left null, the building has no street of its own, so
    /// J24 can show the street being found from the door or the outside tiles.
    /// </summary>
    static NewBuilding Building(int id, string name, string preset, string street = null)
    {
        var b = Make<NewBuilding>(name);
        b.buildingID = id;
        // A preset name seen before reuses the cached preset; a new name creates the preset and
        // stores it in the same expression.
        b.preset = kinds.TryGetValue(preset, out var k) ? k : kinds[preset] = Named<BuildingPreset>(preset);
        if (street != null) b.street = Street(street);
        var f = Make<NewFloor>();
        b.floors.Add(0, f);
        var a = Make<NewAddress>(name);
        a.building = b;
        f.addresses.Add(a);
        // The address is added to the city's address directory. In J24 the "checked N buildings"
        // count equals the number of Building calls in the test: 3 in the first and 9 in the
        // second.
        CityData.Instance.addressDirectory.Add(a);
        return b;
    }

    static StreetController Street(string name)
    {
        // The street refers to itself as thisAsStreet, so one object serves both as the node's
        // game location and as the street.
        var s = Make<StreetController>(name);
        s.thisAsStreet = s;
        return s;
    }

    [Fact]
    public void J24_PlaceNames_PlazaAfterItsStreetCityHallNumberedRoomNameAdded()
    {
        NewGame();
        // The street name ends in a space, yet the expected name is "Elm Street Plaza" with a
        // single space, so the trailing space must not carry into the name. The address and its
        // lobby take the new name too, and the lobby keeps its " Lobby" suffix.
        var plaza = Building(7, "Ashby Building", Plaza, "Elm Street ");
        var addr = plaza.floors[0].addresses[0];
        var lobby = Make<NewRoom>("Ashby Building Lobby");
        addr.rooms.Add(lobby);
        var hall2 = Building(9, "City Hall", "CityHallPreset");
        // This hall is made after the other but has the lower id, 3. It keeps the plain name, and
        // id 9 becomes "City Hall 2", so numbering follows id and not creation order. The preset
        // names "CityHallPreset" and "cityhall" differ in case and suffix, yet both count as City
        // Halls.
        var hall1 = Building(3, "City Hall", "cityhall");
        // The room-name table starts empty, and the run adds a "customparkroomconfig" entry
        // reading "Plaza".
        Strings.stringTable["names.rooms"] = new();
        var log = During(MurderController.Instance.OnStartGame);
        Assert.Equal(new[] { "Elm Street Plaza", "Elm Street Plaza", "Elm Street Plaza Lobby" }, new[] { plaza.name, addr.name, lobby.name });
        Assert.Equal(new[] { "City Hall", "City Hall 2" }, new[] { hall1.name, hall2.name });
        Assert.Equal("Plaza", Strings.stringTable["names.rooms"]["customparkroomconfig"].displayStr);
        Assert.Contains("Info: [NAMES] checked 3 buildings: 1 plazas named, 1 City Halls numbered", log);
    }

    [Fact]
    public void J24_PlaceNames_StreetFromDoorOrTilesClashNumberedPlayerNamesKept()
    {
        NewGame();
        var door = Building(1, "A", Plaza);
        // This building has no street of its own. Its street is found on the far side of its main
        // entrance, through otherWall.node.gameLocation.
        door.mainEntrance = Make<NewWall>();
        door.mainEntrance.node = new NewNode();
        door.mainEntrance.otherWall = Make<NewWall>();
        door.mainEntrance.otherWall.node = new NewNode { gameLocation = Street("Elm Street") };
        // Building 2 ends up with the same street as building 1, so the name clashes and it gets "
        // 2". The lower id keeps the plain name.
        var same = Building(2, "B", Plaza, "Elm Street");
        var tiles = Building(3, "C", Plaza);
        var oak = Street("Oak Road");
        tiles.cityTile = new CityTile();
        // Among the outside tiles, Oak Road appears twice and Elm Street once, so the building is
        // named after Oak Road.
        foreach (var s in new[] { Street("Elm Street"), oak, oak }) { var x = Make<NewTile>(); x.streetController = s; tiles.cityTile.outsideTiles.Add(x); }
        // With no street, no entrance and no tiles, the building falls back to "Shopping Plaza".
        var none = Building(4, "D", Plaza);
        var mine = Building(5, "My Mall", Plaza, "Elm Street");
        // A name the player edited is kept, and so is "Pine Plaza", which already ends in Plaza.
        mine.isPlayerEditedName = true;
        var done = Building(6, "Pine Plaza", Plaza, "Elm Street");
        var halls = new[] { Building(10, "City Hall", "CityHall"), Building(11, "Town Office", "CityHall"), Building(12, "City Hall", "CityHall") };
        // The edited "Town Office" keeps its name but still takes a place in the numbering. That
        // is why id 12 becomes "City Hall 3" rather than "City Hall 2".
        halls[1].isPlayerEditedName = true;
        Strings.stringTable["names.rooms"] = new();
        // An entry already in the room-name table is left as it is, here "Park".
        Strings.stringTable["names.rooms"]["customparkroomconfig"] = new Strings.DisplayString { displayStr = "Park" };
        var log = During(MurderController.Instance.OnStartGame);
        Assert.Equal(new[] { "Elm Street Plaza", "Elm Street Plaza 2", "Oak Road Plaza", "Shopping Plaza", "My Mall", "Pine Plaza" },
            new[] { door, same, tiles, none, mine, done }.Select(b => b.name));
        Assert.Equal(new[] { "City Hall", "Town Office", "City Hall 3" }, halls.Select(b => b.name));
        Assert.Equal("Park", Strings.stringTable["names.rooms"]["customparkroomconfig"].displayStr);
        // Of the six plazas, four get new names: door, same, tiles and none. The edited one and
        // "Pine Plaza" are not counted. Building 12 is the one City Hall numbered, out of 6 + 3 =
        // 9 buildings checked.
        Assert.Contains("Info: [NAMES] checked 9 buildings: 4 plazas named, 1 City Halls numbered", log);
        // A second start finds every name in its form already.
        Assert.Contains("Info: [NAMES] checked 9 buildings: 0 plazas named, 0 City Halls numbered", During(MurderController.Instance.OnStartGame));
    }

    // J25 LandmarkCopies (on in Harness.OldCfg: read at load). Copies are recounted when the
    // address count changes: each test has a count of its own.

    static NewAddress Unit(NewBuilding b, string name)
    {
        // The extra unit is registered in the city directory with the building set, but it is not
        // put on any floor.
        var u = Make<NewAddress>(name);
        u.building = b;
        CityData.Instance.addressDirectory.Add(u);
        return u;
    }

    static AddressPreset Kind(string name, string only)
    {
        // The place kind allows one instance and only buildings of one preset. It goes into the
        // Toolbox's list of all place kinds, where AssignPurpose can pick it.
        var k = Named<AddressPreset>(name);
        k.maxInstances = 1;
        k.limitToBuildings.Add(kinds[only]);
        Toolbox.Instance.allAddressPresets.Add(k);
        return k;
    }

    [Fact]
    public void J25_LandmarkCopies_EachCopyGetsThePlaceKindTiedToIt()
    {
        NewGame();
        // A fresh Toolbox means the preset list holds only the kinds this test adds.
        Toolbox.Instance = Make<Toolbox>();
        var one = Building(1, "Hall 1", "TownHall").floors[0].addresses[0];
        var two = Building(2, "Hall 2", "TownHall").floors[0].addresses[0];
        var office = Kind("MayorOffice", "TownHall");
        // Two TownHall buildings each take the single-instance office, because the limit is raised
        // to the copy count, 2, while the assignment runs. Afterwards maxInstances is back to 1.
        var log = During(() => { one.AssignPurpose(); two.AssignPurpose(); });
        Assert.Same(office, one.addressPreset);
        Assert.Same(office, two.addressPreset);
        Assert.Equal(1, office.maxInstances);
        Assert.Contains("Info: [LANDMARK] TownHall is in the city 2 times: 'MayorOffice' allowed 2 times instead of 1", log);
        Assert.Contains("Info: [LANDMARK] TownHall place 'Hall 2' became 'MayorOffice'", log);
    }

    [Fact]
    public void J25_LandmarkCopies_OneCopyKeepsItsLimitFailureRestoresIt()
    {
        NewGame();
        Toolbox.Instance = Make<Toolbox>();
        // Two units of one building are one copy.
        var b1 = Building(1, "Unit 1", "BankTower");
        var u1 = b1.floors[0].addresses[0];
        var u2 = Unit(b1, "Unit 2");
        var vault = Kind("Vault", "BankTower");
        var t1 = Building(2, "Top 1", "SkyTower").floors[0].addresses[0];
        var t2 = Building(3, "Top 2", "SkyTower").floors[0].addresses[0];
        // u1 and u2 belong to one BankTower, so the limit stays at 1. u1 takes the Vault and u2
        // gets nothing. t1 gets nothing because no kind is yet tied to SkyTower.
        var log = During(() => { u1.AssignPurpose(); u2.AssignPurpose(); t1.AssignPurpose(); });
        Assert.Same(vault, u1.addressPreset);
        Assert.Null(u2.addressPreset);
        Assert.Null(t1.addressPreset);
        Assert.Contains("Info: [LANDMARK] SkyTower is in the city 2 times, but no place kind is tied to it, so nothing was raised", log);
        // An assignment that fails still puts the limit back, and the failure goes on.
        var lift = Kind("LiftRoom", "SkyTower");
        // The null at the front of the preset list makes t2's assignment throw. The test then
        // checks that the raised limit on LiftRoom is put back to 1 and that the exception still
        // reaches the caller.
        Toolbox.Instance.allAddressPresets.Insert(0, null);
        Assert.Throws<NullReferenceException>(() => t2.AssignPurpose());
        Assert.Equal(1, lift.maxInstances);
    }

    // J26 KnockHurry

    static AIGoalPreset AnswerGoal()
    {
        // A fresh RoutineControls is installed each time, and its answer-door goal is the preset
        // that marks who answers the door.
        RoutineControls.Instance = Make<RoutineControls>();
        return RoutineControls.Instance.answerDoorGoal = new AIGoalPreset();
    }

    /// <summary>
    /// When a goal preset is given, the resident gets one goal at priority 5 whose single action is
    /// also the AI's current action. Knock handling changes that goal's priority and that action's
    /// forceRun. Passing null gives a resident with no answer goal.
    /// </summary>
    static Citizen Resident(NewAddress home, string name, AIGoalPreset goal)
    {
        var c = Make<Citizen>(name);
        c.ai = Make<NewAIController>();
        if (goal != null)
        {
            var g = new NewAIGoal { preset = goal, aiController = c.ai, priority = 5f };
            g.actions.Add(c.ai.currentAction = new NewAIAction { goal = g });
            c.ai.goals.Add(g);
        }
        home.currentOccupants.Add(c);
        return c;
    }

    /// <summary>
    /// The "urgency 1" in the text matches the 1f urgency that Knocks passes to OnDoorKnockByActor.
    /// </summary>
    static string K(int n, string at, string what) => $"Info: [KNOCK] knock {n} at {at}, urgency 1: {what}";

    static Func<string[]> Knocks(NewAddress home, Actor by)
    {
        // A single door is made, and the returned closure reuses it, so each call is the next
        // knock by the same actor on the same door.
        var door = Make<NewDoor>();
        return () => During(() => home.OnDoorKnockByActor(door, 1f, by));
    }

    [Fact]
    public void J26_KnockHurry_SecondKnockRaisesPriorityThirdMakesThemRun()
    {
        var p = NewGame();
        var home = Make<NewAddress>("Flat 3");
        var goal = Resident(home, "Ann", AnswerGoal()).ai.goals[0];
        var knock = Knocks(home, p);
        Assert.Contains(K(1, "Flat 3", "Ann is coming"), knock());
        Assert.Equal(5f, goal.priority);
        // The second knock raises the goal's priority from 5 to 1005, but the action does not run
        // yet. The third knock sets forceRun.
        Assert.Contains(K(2, "Flat 3", "Ann drops everything"), knock());
        Assert.Equal(1005f, goal.priority);
        Assert.False(goal.actions[0].forceRun);
        Assert.Contains(K(3, "Flat 3", "Ann runs to the door"), knock());
        Assert.True(goal.actions[0].forceRun);
    }

    [Fact]
    public void J26_KnockHurry_OnlyPlayersKnocksCountStreakEndsSettingsObeyed()
    {
        var p = NewGame();
        var home = Make<NewAddress>("Flat 5");
        var goal = Resident(home, "Cy", AnswerGoal()).ai.goals[0];
        var knock = Knocks(home, p);
        // A knock by a citizen other than the player logs nothing and counts toward no streak.
        Assert.Empty(Knocks(home, Make<Citizen>())());
        // With the setting at 2, the first knock still only says "coming". Later, the second knock
        // makes Cy run, so the setting is the knock number at which the resident runs. The first
        // test shows that number is 3 by default.
        With("Doors", "RunFromKnock", 2, () =>
            Assert.Contains(K(1, "Flat 5", "Cy is coming"), knock()));
        // A knock more than 45 s later starts again, and the boost it replaces ends.
        Run(46f);
        Assert.Contains(K(1, "Flat 5", "Cy is coming"), knock());
        // Recomputing the priority gives back the base 5, so no boost is left on the goal after
        // the new streak starts.
        goal.UpdatePriority(false);
        Assert.Equal(5f, goal.priority);
        With("Doors", "RunFromKnock", 2, () =>
            Assert.Contains(K(2, "Flat 5", "Cy runs to the door"), knock()));
        Assert.True(goal.actions[0].forceRun);
        With("Doors", "KnockHurry", false, () => Assert.Empty(knock()));
    }

    [Fact]
    public void J26_KnockHurry_AnotherResidentAnswersWhenTheUsualOneIsOut()
    {
        var p = NewGame();
        var home = Make<NewAddress>("Flat 4");
        var answer = AnswerGoal();
        // Dan holds the answer goal but is knocked out. Bea has no goal and is sent in his place.
        Resident(home, "Dan", answer).ai.ko = true;
        Resident(home, "Bea", null);
        var knock = Knocks(home, p);
        Assert.Contains(K(1, "Flat 4", "nobody coming (Bea answers instead, the usual one is out)"), knock());
        With("Doors", "KnockHurry", false, () =>
            Assert.Equal(new[] { "Info: [KNOCK] at Flat 4: (Bea answers instead, the usual one is out)" }, knock()));
        With("Doors", "NextResidentAnswers", false, () =>
            Assert.Contains(K(3, "Flat 4", "nobody coming"), knock()));
        // Nobody out: nobody sent.
        var calm = Make<NewAddress>("Flat 6");
        Resident(calm, "Eve", null);
        Assert.Contains(K(1, "Flat 6", "nobody coming"), Knocks(calm, p)());
    }

    // J27 LocationButtons

    static void Map()
    {
        // A fresh PathFinder starts with an empty node map. Only nodes that Node registers count
        // as reachable.
        MapController.Instance = Make<MapController>();
        PathFinder.Instance = Make<PathFinder>();
    }

    static NewNode Node(NewGameLocation at, float x, bool reachable = true)
    {
        // The node coordinate and the position are the same point on the x axis, so the distance
        // between two nodes is the difference of their x values in metres.
        var n = new NewNode { gameLocation = at, nodeCoord = new Vector3(x, 0f, 0f), position = new Vector3(x, 0f, 0f) };
        n.walkableNodeSpace.Add(Vector3.zero);
        if (reachable) PathFinder.Instance.nodeMap[n.nodeCoord] = n;
        return n;
    }

    static NewAddress Place(string name)
    {
        var a = Make<NewAddress>(name);
        // The address refers to itself as thisAsAddress, as the streets do in Street.
        a.thisAsAddress = a;
        return a;
    }

    static EvidenceLocationalControls Card(Evidence ev)
    {
        // The controls read their evidence from the parent info window, so each card gets a window
        // carrying the evidence passed in.
        var c = Make<EvidenceLocationalControls>();
        c.parentWindow = Make<InfoWindow>();
        c.parentWindow.passedEvidence = ev;
        return c;
    }

    static EvidenceLocationalControls Card(NewGameLocation place) => Card(new EvidenceLocation { locationController = place });

    [Fact]
    public void J27_LocationButtons_LobbyReachedThroughItsDoor()
    {
        var p = NewGame();
        Map();
        var lobby = Place("Lobby");
        var inside = Node(lobby, 1f);
        // The entrance leads from a street node into the lobby node, and the route ends at that
        // inside node.
        lobby.entrances.Add(new NewNode.NodeAccess { fromNode = Node(Street("Elm Street"), 2f), toNode = inside });
        var card = Card(lobby);
        var log = During(card.OnPlotRoute);
        Assert.Same(inside, MapController.Instance.playerRoute.end);
        Assert.Contains("Info: [CARDBUTTONS] route to Lobby plotted through point 1 of 1", log);
        // The route is cleared so that fast travel has to plot one itself, which its log line
        // reports.
        MapController.Instance.playerRoute = null;
        log = During(card.OnFastTravel);
        Assert.True(p.autoTravelActive);
        Assert.Contains("Info: [CARDBUTTONS] auto travel to Lobby: route plotted first", log);
        // The lobby has no map button, so locating it centres the map on the node's coordinate.
        log = During(card.OnLocateOnMap);
        Assert.Equal(inside.nodeCoord, MapController.Instance.centredOn);
        Assert.Contains("Info: [CARDBUTTONS] Lobby has no outline on the map, pointed at its floor instead", log);
    }

    [Fact]
    public void J27_LocationButtons_PointsTriedInOrderUntilOneIsReachable()
    {
        NewGame();
        Map();
        var annex = Place("Annex");
        var far = Node(annex, 9f);
        // The entrance's outer node is unreachable and its inner node lies in no location. The
        // anchor is unreachable and the shut node is marked noAccess. The route ends at "far", the
        // third of three points tried.
        annex.entrances.Add(new NewNode.NodeAccess { fromNode = Node(annex, 1f, reachable: false), toNode = Node(null, 2f) });
        annex.anchorNode = Node(annex, 3f, reachable: false);
        var shut = Node(annex, 4f);
        shut.noAccess = true;
        foreach (var n in new[] { annex.anchorNode, shut, far }) annex.nodes.Add(n);
        var log = During(Card(annex).OnPlotRoute);
        Assert.Same(far, MapController.Instance.playerRoute.end);
        Assert.Contains("Info: [CARDBUTTONS] route to Annex plotted through point 3 of 3", log);
        // A route the game already has to the place is kept.
        var own = MapController.Instance.playerRoute = new MapController.MapRoute { destination = annex };
        Assert.Empty(During(Card(annex).OnPlotRoute));
        Assert.Same(own, MapController.Instance.playerRoute);
        var yard = Place("Yard");
        yard.nodes.Add(Node(yard, 5f, reachable: false));
        // The yard's only node is outside the node map, so nothing is plotted and the earlier
        // route is left cleared.
        Assert.Contains("Info: [CARDBUTTONS] no route to Yard: 1 points tried, none reachable", During(Card(yard).OnPlotRoute));
        Assert.Null(MapController.Instance.playerRoute);
        // The address's own destination comes before its door.
        var hall = Place("Hall");
        hall.entrances.Add(new NewNode.NodeAccess { toNode = Node(hall, 6f) });
        hall.anchorNode = Node(hall, 7f);
        // The hall has both a reachable entrance and a reachable anchor. The anchor is tried first
        // and wins, as point 1 of 2.
        Assert.Contains("Info: [CARDBUTTONS] route to Hall plotted through point 1 of 2", During(Card(hall).OnPlotRoute));
        Assert.Same(hall.anchorNode, MapController.Instance.playerRoute.end);
    }

    [Fact]
    public void J27_LocationButtons_LeftAloneWhenTheGameCanOrNothingToGoOn()
    {
        var p = NewGame();
        Map();
        var shop = Place("Shop");
        shop.nodes.Add(Node(shop, 1f));
        var button = Make<MapButtonController>();
        button.gameLocation = shop;
        // The shop has its own map button, so locating it is left to the game and centredOn stays
        // at zero.
        MapController.Instance.buttons.Add(button);
        Card(shop).OnLocateOnMap();
        Assert.Equal(Vector3.zero, MapController.Instance.centredOn);
        Assert.Contains("Info: [CARDBUTTONS] Void has no point to show on the map", During(Card(Place("Void")).OnLocateOnMap));
        // Not a place, auto travel already on, or the setting off: no route is made.
        Card(new Evidence()).OnPlotRoute();
        p.autoTravelActive = true;
        Card(shop).OnFastTravel();
        p.autoTravelActive = false;
        With("Map", "CardButtonsAlwaysWork", false, () => { Card(shop).OnPlotRoute(); Card(shop).OnFastTravel(); });
        Assert.Null(MapController.Instance.playerRoute);
        Assert.False(p.autoTravelActive);
    }

    // J28 Unstuck

    static NewNode[] Route(Player p, int cursor, NewGameLocation at)
    {
        // Six nodes sit at x = 0 to 5, all in one route that ends at node 5. The player is put on
        // the node at the cursor, both by reference and by position.
        var nodes = Enumerable.Range(0, 6).Select(i => Node(at, i)).ToArray();
        var route = new MapController.MapRoute { pathData = new MapController.PathData(), routeCursor = cursor, end = nodes[5] };
        foreach (var n in nodes) route.pathData.accessList.Add(new NewNode.NodeAccess { toNode = n });
        MapController.Instance.playerRoute = route;
        p.currentNode = nodes[cursor];
        p.transform.position = nodes[cursor].position;
        return nodes;
    }

    static string[] Chord(bool ctrl = true)
    {
        // Holding P with LeftShift, and with RightControl unless ctrl is false, for one short
        // frame is the chord. All keys are released in finally, so a failed call leaves none held.
        Run(0.6f);   // past the half second between two moves
        if (ctrl) Input.Press(KeyCode.RightControl);
        Input.Press(KeyCode.LeftShift);
        Input.Press(KeyCode.P);
        try { return During(() => Run(0.02f)); }
        finally { Input.ReleaseAll(); }
    }

    [Fact]
    public void J28_Unstuck_KeyChordMovesTwoStepsAheadAndAutoTravelGoesOn()
    {
        var p = NewGame();
        Map();
        var nodes = Route(p, 1, Place("Hallway"));
        p.autoTravelActive = true;
        var log = Chord();
        // The cursor is on node 1, so two steps ahead is node 3. The move is 3 − 1 = 2.0 m along
        // x, which matches the log.
        Assert.Same(nodes[3], p.currentNode);
        Assert.True(p.autoTravelActive);
        Assert.Contains("Info: [UNSTUCK] moved to Hallway (2.0 m away), auto travel goes on", log);
    }

    [Fact]
    public void J28_Unstuck_BlockedStepsSkippedNearestFreeSpotOtherwise()
    {
        var p = NewGame();
        Map();
        var nodes = Route(p, 1, Place("Hallway"));
        nodes[3].noAccess = true;
        // The chord does nothing without Control, and nothing while text input is active.
        Assert.Empty(Chord(ctrl: false));
        InterfaceController.Instance.playerTextInputActive = true;
        Assert.Empty(Chord());
        InterfaceController.Instance.playerTextInputActive = false;
        Chord();
        // Node 3 is noAccess, so the blocked step is skipped and the player lands on node 2.
        Assert.Same(nodes[2], p.currentNode);
        // No route: the nearest free node around, by the Functions menu.
        MapController.Instance.playerRoute = null;
        // A fresh PathFinder drops the route's nodes, so only the nodes made below are in the node
        // map.
        PathFinder.Instance = Make<PathFinder>();
        var near = Node(null, 1f);
        var further = Node(null, 2f);
        // "further" is moved to a coordinate of (0, −2, 0) and registered there. The player stands
        // on an unregistered node at the origin, so "near", 1 m away, is the one chosen.
        further.nodeCoord = new Vector3(0f, -2f, 0f);
        PathFinder.Instance.nodeMap[further.nodeCoord] = further;
        p.currentNode = Node(null, 0f, reachable: false);
        p.transform.position = Vector3.zero;
        // The wait keeps this move out of the half-second gap after the last chord.
        Run(0.6f);
        var log = During(() => Menu().OnChoice("patch.unstuck"));
        Assert.Same(near, p.currentNode);
        Assert.Contains("Info: [UNSTUCK] moved to somewhere (1.0 m away)", log);
        // Once "near" has no walkable space and "further" is blocked, no free node is left and the
        // chord only logs the failure.
        near.walkableNodeSpace.Clear();
        further.noAccess = true;
        Assert.Contains("Info: [UNSTUCK] no free spot found nearby", Chord());
        With("Travel", "Unstuck", false, () =>
        {
            Assert.DoesNotContain(Menu().choices.ToArray(), c => c.id == "patch.unstuck");
            Assert.Empty(Chord());
        });
    }

    // J29 ItemClipping: a table top at y = 1, slots along it, apart from earlier tests' colliders.

    static float spot = 500f;
    static int ids = 7000;

    /// <summary>
    /// The box is centred 0.05 below a position at y = 1 and is 0.1 tall, so its top face is at y =
    /// 1. Slots lie 0.5 apart along the table's x. Slots with the same name share one preset, so
    /// several slots can hold the same kind.
    /// </summary>
    static (NewNode node, FurnitureLocation table) Table(params string[] slots)
    {
        NewGame();
        CityConstructor.Instance = Make<CityConstructor>();
        var room = Player.Instance.currentRoom = Make<NewRoom>("Kitchen");
        var node = new NewNode();
        room.nodes.Add(node);
        var top = Make<BoxCollider>("Table");
        top.transform.position = new Vector3(spot += 50f, 1f, 0f);
        top.center = new Vector3(0f, -0.05f, 0f);
        top.size = new Vector3(2f, 0.1f, 2f);
        var loc = new FurnitureLocation { id = ids++, furniture = Named<FurniturePreset>("Table"), spawnedObject = top.gameObject };
        // Distinct is needed because ToDictionary throws on a repeated key such as a second "Mug".
        var ks = slots.Distinct().ToDictionary(s => s, s => Named<InteractablePreset>(s));
        for (int i = 0; i < slots.Length; i++)
            loc.furniture.subObjects.Add(new FurniturePreset.SubObject { preset = ks[slots[i]], localPos = new Vector3(i * 0.5f, 0f, 0f) });
        return (node, loc);
    }

    static Interactable Item((NewNode node, FurnitureLocation table) t, int slot, float size = 0.1f, float dx = 0f, float dy = 0f, bool collider = true)
    {
        var so = t.table.furniture.subObjects[slot];
        var go = new GameObject(so.preset.name);
        // The item is lifted by half its size so that it rests on the table top. For example, a
        // 0.1 item at dy 0 has its centre at y = 1.05. dx and dy then push it sideways or up and
        // down.
        go.transform.position = t.table.spawnedObject.transform.TransformPoint(so.localPos) + new Vector3(dx, size / 2f + dy, 0f);
        go.AddComponent<Renderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * size);
        if (collider) go.AddComponent<BoxCollider>().size = Vector3.one * size;
        var it = new Interactable { id = ids++, preset = so.preset, spawnedObject = go, furnitureParent = t.table, subObject = so, fsoi = slot, wPos = go.transform.position };
        t.node.interactables.Add(it);
        return it;
    }

    static string[] Settle()
    {
        string[] log = null;
        // Running for 4.1 s with the clipping setting on is long enough for the J29 tests to see
        // items moved.
        With("Items", "FixClipping", true, () => log = During(() => Run(4.1f)));
        return log;
    }

    [Fact]
    public void J29_ItemClipping_ItemInsideAnotherMovedToAFreeSlot()
    {
        var t = Table("Mug", "Mug");
        var a = Item(t, 0);
        var b = Item(t, 0);
        var log = Settle();
        // The increment inside Table leaves spot equal to the current table's x. The second mug
        // moves to slot 1, 0.5 along at spot + 0.5, and the first stays in slot 0.
        Assert.True(new Vector3(spot + 0.5f, 1.05f, 0f) == b.wPos);
        Assert.True(new Vector3(spot, 1.05f, 0f) == a.wPos);
        Assert.Contains($"Info: [CLIP] Mug (id {b.id}) was inside Mug (10.0 cm, same slot), moved to free slot 1 of Table", log);
        Assert.Contains(log, l => l.StartsWith("Info: [CLIP] Kitchen: 1 items set right"));
    }

    [Fact]
    public void J29_ItemClipping_MovedAlongTheSurfaceSunkLiftedHeldLeft()
    {
        var t = Table("Mug", "Tray");
        var a = Item(t, 0);
        var b = Item(t, 0);
        var sunk = Item(t, 0, dx: -0.6f, dy: -0.01f);
        var tray = Item(t, 1, size: 0.3f);
        // "held" sits 0.5 along and 5 cm above its slot, over the 0.3 tray in slot 1. Neither one
        // moves.
        var held = Item(t, 0, dx: 0.5f, dy: 0.05f);
        var still = new[] { held.wPos, tray.wPos };
        var log = Settle();
        // Slot 1 is taken by the tray, so the second mug is moved 11 cm sideways along z instead.
        Assert.Contains($"Info: [CLIP] Mug (id {b.id}) was inside Mug (10.0 cm, same slot), moved 11 cm along Table", log);
        Assert.Equal(0.11f, b.wPos.z, 3);
        // The sunk mug starts at y = 1.04, 1 cm into the table top, and ends at y = 1.052.
        Assert.Contains($"Info: [CLIP] Mug (id {sunk.id}) lifted 1.0 cm out of Table", log);
        Assert.Equal(1.052f, sunk.wPos.y, 3);
        Assert.Equal(still, new[] { held.wPos, tray.wPos });
        Assert.Contains(log, l => l.StartsWith("Info: [CLIP] Kitchen: 2 items set right"));
    }

    [Fact]
    public void J29_ItemClipping_PhoneStaysContainersAndSwitchedOffLeftAlone()
    {
        var t = Table("Telephone", "Lamp", "DrawerKnob", "Mug");
        var phone = Item(t, 0);
        // The lamp's offset puts it at x = spot, over the phone. The mug's offset puts it at spot
        // + 1.0, over the drawer knob's slot.
        var lamp = Item(t, 1, size: 0.2f, dx: -0.5f);
        Item(t, 2);
        var mug = Item(t, 3, dx: -0.5f);
        Vector3[] At() => new[] { phone, lamp, mug }.Select(i => i.wPos).ToArray();
        var before = At();
        // A plain run with the clipping setting left as it is moves nothing. After Settle, only
        // the lamp moves, by 0.17, while the phone and the mug stay put.
        Run(4.1f);
        Assert.Equal(before, At());
        Settle();
        Assert.Equal(new[] { before[0], before[2] }, new[] { phone.wPos, mug.wPos });
        Assert.Equal(0.17f, Vector3.Distance(before[1], lamp.wPos), 3);
    }

    [Fact]
    public void J29_ItemClipping_ItemsWithoutCollidersNotMovedOntoEachOther()
    {
        var t = Table("Mug");
        var items = new[] { Item(t, 0, collider: false), Item(t, 0, collider: false), Item(t, 0, collider: false) };
        var log = Settle();
        // Three items without colliders start in one spot. After settling they are at three
        // different positions, so no two of them were moved to the same place.
        Assert.Equal(3, items.Select(i => i.wPos).Distinct().Count());
        Assert.Contains(log, l => l.Contains("(100.0 cm, same slot), moved 11 cm along Table"));
    }

    // J30 RingingPhones

    static RectTransform Marker(int id) => (RectTransform)GameObject.Find("SoDPatchRingingPhones")?.transform.Find("RingingPhone" + id);

    /// <summary>
    /// The camera is kept in a static field so that the next Phones call can destroy it. That
    /// leaves Camera.main pointing at the new camera, which the Assert in Phones checks.
    /// </summary>
    static Camera eye;

    // A started game with phones, the HUD and a camera (the one of the test before goes).
    static Camera Phones()
    {
        // The player's humanID is 1, so a call whose intended receiver is 1 is the player's own.
        NewGame().humanID = 1;
        TelephoneController.Instance = Make<TelephoneController>();
        if (InterfaceControls.Instance == null) InterfaceControls.Instance = Make<InterfaceControls>();
        if (InterfaceControls.Instance.hudCanvasRect == null) InterfaceControls.Instance.hudCanvasRect = new GameObject("HUD").AddComponent<RectTransform>();
        if (eye != null) Object.DestroyImmediate(eye.gameObject);
        eye = Make<Camera>("Eye");
        eye.gameObject.tag = "MainCamera";
        Assert.Same(eye, Camera.main);
        return eye;
    }

    static Telephone Phone(int id, float z) => new() { numberString = "555-" + id, interactable = new Interactable { id = id, wPos = new Vector3(0f, 0f, z) } };

    static TelephoneController.PhoneCall Ring(int id, int receiver)
    {
        // Each call starts ringing, and its phone stands 10 m along z from a camera at the origin.
        var call = new TelephoneController.PhoneCall { state = TelephoneController.CallState.Ringing, toNS = Phone(id, 10f), intendedReceiver = receiver };
        TelephoneController.Instance.activeCalls.Add(call);
        return call;
    }

    [Fact]
    public void J30_RingingPhones_MarkerMadeMovedAndDroppedWithTheCall()
    {
        var cam = Phones();
        var call = Ring(3001, 1);
        var log = During(() => Run(0.3f));
        var m = Marker(3001);
        // The marker hangs two levels under the HUD canvas. Straight ahead, it sits at the
        // horizontal middle and above centre, since the logged phone point is at y = 0.25.
        Assert.Same(InterfaceControls.Instance.hudCanvasRect, m.parent.parent);
        Assert.Equal(0.5f, m.anchorMin.x, 3);
        Assert.True(m.anchorMin.y > 0.5f);
        Assert.Contains(log, l => l.StartsWith("Info: [RINGPHONE] marked 555-3001 at (0.00, 0.25, 10.00)"));
        // Moving the camera 2 m along +x shifts the marker left. Moving it to z = 20 puts the
        // phone behind it, and the marker is hidden.
        cam.transform.position = new Vector3(2f, 0f, 0f);
        Run(0.02f);
        Assert.True(m.anchorMin.x < 0.5f);
        cam.transform.position = new Vector3(0f, 0f, 20f);
        Run(0.02f);
        Assert.False(m.gameObject.activeSelf);
        call.state = TelephoneController.CallState.none;
        Run(0.3f);
        // Once the call stops ringing, the marker is destroyed. == null is used because a
        // destroyed Unity object compares equal to null, which Assert.Null does not check.
        Assert.True(m == null);
    }

    [Fact]
    public void J30_RingingPhones_OthersCallsOnlyWhenAskedClearedWhenSwitchedOff()
    {
        Phones();
        // The on/off entry is read here because the menu choice switches it off, and finally sets
        // it back to true.
        var on = Harness.Entry<bool>("RingingPhones", "MarkRingingPhones");
        try
        {
            Ring(3002, 2);
            Run(0.3f);
            Assert.Null(Marker(3002));
            // The call is for human 2, so it gets a marker only while the setting that limits
            // markers to the player's own calls is off.
            With("RingingPhones", "OnlyCallsForMe", false, () => Run(0.3f));
            var m = Marker(3002);
            Assert.NotNull(m);
            Menu().OnChoice("patch.ringingphones");
            Assert.False(on.Value);
            // The frame after the setting goes off, the marker is removed.
            Run(0.02f);
            Assert.True(m == null);
        }
        finally { on.Value = true; }
    }

    [Fact]
    public void J30_RingingPhones_TestCallRingsTheNearestPhoneForThePlayer()
    {
        Phones();
        var city = CityData.Instance;
        // The phones stand 50 m and 5 m away, and the test call goes to the nearer one, 555-3005.
        city.phoneDictionary[1] = Phone(3050, 50f);
        city.phoneDictionary[2] = Phone(3005, 5f);
        city.citizenDirectory.Add(Make<Citizen>());
        city.citizenDirectory.Add(Make<Citizen>());
        // The test-call entry stays out of the menu until its setting is on.
        Assert.DoesNotContain(Menu().choices.ToArray(), c => c.id == "patch.testcallme");
        string[] log = null;
        With("RingingPhones", "TestCallEntries", true, () =>
        {
            var menu = Menu();
            Assert.Contains(menu.choices.ToArray(), c => c.label == "Test call for me (nearest phone)");
            log = During(() => menu.OnChoice("patch.testcallme"));
        });
        Assert.Contains("Info: [RINGPHONE] test call to 555-3005 for the player, 5 m away", log);
        Run(0.3f);
        Assert.NotNull(Marker(3005));
        Assert.Null(Marker(3050));
    }

    // J31 Tiredness

    static CitizenBehaviour Check(float first, float second)
    {
        // The energy and tiredness rates are reset on every Check so that each test starts from
        // the same values. The two alertness changes are the first and second lowering that
        // GameWorldCheck applies.
        GameplayControls.Instance.playerEnergyRate = 0.5f;
        GameplayControls.Instance.playerTirednessRate = 1f;
        var c = Make<CitizenBehaviour>();
        (c.surroundingsAlertness, c.awakeAlertness) = (first, second);
        return c;
    }

    [Fact]
    public void J31_Tiredness_SecondLoweringInACheckDrainsEnergy()
    {
        var p = NewGame();
        // The first change, +0.03, goes to alertness. The second, −0.02, goes to energy instead,
        // with energy rate 0.5 and tiredness rate 1, leaving energy at −0.01 and alertness at
        // 0.03.
        Check(0.03f, -0.02f).GameWorldCheck();
        Assert.Equal(-0.01f, p.energy, 4);
        Assert.Equal(0.03f, p.alertness, 4);
        // The restore line is read from Harness.Lines, not from During, because it is logged
        // before this check.
        Assert.Contains("Info: [TIRED] energy drain restored (energy rate 0.5, tiredness rate 1)", Harness.Lines);
    }

    [Fact]
    public void J31_Tiredness_AlertnessLeftOutsideAChecksSecondLoweringOrWhenOff()
    {
        var p = NewGame();
        p.AddAlertness(-0.02f);
        // Alertness ends at −0.02 + −0.01 = −0.03. Neither the +0.04 second change nor the later
        // −0.02 changes reach alertness or energy.
        Check(-0.01f, 0.04f).GameWorldCheck();
        With("Player", "FixTiredness", false, () => Check(0f, -0.02f).GameWorldCheck());
        var zero = Check(0f, -0.02f);
        // The tiredness rate is set to 0, and with it the second lowering leaves energy at 0.
        GameplayControls.Instance.playerTirednessRate = 0f;
        zero.GameWorldCheck();
        Assert.Equal(0f, p.energy);
        Assert.Equal(-0.03f, p.alertness, 4);
    }

    // J32 CruncherPeek

    static Interactable Cruncher(Human at)
    {
        // The computer's usage point has its slot 0 user set to the given human, so the point
        // starts occupied by them.
        var pc = new Interactable { preset = Named<InteractablePreset>("Computer"), usagePoint = new Interactable.UsagePoint() };
        pc.usagePoint.users[0] = at;
        return pc;
    }

    [Fact]
    public void J32_CruncherPeek_CitizensPointReadsFreeOnlyWhileThePlayerUsesIt()
    {
        var p = NewGame();
        var ann = Make<Citizen>();
        (ann.firstName, ann.surName) = ("Ann", "Lee");
        var pc = Cruncher(ann);
        // While the player uses a computer that Ann occupies, the point reads as free and the
        // player gets the computer. Once the call returns, the point again reports Ann.
        var log = During(() => new ActionController().UseComputer(pc, null, p));
        Assert.Same(pc, p.computerInteractable);
        Assert.Contains("Info: [PEEK] cruncher in use by Ann Lee, treated as free for the player", log);
        Assert.True(pc.IsUsagePointOccupiedByCitizen(0, out var who));
        Assert.Same(ann, who);
    }

    [Fact]
    public void J32_CruncherPeek_OnlyAComputersActionsSeeAFreePoint()
    {
        NewGame();
        var ann = Make<Citizen>();
        var pc = Cruncher(ann);
        // Only an interactable whose preset is "Computer" sees its point as free during
        // UpdateCurrentActions. The "Chair" with the same user stays inUse.
        pc.UpdateCurrentActions();
        Assert.False(pc.inUse);
        var chair = Cruncher(ann);
        chair.preset = Named<InteractablePreset>("Chair");
        chair.UpdateCurrentActions();
        Assert.True(chair.inUse);
        // The count is back down after each call.
        Assert.True(pc.IsUsagePointOccupiedByCitizen(0, out _));
    }

    [Fact]
    public void J32_CruncherPeek_PlayerAtThePointOrSwitchedOffStaysTaken()
    {
        var p = NewGame();
        var use = new ActionController();
        // The player already stands at the point, so it stays taken and the player gets no
        // computer.
        use.UseComputer(Cruncher(p), null, p);
        Assert.Null(p.computerInteractable);
        // A use that fails leaves the points as the game has them.
        Assert.Throws<NullReferenceException>(() => use.UseComputer(null, null, p));
        var pc = Cruncher(Make<Citizen>());
        Assert.True(pc.IsUsagePointOccupiedByCitizen(0, out _));
        // This menu choice switches the sharing off, so the next use of an occupied computer gives
        // the player nothing. finally switches it back on for the next test.
        Menu().OnChoice("patch.crunchershare");
        try
        {
            Assert.False(CruncherPeek.On.Value);
            use.UseComputer(pc, null, p);
        }
        finally { CruncherPeek.On.Value = true; }
        Assert.Null(p.computerInteractable);
    }
}
