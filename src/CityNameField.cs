/*
 * Remembers the city name that RestartSafeController holds right after the main menu rolls a
 * random name or confirms a typed one. Before SelectGenNewCity runs, it compares the stored name
 * with that remembered choice and calls RandomCityName when they differ.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDPatch {
    /// The city name last rolled or typed for a new city is remembered. When the new-city screen
    /// opens with a different stored name, a fresh name is rolled.
    [HarmonyPatch]
    internal static class CityNameField {
        static string chosen;
        static string Stored { get { return RestartSafeController.Instance?.cityName; } }

        [HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.RandomCityName))]
        [HarmonyPostfix]
        static void Rolled() { chosen = Stored; }

        [HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.OnChangeCityNamePopupConfirm))]
        [HarmonyPostfix]
        static void Typed() { chosen = Stored; }

        [HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.SelectGenNewCity))]
        [HarmonyPrefix]
        static void Opening(MainMenuController __instance) {
            try {
                string old = Stored;
                // Nothing happens until a name has been rolled or typed at least once, or when the
                // stored name is empty or is still the remembered one.
                if (chosen == null || string.IsNullOrEmpty(old) || old == chosen) return;
                // RandomCityName is itself patched, so Rolled runs and chosen takes the new name,
                // which the log line reads back through Stored.
                __instance.RandomCityName();
                Plugin.Info($"[CITYNAME] replaced '{old}' with '{Stored}'");
            } catch (Exception e) {
                Plugin.L.LogWarning($"[CITYNAME] failed: {e.GetType().Name} {e.Message}");
            }
        }
    }
}
