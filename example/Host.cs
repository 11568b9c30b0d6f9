/*
 * The start: does the host's part for the plug-in, as BepInEx and the engine would, and no more.
 * Start loads the engine modules and the other plug-in assemblies, points Paths at a folder,
 * creates each [BepInPlugin] class, lists it in the chainloader and calls Load, this plug-in last.
 * Main then runs the engine's frame loop for a few seconds of game time. The tests load the
 * plug-in through Start too.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace SoDPatch.Example;

public static class Host
{
    static readonly string[] Assemblies = { "UnityEngine.PhysicsModule", "UnityEngine.InputLegacyModule",
        "AssetBundleLoader", "CitiesV2", "Rewired_Core", "SoDPatch" };

    public static Plugin Plugin { get; private set; }

    /// <summary>Loads the plug-ins once a process, with the BepInEx folder at root.</summary>
    public static Plugin Start(string root)
    {
        if (Plugin != null) return Plugin;
        Paths.SetRoot(root);
        Directory.CreateDirectory(Paths.ConfigPath);
        var loaded = Assemblies.Select(n => Assembly.Load(n)).ToList();
        foreach (var asm in loaded)
            foreach (var t in asm.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                var p = (BasePlugin)Activator.CreateInstance(t);
                IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = p, Location = asm.Location };
                p.Load();
                if (p is Plugin ours) Plugin = ours;
            }
        return Plugin;
    }

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        // Five seconds of game time at sixty frames a second.
        UnityEngine.Engine.Run(300, 1f / 60f);
    }
}
