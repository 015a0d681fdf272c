// Replacement for the plug-in maker's ForgeAudio library, written from the plug-in's calls. No sound engine:
// every sound asked for is kept in AudioKit.Played (name, where, when) for the host example to print. Game event
// ids come from the game's own event table (AK.EVENTS, read by reflection) plus any the host adds to Events.
using System.Reflection;
using ForgeVisual;
using UnityEngine;

namespace ForgeAudio;

// One sound asked for: a game event ("event NAME") or a library sound ("library/sound").
public readonly record struct PlayedSound(string Kind, string Name, uint Id, Vector3 At, float Time, int Frame, bool Silenced)
{
    public override string ToString() => $"{Time:0.00}s {Kind} {Name} at {At}{(Silenced ? " (game silenced)" : "")}";
}

public sealed class GameSoundHandle
{
    public uint Id { get; }
    public string Name { get; }
    public Vector3 At { get; }
    public bool IsPlaying { get; private set; } = true;
    internal GameSoundHandle(uint id, string name, Vector3 at) { Id = id; Name = name; At = at; }

    public void Stop()
    {
        if (!IsPlaying) return;
        IsPlaying = false;
        AudioKit.Live.Remove(this);
    }
}

public static class AudioKit
{
    // The game's sound events by name (case-insensitive).
    public static readonly Dictionary<string, uint> Events = new(StringComparer.OrdinalIgnoreCase);
    // Every sound asked for, in order (game events, the game's own posts and library sounds).
    public static readonly List<PlayedSound> Played = [];
    // Game events playing now (started here; stopped by Stop or StopGameEvent).
    public static readonly List<GameSoundHandle> Live = [];
    // The game's own sound output muted.
    public static bool Silenced { get; private set; }

    private static readonly List<Action<uint>> Watchers = [];
    private static bool _readTable;

    private sealed class Watch(Action<uint> onPost) : IDisposable
    {
        public void Dispose() => Watchers.Remove(onPost);
    }

    private static void ReadTable()
    {
        if (_readTable) return;
        _readTable = true;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var t = asm.GetType("AK.EVENTS", false);
            if (t == null) continue;
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.FieldType == typeof(uint) && !Events.ContainsKey(f.Name)) Events[f.Name] = (uint)f.GetValue(null)!;
        }
    }

    public static bool TryGameEventId(string name, out uint id)
    {
        ReadTable();
        id = 0;
        return !string.IsNullOrEmpty(name) && Events.TryGetValue(name, out id);
    }

    public static string NameOf(uint id)
    {
        ReadTable();
        foreach (var (name, value) in Events) if (value == id) return name;
        return id.ToString();
    }

    internal static void Log(string kind, string name, uint id, Vector3 at)
        => Played.Add(new PlayedSound(kind, name, id, at, Time.time, Time.frameCount, Silenced));

    public static GameSoundHandle PlayGameEvent(uint id) => PlayGameEvent(id, Vector3.zero);

    public static GameSoundHandle PlayGameEvent(uint id, Vector3 at)
    {
        var h = new GameSoundHandle(id, NameOf(id), at);
        Log("event", h.Name, id, at);
        Live.Add(h);
        return h;
    }

    // Posted with a switch (e.g. the character voice) set first.
    public static GameSoundHandle PostGameEvent(uint id, Vector3 at, uint switchGroup, uint switchValue)
    {
        var h = new GameSoundHandle(id, NameOf(id), at);
        Log("event", h.Name + " [switch " + switchGroup + "=" + switchValue + "]", id, at);
        Live.Add(h);
        return h;
    }

    public static void StopGameEvent(uint id)
    {
        foreach (var h in Live.ToArray()) if (h.Id == id) h.Stop();
    }

    public static void SilenceGame(bool silent) => Silenced = silent;

    // Calls back with each event id the game itself posts (see GamePosted), until disposed.
    public static IDisposable? ObserveGameEvents(Action<uint> onPost)
    {
        Watchers.Add(onPost);
        return new Watch(onPost);
    }

    // The game (host) posts one of its own sounds.
    public static void GamePosted(uint id, Vector3 at)
    {
        Log("game", NameOf(id), id, at);
        foreach (var w in Watchers.ToArray()) w(id);
    }
}

public sealed class PlayOptions
{
    public float Gain = 1f;
    public float Pitch = 1f;
    public int Variant;
    public bool Loop;
}

public sealed class AudioHandle
{
    public string Name { get; }
    public long Loop { get; }
    // Null while playing; why it stopped otherwise.
    public string? Reason { get; private set; }
    internal AudioHandle(string name, long loop) { Name = name; Loop = loop; }

    public void Stop()
    {
        if (Reason != null) return;
        Reason = "stopped";
        AudioLibrary.Live.Remove(this);
        if (Loop > 0) Recording.ReportSoundEnded(Loop);
    }
}

public readonly record struct PlayResult(AudioHandle? Handle);

// A mod's sound library: named sounds played by name.
public sealed class AudioLibrary
{
    private static readonly Dictionary<string, AudioLibrary> Libraries = new();
    public static readonly List<AudioHandle> Live = [];
    private static long _lastLoop;

    public string Name { get; }
    public readonly HashSet<string> Sounds;
    private AudioLibrary(string name, IEnumerable<string> sounds) { Name = name; Sounds = new HashSet<string>(sounds); }

    // The host (as a mod) installs a library.
    public static AudioLibrary Add(string name, params string[] sounds) => Libraries[name] = new AudioLibrary(name, sounds);

    public static AudioLibrary? Find(string name) => Libraries.TryGetValue(name, out var lib) ? lib : null;

    public bool Has(string sound) => Sounds.Contains(sound);

    public PlayResult Play(string sound, PlayOptions options) => Play(sound, false, Vector3.zero, options);

    public PlayResult Play(string sound, Vector3 at, PlayOptions options) => Play(sound, true, at, options);

    private PlayResult Play(string sound, bool placed, Vector3 at, PlayOptions options)
    {
        if (!Has(sound)) return new PlayResult(null);
        options ??= new PlayOptions();
        var label = Name + "/" + sound;
        long loop = options.Loop ? ++_lastLoop : 0;
        var h = new AudioHandle(label, loop);
        AudioKit.Log("library", label, 0, at);
        // A one-shot ends as it starts here; a loop plays until stopped.
        if (loop > 0) Live.Add(h);
        Recording.Report(new ShownSound
        {
            Name = RecordingNames.Id(label), Place = (byte)(placed ? 1 : 0), At = at,
            Variant = options.Variant, Pitch = options.Pitch, Gain = options.Gain, Loop = loop,
        });
        return new PlayResult(h);
    }
}
