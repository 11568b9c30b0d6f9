/*
 * Patches the game's per-frame elevator update so that car top speed, acceleration and stop delay
 * come from the config. A prefix raises the speed while the player rides, so that a ride fits into
 * MaxRideSeconds. A postfix learns the player's height above a stopped car and puts the player
 * back on that floor after dropping below it in a moving car. The same postfix switches on a fall
 * guard, and while the guard is on, prefixes on the first-person controller zero the fall counter;
 * Frame switches the guard off once the player has left the car or the car has stopped. Apply must
 * run first, since it binds every config entry the other methods read. A second class removes
 * favourite place ids that are not in the city before a save's favourites load.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using System.Collections.Generic;
using System.Reflection;
using System;
using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;

namespace SoDPatch
{
    // Faster elevators. Switched off when FasterElevators is installed, which
    // does the same job.
    internal static class Elevators
    {
        /// <summary>
        /// Plugin id looked up in the chainloader; when that plugin is loaded, Apply patches
        /// nothing.
        /// </summary>
        private const string OtherMod = "truedartt.fasterelevators";
        /// <summary>
        /// Upper bound on the speed the ride-time cap may ask for, however far the car still has to
        /// go.
        /// </summary>
        private const float FastestRide = 30f;
        /// <summary>
        /// How far below the learned floor height the player may drop in a moving car before being
        /// put back on it.
        /// </summary>
        private const float SlipLimit = 0.4f;
        private static float rideTime;
        /// <summary>
        /// Player height above the car's origin while the car stands still; it only holds for the
        /// car in offsetCar.
        /// </summary>
        private static float floorOffset;
        private static float topSpeed;
        internal static bool Active;
        /// <summary>
        /// Pointer of the elevator whose floorOffset is learned; cleared when a ride ends so the
        /// next stop learns it again.
        /// </summary>
        private static IntPtr offsetCar;
        /// <summary>
        /// True from the first moving frame with the player aboard until the first still frame;
        /// rideTime, topSpeed and slips belong to that span.
        /// </summary>
        private static bool timing;
        private static int slips;
        private static int errors;
        /// <summary>
        /// While true, ClearFall zeroes the controller's fall counter.
        /// </summary>
        private static bool guarding;
        /// <summary>
        /// Unscaled time of the last frame the guard was renewed, which only happens while a car
        /// moves.
        /// </summary>
        private static float lastMoving;
        /// <summary>
        /// Shared cap of 20 on all fall-guard log lines.
        /// </summary>
        private static int guardLogs;
        private const float CarHeight = 2.6f;
        /// <summary>
        /// Pointer of the car's spawned object, compared with the player's current vehicle.
        /// </summary>
        private static IntPtr guardCar;
        private static float lastClearLog;
        private static IntPtr lastRideCar;
        /// <summary>
        /// Unscaled time of the last frame the player rode any car; Frame keeps the guard for 0.75
        /// s after it.
        /// </summary>
        private static float lastRideTime;
        private static Vector3 lastRidePos;
        /// <summary>
        /// Null until Apply binds them, so Current, PresetName and NextPreset must not run before
        /// Apply.
        /// </summary>
        private static ConfigEntry<float> speed = null;
        private static ConfigEntry<float> accel = null;
        private static ConfigEntry<float> stopWait = null;
        private static ConfigEntry<float> rideSeconds = null;
        private static ConfigEntry<bool> noFallInCar = null;
        // Panel presets: name, top speed, acceleration, stop wait, ride time
        private static readonly (string Name, float Speed, float Accel, float Wait, float Ride)[] Presets =
        {
            ("game speed", 3.5f, 0.9f, 4.5f, 0f),
            ("fast", 10f, 3f, 1f, 8f),
            ("very fast", 20f, 15f, 0.5f, 3f),
        };

        /// <summary>
        /// Returns the index of the preset whose four values all match the config within float
        /// tolerance, or -1; the defaults 10, 3, 1, 8 match "fast" and give 1.
        /// </summary>
        private static int Current()
        {
            for (int i = 0; i < Presets.Length; i++)
            {
                var p = Presets[i];
                if (Mathf.Approximately(speed.Value, p.Speed)
                    && Mathf.Approximately(accel.Value, p.Accel)
                    && Mathf.Approximately(stopWait.Value, p.Wait)
                    && Mathf.Approximately(rideSeconds.Value, p.Ride))
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Any mix of values that matches no preset is shown as own settings together with its top
        /// speed.
        /// </summary>
        internal static string PresetName()
        {
            int i = Current();
            if (i < 0) return $"own settings (top speed {speed.Value:0.#})";
            return Presets[i].Name;
        }
        /// <summary>
        /// Own settings give -1, so the cycle starts at "game speed"; from "very fast" (index 2) it
        /// wraps to index 0.
        /// </summary>
        internal static void NextPreset()
        {
            var p = Presets[(Current() + 1) % Presets.Length];
            speed.Value = p.Speed;
            accel.Value = p.Accel;
            stopWait.Value = p.Wait;
            rideSeconds.Value = p.Ride;
            Plugin.Toast("Elevators: " + p.Name);
        }
        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            ConfigEntry<bool> fast = plugin.Config.Bind("Elevators", "Enabled", true,
                "Faster elevators. Switches itself off when FasterElevators is installed.");
            speed = plugin.Config.Bind("Elevators", "MaxSpeed", 10f,
                "Top speed of the elevators (game default 3.5).");
            accel = plugin.Config.Bind("Elevators", "Acceleration", 3f,
                "How quickly they get up to speed (game default 0.9).");
            stopWait = plugin.Config.Bind("Elevators", "StopWait", 1f,
                "Seconds a car stays at a floor when it has somewhere else to go (game default 4.5).");
            rideSeconds = plugin.Config.Bind("Elevators", "MaxRideSeconds", 8f,
                "While you are in the car, it speeds up as needed so a ride takes about this long, "
                + "however tall the building. 0 turns this off.");
            noFallInCar = plugin.Config.Bind("Elevators", "NoFallDamageInCar", true,
                "No fall damage while you ride a moving elevator car (a jump in a fast car lands hard).");
            // The entries are bound before this return, so the preset menu still works while
            // Active stays false.
            if (!fast.Value)
            {
                Plugin.Info("[LIFT] off in the settings");
                return;
            }
            if (IL2CPPChainloader.Instance.Plugins.ContainsKey(OtherMod))
            {
                Plugin.Info("[LIFT] FasterElevators is installed, leaving elevators to it");
                return;
            }
            MethodInfo update = AccessTools.Method(typeof(Elevator), "ElevatorUpdate");
            if (update == null) { Plugin.L.LogWarning("[LIFT] ElevatorUpdate not found"); return; }
            h.Patch(update,
                prefix: new HarmonyMethod(typeof(Elevators), "BeforeUpdate"),
                postfix: new HarmonyMethod(typeof(Elevators), "AfterUpdate"));
            // Both controller methods are patched so the counter is cleared whichever one the
            // controller runs; a missing one only logs a warning.
            foreach (string method in new[] { "Update", "UpdateMovement" })
            {
                MethodInfo move = AccessTools.Method(typeof(FirstPersonController), method);
                if (move != null)
                    h.Patch(move,
                        prefix: new HarmonyMethod(typeof(Elevators), "ClearFall"));
                else
                    Plugin.L.LogWarning($"[LIFT] FirstPersonController.{method} not found");
            }
            Active = true;
        }
        /// <summary>
        /// Renews lastMoving and guardCar on every call, even while already guarding; guarding is
        /// only set when the config allows it.
        /// </summary>
        private static void GuardFalls(Elevator car)
        {
            lastMoving = Time.unscaledTime;
            guardCar = car.spawnedObject != null
                ? car.spawnedObject.Pointer : IntPtr.Zero;
            if (guarding || !noFallInCar.Value) return;
            guarding = true;
            if (guardLogs++ < 20)
                Plugin.Info("[LIFT] riding a moving car: jumps in it do not count as falls until a moment after it stops");
        }
        /// <summary>
        /// The guard stays on while the player is in the guarded car or rode one in the last 0.75
        /// s, and the car was seen moving in the last 1.5 s. A player still standing in a car that
        /// has stopped for 1.5 s therefore loses the guard.
        /// </summary>
        internal static void Frame()
        {
            if (!guarding) return;
            var vehicle = Player.Instance?.currentVehicle;
            if ((vehicle != null && StillInCar(vehicle.Pointer)
                    || Time.unscaledTime - lastRideTime < 0.75f)
                && Time.unscaledTime - lastMoving < 1.5f) return;
            guarding = false;
            if (guardLogs++ < 20)
                Plugin.Info("[LIFT] fall damage back on");
        }
        /// <summary>
        /// Every controller frame while guarding, fallCount is set to 0 and lastY to the current
        /// height. Log lines come at most once per 2 s and within the shared cap of 20.
        /// </summary>
        private static void ClearFall(FirstPersonController __instance)
        {
            if (!guarding || __instance == null) return;
            try
            {
                if (__instance.fallCount > 0f && guardLogs < 20
                    && Time.unscaledTime - lastClearLog > 2f)
                {
                    lastClearLog = Time.unscaledTime;
                    guardLogs++;
                    Plugin.Info($"[LIFT] cleared a fall of {__instance.fallCount:0.00} in the car");
                }
                __instance.fallCount = 0f;
                __instance.lastY = __instance.transform.position.y;
            }
            catch (Exception e)
            {
                // An exception ends the guard, so a failing controller is not hit again on every
                // frame.
                guarding = false;
                Fail("fall guard", e);
            }
        }
        private static bool StillInCar(IntPtr vehicle) => vehicle == guardCar;
        private static float Flat(Vector3 d) => Mathf.Sqrt(d.x * d.x + d.z * d.z);
        /// <summary>
        /// True only when the player's current vehicle is this elevator's spawned object, compared
        /// by native pointer.
        /// </summary>
        private static bool Rides(Elevator e)
        {
            var player = Player.Instance;
            if (player == null || e.spawnedObject == null
                || player.currentVehicle == null) return false;
            return player.currentVehicle.Pointer == e.spawnedObject.Pointer;
        }
        /// <summary>
        /// At most 10 warnings in total, shared by all the elevator patches.
        /// </summary>
        private static void Fail(string where, Exception e)
        {
            if (errors++ < 10)
                Plugin.L.LogWarning("[LIFT] " + where + ": " + e.Message);
        }
        /// <summary>
        /// Writes the speeds into the car's preset before every update, so each update sees values
        /// chosen for that car and the player's ride in it.
        /// </summary>
        private static void BeforeUpdate(Elevator __instance)
        {
            try
            {
                StairwellPreset p = __instance.preset;
                if (p == null) return;
                float want = speed.Value, accelWant = accel.Value;
                bool rides = Rides(__instance);
                if (rides && __instance.isMoving)
                {
                    if (!timing)
                    {
                        timing = true;
                        rideTime = 0f;
                        topSpeed = 0f;
                        slips = 0;
                    }
                    rideTime += Time.deltaTime;
                    if (rideSeconds.Value > 0)
                    {
                        // Time left is floored at 0.75 s so the division stays bounded late in a
                        // ride. With 8 s allowed, 2 s gone and 90 m to go: 90 / 6 = 15 > 10, so
                        // want becomes 15. With 300 m to go, 50 is capped to 30.
                        float left = Mathf.Max(rideSeconds.Value - rideTime, 0.75f);
                        float need = Mathf.Abs(__instance.desiredY
                            - __instance.spawnedObject.position.y) / left;
                        if (need > want)
                        {
                            want = Mathf.Min(need, FastestRide);
                            // Acceleration is raised to at least the wanted speed, so the car can
                            // reach it within about a second.
                            accelWant = Mathf.Max(accelWant, want);
                        }
                    }
                    topSpeed = Mathf.Max(topSpeed, __instance.currentSpeed);
                }
                else if (rides && timing)
                {
                    // The first still frame with the player aboard logs the ride and clears
                    // offsetCar, so the floor height is learned again at this stop.
                    timing = false;
                    offsetCar = IntPtr.Zero;
                    Plugin.Info($"[LIFT] ride took {rideTime:0.0} s, top speed {topSpeed:0.0}, "
                        + $"floor {__instance.currentFloor}, caught {slips} times");
                }
                p.elevatorMaxSpeed = want;
                p.elevatorAcceleration = accelWant;
                p.liftDelay = stopWait.Value;
            }
            catch (Exception e) { Fail("before update", e); }
        }
        // Keeps the player on the floor of a moving car: the lowest height above
        // the car seen while it stood still is the floor, and a player that has
        // dropped further under it than SlipLimit is put back on it.
        private static void AfterUpdate(Elevator __instance)
        {
            try
            {
                var player = Player.Instance;
                if (player == null || __instance.spawnedObject == null) return;
                Transform body = player.transform;
                bool rides = Rides(__instance);
                if (!rides) return;
                lastRideCar = __instance.Pointer;
                lastRideTime = Time.unscaledTime;
                lastRidePos = body.position;
                float carY = __instance.spawnedObject.position.y;
                Vector3 pos = body.position;
                if (__instance.isMoving && offsetCar == __instance.Pointer)
                {
                    // The guard only starts while the player is between 0.4 below the learned
                    // floor and CarHeight above it, that is, inside the car's space.
                    float above = pos.y - carY - floorOffset;
                    if (above > -0.4f && above < CarHeight)
                        GuardFalls(__instance);
                }
                if (!__instance.isMoving)
                {
                    // While the car stands still, the lowest height seen is kept for this car, and
                    // a different car replaces it.
                    float standing = pos.y - carY;
                    if (offsetCar != __instance.Pointer || standing < floorOffset)
                    {
                        floorOffset = standing;
                        offsetCar = __instance.Pointer;
                    }
                    return;
                }
                // Example: car at 10, floorOffset 0.9, player at 10.4; 10.4 < 10.5, so the player
                // is set to 10.9 and counted as a slip.
                if (offsetCar != __instance.Pointer
                    || pos.y >= carY + floorOffset - SlipLimit) return;
                pos.y = carY + floorOffset;
                // The character controller is switched off around the direct position write so
                // that the controller does not undo it.
                player.EnableCharacterController(false);
                body.position = pos;
                player.EnableCharacterController(true);
                slips++;
            }
            catch (Exception e) { Fail("after update", e); }
        }
    }
    /// <summary>
    /// A Harmony prefix on Human.LoadFavourites removes favourite ids missing from the city's
    /// address directory, and the category list with them, before the game reads them.
    /// </summary>
    [HarmonyPatch(typeof(Human), "LoadFavourites")]
    internal static class FavouritesGuard
    {
        // ids of the places in this city, rebuilt when the address count changes
        static HashSet<int> ids;
        static int logged;
        /// <summary>
        /// Address count the id set was built for; -1 makes the first call build it.
        /// </summary>
        static int idsFor = -1;
        private static void Prefix(Human __instance, CitySaveData.HumanCitySave data)
        {
            try
            {
                var favourites = data?.favAddresses;
                var cats = data?.favCat;
                if (favourites == null || favourites.Count == 0) return;
                var places = CityData.Instance?.addressDirectory;
                if (places == null) return;
                if (ids == null || idsFor != places.Count)
                {
                    ids = new HashSet<int>();
                    foreach (var a in places)
                        if (a != null) ids.Add(a.id);
                    idsFor = places.Count;
                }
                // Walks backwards so that RemoveAt does not shift entries not yet checked; a
                // category is removed at the same index only when one exists there.
                for (int i = favourites.Count - 1; i >= 0; i--)
                    if (!ids.Contains(favourites[i]))
                    {
                        if (logged++ < 20)
                            Plugin.Info($"[FAVOURITES] {__instance.name}: favourite place "
                                + $"{favourites[i]} is not in this city, left out");
                        favourites.RemoveAt(i);
                        if (cats != null && i < cats.Count)
                            cats.RemoveAt(i);
                    }
            }
            catch (Exception e)
            {
                // An exception may leave the lists partly pruned; only its type name is logged.
                if (logged++ < 20)
                    Plugin.L.LogWarning("[FAVOURITES] check failed: " + e.GetType().Name);
            }
        }
    }
}
