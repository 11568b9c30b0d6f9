/*
 * Hooks the game-world check and the player's alertness method, so that the second, negative
 * alertness change made inside a check becomes an equivalent energy change. Enter and Leave
 * bracket the check with a depth counter and reset the call count, and Alert acts only inside that
 * bracket.
 */
using System;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace SoDPatch
{
    // In game 42.05 the player's energy never goes down, so the player never gets tired.
    // During the game-world check, the lowering of the player's alertness is turned back
    // into the energy drain it stands for, using the game's own energy and tiredness rates.
    internal static class Tiredness
    {
        internal static ConfigEntry<bool> On;

        /// <summary>
        /// ThreadStatic: each thread keeps its own depth and call count.
        /// </summary>
        [ThreadStatic] private static int inCheck;
        [ThreadStatic] private static int alertCalls;
        private static bool logged;
        private static int warns;

        internal static void Apply(Harmony h, BasePlugin plugin)
        {
            On = plugin.Config.Bind("Player", "FixTiredness", true,
                "Fix for game 42.05: the player's energy never goes down, so you never get tired. This restores the energy drain.");
            var gwc = AccessTools.Method(typeof(CitizenBehaviour), "GameWorldCheck");
            var alert = AccessTools.Method(typeof(Player), "AddAlertness");
            if (gwc == null || alert == null) { Plugin.L.LogWarning("[TIRED] hooks not found"); return; }
            h.Patch(gwc, prefix: new HarmonyMethod(typeof(Tiredness), nameof(Enter)),
                finalizer: new HarmonyMethod(typeof(Tiredness), nameof(Leave)));
            h.Patch(alert, prefix: new HarmonyMethod(typeof(Tiredness), nameof(Alert)));
        }

        private static void Enter() { inCheck++; alertCalls = 0; }
        /// <summary>
        /// A finalizer, so the depth drops even when the check throws; it never goes below zero.
        /// </summary>
        private static Exception Leave(Exception __exception) { if (inCheck > 0) inCheck--; return __exception; }

        private static bool Alert(Player __instance, float __0)
        {
            // Outside a check, or with the fix off, the game's call runs unchanged.
            if (inCheck <= 0 || !On.Value) return true;
            alertCalls++;
            // only the second alertness call of a check, and only one that lowers it,
            // is taken as the drain
            if (alertCalls != 2 || __0 >= 0f) return true;

            try
            {
                GameplayControls gc = GameplayControls.Instance;
                // The scaling needs a positive tiredness rate, otherwise the original call runs;
                // e.g. -0.02 with energy rate 0.5 and tiredness rate 1 adds -0.01 energy.
                if (gc == null || gc.playerTirednessRate <= 0f) return true;
                // the alertness amount scaled back from the tiredness rate to the energy rate
                float added = __0 * (gc.playerEnergyRate / gc.playerTirednessRate);
                ((Human)__instance).AddEnergy(added);
                // Logged once per run, with the rates used.
                if (!logged) { logged = true; Plugin.Info("[TIRED] energy drain restored (energy rate " + gc.playerEnergyRate.ToString("0.###") + ", tiredness rate " + gc.playerTirednessRate.ToString("0.###") + ")"); }
                return false; // skip the original negative-alertness call
            }
            catch (Exception e) { if (warns++ < 5) Plugin.L.LogWarning("[TIRED] " + e.Message); return true; }
        }
    }
}
