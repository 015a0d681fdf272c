// Replacement for the plug-in maker's ForgeVisual library (its recording seam), written from the plug-in's calls.
// Everything ForgeVisual and ForgeAudio show or play is reported to the observers; mods (or the host example)
// declare tracked props, their states and notes here, and playback asks for them back by key.
using Player;
using UnityEngine;

namespace ForgeVisual;

// Fx kinds as they go on the wire (ShownCodec: 0/2/7 carry a direction, 1/3/5 a point, 4 releases, 6 is a trail).
// ShownRecorder and ShownPlayback name some values twice:
//   Cue = BeamOn (a held named effect at a place, Fx.Hold), Beam = BeamStyled (a styled beam, named by its look
//   text), Model = Trail (a styled trail, carried as a look object). Model/Decal carry Look, the others Name.
public enum ShownKind : byte
{
    Pulse = 0,
    Strike = 1,
    BeamOn = 2,
    Cue = BeamOn,
    BeamTo = 3,
    Stop = 4,
    BeamStyled = 5,
    Beam = BeamStyled,
    Trail = 6,
    Model = Trail,
    Decal = 7,
}

public struct ShownEffect
{
    public ShownKind Kind;
    public int Key;          // 0 = none
    public object? Look;     // Decal: the SpriteSheet; Trail: the TrailStyle
    public int Name;         // RecordingNames id
    public Vector3 At, To;
    public float Size;       // NaN = default
    public Color Colour;
    public float Seconds, Fade;
    public bool Head;
}

public struct ShownSound
{
    public int Name;         // RecordingNames id of "library/sound"
    public byte Place;       // 0 = no position, 1 = at At
    public bool Self;
    public Vector3 At;
    public int Variant;
    public float Pitch, Gain;
    public long Loop;        // > 0: loop id, ended by SoundEnded
}

public enum ShownPoseKind : byte { Play = 0, Stop = 1 }

public enum AnchorKind : byte { None = 0, Player = 1, Enemy = 2 }

public struct ShownAnchor
{
    public AnchorKind Kind;
    public PlayerAgent? Player;
    public Enemies.EnemyAgent? Enemy;
    public Transform? Node;
}

public struct ShownPose
{
    public ShownAnchor Anchor;
    public ShownPoseKind Kind;
    public int Track;
    public int Name;         // RecordingNames id of the clip
    public float[]? Joints;  // weight per joint index
    public float Elapsed, Weight, FadeIn, FadeOut;
    public bool Loop;
}

public enum ShownModelPhase : byte { Shown = 0, Hidden = 1, Gone = 2 }

// A model put into the world (Shown), something already in the world hidden (Hidden), or either of them ended
// (Gone). Token is the same object for every report about one model.
public struct ShownModel
{
    public object Token;
    public ShownModelPhase Phase;
    public GameObject? Body;     // Shown: the spawned model
    public Transform? Node;      // Hidden: what was hidden
    public int Name;             // Shown: RecordingNames id of the model asset
    public int Follows;          // player slot whose pose the model copies, -1 none
    public Vector3 At;           // Hidden: where it is in the world
}

public interface IShownObserver
{
    void Tracked(int name, GameObject body);
    void StateChanged(int name, string value);
    void Model(in ShownModel model);
    void Effect(in ShownEffect effect);
    void Sound(in ShownSound sound);
    void SoundEnded(long loop);
    void Pose(in ShownPose pose);
}

public readonly record struct RecordingNote(string ModId, string Kind, string Payload, bool Mark);

// Names cross to the recorder as ids: 1.. in order of first use, 0 = none.
public static class RecordingNames
{
    private static readonly List<string> ById = [""];
    private static readonly Dictionary<string, int> ByName = new();

    public static int Id(string? name)
    {
        if (string.IsNullOrEmpty(name)) return 0;
        if (ByName.TryGetValue(name, out var id)) return id;
        ById.Add(name);
        return ByName[name] = ById.Count - 1;
    }

    public static string Name(int id) => id > 0 && id < ById.Count ? ById[id] : "";
}

public static class Recording
{
    private static readonly List<IShownObserver> Observers = [];
    private static readonly List<Action<RecordingNote>> NoteObservers = [];
    private static readonly Dictionary<string, GameObject> TrackedByKey = new();
    private static readonly Dictionary<string, Func<string?, bool>> Owners = new();

    // Playback put a tracked prop back where it was recorded (the key of the prop).
    public static event Action<string>? OnPlaced;
    public static readonly List<RecordingNote> Notes = [];

    private sealed class Subscription(Action end) : IDisposable
    {
        private Action? _end = end;
        public void Dispose() { _end?.Invoke(); _end = null; }
    }

    public static IDisposable Observe(IShownObserver observer)
    {
        Observers.Add(observer);
        // A new observer learns the props already tracked.
        foreach (var (key, body) in TrackedByKey)
            if (body != null) observer.Tracked(RecordingNames.Id(key), body);
        return new Subscription(() => Observers.Remove(observer));
    }

    public static IDisposable ObserveNotes(Action<RecordingNote> onNote)
    {
        NoteObservers.Add(onNote);
        return new Subscription(() => NoteObservers.Remove(onNote));
    }

    // Which player or enemy a transform belongs to; Node is the transform itself.
    public static ShownAnchor Anchor(Transform on)
    {
        var anchor = new ShownAnchor { Node = on };
        if (on == null) return anchor;
        var player = on.GetComponentInParent<PlayerAgent>();
        if (player != null) { anchor.Kind = AnchorKind.Player; anchor.Player = player; return anchor; }
        var enemy = on.GetComponentInParent<Enemies.EnemyAgent>();
        if (enemy != null) { anchor.Kind = AnchorKind.Enemy; anchor.Enemy = enemy; }
        return anchor;
    }

    // ---- Mod side: props, states and notes ----

    public static void Track(string key, GameObject body)
    {
        TrackedByKey[key] = body;
        foreach (var o in Observers.ToArray()) o.Tracked(RecordingNames.Id(key), body);
    }

    public static void State(string key, string value)
    {
        foreach (var o in Observers.ToArray()) o.StateChanged(RecordingNames.Id(key), value);
    }

    // The owner of a state key takes recorded values on playback (null hands the key back).
    public static void Own(string key, Func<string?, bool> apply) => Owners[key] = apply;

    public static void Note(string modId, string kind, string payload, bool mark = false)
    {
        var note = new RecordingNote(modId, kind, payload, mark);
        Notes.Add(note);
        foreach (var o in NoteObservers.ToArray()) o(note);
    }

    // ---- Playback side ----

    public static GameObject? Find(string key)
        => TrackedByKey.TryGetValue(key, out var body) && body != null ? body : null;

    public static void Placed(string key) => OnPlaced?.Invoke(key);

    public static bool Apply(string key, string? value)
        => Owners.TryGetValue(key, out var apply) && apply(value);

    // ---- What ForgeVisual / ForgeAudio show, reported ----

    public static void Report(in ShownEffect effect) { foreach (var o in Observers.ToArray()) o.Effect(in effect); }
    public static void Report(in ShownSound sound) { foreach (var o in Observers.ToArray()) o.Sound(in sound); }
    public static void Report(in ShownPose pose) { foreach (var o in Observers.ToArray()) o.Pose(in pose); }
    public static void Report(in ShownModel model) { foreach (var o in Observers.ToArray()) o.Model(in model); }
    public static void ReportSoundEnded(long loop) { foreach (var o in Observers.ToArray()) o.SoundEnded(loop); }
}
