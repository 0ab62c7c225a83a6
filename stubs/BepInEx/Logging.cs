// Stand-in for BepInEx's logging (BepInEx is not available here); written from CraftFrom's callers.
using System;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

public class ManualLogSource(string sourceName)
{
    public string SourceName { get; } = sourceName;

    public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString());
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
}

public static class Logger
{
    /// <summary>Stand-in only: every log line as (level, source name, text), for the host and tests.</summary>
    public static event Action<LogLevel, string, string> LogEvent;

    internal static void Write(LogLevel level, string source, string text) => LogEvent?.Invoke(level, source, text);
}
