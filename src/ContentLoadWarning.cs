/*
 * Finds the other mod's static list of failed-content names once, by reflection, and uses it from
 * two Harmony patches. The prefix on the city load methods empties the list as a load begins. The
 * postfix on game start logs how many names the load added and prints the first ten. When the
 * other mod is absent or keeps no such list, both patches get null and do nothing.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SoDPatch;

/// <summary>
/// Asset Bundle Loader keeps a static list of content that failed to load, and nothing takes a name out
/// of it again.
///
/// Reads the list by name at run time, a version of Asset Bundle Loader that keeps it somewhere else is
/// noted and left alone, and nothing else of its behaviour is changed.
/// </summary>
internal static class WarningList
{
    /// <summary>
    /// Set on the first call whatever the outcome, so the search and its log line happen only once
    /// and a null result stays null.
    /// </summary>
    private static bool looked;
    private static IList list;

    internal static IList Get()
    {
        if (looked)
        {
            return list;
        }
        looked = true;
        try
        {
            // Matched by the assembly's simple name among those already loaded.
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "AssetBundleLoader");
            if (asm == null)
            {
                Plugin.Info("[CONTENT] Asset Bundle Loader is not installed, nothing to do");
                return null;
            }

            FieldInfo f = asm.GetType("AssetBundleLoader.Hooks_ErrorsDebugging")
                ?.GetField("ContentThatFailedToLoad", BindingFlags.NonPublic | BindingFlags.Static);
            // A field that is not an IList also ends up as null here.
            list = f?.GetValue(null) as IList;
            if (list == null)
            {
                Plugin.L.LogWarning("[CONTENT] this version of Asset Bundle Loader keeps its list differently, its warning stays as it is");
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[CONTENT] could not reach Asset Bundle Loader's list: " + e.Message);
        }
        return list;
    }
}

/// <summary>
/// Clears the list the moment a load begins, so only names collected during this load are left.
/// </summary>
[HarmonyPatch]
internal static class LoadBegins
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        // Both ways into a load get the same prefix, so a new city and a loaded one both start
        // from an empty list.
        yield return AccessTools.Method(typeof(CityConstructor), "StartLoading");
        yield return AccessTools.Method(typeof(CityConstructor), "GenerateNewCity");
    }

    private static void Prefix()
    {
        try
        {
            IList l = WarningList.Get();
            if (l != null && l.Count > 0)
            {
                Plugin.Info("[CONTENT] dropped " + l.Count + " names collected before the load began");
                // The list object is cleared in place, so the other mod sees the change through
                // its own field.
                l.Clear();
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[CONTENT] " + e.Message);
        }
    }
}

/// <summary>
/// Reports the names collected during the load when the game starts, the first ten of them.
/// </summary>
[HarmonyPatch(typeof(MurderController), "OnStartGame")]
internal static class GameStarts
{
    private static void Postfix()
    {
        FloorUpdates.Report();
        try
        {
            IList l = WarningList.Get();
            if (l == null)
            {
                return;
            }
            Plugin.Info("[CONTENT] " + l.Count + " names found during the load");
            // For example, with 25 names the count line says 25 and entries 0 to 9 are printed; a
            // null entry prints an empty line.
            for (int i = 0; i < l.Count && i < 10; i++)
            {
                Plugin.Info("[CONTENT]   " + (l[i]?.ToString() ?? ""));
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("[CONTENT] " + e.Message);
        }
    }
}
