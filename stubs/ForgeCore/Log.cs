// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Per-mod logging into the loader's log (BepInEx's ManualLogSource: BepInEx/LogOutput.log and the console).
using System.Globalization;
using BepInEx.Logging;

namespace ForgeCore;

public static class Log
{
    static readonly Dictionary<string, ModLog> Mods = new();

    public static ModLog For(string id)
    {
        lock (Mods)
        {
            if (!Mods.TryGetValue(id, out var log)) Mods[id] = log = new ModLog(id);
            return log;
        }
    }

    // A number for a log line: invariant culture, at most two decimals (12.345 -> "12.35").
    public static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}

public sealed class ModLog
{
    readonly ManualLogSource _source;
    readonly HashSet<string> _once = new();

    public string Id { get; }

    internal ModLog(string id)
    {
        Id = id;
        _source = new ManualLogSource(id);
    }

    public void Error(string message) => _source.LogError(message);
    public void Warning(string message) => _source.LogWarning(message);
    public void Info(string message) => _source.LogInfo(message);

    // Logs the message the first time it is seen; the same message again is dropped.
    public void ErrorOnce(string message) => ErrorOnce(message, message);

    // Logs the message the first time the key is seen; later messages under that key are dropped.
    public void ErrorOnce(string key, string message)
    {
        lock (_once) { if (!_once.Add(key)) return; }
        _source.LogError(message);
    }
}
