/*
 * J1-J3: the start, the old settings carried over, and settings read again while the game runs.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace SoDPatch.Tests;

public class StartTests
{
    /// <summary>
    /// Takes every log line written before the plug-in's "loaded" line as the load phase. If that
    /// line never appears, TakeWhile returns all lines and the length check fails. No line in the
    /// load phase may report a part as not active or not found.
    /// </summary>
    [Fact]
    public void J1_Start_LogsLoadedAndWritesEverySetting()
    {
        Assert.NotNull(Harness.Plugin);
        var load = Harness.Lines.TakeWhile(l => l != "Info: Alnotra's Assortment 1.0.0 loaded").ToArray();
        Assert.True(load.Length < Harness.Lines.Length);
        Assert.DoesNotContain(load, l => l.Contains("not active") || l.Contains("not found"));
        string cfg = File.ReadAllText(Harness.CfgPath);
        // Every bound setting must be in the written file: its section header, and its key
        // followed by " = ".
        foreach (var (def, _) in Harness.Plugin.Config)
        {
            Assert.Contains("[" + def.Section + "]", cfg);
            Assert.Contains(def.Key + " = ", cfg);
        }
        Assert.True(Harness.Plugin.Config.Count() > 40);
    }

    [Fact]
    public void J2_OldSettings_CarriedOverOnFirstStart()
    {
        // The values set here differ from the defaults, so they can only have come from the old
        // file the harness provides.
        Assert.True(Plugin.DetailedLog.Value);
        Assert.Equal(48f, Harness.Entry<float>("Murders", "StallWarningHours").Value);
        Assert.True(Harness.Entry<bool>("Shops", "LogShopTalk").Value);
        Assert.Contains(Harness.Lines, l => l.Contains("[SETTINGS] carried the settings over from alnotra.dev.patch.cfg"));
        // The old file must still be there, byte for byte: carrying settings over reads it and
        // leaves it alone.
        Assert.Equal(Harness.OldCfg, File.ReadAllText(Path.Combine(Harness.Root, "config", "alnotra.dev.patch.cfg")));
    }

    [Fact]
    public void J3_LiveSettings_ReadAgainAfterTwoAgreeingChecks()
    {
        var seconds = Harness.Entry<float>("Cameras", "SecurityRefreshSeconds");
        float before = seconds.Value;
        string cfg = File.ReadAllText(Harness.CfgPath);
        // Replaces only the serialized current value. The in-memory entry keeps its old value
        // until the watcher reads the file again.
        File.WriteAllText(Harness.CfgPath, cfg.Replace("SecurityRefreshSeconds = " + seconds.GetSerializedValue(), "SecurityRefreshSeconds = 5"));
        // A file written again before the next check (once a second) is not read: no two checks agree.
        var log = Harness.During(() =>
        {
            for (int i = 1; i <= 4; i++)
            {
                // Each pass moves the write time a further minute ahead. Because of that,
                // consecutive once-a-second checks always see a different time.
                File.SetLastWriteTimeUtc(Harness.CfgPath, System.DateTime.UtcNow.AddMinutes(i));
                Harness.Run(0.9f);
            }
        });
        Assert.Equal(before, seconds.Value);
        // After 2.2 s with no writes, at least two checks see the same write time, so the file is
        // read and 5 takes effect.
        log = log.Concat(Harness.During(() => Harness.Run(2.2f))).ToArray();
        Assert.Equal(5f, seconds.Value);
        Assert.Contains("Info: [CONFIG] settings changed while playing: Cameras/SecurityRefreshSeconds", log);
        // A file left as it is is not read again.
        Assert.DoesNotContain(Harness.During(() => Harness.Run(2.5f)), l => l.Contains("[CONFIG]"));
        // Restores the value so later tests start from the same refresh time.
        seconds.Value = before;
    }
}
