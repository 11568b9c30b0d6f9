/*
 * Renames buildings after MurderController.OnStartGame. The postfix adds a missing room-name
 * entry, then collects each building once from the address directory and sorts them by building
 * ID, so numbering follows that order. It then renames shopping plazas after their street and
 * numbers each City Hall after the first. Rename carries a new name down to the addresses and
 * rooms whose names start with the old one. Buildings already in the target form are skipped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch;

// Places are called what their type says, not by the number they were built under.
// When a game starts, two kinds of building are renamed:
//   a "Shopping Plaza" building       -> "<street> Plaza", with its addresses and rooms
//   a second City Hall                -> gets its own number
// A building the player already named keeps the name chosen.
[HarmonyPatch(typeof(MurderController), nameof(MurderController.OnStartGame))]
internal static class PlaceNames
{
    /// <summary>
    /// Compared exactly against the preset's object name.
    /// </summary>
    private const string PlazaPreset = "ShoppingPlazaBuildingPreset";

    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            AddMissingRoomName();
            // Keyed by buildingID, because many addresses share one building; the first address
            // seen supplies it.
            var unique = new Dictionary<int, NewBuilding>();
            var directory = CityData.Instance.addressDirectory;
            for (int i = 0; i < directory.Count; i++)
            {
                NewBuilding? b = directory[i]?.building;
                if (b != null && !unique.ContainsKey(b.buildingID)) unique[b.buildingID] = b;
            }
            var all = new List<NewBuilding>(unique.Values);
            // Sorting by ID makes plaza suffixes and City Hall numbers come out the same on every
            // start.
            all.Sort((x, y) => x.buildingID.CompareTo(y.buildingID));

            int plazas = Plazas(all);
            int halls = CityHalls(all);
            Plugin.Info($"[NAMES] checked {all.Count} buildings: {plazas} plazas named, {halls} City Halls numbered");
        }
        catch (Exception e) { Plugin.L.LogWarning("[NAMES] failed: " + e.GetType().Name + " " + e.Message); }
    }

    // The room names have no entry for "customparkroomconfig", so rooms named by it come
    // out blank. An entry reading "Plaza" is added when the table has none.
    private static void AddMissingRoomName()
    {
        Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>> table = Strings.stringTable;
        // Does nothing when the table or section is missing, and never replaces an existing entry.
        if (table == null || !table.ContainsKey("names.rooms")) return;
        Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString> rooms = table["names.rooms"];
        if (rooms == null || rooms.ContainsKey("customparkroomconfig")) return;
        rooms["customparkroomconfig"] = new Strings.DisplayString { displayStr = "Plaza", alternateStr = "" };
    }

    private static int Plazas(List<NewBuilding> all)
    {
        // Every name in use, in any case and updated as names are given, so a new plaza name never
        // clashes with another building's name by case alone.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (NewBuilding b in all) if (!string.IsNullOrEmpty(b.name)) taken.Add(b.name);

        int renamed = 0;
        foreach (NewBuilding b in all)
        {
            // isPlayerEditedName is the game's own record of whether the player named it.
            if (b.isPlayerEditedName) continue;
            if (b.preset?.name != PlazaPreset) continue;
            string old = b.name ?? "";
            if (old.EndsWith(" Plaza") || old.Contains(" Plaza ")) continue;   // already type first

            string street = StreetOf(b);
            // With no street found the name is "Shopping Plaza".
            string name = string.IsNullOrWhiteSpace(street) ? "Shopping Plaza" : street + " Plaza";
            // A clash takes the smallest free number from 2 up: two plazas on street X become "X
            // Plaza" and "X Plaza 2".
            if (taken.Contains(name))
            {
                int k = 2;
                while (taken.Contains(name + " " + k)) k++;
                name = name + " " + k;
            }
            taken.Add(name);

            Rename(b, old, name);
            renamed++;
            // Only the first five renames are logged, but all are counted.
            if (renamed <= 5) Plugin.Info($"[NAMES] building {b.buildingID} '{old}' is now '{name}'");
        }
        return renamed;
    }

    private static int CityHalls(List<NewBuilding> all)
    {
        int count = 0, renamed = 0;
        foreach (NewBuilding b in all)
        {
            string preset = b.preset?.name ?? "";
            // Any preset whose name contains CityHall, in any case, counts.
            if (preset.IndexOf("CityHall", StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Counted before the player-name check, so with three halls the third still becomes
            // "... 3" even when the second was named by the player.
            count++;
            if (count < 2) continue;           // the first keeps the plain name
            if (b.isPlayerEditedName) continue;
            string old = b.name ?? "";
            string suffix = " " + count;
            // A name that already ends in its number is left alone, so a later start does not add
            // the number again.
            if (old.EndsWith(suffix)) continue;
            Rename(b, old, old + suffix);
            renamed++;
            Plugin.Info($"[NAMES] City Hall building {b.buildingID} '{old}' is now '{old + suffix}'");
        }
        return renamed;
    }

    private static void Rename(NewBuilding b, string old, string name)
    {
        b.name = name;
        if (b.floors == null) return;
        // floors is enumerated as key-value pairs; each floor's addresses are renamed, then each
        // address's rooms.
        var it = b.floors.GetEnumerator();
        while (it.MoveNext())
        {
            Il2CppSystem.Collections.Generic.List<NewAddress>? addrs = it.Current.Value?.addresses;
            if (addrs == null) continue;
            for (int a = 0; a < addrs.Count; a++)
            {
                NewAddress? addr = addrs[a];
                if (addr == null) continue;
                string? an = Swap(addr.name ?? "", old, name);
                if (an != null) addr.name = an;
                Il2CppSystem.Collections.Generic.List<NewRoom>? rooms = addr.rooms;
                if (rooms == null) continue;
                for (int r = 0; r < rooms.Count; r++)
                {
                    NewRoom? room = rooms[r];
                    if (room == null) continue;
                    string? rn = Swap(room.name ?? "", old, name);
                    // A room named old + " " + old would come out as the new name followed by the
                    // old one; that case gets the new name alone.
                    if (rn != null) room.name = rn == name + " " + old ? name : rn;
                }
            }
        }
    }

    private static string? Swap(string text, string old, string name)
    {
        if (text == old) return name;
        // Ordinal and case-sensitive: with old "A" and new "B", "A" gives "B", "A Lobby" gives "B
        // Lobby", and "AB" gives null, which leaves it unchanged.
        return text.StartsWith(old + " ", StringComparison.Ordinal) ? name + text.Substring(old.Length) : null;
    }

    // Where the building stands, by the streets that face it
    private static string StreetOf(NewBuilding b)
    {
        // Three sources are tried in turn, each in its own try, so a throw moves on to the next.
        try
        {
            StreetController s = b.street;
            if (s != null && !string.IsNullOrWhiteSpace(s.name)) return s.name.Trim();
        }
        catch { }

        try
        {
            NewWall main = b.mainEntrance;
            // Both sides of the main entrance wall are checked, since either may be the street.
            foreach (NewNode? node in new[] { main?.node, main?.otherWall?.node })
            {
                StreetController? s = node?.gameLocation?.thisAsStreet;
                if (s != null && !string.IsNullOrWhiteSpace(s.name)) return s.name.Trim();
            }
        }
        catch { }

        try
        {
            // Last resort: the street that occurs most often among the city tile's outside tiles.
            Il2CppSystem.Collections.Generic.List<NewTile>? tiles = b.cityTile?.outsideTiles;
            if (tiles != null)
            {
                var counts = new Dictionary<string, int>();
                for (int i = 0; i < tiles.Count; i++)
                {
                    StreetController? s = tiles[i]?.streetController;
                    if (s == null || string.IsNullOrWhiteSpace(s.name)) continue;
                    string key = s.name.Trim();
                    counts[key] = counts.TryGetValue(key, out int c) ? c + 1 : 1;
                }
                string best = ""; int bestN = 0;
                // Strictly greater, so on a tie the street enumerated first wins.
                foreach (KeyValuePair<string, int> kv in counts) if (kv.Value > bestN) { best = kv.Key; bestN = kv.Value; }
                if (best != "") return best;
            }
        }
        catch { }
        // Empty when no street is found; Plazas then uses "Shopping Plaza".
        return "";
    }
}
