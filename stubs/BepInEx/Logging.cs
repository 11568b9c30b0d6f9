// Stand-in for BepInEx.Logging: log sources send each line to Logger.Listeners; a console listener is there by default.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Logging;

/// <summary>
/// Only Error, Warning and Info are declared; BepInEx's LogLevel also has None, Fatal, Message,
/// Debug and All.
/// </summary>
public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

public sealed class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
    public object Data { get; }
    public LogLevel Level { get; }
    public ManualLogSource Source { get; }
    public override string ToString() => $"[{Level}:{Source.SourceName}] {Data}";
}

public interface ILogListener
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public sealed class ConsoleLogListener : ILogListener
{
    public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }
    public void Log(LogLevel level, object data) => Logger.Send(new LogEventArgs(data, level, this));
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}

public static class Logger
{
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
    static readonly ManualLogSource own = new("BepInEx");

    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

    internal static void Log(LogLevel level, object data) => own.Log(level, data);

    internal static void Send(LogEventArgs e)
    {
        ILogListener[] all;
        lock (Listeners) all = Listeners.ToArray();
        foreach (var l in all) l.LogEvent(e.Source, e);
    }
}
