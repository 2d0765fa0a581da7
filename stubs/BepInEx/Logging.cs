// Stand-in for the loader's logging: log sources that print to the console and keep every line for the host and tests.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

public enum LogLevel
{
    Fatal,
    Error,
    Warning,
    Message,
    Info,
    Debug,
}

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        Logger.Write("[" + level + ": " + SourceName + "] " + data);
    }

    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}

public static class Logger
{
    // Every line written so far, for the host and tests to read (lock it while reading).
    public static readonly List<string> Lines = new List<string>();

    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

    internal static void Write(string line)
    {
        lock (Lines)
        {
            Lines.Add(line);
        }

        Console.WriteLine(line);
    }
}
