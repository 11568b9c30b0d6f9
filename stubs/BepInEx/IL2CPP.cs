// Stand-in for BepInEx.Unity.IL2CPP: BasePlugin (its Config and Log made from its [BepInPlugin]) and the chainloader's plug-in list, filled by the host.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var meta = GetType().GetCustomAttribute<BepInPlugin>();
        Log = Logging.Logger.CreateLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }

    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }

    public abstract void Load();

    public T AddComponent<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }
}

public class IL2CPPChainloader
{
    public static IL2CPPChainloader Instance { get; } = new();
    public Dictionary<string, PluginInfo> Plugins { get; } = new();
}
