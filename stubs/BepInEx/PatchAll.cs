// Stand-in addition to Lib.Harmony (part of the BepInEx stand-in): PatchAll(Type), which BepInEx's Harmony has and Lib.Harmony lacks.
using System;

namespace HarmonyLib;

public static class HarmonyPatchAllExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
