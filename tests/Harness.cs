/*
 * The shared test set-up: the plug-in loads once a process through the start (example/), with an
 * old settings file in place that turns the detailed log on, and every log line is kept for the
 * tests to read. Tests run one at a time, as they share the loaded plug-in and the game's statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using SoDPatch.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoDPatch.Tests;

public static class Harness
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sodpatch-tests-" + Environment.ProcessId, "BepInEx");
    // Besides the detailed log, the settings that are read only while the plug-in loads are
    // switched on here, so that their parts are there to test.
    public static readonly string OldCfg = "[Debug]\nDetailedLog = true\n\n[Murders]\nStallWarningHours = 48\n\n"
        + "[Shops]\nLogShopTalk = true\n\n[Windows]\nBoardStillUnderWindows = true\n\n[Places]\nDuplicateLandmarksWork = true\n";
    static readonly List<string> lines = new();
    public static readonly Plugin Plugin;

    static Harness()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        File.WriteAllText(Path.Combine(Root, "config", "alnotra.dev.patch.cfg"), OldCfg);
        Logger.Listeners.Add(new Listener());
        Plugin = Host.Start(Root);
    }

    sealed class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { lock (lines) lines.Add($"{e.Level}: {e.Data}"); }
    }

    /// <summary>Every line logged so far.</summary>
    public static string[] Lines { get { lock (lines) return lines.ToArray(); } }

    /// <summary>The lines logged while the action ran.</summary>
    public static string[] During(Action a)
    {
        int from = Lines.Length;
        a();
        return Lines.Skip(from).ToArray();
    }

    /// <summary>Runs the engine's frame loop for this many seconds at sixty frames a second.</summary>
    public static void Run(float seconds) => UnityEngine.Engine.Run((int)Math.Ceiling(seconds * 60), 1f / 60f);

    /// <summary>A new component of type T on a GameObject of its own.</summary>
    public static T Make<T>(string name = null) where T : UnityEngine.Component
        => new UnityEngine.GameObject(name ?? typeof(T).Name).AddComponent<T>();

    /// <summary>A started game with its singletons and a player on a node of its own; the
    /// previous game's singletons are dropped.</summary>
    public static Player NewGame()
    {
        SessionData.Instance = Make<SessionData>();
        SessionData.Instance.startedGame = true;
        SessionData.Instance.play = true;
        CityData.Instance = Make<CityData>();
        GameplayController.Instance = Make<GameplayController>();
        GameplayControls.Instance = Make<GameplayControls>();
        InterfaceController.Instance = Make<InterfaceController>();
        MurderController.Instance = Make<MurderController>();
        Player.Instance = Make<Player>("Player");
        Player.Instance.isPlayer = true;
        Player.Instance.currentNode = new NewNode();
        return Player.Instance;
    }

    /// <summary>No game under way: the main menu.</summary>
    public static void EndGame()
    {
        SessionData.Instance = null;
        Player.Instance = null;
        CityData.Instance = null;
    }

    /// <summary>The plug-in's own setting Section/Key.</summary>
    public static BepInEx.Configuration.ConfigEntry<T> Entry<T>(string section, string key)
    {
        Assert.True(Plugin.Config.TryGetEntry<T>(section, key, out var e), section + "/" + key);
        return e;
    }

    public static string CfgPath => Path.Combine(Root, "config", Plugin.GUID + ".cfg");
}
