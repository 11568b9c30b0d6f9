/*
 * J15-J23: elevators, favourites, floor updates, history, security cameras, closed doors,
 * reminders and the murder director's pause and watch, each through the loaded plug-in.
 */
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;
using Xunit;

namespace SoDPatch.Tests;

public class WorldTests
{
    /// <summary>
    /// Reads the on-screen message queue. Each NewGame appears to start it empty, since tests
    /// compare whole arrays.
    /// </summary>
    static string[] Toasts() => InterfaceController.Instance.gameMessages.ToArray();

    static string[] Labels(QuickMenuController q)
    {
        // Rebuilds the menu choices first, so the labels reflect the current setting values.
        q.UpdateChoices();
        return q.choices.ToArray().Select(c => c.label).ToArray();
    }

    static Elevator Car(Player p)
    {
        // Making the player's vehicle the car's own transform is what counts as riding in it.
        var car = new GameObject("Car").transform;
        p.currentVehicle = car;
        return new Elevator { preset = new StairwellPreset(), spawnedObject = car, currentFloor = 3 };
    }

    /// <summary>
    /// Sets the car's state and height, then runs one update of the patched elevator code.
    /// </summary>
    static void Ride(Elevator e, bool moving, float carY)
    {
        e.isMoving = moving;
        e.spawnedObject.position = new Vector3(0, carY, 0);
        e.ElevatorUpdate();
    }

    [Fact]
    public void J15_Elevators_SpeedsSetPlayerKeptOnFloorFallsGuarded()
    {
        var p = Harness.NewGame();
        Harness.Run(2.1f); // a cleared fall is logged at most once in 2 s
        var e = Car(p);
        // Standing 0.9 above the car floor becomes the offset the player is held at.
        p.transform.position = new Vector3(0, 0.9f, 0);
        Ride(e, false, 0);
        // While the car is idle, the preset carries the plug-in's set speeds.
        Assert.Equal((10f, 3f, 1f), (e.preset.elevatorMaxSpeed, e.preset.elevatorAcceleration, e.preset.liftDelay));
        e.desiredY = 200;
        var log = Harness.During(() => Ride(e, true, 0));
        // 200 m to go in the 8 s allowed: about 25 a second, acceleration as high.
        Assert.InRange(e.preset.elevatorMaxSpeed, 25f, 25.2f);
        Assert.Equal(e.preset.elevatorMaxSpeed, e.preset.elevatorAcceleration);
        // Asserted right after the call that starts the ride, so the first moving update of a car
        // the player is in must log the ride.
        Assert.Contains(log, l => l.StartsWith("Info: [LIFT] riding a moving car"));
        // Dropped 0.5 under the car's floor: put back on it.
        p.transform.position = new Vector3(0, 10.4f, 0);
        Ride(e, true, 10);
        // The car is at 10, so the kept offset of 0.9 gives 10.9; 10.4 was 0.5 under it.
        Assert.Equal(10.9f, p.transform.position.y, 3);
        var fpc = Harness.Make<FirstPersonController>();
        fpc.fallCount = 3;
        log = Harness.During(() => Harness.Run(0.1f));
        // A fall count built up in the car is cleared on the next update and logged with its
        // value.
        Assert.Equal(0f, fpc.fallCount);
        Assert.Contains("Info: [LIFT] cleared a fall of 3.00 in the car", log);
        log = Harness.During(() => Ride(e, false, 10));
        // The stop logs the ride's time, the floor, and how many times the player was caught.
        Assert.Contains(log, l => l.StartsWith("Info: [LIFT] ride took") && l.EndsWith("floor 3, caught 1 times"));
        // A moment after the car stops, falls count again.
        log = Harness.During(() => Harness.Run(1.6f));
        Assert.Contains("Info: [LIFT] fall damage back on", log);
        fpc.fallCount = 2;
        Harness.Run(0.05f);
        // After the fall-damage-on message, a new fall count is left alone.
        Assert.Equal(2f, fpc.fallCount);
        Object.Destroy(fpc.gameObject);
    }

    [Fact]
    public void J15_Elevators_RideCapLimitsAndSwitchesOff()
    {
        var p = Harness.NewGame();
        var e = Car(p);
        Ride(e, false, 0);
        var ride = Harness.Entry<float>("Elevators", "MaxRideSeconds");
        var noFall = Harness.Entry<bool>("Elevators", "NoFallDamageInCar");
        var fpc = Harness.Make<FirstPersonController>();
        // With NoFallDamageInCar off, falls in the car keep their count: 4 stays 4.
        noFall.Value = false;
        try
        {
            // 300 m to go: the speed asked for stops at 30.
            e.desiredY = 300;
            Ride(e, true, 0);
            // 300 m over 8 s asks for 37.5 m/s, held to the cap of 30.
            Assert.Equal(30f, e.preset.elevatorMaxSpeed);
            fpc.fallCount = 4;
            Harness.Run(0.05f);
            Assert.Equal(4f, fpc.fallCount);
            Ride(e, false, 0);
            // A ride limit of 0 switches the stretch off, so the car keeps the set top speed of
            // 10.
            ride.Value = 0;
            Ride(e, true, 0);
            Assert.Equal(10f, e.preset.elevatorMaxSpeed);
            Ride(e, false, 0);
        }
        finally { ride.Value = 8; noFall.Value = true; Object.Destroy(fpc.gameObject); }
        // A car the player is not in keeps the set speed.
        p.currentVehicle = null;
        Ride(e, true, 0);
        Assert.Equal(10f, e.preset.elevatorMaxSpeed);
    }

    [Fact]
    public void J15_Elevators_PresetsCycledFromFunctionsMenu()
    {
        Harness.NewGame();
        var q = Harness.Make<QuickMenuController>();
        var e = new[] { "MaxSpeed", "Acceleration", "StopWait", "MaxRideSeconds" }
            .Select(k => Harness.Entry<float>("Elevators", k)).ToArray();
        var was = e.Select(x => x.Value).ToArray();
        try
        {
            // A top speed that matches no preset is labelled as own settings.
            e[0].Value = 12;
            Assert.Contains("Elevators: own settings (top speed 12)", Labels(q));
            q.OnChoice("patch.elevators");
            // The first choice from own settings goes to the game-speed preset; a ride limit of 0
            // turns the stretch off.
            Assert.Equal(new[] { 3.5f, 0.9f, 4.5f, 0f }, e.Select(x => x.Value));
            for (int i = 0; i < 3; i++) q.OnChoice("patch.elevators");
            // Four presses cycle game speed, fast, very fast, then back to game speed: three
            // presets in a loop, one message per press.
            Assert.Equal(new[] { "Elevators: game speed", "Elevators: fast", "Elevators: very fast", "Elevators: game speed" }, Toasts());
            Assert.Contains("Elevators: game speed", Labels(q));
        }
        finally { for (int i = 0; i < e.Length; i++) e[i].Value = was[i]; }
    }

    /// <summary>
    /// Builds save data whose category list runs parallel to the id list, each category being the
    /// id times ten. Removing a place must drop its category at the same index.
    /// </summary>
    static CitySaveData.HumanCitySave Favourites(params int[] ids)
    {
        var d = new CitySaveData.HumanCitySave();
        // For example, ids 1, 99, 2 give categories 10, 990, 20.
        foreach (int id in ids) { d.favAddresses.Add(id); d.favCat.Add(id * 10); }
        return d;
    }

    static void City(params int[] ids)
    {
        foreach (int id in ids)
        {
            var a = Harness.Make<NewAddress>();
            a.id = id;
            CityData.Instance.addressDirectory.Add(a);
        }
    }

    [Fact]
    public void J16_FavouritesGuard_PlacesNotInCityLeftOut()
    {
        Harness.NewGame();
        // The place ids are kept while the city's place count stays; an empty city first makes
        // the next count a new one.
        Harness.Make<Human>().LoadFavourites(Favourites(1));
        City(1, 2);
        var data = Favourites(1, 99, 2);
        var log = Harness.During(() => Harness.Make<Human>("Ann").LoadFavourites(data));
        // Place 99 is not in the city, so it and its category 990 are removed; the order of the
        // rest stays.
        Assert.Equal(new[] { 1, 2 }, data.favAddresses.ToArray());
        Assert.Equal(new[] { 10, 20 }, data.favCat.ToArray());
        Assert.Contains("Info: [FAVOURITES] Ann: favourite place 99 is not in this city, left out", log);
    }

    [Fact]
    public void J16_FavouritesGuard_NoCityLeavesFavourites()
    {
        Harness.NewGame();
        CityData.Instance = null;
        var data = Favourites(7);
        Harness.Make<Human>().LoadFavourites(data);
        // With no city data there is nothing to check against, and the favourites stay as loaded.
        Assert.Equal(new[] { 7 }, data.favAddresses.ToArray());
    }

    [Fact]
    public void J17_FloorUpdates_OtherThreadRunsOnMainThreadCountedAtStart()
    {
        Harness.NewGame();
        var g = Harness.Make<GenerationController>();
        GenerationController.Instance = null;
        var floor = Harness.Make<NewFloor>();
        // The update is called from a worker thread, and the plug-in must hand it to the main
        // thread rather than run it there.
        var t = new Thread(() => g.UpdateGeometryFloor(floor, "furnishing"));
        t.Start();
        t.Join();
        // Kept while there is no controller to run it on.
        Harness.Run(0.05f);
        // While the controller instance is null, the queued update stays queued.
        Assert.Empty(g.updatedFloors);
        GenerationController.Instance = g;
        Harness.Run(0.05f);
        Assert.Same(floor, Assert.Single(g.updatedFloors));
        // The count of handed-over updates is reported when a game starts.
        var log = Harness.During(() => MurderController.Instance.OnStartGame());
        Assert.Contains("Info: [FLOORS] 1 floor updates from furnishing threads passed to the main thread", log);
        // On the main thread the update runs at once and is not counted.
        g.UpdateGeometryFloor(floor, "main");
        Assert.Equal(2, g.updatedFloors.Count);
        // That count is cleared once reported, and the main-thread call added nothing, so no
        // second report appears.
        Assert.DoesNotContain(Harness.During(() => MurderController.Instance.OnStartGame()), l => l.Contains("[FLOORS]"));
        GenerationController.Instance = null;
    }

    [Fact]
    public void J18_History_CaptureTimeMemoryAndCallCapRaised()
    {
        Harness.NewGame();
        var g = GameplayControls.Instance;
        (g.cameraCaptureMaxTime, g.cameraCaptureMemory, g.captureInterval, g.buildingCallLogMax) = (120f, 1440, 1f / 12, 100);
        var foot = Harness.Entry<int>("History", "FootageDays");
        var phone = Harness.Entry<int>("History", "PhoneLogDays");
        try
        {
            foot.Value = phone.Value = 6;
            // Six days is applied first, so the later change to seven counts as a change.
            Harness.Run(6.5f);
            foot.Value = phone.Value = 7;
            var log = Harness.During(() => Harness.Run(2.1f));
            // Seven days gives 7 × 24 = 168 h of footage. Calls go to 700, and two days gives 200
            // in the next test, so the cap works out at 100 calls a day.
            Assert.Equal((168f, 2057, 700), (g.cameraCaptureMaxTime, g.cameraCaptureMemory, g.buildingCallLogMax));
            Assert.Contains("Info: [HISTORY] footage 7 days: 168 h, 2057 captures per camera", log);
            Assert.Contains("Info: [HISTORY] phone logs 7 days: up to 700 calls per building", log);
            Assert.Contains("Footage kept: 7 days", Toasts());
            Assert.Contains("Phone logs kept: 7 days", Toasts());
        }
        finally { foot.Value = phone.Value = 7; }
    }

    /// <summary>
    /// Builds a building holding phone calls at the given game hours, reached from the city through
    /// its places.
    /// </summary>
    static NewBuilding Calls(params float[] times)
    {
        var b = Harness.Make<NewBuilding>();
        foreach (float t in times) b.callLog.Add(new TelephoneController.PhoneCall { time = t });
        // Two places in one building: its log is pruned once.
        for (int i = 0; i < 2; i++)
        {
            var a = Harness.Make<NewAddress>();
            a.building = b;
            CityData.Instance.addressDirectory.Add(a);
        }
        return b;
    }

    [Fact]
    public void J18_History_LoweredOnlyWhilePlayingOldCallsPruned()
    {
        Harness.NewGame();
        var sd = SessionData.Instance;
        sd.gameTime = 1000;
        var b = Calls(940, 990);
        var phone = Harness.Entry<int>("History", "PhoneLogDays");
        try
        {
            // Seven days keep both calls: the cutoff is 1000 − 168 = 832.
            Harness.Run(2.1f);
            Assert.Equal(2, b.callLog.Count);
            sd.play = false;
            phone.Value = 2;
            // With play off, the lowered setting is not applied and nothing is pruned.
            Harness.Run(6.5f);
            Assert.Equal(2, b.callLog.Count);
            sd.play = true;
            var log = Harness.During(() => Harness.Run(2.1f));
            // Two days cuts at 1000 − 48 = 952: the call at 940 goes, the call at 990 stays.
            Assert.Equal(990f, Assert.Single(b.callLog).time);
            Assert.Contains("Info: [HISTORY] removed 1 phone log calls older than 2 days", log);
            Assert.Contains("Phone logs kept: 2 days (older calls will be removed)", Toasts());
            Assert.Equal(200, GameplayControls.Instance.buildingCallLogMax);
        }
        finally { phone.Value = 7; }
    }

    [Fact]
    public void J19_SecurityCams_PictureTimerStretched()
    {
        var secs = Harness.Entry<float>("Cameras", "SecurityRefreshSeconds");
        float was = secs.Value;
        var app = Harness.Make<SecurityApp>();
        try
        {
            secs.Value = 3;
            Harness.Run(0.01f);
            // The new refresh time is put into the timer straight away.
            Assert.Equal(3f, app.camUpdateTimer, 3);
            // Counting down is the game's own.
            Harness.Run(0.01f);
            Assert.InRange(app.camUpdateTimer, 2.9f, 3f);
            secs.Value = 5;
            // A timer run down to zero is set to the current setting again.
            app.camUpdateTimer = 0;
            Harness.Run(0.01f);
            Assert.Equal(5f, app.camUpdateTimer, 3);
        }
        finally { secs.Value = was; Object.Destroy(app.gameObject); }
    }

    /// <summary>
    /// Makes a door in a wall whose far side belongs to a company's place. The company has the
    /// given opening hours and is closed at weekends. The street side's node has no place, so the
    /// lookup must go through the other side of the wall.
    /// </summary>
    static Interactable Door(float open, float close, bool locked = true)
    {
        var addr = Harness.Make<NewAddress>();
        addr.thisAsAddress = addr;
        addr.company = new Company { name = "Diner", preset = new CompanyPreset(), retailOpenHours = new Vector2(open, close) };
        addr.company.daysClosed.Add(SessionData.WeekDay.sunday);
        addr.company.daysClosed.Add(SessionData.WeekDay.saturday);
        // The street side has no company; the business is behind the other side of the wall.
        var wall = Harness.Make<NewWall>();
        wall.node = new NewNode();
        wall.otherWall = Harness.Make<NewWall>();
        wall.otherWall.node = new NewNode { gameLocation = addr };
        var door = Harness.Make<NewDoor>();
        door.isLocked = locked;
        door.wall = wall;
        return new Interactable { objectRef = door };
    }

    static void Try(Interactable it, string action, Actor who = null)
        => it.OnInteraction(new InteractablePreset.InteractionAction { interactionName = action }, who ?? Player.Instance, true, 0f);

    [Fact]
    public void J20_ClosedDoors_LockedDoorOfClosedBusinessShowsHours()
    {
        Harness.NewGame();
        // Game time 20 is day 0 at 20:00, after the 17:30 closing time.
        SessionData.Instance.gameTime = 20;
        var it = Door(9, 17.5f);
        var log = Harness.During(() => Try(it, "Open"));
        const string line = "Diner is closed. Open 9:00 to 17:30, closed on Saturday and Sunday.";
        Assert.Equal(new[] { line }, Toasts());
        Assert.Contains("Info: [DOORS] " + line, log);
        // Tried again at once: shown once.
        Try(it, "Open");
        Assert.Single(Toasts());
        // Saturday at 10:00: within the hours, but a closed day.
        SessionData.Instance.gameTime = 5 * 24 + 10;
        Try(Door(9, 17.5f), "Open");
        Assert.Equal(new[] { line, line }, Toasts());
    }

    [Fact]
    public void J20_ClosedDoors_SilentWhenOpenUnlockedForcedOrOff()
    {
        Harness.NewGame();
        SessionData.Instance.gameTime = 20;
        // Each call below must stay silent: an unlocked door, lockpicking, kicking, a non-player
        // actor, equal opening and closing hours, and 18 to 2, whose overnight hours still run at
        // 20:00.
        Try(Door(9, 17, locked: false), "Open");
        Try(Door(9, 17), "Lockpick");
        Try(Door(9, 17), "Kick door");
        Try(Door(9, 17), "Open", Harness.Make<Human>());
        Try(Door(9, 9), "Open");
        Try(Door(18, 2), "Open");
        var on = Harness.Entry<bool>("Doors", "ShowOpeningHours");
        on.Value = false;
        try { Try(Door(9, 17), "Open"); }
        finally { on.Value = true; }
        // Everything above, including the call made with the setting switched off, added no
        // message.
        Assert.Empty(Toasts());
    }

    /// <summary>
    /// Starts a game where player 7 owes a hotel bill and a loan. A second guest, 8, also has a
    /// bill, and only the player's may be reminded. The hotel name comes from the place with id 3.
    /// </summary>
    static GameplayController Owed(float now, float clock, float hotelDue, float loanDue, int loanLeft = 500)
    {
        var p = Harness.NewGame();
        p.humanID = 7;
        (SessionData.Instance.gameTime, SessionData.Instance.decimalClock) = (now, clock);
        var go = GameplayController.Instance;
        go.hotelGuests.Add(new GameplayController.HotelGuest { humanID = 7, addID = 3, bill = 120, nextPayment = hotelDue });
        go.hotelGuests.Add(new GameplayController.HotelGuest { humanID = 8, addID = 4, bill = 90, nextPayment = hotelDue });
        CityData.Instance.companyDirectory.Add(new Company { companyID = 4, name = "Bank" });
        go.debt.Add(new GameplayController.LoanDebt { companyID = 4, debt = loanLeft, payments = 50, nextPaymentDueBy = loanDue });
        CityData.Instance.addressDictionary[3] = Harness.Make<NewAddress>("Grand Hotel");
        return go;
    }

    [Fact]
    public void J21_Reminders_HotelBillAndLoanEachMorningAndWhenDue()
    {
        // Day 50 at 9:00: the hotel is due within the hour, the loan within two.
        Owed(1209, 9, 1209.5f, 1210.5f);
        Harness.Run(2.1f);
        const string hotel = "Hotel room at Grand Hotel: 120 owed, next payment 9:30 on Tuesday day 51.";
        const string loan = "Loan from Bank: 50 due by 10:30 on Tuesday day 51, 500 left in total.";
        // Each debt gives a morning note followed by a due-soon note: hotel, then loan.
        Assert.Equal(new[] { hotel, "Within the hour: " + hotel, loan, "Soon: " + loan },
            Toasts().Where(t => t.Contains("Hotel") || t.Contains("Loan")));
        // Later the same morning: nothing again.
        SessionData.Instance.gameTime += 0.2f;
        Harness.Run(2.1f);
        // Still four notes: the morning note and the due notes are given once.
        Assert.Equal(4, Toasts().Count(t => t.Contains("Hotel") || t.Contains("Loan")));
    }

    [Fact]
    public void J21_Reminders_NotBeforeEightOverduePaidOrOff()
    {
        // 7:00 on day 60: no morning yet; the hotel payment is overdue.
        var go = Owed(1447, 7, 1446, 1448.5f);
        go.debt.Add(new GameplayController.LoanDebt { companyID = 4, debt = 0, nextPaymentDueBy = 1448 });
        Harness.Run(2.1f);
        // Only the loan due within two hours is noted. The fully paid second loan, with debt 0,
        // gives none.
        Assert.Equal(new[] { "Soon: Loan from Bank: 50 due by 8:30 on Friday day 61, 500 left in total." },
            Toasts().Where(t => t.Contains("Hotel") || t.Contains("Loan")));
        var hotel = Harness.Entry<bool>("Reminders", "HotelBills");
        var loans = Harness.Entry<bool>("Reminders", "LoanPayments");
        hotel.Value = loans.Value = false;
        try
        {
            // Day 61 at 9:00, with both kinds of reminder switched off.
            Owed(24 * 61 + 9, 9, 24 * 61 + 9.5f, 24 * 61 + 10);
            Harness.Run(2.1f);
            Assert.DoesNotContain(Toasts(), t => t.Contains("Hotel") || t.Contains("Loan"));
        }
        finally { hotel.Value = loans.Value = true; }
    }

    [Fact]
    public void J21_Reminders_ShopClosingSoonSaysWhen()
    {
        Harness.NewGame();
        var sd = SessionData.Instance;
        var shop = Harness.Make<BuyInterfaceController>();
        var diner = new Company { name = "Diner", retailOpenHours = new Vector2(9, 18) };
        sd.gameTime = sd.decimalClock = 17.5f;
        shop.Setup(diner);
        // Half an hour before the 18:00 closing, opening the shop gives a closing note.
        Assert.Equal(new[] { "Diner closes at 18:00." }, Toasts());
        // Hours ahead of closing, closed already, or never closing: no note.
        sd.gameTime = sd.decimalClock = 10;
        shop.Setup(diner);
        sd.gameTime = sd.decimalClock = 19;
        shop.Setup(diner);
        shop.Setup(new Company { name = "Bar", retailOpenHours = new Vector2(5, 5) });
        // At 10:00 and at 19:00, and with equal opening and closing hours, no further note
        // appears.
        Assert.Single(Toasts());
    }

    [Fact]
    public void J22_MurderPause_MultipliersAndDifficultyCap()
    {
        Harness.NewGame();
        var mc = MurderController.Instance;
        (mc.pauseBetweenMurders, mc.pauseBeforeKidnapperKill, mc.maxDifficultyLevel) = (5f, 6f, 4);
        var preset = new MurderPreset { minimumTimeBetweenMurders = 10, kidnapperTimeUntilKill = 12 };
        var pause = Harness.Entry<float>("Murders", "PauseMultiplier");
        var kidnap = Harness.Entry<float>("Murders", "KidnapRescueTimeMultiplier");
        var cap = Harness.Entry<int>("Murders", "MaxDifficultyLevel");
        try
        {
            // Lets the plug-in record the game's own values before anything changes.
            Harness.Run(2.1f);
            pause.Value = 2;
            kidnap.Value = 0.5f;
            cap.Value = 2;
            var log = Harness.During(() => Harness.Run(2.1f));
            // The preset is doubled from 10 to 20, and its kidnap time halved from 12 to 6.
            Assert.Equal((20f, 6f), (preset.minimumTimeBetweenMurders, preset.kidnapperTimeUntilKill));
            // The live pause goes from 5 to 10 and the kidnap pause from 6 to 3; the difficulty
            // cap becomes 2.
            Assert.Equal((10f, 3f, 2), (mc.pauseBetweenMurders, mc.pauseBeforeKidnapperKill, mc.maxDifficultyLevel));
            Assert.Contains("Info: [MURDERPAUSE] applied: pause double, kidnap rescue time half, max difficulty 2, countdown now 10", log);
            // Back to the game's own: from the first-seen values, not compounded.
            pause.Value = kidnap.Value = 1;
            // A cap of −1 hands the difficulty level back to the game's own 4.
            cap.Value = -1;
            Harness.Run(2.1f);
            Assert.Equal((10f, 12f), (preset.minimumTimeBetweenMurders, preset.kidnapperTimeUntilKill));
            Assert.Equal((5f, 6f, 4), (mc.pauseBetweenMurders, mc.pauseBeforeKidnapperKill, mc.maxDifficultyLevel));
        }
        finally { pause.Value = kidnap.Value = 1; cap.Value = -1; Object.DestroyImmediate(preset); }
    }

    [Fact]
    public void J22_MurderPause_CycledFromFunctionsMenu()
    {
        Harness.NewGame();
        var q = Harness.Make<QuickMenuController>();
        var pause = Harness.Entry<float>("Murders", "PauseMultiplier");
        var kidnap = Harness.Entry<float>("Murders", "KidnapRescueTimeMultiplier");
        try
        {
            pause.Value = 3;
            Assert.Contains("Murder pause: x3", Labels(q));
            // From a pause of 3, which is no preset, the first press goes to normal and the next
            // to half.
            q.OnChoice("patch.murderpause");
            q.OnChoice("patch.murderpause");
            Assert.Equal(0.5f, pause.Value);
            pause.Value = 4;
            // A pause of 4 also goes to normal. From normal, the kidnap rescue time goes to half.
            q.OnChoice("patch.murderpause");
            q.OnChoice("patch.kidnaptime");
            Assert.Equal((1f, 0.5f), (pause.Value, kidnap.Value));
            Assert.Equal(new[] { "Pause between murders: normal", "Pause between murders: half",
                "Pause between murders: normal", "Kidnap rescue time: half" }, Toasts());
        }
        finally { pause.Value = kidnap.Value = 1; }
    }

    [Fact]
    public void J23_MurderWatch_StallWarnedAndRestartedFromMenu()
    {
        Harness.NewGame();
        var mc = MurderController.Instance;
        Harness.Run(2.1f);
        // With the warning at 48 hours, one hour past it gives 49 hours with no change.
        SessionData.Instance.gameTime = Harness.Entry<float>("Murders", "StallWarningHours").Value + 1;
        var log = Harness.During(() => Harness.Run(2.1f));
        Assert.Contains(log, l => l.StartsWith("Warning: [MURDERWATCH] STALLED: no change for 49 game hours. loop False"));
        var q = Harness.Make<QuickMenuController>();
        Assert.Contains("Restart murders (stalled)", Labels(q));
        log = Harness.During(() => q.OnChoice("patch.restartmurders"));
        // Restarting turns the director's loop back on. The stalled choice then leaves the menu.
        Assert.True(mc.procGenLoopActive);
        Assert.Contains("Info: [MURDERWATCH] restarted the murder director", log);
        Assert.Contains("Murder director restarted.", Toasts());
        Assert.DoesNotContain("Restart murders (stalled)", Labels(q));
    }

    [Fact]
    public void J23_MurderWatch_CountdownIsProgressAutoRestartMovingAgain()
    {
        Harness.NewGame();
        var mc = MurderController.Instance;
        var sd = SessionData.Instance;
        mc.pauseBetweenMurders = 3;
        Harness.Run(2.1f);
        sd.gameTime = 100;
        // A running countdown counts as progress, so no stall is reported.
        Assert.DoesNotContain(Harness.During(() => Harness.Run(2.1f)), l => l.Contains("STALLED"));
        mc.pauseBetweenMurders = 0;
        sd.gameTime = 200;
        var auto = Harness.Entry<bool>("Murders", "AutoRestartStalled");
        auto.Value = true;
        try
        {
            var log = Harness.During(() => Harness.Run(2.1f));
            // The last progress was seen at hour 100, so at 200 it is 100 hours.
            Assert.Contains(log, l => l.StartsWith("Warning: [MURDERWATCH] STALLED: no change for 100 game hours."));
            Assert.Contains("Info: [MURDERWATCH] restarted the murder director", log);
            Assert.True(mc.procGenLoopActive);
        }
        finally { auto.Value = false; }
        // The restart is a change; stalled again without one, then a change: moving again.
        sd.gameTime = 300;
        Harness.Run(2.1f);
        sd.gameTime = 400;
        Harness.Run(2.1f);
        Assert.True(MurderWatch.Stalled);
        mc.murderRoutineActive = true;
        // An active murder routine is a change: the watch reports moving again and clears the
        // stall.
        Assert.Contains("Info: [MURDERWATCH] moving again", Harness.During(() => Harness.Run(2.1f)));
        Assert.False(MurderWatch.Stalled);
    }
}
