/*
 * Polls the config file's write time about once a second from a Unity component. It reloads the
 * settings in place once the same new time has been seen on two checks in a row. Start keeps the
 * file and log, records the current time, hooks the change event and adds the pump component.
 * Every frame the pump calls Tick, which handles the timing, the two-check wait and the reload.
 * The reading flag lets the change handler collect only the settings that the reload itself
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoDPatch;

/// <summary>
/// Reads the config file again while the game is running, so settings changed in it take effect
/// without restarting the game.
/// </summary>
internal static class ConfigWatch
{
    // the settings that changed on the last reload, named Section/Key
    private static readonly List<string> changed = new List<string>();
    private static ConfigFile file;
    private static ManualLogSource log;
    private static DateTime seen;              // the last time that was read
    private static DateTime pending;           // the time seen the tick before, a change is not counted
                                               //   until two ticks running agree
    private static float next;
    private static bool reading;

    internal static void Start(BasePlugin plugin)
    {
        // A set file means Start already ran, so later calls do nothing.
        if (file != null)
        {
            return;
        }
        try
        {
            file = plugin.Config;
            log = plugin.Log;
            // The time at start counts as already read, so the file as first loaded is not read
            // again.
            seen = Stamp();
            // only settings changed by the reload of the file are counted
            file.SettingChanged += (_, e) =>
            {
                if (reading)
                {
                    changed.Add(e.ChangedSetting.Definition.Section + "/" + e.ChangedSetting.Definition.Key);
                }
            };
            plugin.AddComponent<ConfigWatchPump>();
        }
        catch (Exception e)
        {
            plugin.Log.LogWarning("[CONFIG] live settings off: " + e.Message);
        }
    }

    // The time the file was last written. A time before the year 1700 is not a real one and counts as none.
    private static DateTime Stamp()
    {
        try
        {
            if (file == null)
            {
                return default;
            }
            DateTime written = File.GetLastWriteTimeUtc(file.ConfigFilePath);
            // GetLastWriteTimeUtc gives a placeholder early time for a missing file, and this
            // check turns that into none.
            return written.Year >= 1700 ? written : default;
        }
        catch
        {
            return default;
        }
    }

    internal static void Tick()
    {
        if (file == null)
        {
            return;
        }
        // once a second, the first time offset a little by the file's path
        if (next == 0)
        {
            // For example, a path whose hash ends in the byte 128 adds 0.5, so the first check
            // comes 1.5 seconds after the first tick. The added part is always below one second.
            next = Time.unscaledTime + 1f + (file.ConfigFilePath.GetHashCode() & 255) / 256f;
        }
        if (Time.unscaledTime < next)
        {
            return;
        }
        next = Time.unscaledTime + 1f;

        DateTime stamp = Stamp();
        // No readable time, or no change, also drops a half-seen time, so a later change needs two
        // fresh checks.
        if (stamp == default || stamp == seen)
        {
            pending = default;
            return;
        }
        // a new time is only read once two ticks in a row have seen it
        if (stamp != pending)
        {
            // For example, for a file written at time T, the first check sets pending to T and
            // waits, and the next check still sees T and reloads. A write in between moves
            // pending, and the wait starts over.
            pending = stamp;
            return;
        }
        pending = default;

        // Saving on set is turned off for the reload, because values set by the reload would
        // otherwise be written back to the file and give it a new time.
        bool saves = file.SaveOnConfigSet;
        reading = true;
        changed.Clear();
        try
        {
            // the file is only read here, not saved again
            file.SaveOnConfigSet = false;
            file.Reload();
            // Set only when the reload succeeds, so a failed read is tried again after the next
            // two matching checks.
            seen = stamp;
        }
        catch (Exception e)
        {
            log?.LogWarning("[CONFIG] could not read the settings: " + e.Message);
        }
        finally
        {
            reading = false;
            // Restored in finally, so a failing reload does not leave saving turned off.
            file.SaveOnConfigSet = saves;
        }
        if (changed.Count > 0)
        {
            log?.LogInfo("[CONFIG] settings changed while playing: " + string.Join(", ", changed));
        }
    }
}

/// <summary>
/// The updates need somewhere to live that is not static, so this is a component that nothing talks to
/// and that ticks while the game runs.
/// </summary>
public sealed class ConfigWatchPump : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor to create the component on the native side.
    /// </summary>
    public ConfigWatchPump(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        // Exceptions are dropped, so a failure in one frame does not stop the next one.
        try { ConfigWatch.Tick(); } catch { }
    }
}
