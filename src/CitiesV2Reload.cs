/*
 * Hooks the CitiesV2 mod, which is found by assembly name at runtime, so nothing is patched when
 * that mod is absent. Apply looks up RoomLoader.LoadRoom and BuildingLoader.Postfix by reflection
 * and attaches only when both exist. BeforeSetUp and AfterSetUp count and log each set-up run
 * through the shared runs counter. BeforeRoom puts that count in its log while it removes the
 * named room's entries from Toolbox's resourcesCache and furnitureRoomTypeRef before the room
 * loads.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace SoDPatch {
    /// CitiesV2 loads its rooms and buildings when it sets up a city. When that set-up runs a second
    /// time in one session, the rooms it loaded before are still in the game's caches. Each set-up
    /// run is counted and logged, and before a room is loaded its leftover entries are taken out.
    internal static class CitiesV2Reload {
        /// <summary>
        /// Counts set-up runs since the game started and is never reset, so a second city in one
        /// session logs as run 2.
        /// </summary>
        static int runs;
        internal static void Apply(Harmony h) {
            try {
                var citiesV2 = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "CitiesV2");
                if (citiesV2 == null) { Plugin.Info("[CITIESV2] not installed, nothing to do"); return; }
                MethodInfo loadRoom = citiesV2.GetType("RoomLoader")
                    ?.GetMethod("LoadRoom", BindingFlags.Public | BindingFlags.Static);
                MethodInfo setUp = citiesV2.GetType("BuildingLoader")
                    ?.GetMethod("Postfix", BindingFlags.Public | BindingFlags.Static);
                // Both patches attach or neither does, so a missing method leaves the other mod
                // untouched.
                if (loadRoom == null || setUp == null) { Plugin.L.LogWarning("[CITIESV2] set-up methods not found, left alone"); return; }
                // Harmony binds BeforeRoom's name parameter to the LoadRoom parameter that has the
                // same name.
                h.Patch(loadRoom, prefix: new HarmonyMethod(typeof(CitiesV2Reload).GetMethod("BeforeRoom", BindingFlags.NonPublic | BindingFlags.Static)));
                // AfterSetUp is a finalizer, so each run is logged as finished or failed even when
                // set-up throws. Returning the exception unchanged lets it propagate as before.
                h.Patch(setUp,
                    prefix: new HarmonyMethod(typeof(CitiesV2Reload).GetMethod("BeforeSetUp", BindingFlags.NonPublic | BindingFlags.Static)),
                    finalizer: new HarmonyMethod(typeof(CitiesV2Reload).GetMethod("AfterSetUp", BindingFlags.NonPublic | BindingFlags.Static)));
                Plugin.Info("[CITIESV2] guard for a second city load in one session is on");
            } catch (Exception e) {
                // Reflection and patch errors are logged and swallowed, so the plugin keeps
                // loading.
                Plugin.L.LogWarning($"[CITIESV2] could not attach: {e.GetType().Name} {e.Message}");
            }
        }
        static void BeforeSetUp() { runs++; }
        static Exception AfterSetUp(Exception __exception) {
            Plugin.Info(__exception == null
                ? $"[CITIESV2] set-up run {runs} finished"
                : $"[CITIESV2] set-up run {runs} failed: {__exception.GetType().Name} {__exception.Message}");
            return __exception;
        }

        /// Before a room is loaded, take any record of that name out of the caches the game keeps
        /// loaded rooms in.
        static void BeforeRoom(string name) {
            try {
                var cache = Toolbox.Instance?.resourcesCache;
                // When there is no cache yet, or the name is empty, there is nothing to clean and
                // the load goes ahead as normal.
                if (cache == null || string.IsNullOrEmpty(name)) {
                    Plugin.Info($"[CITIESV2] run {runs}: no cache yet for '{name}'");
                    return;
                }
                // removal while walking invalidates the Il2Cpp enumerator, so collect first
                var types = new System.Collections.Generic.List<Il2CppSystem.Type>();
                foreach (var t in cache.Keys) types.Add(t);
                int removed = 0;
                foreach (var t in types) {
                    string tn = t.Name;
                    // Only the RoomClassPreset and RoomTypeFilter buckets are touched, matched by
                    // type name. removed counts the buckets that held this room name.
                    if (tn != "RoomClassPreset" && tn != "RoomTypeFilter") continue;
                    var perType = cache[t];
                    if (perType != null && perType.ContainsKey(name)) { perType.Remove(name); removed++; }
                }
                // and the room's furniture lists from the preset to furniture lookup
                int lists = 0;
                var byPreset = Toolbox.Instance.furnitureRoomTypeRef;
                if (byPreset != null) {
                    // Keys are collected first for the same enumerator reason, and then every
                    // preset whose presetName equals name is removed.
                    var gone = new System.Collections.Generic.List<RoomClassPreset>();
                    foreach (var key in byPreset.Keys)
                        if (key != null && key.presetName == name) gone.Add(key);
                    foreach (var key in gone) { byPreset.Remove(key); lists++; }
                }
                Plugin.Info($"[CITIESV2] run {runs}: room '{name}', removed {removed} leftover entries and {lists} furniture lists");
            } catch (Exception e) {
                // A failed clean-up is only logged, and LoadRoom still runs afterward.
                Plugin.L.LogWarning($"[CITIESV2] clean-up failed: {e.GetType().Name} {e.Message}");
            }
        }
    }
}
