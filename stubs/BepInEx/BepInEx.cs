// Stand-in for BepInEx (namespace BepInEx): the plug-in attributes, PluginInfo and Paths. Paths.SetRoot is stand-in only, for the host.
using System;
using System.IO;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    /// <summary>
    /// The version is kept here as the string given, whereas BepInEx parses it into a version
    /// object.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; set; }
    public object Instance { get; set; }
    public string Location { get; set; }
}

public static class Paths
{
    public static string BepInExRootPath { get; private set; }
    public static string GameRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string PluginPath { get; private set; }

    /// <summary>
    /// Until SetRoot is called, the root is a BepInEx folder under the host's base directory,
    /// whereas BepInEx takes its paths from the game executable's folder.
    /// </summary>
    static Paths() => SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));

    // Stand-in only: the host points BepInEx at a folder; the game root is its parent.
    public static void SetRoot(string bepInExRoot)
    {
        BepInExRootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(bepInExRoot));
        GameRootPath = Path.GetDirectoryName(BepInExRootPath);
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
    }
}
