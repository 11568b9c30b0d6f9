/*
 * Gives every apartment its door number in its name. Tick runs from PatchTicker every two seconds,
 * also before a game starts, and works only when the city's address count differs from the one it
 * last handled, that is when a city has been generated or loaded. Apartments are numbered per
 * floor in list order, floor × 100 + place; a name that already holds a digit is left as it is.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDPatch;

// Apartments carry their door number, so 'Apartment' becomes 'Apartment 203'.
internal static class ApartmentNumbers
{
    private static ConfigEntry<bool> on;
    /// <summary>
    /// The address count last handled; -1 when no city has been seen.
    /// </summary>
    private static int handled = -1;

    internal static void Apply(Harmony h, BasePlugin plugin)
    {
        on = plugin.Config.Bind("Places", "NumberApartments", true,
            "Every apartment carries its door number in its name.");
        if (on.Value) Plugin.Info("[DOORNUM] apartments get their door numbers");
    }

    internal static void Tick()
    {
        if (on == null || !on.Value) return;
        var city = CityData.Instance;
        if (city?.addressDirectory == null) { handled = -1; return; }
        int count = city.addressDirectory.Count;
        if (count == handled) return;
        handled = count;
        if (city.buildingDirectory == null) return;

        int numbered = 0, buildings = 0;
        for (int b = 0; b < city.buildingDirectory.Count; b++)
        {
            NewBuilding building = city.buildingDirectory[b];
            if (building?.floors == null) continue;
            int before = numbered;
            var it = building.floors.GetEnumerator();
            while (it.MoveNext())
            {
                var addrs = it.Current.Value?.addresses;
                if (addrs == null) continue;
                int place = 0;
                for (int a = 0; a < addrs.Count; a++)
                {
                    NewAddress addr = addrs[a];
                    string preset = addr?.addressPreset?.name ?? "";
                    if (preset.IndexOf("apartment", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    place++;
                    string name = addr.name ?? "";
                    if (HasDigit(name)) continue;
                    addr.name = name + " " + (it.Current.Key * 100 + place);
                    numbered++;
                }
            }
            if (numbered > before) buildings++;
        }
        Plugin.Info($"[DOORNUM] {numbered} apartments numbered in {buildings} buildings");
    }

    private static bool HasDigit(string s)
    {
        foreach (char c in s) if (char.IsDigit(c)) return true;
        return false;
    }
}
