/*
 * J6-J14: passcodes and passwords, each through the loaded plug-in, with every part that patches the
 * same game methods (keypad OnEnable and SubmitCode, the list display, AddPasscode, the login) on.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Code = GameplayController.Passcode;
using PT = GameplayController.PasscodeType;

namespace SoDPatch.Tests;

public class PasscodeTests
{
    /// <summary>
    /// Builds a passcode of the given type and id, with one digit for each character: "1234" gives
    /// [1, 2, 3, 4] by subtracting the code of '0'.
    /// </summary>
    static Code C(PT t, int id, string digits)
    {
        var p = new Code(t) { id = id };
        foreach (char d in digits) p.digits.Add(d - '0');
        return p;
    }

    /// <summary>
    /// Reuses C only for its digit list, to fill a keypad's typed input. The type and id do not
    /// matter here.
    /// </summary>
    static Il2CppSystem.Collections.Generic.List<int> Typed(string digits) => C(PT.Note, 0, digits).digits;
    /// <summary>
    /// Joins digits into a string, so [4, 4, 4, 4] becomes "4444". A null list stays null, so tests
    /// can assert that nothing was typed in.
    /// </summary>
    static string D(Il2CppSystem.Collections.Generic.List<int> l) => l == null ? null : string.Concat(l);
    /// <summary>
    /// The game's list of passcodes the player has found, which the plug-in reads and edits.
    /// </summary>
    static Il2CppSystem.Collections.Generic.List<Code> Known => GameplayController.Instance.acquiredPasscodes;
    static string[] Log(Action a) => Harness.During(a);

    /// <summary>
    /// An interactable whose passcode and passwordSource are the same code object.
    /// </summary>
    static Interactable Thing(string preset, Code code, int id = 0)
        => new Interactable { id = id, preset = new InteractablePreset { name = preset }, passcode = code, passwordSource = code };

    static Citizen Person(string first, string last, Code code)
    {
        var h = Harness.Make<Citizen>(first);
        (h.firstName, h.surName, h.passcode) = (first, last, code);
        return h;
    }

    /// <summary>
    /// An address that is its own thisAsAddress and holds the given code.
    /// </summary>
    static NewAddress Home(string name, Code code)
    {
        var a = Harness.Make<NewAddress>(name);
        (a.thisAsAddress, a.passcode) = (a, code);
        return a;
    }

    /// <summary>
    /// Replaces the interaction controller with one whose looked-at interactable wraps the given
    /// item. With null, nothing is looked at.
    /// </summary>
    static void LookAt(Interactable it)
    {
        InteractionController.Instance = Harness.Make<InteractionController>();
        InteractionController.Instance.currentLookingAtInteractable = Harness.Make<InteractableController>();
        InteractionController.Instance.currentLookingAtInteractable.interactable = it;
    }

    /// <summary>A keypad window for the thing looked at, opened as the game opens it.</summary>
    static KeypadController Pad(Interactable it, bool phone = false)
    {
        var go = new GameObject("Keypad");
        // The object is made inactive before the component is added, so OnEnable, which the
        // plug-in patches, runs only at SetActive(true), after isTelephone and the parent window
        // are set. The item counts as looked at only while the window opens.
        go.SetActive(false);
        var k = go.AddComponent<KeypadController>();
        k.isTelephone = phone;
        k.parentWindow = Harness.Make<InfoWindow>();
        k.parentWindow.passedInteractable = it;
        LookAt(it);
        go.SetActive(true);
        LookAt(null);
        return k;
    }

    static T Child<T>(Component parent, string name) where T : Component
    {
        var c = Harness.Make<T>(name);
        c.transform.SetParent(parent.transform, false);
        return c;
    }

    /// <summary>
    /// The per-city file for a feature, named after the city and placed under the harness root.
    /// </summary>
    static string FileIn(string folder, string city) => Path.Combine(Harness.Root, folder, city + ".txt");

    // A bar whose code changed to 5678 (id 3) and an office whose code is still 999 (id 4).
    static (NewAddress, NewRoom) BarAndOffice()
    {
        var bar = Home("Bar", C(PT.Address, 3, "5678"));
        var office = Harness.Make<NewRoom>("Office");
        office.passcode = C(PT.Room, 4, "999");
        // Registering both by id lets the found codes with ids 3 and 4 be traced back to their
        // owners.
        CityData.Instance.addressDictionary[3] = bar;
        CityData.Instance.roomDictionary[4] = office;
        return (bar, office);
    }

    [Fact]
    public void J6_KnownPasswords_ChangedCodeFollowedAndKeypadFilled()
    {
        Harness.NewGame();
        var (bar, office) = BarAndOffice();
        Known.Add(C(PT.Address, 3, "1234"));
        Known.Add(C(PT.Room, 4, "999"));
        // After one pass, each found entry is replaced by its owner's current code object. The
        // office card was a separate copy with the same digits, so it is relinked. The bar's 1234
        // is changed to 5678, logged, and reported to the player.
        var log = Log(() => Harness.Run(2.1f));
        Assert.Equal(new[] { bar.passcode, office.passcode }, Known.ToArray());
        Assert.Contains(log, l => l.StartsWith("Info: [PASSCODES] the Address password of 'Bar' (id 3) is no longer the one you found: was 1234, now 5678, day 0 00:00, first check after a load"));
        Assert.Contains("Info: [PASSCODES] 2 known: relinked 1, changed 1, duplicates removed 0, owner not found 0", log);
        Assert.Contains("The password of Bar has changed. Your list has the new one.", InterfaceController.Instance.gameMessages.ToArray());
        // A safe known by its owner gets the code's current digits typed in as its keypad opens.
        var safe = Thing("Safe", C(PT.Interactable, 9, "4444"));
        // The found entry for the owner with id 9 has old digits 1111, but the keypad is filled
        // with the owner's current 4444.
        Known.Add(C(PT.Interactable, 9, "1111"));
        KeypadController pad = null;
        log = Log(() => pad = Pad(safe));
        Assert.Equal("4444", D(pad.inputCode));
        Assert.Contains("Info: [PASSCODES] typed a known code into a keypad", log);
    }

    [Fact]
    public void J6_KnownPasswords_FollowOffDuplicatesGoneShrinkAndPhones()
    {
        Harness.NewGame();
        var (bar, office) = BarAndOffice();
        var stale = C(PT.Address, 3, "1234");
        var gone = C(PT.Citizen, 99, "1");
        Known.Add(stale);
        Known.Add(C(PT.Room, 4, "999"));
        Known.Add(office.passcode);
        Known.Add(gone);
        var follow = Harness.Entry<bool>("Passwords", "FollowChangedPasswords");
        // FollowChangedPasswords is turned off for one pass and restored to true in the finally
        // block.
        follow.Value = false;
        string[] log;
        try { log = Log(() => Harness.Run(2.1f)); }
        finally { follow.Value = true; }
        // The changed code stays as found, the second card for the office goes, the lost owner's stays.
        Assert.Equal(new[] { stale, office.passcode, gone }, Known.ToArray());
        Assert.Contains("Info: [PASSCODES] 3 known: relinked 0, changed 1, duplicates removed 1, owner not found 1", log);
        Assert.DoesNotContain(InterfaceController.Instance.gameMessages.ToArray(), m => m.StartsWith("The password"));
        Known.RemoveAt(0);
        // Removing one entry makes the next pass see the list shrink from 3 to 2 and warn.
        Assert.Contains("Warning: [PASSCODES] your password list shrank from 3 to 2", Log(() => Harness.Run(2.1f)));
        // A telephone and a code not on the list get nothing typed in.
        Assert.Null(Pad(Thing("Phone", office.passcode), phone: true).inputCode);
        Assert.Null(Pad(Thing("Safe", C(PT.Interactable, 5, "777"))).inputCode);
    }

    /// <summary>
    /// Creates an address with an id and preset and lists it in the city's directory, where the
    /// password patches look it up.
    /// </summary>
    static NewAddress Place(string name, int id, AddressPreset preset)
    {
        var a = Harness.Make<NewAddress>(name);
        (a.id, a.addressPreset) = (id, preset);
        CityData.Instance.addressDirectory.Add(a);
        return a;
    }

    [Fact]
    public void J7_StablePasswords_FirstPasswordKeptPerCity()
    {
        Harness.NewGame();
        CityData.Instance.cityName = "Keepton";
        var dealer = new AddressPreset { name = "Dealer", needsPassword = true };
        var den = Place("Den", 5, dealer);
        var den2 = Place("Den2", 6, dealer);
        // The game's own password for a place is "password" followed by its id, as the log for
        // Den2 shows with "password6". With SameForEveryDealer on, the first Dealer password is
        // kept for the kind and given to every Dealer place in the city, and one "kind:" line is
        // saved.
        var log = Log(() => Assert.Equal(new[] { "password5", "password5" }, new[] { den.GetPassword(), den2.GetPassword() }));
        Assert.Equal(new[] { "kind:Dealer\tpassword5" }, File.ReadAllLines(FileIn("alnotra-patch-passwords", "Keepton")));
        Assert.Contains("Info: [PASSWORDS] Den (Dealer): 'password5' kept for this city", log);
        Assert.Contains("Info: [PASSWORDS] Den2: game said 'password6', kept 'password5'", log);
        // The next pass checks each place against what it accepts and logs them together.
        log = Log(() => Harness.Run(2.1f));
        Assert.Contains("Info: [PASSWORDS] check for Keepton: Den (Dealer) accepts 'password5'; Den2 (Dealer) accepts 'password5'", log);
    }

    [Fact]
    public void J7_StablePasswords_FileReadBackPerPlaceAndSwitches()
    {
        Harness.NewGame();
        string file = FileIn("alnotra-patch-passwords", "Old_Town");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The file name replaces the slash in "Old/Town" with an underscore. The line without a
        // tab is counted as nothing and is kept in the file as it is.
        File.WriteAllText(file, "place:7\tswordfish\nno tab here\n");
        CityData.Instance.cityName = "Old/Town";
        var dealer = new AddressPreset { name = "Dealer", needsPassword = true };
        var same = Harness.Entry<bool>("Shops", "SameForEveryDealer");
        var keep = Harness.Entry<bool>("Shops", "KeepPasswords");
        same.Value = false;
        try
        {
            // With SameForEveryDealer off, passwords are stored per place. Place 7 reads
            // "swordfish" back from the file, and place 8, which is new, keeps the game's
            // "password8" and appends it.
            var log = Log(() => Assert.Equal("swordfish", Place("Den", 7, dealer).GetPassword()));
            Assert.Contains("Info: [PASSWORDS] Old/Town: 1 kept passwords", log);
            Assert.Equal("password8", Place("Den", 8, dealer).GetPassword());
            keep.Value = false;
            // With KeepPasswords off, the game's value is used and nothing is saved for it.
            Assert.Equal("password7", Place("Den", 7, dealer).GetPassword());
        }
        finally { same.Value = true; keep.Value = true; }
        // A place that needs no password is left to the game.
        Assert.Equal("password9", Place("Flat", 9, new AddressPreset { name = "Flat" }).GetPassword());
        Assert.Equal(new[] { "place:7\tswordfish", "no tab here", "place:8\tpassword8" }, File.ReadAllLines(file));
    }

    [Fact]
    public void J8_TypedCodes_FillsOnlyAfterTheCodeWasTyped()
    {
        Harness.NewGame();
        (CityData.Instance.cityName, CityData.Instance.seed) = ("Typeton", "42");
        var door = Thing("Door keypad", C(PT.Address, 1, "1111"));
        var safe = Thing("Safe", C(PT.Interactable, 2, "2222"));
        Known.Add(door.passcode);
        Known.Add(safe.passcode);
        var on = Harness.Entry<bool>("Passwords", "FillOnlyAfterTyped");
        on.Value = true;
        try
        {
            KeypadController pad = null;
            var log = Log(() => pad = Pad(door));
            // With FillOnlyAfterTyped on, known codes fill in only once they have been typed.
            // Neither has been typed yet, so the keypad stays empty, and the list is unchanged
            // afterwards.
            Assert.Null(pad.inputCode);
            Assert.Contains("Info: [TYPED] 2 known codes not typed yet, so not filled in here", log);
            Assert.Equal(new[] { door.passcode, safe.passcode }, Known.ToArray());
            pad.inputCode = Typed("1112");
            // 1112 does not match the door's 1111, so it is not recorded as typed.
            Assert.DoesNotContain(Log(pad.SubmitCode), l => l.Contains("counts as typed"));
            pad.inputCode = Typed("1111");
            log = Log(pad.SubmitCode);
            Assert.Contains("Info: [TYPED] a code typed on Door keypad counts as typed: it now fills in on doors, safes and computers", log);
            Assert.Equal(new[] { "1111" }, File.ReadAllLines(FileIn("alnotra-patch-typed", "Typeton_42")));
            // Once 1111 has been typed, it fills in on the door, but the Safe's 2222, never typed,
            // still does not.
            Assert.Equal("1111", D(Pad(door).inputCode));
            Assert.Null(Pad(safe).inputCode);
            // The same at a computer: known by its owner, the code fills in once a login accepted it.
            var ann = Person("Ann", "Lee", C(PT.Citizen, 7, "2468"));
            Known.Add(C(PT.Citizen, 7, "2468"));
            var login = Login(ann);
            login.OnNewUserSelected();
            Assert.Null(login.inputCode);
            login.inputCode = Typed("2467");
            login.SubmitCode();
            // A new login screen is made each time, so the fill on OnNewUserSelected is seen fresh
            // after each submit. The wrong 2467 leaves it empty, and the accepted 2468 fills it.
            Assert.Null(Picked(Login(ann)).inputCode);
            login.inputCode = Typed("2468");
            login.SubmitCode();
            Assert.Equal("2468", D(Picked(Login(ann)).inputCode));
        }
        finally { on.Value = false; }
    }

    /// <summary>
    /// Harmony postfixes must be static methods, so the test's own code for the keypad's OnEnable
    /// is passed through this static delegate.
    /// </summary>
    static Action inGate;
    static void Gate() => inGate?.Invoke();

    [Fact]
    public void J8_TypedCodes_ListShownWholeAndHiddenCodeNotAddedTwice()
    {
        Harness.NewGame();
        (CityData.Instance.cityName, CityData.Instance.seed) = ("Gateville", "7");
        string file = FileIn("alnotra-patch-typed", "Gateville_7");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // The file holds one code and a blank line, so the log counts only 1 typed code.
        File.WriteAllText(file, "1111\n\n");
        var (a, b) = (C(PT.Address, 1, "1111"), C(PT.Address, 2, "2222"));
        Known.Add(a);
        Known.Add(b);
        var list = Harness.Make<PasscodesController>();
        Code[] during = null, after = null;
        int rows = 0;
        // While the keypad opens, the game rebuilds the list display and offers the hidden code again.
        inGate = () =>
        {
            during = Known.ToArray();
            list.UpdateListDisplay();
            (rows, after) = (list.spawnedEntries.Count, Known.ToArray());
            GameplayController.Instance.AddPasscode(b, true);
        };
        var h = new Harmony("tests.keypad-gate");
        var onEnable = AccessTools.Method(typeof(KeypadController), "OnEnable");
        h.Patch(onEnable, postfix: new HarmonyMethod(typeof(PasscodeTests), nameof(Gate)));
        var on = Harness.Entry<bool>("Passwords", "FillOnlyAfterTyped");
        on.Value = true;
        string[] log;
        try { log = Log(() => Pad(Thing("Door", a))); }
        finally { h.Unpatch(onEnable, HarmonyPatchType.Postfix, h.Id); inGate = null; on.Value = false; }
        Assert.Contains("Info: [TYPED] 1 typed codes kept for this city", log);
        Assert.Equal(new[] { a }, during);
        // During the cut, the list holds only a, yet the display built then still has 2 rows. The
        // list is still only a afterwards, b is not added twice, and the full list a, b is back
        // once the keypad has opened.
        Assert.Equal(2, rows);
        Assert.Equal(new[] { a }, after);
        Assert.Contains("Info: [TYPED] kept a hidden code from being added a second time", log);
        Assert.Equal(new[] { a, b }, Known.ToArray());
    }

    [Fact]
    public void J9_NoteCodes_OpenedNoteTeachesItsCode()
    {
        Harness.NewGame();
        var home = Home("Home", C(PT.Address, 21, "456"));
        var bob = Person("Bob", "Stone", C(PT.Citizen, 8, "456"));
        bob.home = home;
        var note = Thing("Note", C(PT.Room, 30, "456"), 11);
        note.belongsTo = bob;
        // Opening a note that holds a code adds that code. The home of the note's owner has the
        // same digits, 456, so the home's code is added too, while Bob's own citizen code is not.
        var log = Log(() => Harness.Make<InfoWindow>().Setup(null, null, note));
        Assert.Equal(new[] { note.passcode, home.passcode }, Known.ToArray());
        Assert.Contains("Info: [NOTECODES] opened Note (id 11): learned a Room code, id 30", log);
        Assert.Contains("Info: [NOTECODES] same digits open Home: added to the keypad list too", log);
    }

    /// <summary>
    /// Opens the note, then fills a child label named "Body" with the text, so the text is only
    /// there to be read after Setup.
    /// </summary>
    static InfoWindow OpenNote(Interactable note, string text)
    {
        var w = Harness.Make<InfoWindow>();
        var label = Child<TextMeshProUGUI>(w, "Body");
        w.Setup(null, null, note);
        // The note's text reaches its labels only after the window is set up.
        label.text = text;
        return w;
    }

    [Fact]
    public void J9_NoteCodes_TextReadLaterAndHover()
    {
        Harness.NewGame();
        var bob = Person("Bob", "Stone", C(PT.Citizen, 8, "7301"));
        var letter = Thing("Letter", null, 12);
        letter.belongsTo = bob;
        OpenNote(letter, "Bob, the door code is 7301.");
        Assert.Equal(0, Known.Count);
        // The letter has no code of its own. Its text contains Bob's 7301, found on a later pass,
        // so the code is learned only after the half-second run.
        var log = Log(() => Harness.Run(0.5f));
        Assert.Equal(new[] { bob.passcode }, Known.ToArray());
        Assert.Contains("Info: [NOTECODES] Letter: learned the code of Bob Stone from the note's text (opened)", log);
        // Looked at, not opened.
        var note = Thing("Note", C(PT.Room, 31, "55"), 13);
        // Only looking at a note with a code is enough, within one short pass.
        LookAt(note);
        log = Log(() => Harness.Run(0.1f));
        Assert.Contains(note.passcode, Known.ToArray());
        Assert.Contains("Info: [NOTECODES] looked at Note (id 13): learned a Room code, id 31", log);
        // The text a note holds itself is read at once, when opened and when looked at.
        Strings.stringTable["evidence.body"] = new();
        // Builds a letter whose body comes from the string table under its nEvKey, reading for
        // example "Cy: 2580". The plug-in reads this text at once, without waiting for labels.
        Interactable Memo(Human by, int id)
        {
            var m = Thing("Letter", null, id);
            (m.belongsTo, m.nEvKey) = (by, "memo" + id);
            Strings.stringTable["evidence.body"][m.nEvKey] = new Strings.DisplayString { displayStr = by.firstName + ": " + D(by.passcode.digits) };
            return m;
        }
        log = Log(() => Harness.Make<InfoWindow>().Setup(null, null, Memo(Person("Cy", "Wu", C(PT.Citizen, 10, "2580")), 16)));
        Assert.Contains("Info: [NOTECODES] Letter: learned the code of Cy Wu from the note's text (opened)", log);
        LookAt(Memo(Person("Dee", "Ray", C(PT.Citizen, 11, "3690")), 17));
        Assert.Contains("Info: [NOTECODES] Letter: learned the code of Dee Ray from the note's text (looked at)", Log(() => Harness.Run(0.1f)));
        var hover = Harness.Entry<bool>("Passcodes", "LearnOnHover");
        // With LearnOnHover off, looking at a note teaches nothing. The setting is restored, and
        // the look is cleared in the finally block.
        hover.Value = false;
        var other = Thing("Note", C(PT.Room, 32, "66"), 14);
        try { LookAt(other); Harness.Run(0.1f); }
        finally { hover.Value = true; LookAt(null); }
        Assert.DoesNotContain(other.passcode, Known.ToArray());
    }

    [Fact]
    public void J9_NoteCodes_InitialsNoteFiledUnderNoteOrDoor()
    {
        Harness.NewGame();
        var bob = Person("Bob", "Stone", C(PT.Citizen, 9, "8642"));
        var note = Thing("Note", null, 15);
        note.belongsTo = bob;
        // The note is listed in the city's interactable directory, and the entry it produces uses
        // the note's own id, 15.
        CityData.Instance.interactableDirectory.Add(note);
        OpenNote(note, "B.S.: 8642");
        var log = Log(() => Harness.Run(0.5f));
        var entry = Assert.Single(Known.ToArray());
        // "B.S.: 8642" matches Bob's code but does not name him, so the entry is filed under the
        // note, as type Note with id 15, not under Bob.
        Assert.Equal((PT.Note, 15, "8642"), (entry.type, entry.id, D(entry.GetDigits())));
        Assert.Contains("Info: [NOTECODES] Note (opened): a person's code, but the note does not name them; listed under the note, not linked to the person", log);
        // Switched off: the door with the same digits is listed instead.
        Known.Clear();
        bob.home = Home("Flat 3", C(PT.Address, 40, "8642"));
        var under = Harness.Entry<bool>("Passcodes", "InitialsNotesUnderNote");
        under.Value = false;
        try { OpenNote(note, "B.S.: 8642"); log = Log(() => Harness.Run(0.5f)); }
        finally { under.Value = true; }
        // With InitialsNotesUnderNote off, the home code with the same digits is listed instead.
        Assert.Equal(new[] { bob.home.passcode }, Known.ToArray());
        Assert.Contains("Info: [NOTECODES] Note (opened): a person's code, but the note does not name them; listed under a door it opens, not linked to the person", log);
    }

    [Fact]
    public void J10_KeypadCodes_CodeThatOpensAKeypadIsListed()
    {
        Harness.NewGame();
        var pad = Pad(Thing("Door keypad", C(PT.Address, 5, "1984"), 31));
        pad.inputCode = Typed("1984");
        // The right digits on a keypad that is not a telephone add the item's code when it was not
        // already on the list.
        var log = Log(pad.SubmitCode);
        Assert.Equal(new[] { pad.parentWindow.passedInteractable.passcode }, Known.ToArray());
        Assert.Contains("Info: [KEYCODES] Door keypad (id 31) opened: added its Address code, id 5, the game had missed it", log);
    }

    [Fact]
    public void J10_KeypadCodes_WrongCodePhoneKnownOwnerAndNoRecord()
    {
        Harness.NewGame();
        var door = Thing("Door keypad", C(PT.Address, 5, "1984"), 31);
        var pad = Pad(door);
        pad.inputCode = Typed("1985");
        pad.SubmitCode();
        var phone = Pad(door, phone: true);
        phone.inputCode = Typed("1984");
        phone.SubmitCode();
        // Neither a wrong code nor the right code on a telephone adds anything.
        Assert.Equal(0, Known.Count);
        var old = C(PT.Address, 5, "0000");
        Known.Add(old);
        pad.inputCode = Typed("1984");
        pad.SubmitCode();
        // An entry for the same owner is already on the list with other digits, so nothing is
        // added or replaced.
        Assert.Equal(new[] { old }, Known.ToArray());
    }

    /// <summary>A passcodes list with its search box, and three codes, the last one just learned.</summary>
    static (PasscodesController, TMP_InputField, Code[]) List()
    {
        Harness.NewGame();
        var codes = new[] { C(PT.Address, 1, "11"), C(PT.Address, 2, "22"), C(PT.Address, 3, "33") };
        Known.Add(codes[0]);
        Known.Add(codes[1]);
        // The third code is added through the game's AddPasscode, so it counts as the newest.
        GameplayController.Instance.AddPasscode(codes[2], true);
        var list = Harness.Make<PasscodesController>();
        list.searchInputField = Child<TMP_InputField>(list, "Search");
        return (list, list.searchInputField, codes);
    }

    /// <summary>
    /// Lists the rows' codes in the order they are shown, by their index among siblings.
    /// </summary>
    static Code[] Rows(PasscodesController l)
        => l.spawnedEntries.ToArray().OrderBy(r => r.transform.GetSiblingIndex()).Select(r => r.passcode).ToArray();

    [Fact]
    public void J11_PasscodeOrder_NewestFirstAndSearchBoxOn()
    {
        var (list, box, c) = List();
        (box.interactable, box.readOnly) = (false, true);
        var log = Log(list.UpdateListDisplay);
        // The display shows newest first, 33, 22, 11, while the stored list keeps its own order.
        // The search box, which was disabled, is turned on and logged.
        Assert.Equal(new[] { c[2], c[1], c[0] }, Rows(list));
        Assert.Equal(c, Known.ToArray());
        Assert.True(box.interactable && !box.readOnly);
        Assert.Contains("Info: [PASSORDER] search box was switched off (interactable False, read only True): switched on", log);
    }

    [Fact]
    public void J11_PasscodeOrder_SwitchedOffWhilePlayingAndBuilderFailing()
    {
        var (list, _, c) = List();
        var newest = Harness.Entry<bool>("Passcodes", "NewestFirst");
        string[] log;
        // Turning NewestFirst off during a game is logged on the next build, and the rows follow
        // the stored order.
        try { log = Log(() => { newest.Value = false; list.UpdateListDisplay(); }); }
        finally { newest.Value = true; }
        Assert.Contains("Info: [PASSORDER] newest first now off", log);
        Assert.Equal(c, Rows(list));
        // The list is turned back when the builder throws.
        list.spawnedEntries = null;
        Assert.Throws<NullReferenceException>(list.UpdateListDisplay);
        // The stored list is back in its own order even though the build threw partway through.
        Assert.Equal(c, Known.ToArray());
    }

    [Fact]
    public void J12_SearchBoxFocus_PressFocusesAndTypingFollows()
    {
        var (_, box, _) = List();
        var typing = InterfaceController.Instance;
        var es = Harness.Make<EventSystem>();
        try
        {
            var ev = new PointerEventData(es);
            box.OnPointerDown(ev);
            // A press on the search box focuses it and switches the game's player typing on.
            Assert.True(box.isFocused && typing.playerTextInputActive);
            // Enter ends the typing but leaves the box selected, so the game's next press does not focus it.
            box.OnSubmit(ev);
            typing.SetPlayerTextInput(false);
            var log = Log(() => box.OnPointerDown(ev));
            Assert.True(box.isFocused && typing.playerTextInputActive);
            Assert.Contains(log, l => l.StartsWith("Info: [SEARCHBOX] focused by hand: focused True, interactable True, selected 'Search'"));
            es.SetSelectedGameObject(null);
            // Deselecting the box switches the typing off again.
            Assert.False(typing.playerTextInputActive);
        }
        finally { UnityEngine.Object.DestroyImmediate(es.gameObject); }
    }

    [Fact]
    public void J12_SearchBoxFocus_LeavesTheGamesTypingAndOtherBoxes()
    {
        var (_, box, _) = List();
        var typing = InterfaceController.Instance;
        var other = Harness.Make<TMP_InputField>("Name");
        // A text box not named "Search" does not touch the game's typing. The search box turns it
        // on when selected and off when let go.
        other.OnSelect(null);
        Assert.False(typing.playerTextInputActive);
        box.OnSelect(null);
        Assert.True(typing.playerTextInputActive);
        box.OnDeselect(null);
        Assert.False(typing.playerTextInputActive);
        // Typing the game switched on itself stays on when the box is let go.
        typing.SetPlayerTextInput(true);
        // The game had typing on before the box was selected, so letting the box go leaves it on.
        box.OnSelect(null);
        box.OnDeselect(null);
        Assert.True(typing.playerTextInputActive);
    }

    /// <summary>
    /// Calls MergeDataKeys with the name key for both arguments. The tests use this call on citizen
    /// evidence for the moment a citizen tells the player their passcode.
    /// </summary>
    static void Told(Evidence ev) => ev.MergeDataKeys(Evidence.DataKey.name, Evidence.DataKey.name);

    [Fact]
    public void J13_SpokenCodes_CodeToldInConversationIsLearned()
    {
        Harness.NewGame();
        var ann = Person("Ann", "Lee", C(PT.Citizen, 7, "2468"));
        var log = Log(() => Told(new EvidenceCitizen { witnessController = ann }));
        Assert.Equal(new[] { ann.passcode }, Known.ToArray());
        Assert.Contains("Info: [SPOKEN] Ann Lee told you their passcode (Citizen 7): now known", log);
    }

    [Fact]
    public void J13_SpokenCodes_OnlyCitizensInAStartedGameAndOnce()
    {
        Harness.NewGame();
        var ann = Person("Ann", "Lee", C(PT.Citizen, 7, "2468"));
        var told = new EvidenceCitizen { witnessController = ann };
        var copy = C(PT.Citizen, 7, "2468");
        Known.Add(copy);
        // A copy of Ann's code is already known, so being told adds no second entry.
        Told(told);
        Assert.Equal(new[] { copy }, Known.ToArray());
        Known.Clear();
        // Plain Evidence, even when it belongs to Ann, teaches nothing, and neither does citizen
        // evidence before the game has started.
        Told(new Evidence { belongsTo = ann });
        SessionData.Instance.startedGame = false;
        Told(told);
        Assert.Equal(0, Known.Count);
    }

    /// <summary>
    /// A login screen with one row per person, with the first row selected.
    /// </summary>
    static ComputerLogin Login(params Human[] people)
    {
        var login = Harness.Make<ComputerLogin>();
        login.loginSelection = Harness.Make<ComputerOSMultiSelect>();
        foreach (var h in people)
        {
            var row = Harness.Make<ComputerOSMultiSelectElement>();
            row.option = new ComputerOSMultiSelect.OSMultiOption { human = h };
            login.loginSelection.options.Add(row);
        }
        login.loginSelection.selected = login.loginSelection.options[0];
        return login;
    }

    static ComputerLogin Picked(ComputerLogin login) { login.OnNewUserSelected(); return login; }

    [Fact]
    public void J14_ComputerPasswords_KnownLoginCodeTypedIn()
    {
        Harness.NewGame();
        var ann = Person("Ann", "Lee", C(PT.Citizen, 7, "2468"));
        Known.Add(C(PT.Citizen, 7, "2468"));
        var login = Login(ann);
        var log = Log(login.OnNewUserSelected);
        // The known entry is a separate object with the same owner, id 7. The input is set to
        // Ann's own digit list itself, and the submit is accepted.
        Assert.Same(ann.passcode.digits, login.inputCode);
        Assert.Contains("Info: [LOGIN] user picked Ann Lee (Citizen 7, 4 digits), known passwords 1: exact False, same owner True, same digits False", log);
        Assert.Contains("Info: [LOGIN] typed in a known password the game missed", log);
        login.SubmitCode();
        Assert.True(login.correct);
    }

    [Fact]
    public void J14_ComputerPasswords_PicksAPersonWhoseCodeIsKnown()
    {
        Harness.NewGame();
        var ann = Person("Ann", "Lee", C(PT.Citizen, 7, "2468"));
        var bo = Person("Bo", "Park", C(PT.Citizen, 8, "1357"));
        Known.Add(C(PT.Room, 50, "1357"));
        var login = Login(ann, bo);
        var log = Log(login.OnNewUserSelected);
        // Ann's code is not known, but Bo's digits 1357 are on the list under a Room entry. The
        // selection moves to Bo, and his digits are typed in.
        Assert.Same(login.loginSelection.options[1], login.loginSelection.selected);
        Assert.Equal("1357", D(login.inputCode));
        Assert.Contains("Info: [LOGIN] people on this login screen: Ann Lee, Bo Park (known)", log);
        Assert.Contains("Info: [LOGIN] picked Bo Park instead, whose password is known", log);
        // Nobody known, the very code known, or the game already typing: the login is left as it is.
        var nobody = Picked(Login(ann));
        Known.Add(ann.passcode);
        var exact = Picked(Login(ann));
        var busy = Login(bo);
        busy.inputCodeActive = true;
        // Three cases leave the input empty: a login with nobody known, one where Ann's exact code
        // object is known, and one where the game is already taking input.
        Assert.All(new[] { nobody, exact, Picked(busy) }, l => Assert.Null(l.inputCode));
    }

    [Fact]
    public void J14_ComputerPasswords_SystemProfileTeachesTheCodeOnce()
    {
        Harness.NewGame();
        (CityData.Instance.cityName, CityData.Instance.seed) = ("Profton", "1");
        var ann = Person("Ann", "Lee", C(PT.Citizen, 7, "2468"));
        var app = Harness.Make<ProfileApp>();
        app.controller = Harness.Make<ComputerController>();
        app.controller.loggedInAs = ann;
        var log = Log(app.OnSetup);
        // Setting up the profile app twice still adds the code only once, and showing it counts as
        // typing it for this city and seed.
        app.OnSetup();
        Assert.Equal(new[] { ann.passcode }, Known.ToArray());
        Assert.Contains("Info: [LOGIN] System Profile showed Ann Lee's passcode (Citizen 7): now known", log);
        // Shown on the page counts as typed.
        Assert.Equal(new[] { "2468" }, File.ReadAllLines(FileIn("alnotra-patch-typed", "Profton_1")));
    }
}
