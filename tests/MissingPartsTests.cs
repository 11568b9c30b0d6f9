/*
 * J44-J48: the five parts whose classes the first commit lacked, each through the loaded plug-in.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace SoDPatch.Tests;

public class MissingPartsTests
{
    /// <summary>
    /// Creates a murder in the given state and adds it to the controller's active list, so the
    /// plug-in's handling of state changes treats it as a running case. The murder is returned so
    /// the test can move its state later.
    /// </summary>
    static MurderController.Murder Murder(MurderController.MurderState s)
    {
        var m = new MurderController.Murder { state = s };
        MurderController.Instance.activeMurders.Add(m);
        return m;
    }

    [Fact]
    public void J44_DoneMurders_FinishedMurderLeavesActiveList()
    {
        Harness.NewGame();
        var mc = MurderController.Instance;
        var done = Murder(MurderController.MurderState.executing);
        var other = Murder(MurderController.MurderState.research);
        // Harness.During returns the log lines written while the action runs, each prefixed with
        // its level, such as "Info: ".
        var log = Harness.During(() => done.SetMurderState(MurderController.MurderState.solved));
        // The solved murder is moved, not copied: it appears only in the inactive list, and the
        // murder still in research is left alone in the active list. That gives the counts in the
        // log line, 1 active and 1 finished.
        Assert.Equal(new[] { other }, mc.activeMurders.ToArray());
        Assert.Equal(new[] { done }, mc.inactiveMurders.ToArray());
        Assert.Contains("Info: [DONEMURDERS] a murder is done: 1 active, 1 finished", log);
        // A state short of the last one leaves the murder where it is.
        other.SetMurderState(MurderController.MurderState.unsolved);
        Assert.Single(mc.activeMurders);
    }

    [Fact]
    public void J44_DoneMurders_SettingOffLeavesTheLists()
    {
        Harness.NewGame();
        var on = Harness.Entry<bool>("Murders", "MoveDoneMurders");
        // MoveDoneMurders is turned off for this one state change. The finally block sets it back
        // to true whether or not the call throws, so later tests run with the move on.
        on.Value = false;
        try { Murder(MurderController.MurderState.post).SetMurderState(MurderController.MurderState.solved); }
        finally { on.Value = true; }
        // With the setting off, the solved murder stays in the active list and nothing is added to
        // the inactive one.
        Assert.Single(MurderController.Instance.activeMurders);
        Assert.Empty(MurderController.Instance.inactiveMurders);
    }

    /// <summary>
    /// Builds an info window whose title reads "Diner" and location evidence for an address whose
    /// company has the given retail hours as (open, close) in hours of the day. The address points
    /// to itself as thisAsAddress. With withPreset false the company has no preset, which the
    /// second hours test uses to show the title is left unchanged.
    /// </summary>
    static (InfoWindow w, EvidenceLocation ev) PlaceCard(Vector2 hours, bool withPreset = true)
    {
        var w = Harness.Make<InfoWindow>();
        w.titleText = Harness.Make<TextMeshProUGUI>();
        w.titleText.text = "Diner";
        var addr = Harness.Make<NewAddress>();
        addr.thisAsAddress = addr;
        addr.company = new Company { name = "Diner", retailOpenHours = hours, preset = withPreset ? new CompanyPreset() : null };
        return (w, new EvidenceLocation { locationController = addr });
    }

    [Fact]
    public void J45_AddressHours_PlaceCardShowsOpeningHours()
    {
        Harness.NewGame();
        // Hours 9 and 17.5 are shown as "9:00-17:30", with the half hour becoming 30 minutes. The
        // range is appended to the existing title in brackets after the word "Open".
        var (w, ev) = PlaceCard(new Vector2(9f, 17.5f));
        // Only the evidence argument is given; the other two arguments to Setup are null.
        var log = Harness.During(() => w.Setup(null, ev, null));
        Assert.Equal("Diner (Open 9:00-17:30)", w.titleText.text);
        Assert.Contains("Info: [HOURS] Diner: Open 9:00-17:30", log);
    }

    [Fact]
    public void J45_AddressHours_TitleKeptWithoutHoursOrPlace()
    {
        Harness.NewGame();
        // Always open: no range to show.
        var (w, ev) = PlaceCard(new Vector2(9f, 9f));
        w.Setup(null, ev, null);
        Assert.Equal("Diner", w.titleText.text);
        // A company with no preset, and evidence that is not a place.
        (w, ev) = PlaceCard(new Vector2(9f, 17f), withPreset: false);
        w.Setup(null, ev, null);
        // A plain Evidence is not a location, so the title set by the previous call stays as it
        // is.
        w.Setup(null, new Evidence(), null);
        Assert.Equal("Diner", w.titleText.text);
    }

    /// <summary>
    /// Puts an interactable with the given preset name on the player's current node, which is how
    /// the bedroll check finds something at the player's position.
    /// </summary>
    static Interactable Lying(Player p, string preset)
    {
        var it = new Interactable { preset = new InteractablePreset() };
        it.preset.name = preset;
        p.currentNode.interactables.Add(it);
        return it;
    }

    [Fact]
    public void J46_Bedrolls_SleepOnBedrollGivesEnergy()
    {
        var p = Harness.NewGame();
        // At 0.25 energy per game hour, two game hours asleep on a bedroll give 0.5, and two more
        // give 1.0.
        GameplayControls.Instance.playerEnergyRate = 0.25f;
        Lying(p, "BedrollBlue");
        // This pass runs while the player is awake at game time 100, so it only marks the starting
        // time. The next pass, asleep at 102, counts the 2 hours in between: 2 × 0.25 = 0.5.
        SessionData.Instance.gameTime = 100f;
        Harness.Run(2.1f);
        p.isAsleep = true;
        SessionData.Instance.gameTime = 102f;
        var log = Harness.During(() => Harness.Run(2.1f));
        Assert.Equal(0.5f, p.energy, 3);
        Assert.Contains(log, l => l.StartsWith("Info: [BEDROLL] resting on a bedroll"));
        // Once a rest: the next hours add energy with no new line.
        SessionData.Instance.gameTime = 104f;
        log = Harness.During(() => Harness.Run(2.1f));
        Assert.Equal(1f, p.energy, 3);
        Assert.DoesNotContain(log, l => l.Contains("[BEDROLL]"));
    }

    [Fact]
    public void J46_Bedrolls_NoEnergyAwakeOrOffBedroll()
    {
        var p = Harness.NewGame();
        GameplayControls.Instance.playerEnergyRate = 0.25f;
        // The preset name "Bed" does not count, while "BedrollBlue" in the test above does. Asleep
        // for 4 game hours (200 to 204) on it therefore adds nothing.
        Lying(p, "Bed");
        p.isAsleep = true;
        SessionData.Instance.gameTime = 200f;
        Harness.Run(2.1f);
        SessionData.Instance.gameTime = 204f;
        Harness.Run(2.1f);
        Assert.Equal(0f, p.energy);
        // A bedroll is now on the node, but the player is awake. The earlier "Bed" interactable is
        // still there.
        Lying(p, "Bedroll");
        p.isAsleep = false;
        SessionData.Instance.gameTime = 208f;
        Harness.Run(2.1f);
        Assert.Equal(0f, p.energy);
    }

    /// <summary>
    /// Creates a speech bubble and registers it with the interface controller. A dialog value of
    /// true marks a line spoken to the player, and false marks other speech such as a line heard on
    /// the street.
    /// </summary>
    static SpeechBubbleController Line(bool dialog)
    {
        var b = Harness.Make<SpeechBubbleController>();
        b.dialog = dialog;
        InterfaceController.Instance.activeSpeechBubbles.Add(b);
        return b;
    }

    /// <summary>
    /// Presses the left mouse button for one short frame, capturing the log, then releases it so
    /// the next call is a fresh press.
    /// </summary>
    static string[] Click()
    {
        Input.PressMouse(0);
        var log = Harness.During(() => Harness.Run(0.02f));
        Input.ReleaseMouse(0);
        return log;
    }

    [Fact]
    public void J47_DialogSkip_ClickEndsTheLineSpokenToThePlayer()
    {
        Harness.NewGame();
        var street = Line(false);
        var spoken = Line(true);
        var log = Click();
        // Unity's overloaded == reports a destroyed object as null, so this asserts that the
        // dialog bubble was destroyed.
        Assert.True(spoken == null);
        // The non-dialog bubble is untouched and is the only one still registered.
        Assert.Equal(new[] { street }, InterfaceController.Instance.activeSpeechBubbles.ToArray());
        Assert.Contains("Info: [DIALOGSKIP] line skipped", log);
    }

    [Fact]
    public void J47_DialogSkip_NotWhileTypingOrSwitchedOff()
    {
        Harness.NewGame();
        var spoken = Line(true);
        // While the player is typing in a text field, the click is ignored.
        InterfaceController.Instance.playerTextInputActive = true;
        Click();
        InterfaceController.Instance.playerTextInputActive = false;
        // Toggle flips the switch for skipping. The finally block flips it back on, so later tests
        // see the skip enabled.
        DialogSkip.Toggle();
        Assert.False(DialogSkip.IsOn);
        try { Click(); }
        finally { DialogSkip.Toggle(); }
        // The bubble survived both clicks: the one while typing and the one with the skip switched
        // off.
        Assert.True(spoken != null);
        Assert.Single(InterfaceController.Instance.activeSpeechBubbles);
    }

    /// <summary>
    /// Creates an address with the given object name and preset name, puts it on the floor, and
    /// lists it in the city's address directory.
    /// </summary>
    static NewAddress Place(NewFloor f, string name, string preset)
    {
        var a = Harness.Make<NewAddress>(name);
        a.addressPreset = new AddressPreset();
        a.addressPreset.name = preset;
        f.addresses.Add(a);
        CityData.Instance.addressDirectory.Add(a);
        return a;
    }

    [Fact]
    public void J48_ApartmentNumbers_NumberedPerFloorBeforeTheGameStarts()
    {
        // The game is ended first, so the numbering is checked in the period before a game starts,
        // on a fresh CityData with one building.
        Harness.EndGame();
        CityData.Instance = Harness.Make<CityData>();
        var b = Harness.Make<NewBuilding>();
        CityData.Instance.buildingDirectory.Add(b);
        var second = Harness.Make<NewFloor>();
        var ground = Harness.Make<NewFloor>();
        // Floors are keyed by floor number, here 2 and 0. On floor 2 the first and third addresses
        // are apartments, so they become 201 and 202: the floor number times 100 plus their place
        // among that floor's apartments.
        b.floors.Add(2, second);
        b.floors.Add(0, ground);
        var a1 = Place(second, "Apartment", "ApartmentSmall");
        var shop = Place(second, "Diner", "Diner");
        var a2 = Place(second, "Apartment", "apartmentLarge");
        var a3 = Place(ground, "Flat 5", "Apartment");
        var log = Harness.During(() => Harness.Run(2.1f));
        // Both "ApartmentSmall" and "apartmentLarge" count as apartments despite the different
        // letter case, and the Diner is skipped. "Flat 5" keeps its name even though its preset is
        // "Apartment". The log counts 2 apartments.
        Assert.Equal(new[] { "Apartment 201", "Diner", "Apartment 202", "Flat 5" }, new[] { a1.name, shop.name, a2.name, a3.name });
        Assert.Contains("Info: [DOORNUM] 2 apartments numbered in 1 buildings", log);
        // The same count is not handled again.
        a1.name = "Apartment";
        // a1 was renamed back by the test, but this pass sees the same count and does not number
        // it again.
        Harness.Run(2.1f);
        Assert.Equal("Apartment", a1.name);
        // A city gone and back is handled anew.
        var city = CityData.Instance;
        CityData.Instance = null;
        // One pass with no city at all, then one with the city restored, makes the plug-in number
        // everything again, so a1 is back to 201.
        Harness.Run(2.1f);
        CityData.Instance = city;
        Harness.Run(2.1f);
        Assert.Equal("Apartment 201", a1.name);
    }
}
