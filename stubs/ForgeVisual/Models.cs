// Replacement for the plug-in maker's ForgeVisual library (model assets, hiding renderers, pose copying, joint
// clips, projectile looks), written from the plug-in's calls. Models are plain GameObjects; what is spawned,
// hidden and played is kept in public lists the host example can print, and reported to the recording observers.
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeVisual;

public sealed class ModelHandle
{
    public string Name { get; }
    internal ModelHandle(string name) => Name = name;

    public GameObject? Spawn(Vector3 position, Quaternion rotation, Transform? parent)
    {
        var body = new GameObject(Name);
        if (parent != null) body.transform.SetParent(parent, false);
        body.transform.SetPositionAndRotation(position, rotation);
        Models.Spawned.Add(body);
        Fx.Add("model", Name, position, position);
        Recording.Report(new ShownModel { Token = body, Phase = ShownModelPhase.Shown, Body = body, Name = RecordingNames.Id(Name), Follows = -1, At = position });
        return body;
    }
}

// A spawned model that can take the pose of an animator.
public sealed class PoseTarget
{
    public GameObject Model { get; }
    public string SaveName { get; }
    public bool Resting { get; private set; } = true;
    internal PoseTarget(GameObject model, string saveName) { Model = model; SaveName = saveName; }
    internal void Posed() => Resting = false;
    public void Rest() => Resting = true;
}

public sealed class PoseCopy
{
    public Animator Source { get; }
    public PoseTarget Target { get; }
    public string Name { get; }
    public bool Following { get; private set; }
    internal PoseCopy(Animator source, PoseTarget target, string name) { Source = source; Target = target; Name = name; }

    public void Follow()
    {
        if (Following) return;
        Following = true;
        Target.Posed();
        Models.Copies.Add(this);
        var anchor = Recording.Anchor(Source.transform);
        int slot = anchor.Kind == AnchorKind.Player && anchor.Player != null ? anchor.Player.PlayerSlotIndex : -1;
        var model = Target.Model;
        if (model != null)
            Recording.Report(new ShownModel { Token = model, Phase = ShownModelPhase.Shown, Body = model, Name = RecordingNames.Id(model.name), Follows = slot, At = model.transform.position });
    }

    public void Release()
    {
        if (!Following) return;
        Following = false;
        Models.Copies.Remove(this);
    }
}

public static class Models
{
    // Model names this install lacks.
    public static readonly HashSet<string> Missing = [];
    public static readonly List<GameObject> Spawned = [];
    public static readonly List<PoseCopy> Copies = [];
    // Renderer lists hidden now, each with what they were hidden under.
    public static readonly Dictionary<List<Renderer>, Transform> HiddenNow = new();

    private static readonly Dictionary<string, ModelHandle> Handles = new();

    public static ModelHandle? Get(string name)
    {
        if (string.IsNullOrEmpty(name) || Missing.Contains(name)) return null;
        if (!Handles.TryGetValue(name, out var h)) Handles[name] = h = new ModelHandle(name);
        return h;
    }

    // Turns off every shown renderer under root (except under `except`), collecting them into `into`.
    public static int HideRenderers(Transform root, Transform? except, List<Renderer> into)
    {
        int n = 0;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || !r.enabled) continue;
            if (except != null && r.transform.IsChildOf(except)) continue;
            r.enabled = false;
            into.Add(r);
            n++;
        }
        if (n > 0)
        {
            HiddenNow[into] = root;
            Fx.Add("hide", root.name, root.position, root.position);
            Recording.Report(new ShownModel { Token = into, Phase = ShownModelPhase.Hidden, Node = root, Follows = -1, At = root.position });
        }
        return n;
    }

    // A sentry's body (its renderers) hidden.
    public static int HideSentryBody(Component sentry, List<Renderer> into) => HideRenderers(sentry.transform, null, into);

    public static void ShowRenderers(List<Renderer> renderers)
    {
        foreach (var r in renderers)
            if (r != null) r.enabled = true;
        if (HiddenNow.Remove(renderers, out var root))
        {
            Fx.Add("show", root != null ? root.name : "", Vector3.zero, Vector3.zero);
            Recording.Report(new ShownModel { Token = renderers, Phase = ShownModelPhase.Gone, Follows = -1 });
        }
    }

    public static PoseTarget? ReadPoseTarget(GameObject model, ModelHandle handle, string saveName)
        => model == null || handle == null ? null : new PoseTarget(model, saveName);

    public static PoseCopy? CopyPose(Animator source, PoseTarget target, string name)
        => source == null || target == null || target.Model == null ? null : new PoseCopy(source, target, name);

    public static JointPlayer? BindJoints(Animator animator, string label, out string why)
    {
        why = "";
        if (animator == null) { why = "no animator"; return null; }
        return new JointPlayer(animator, label);
    }

    public static JointPlayer? BindJoints(Enemies.EnemyAgent enemy, out string why)
    {
        why = "";
        var animator = enemy != null ? enemy.Anim : null;
        if (animator == null) { why = "the enemy has no animator"; return null; }
        return new JointPlayer(animator, "enemy " + enemy!.name);
    }
}

// ---- Joint clips ----

public sealed class JointClip
{
    // Clips the installed mods carry: name -> seconds.
    public static readonly Dictionary<string, float> Library = new();

    public string Name { get; }
    public float Duration { get; }
    public JointClip(string name, float duration) { Name = name; Duration = duration; }

    public static void Add(string name, float duration) => Library[name] = duration;

    public static JointClip? Find(string name)
        => Library.TryGetValue(name, out var seconds) ? new JointClip(name, seconds) : null;
}

public sealed class JointMask
{
    public readonly Dictionary<int, float> Weights = new();

    public void AddJoints(int[] joints, float weight)
    {
        foreach (var j in joints) Weights[j] = weight;
    }

    public float[] ToArray()
    {
        int n = Weights.Count == 0 ? 0 : Weights.Keys.Max() + 1;
        var a = new float[n];
        foreach (var (j, w) in Weights) a[j] = w;
        return a;
    }
}

public struct JointPlayback
{
    public float StartTime;
    public bool Loop;
    public JointMask Mask;
    public float Weight, FadeIn, FadeOut;

    public JointPlayback(float startTime, bool loop, JointMask mask, float weight, float fadeIn, float fadeOut)
    {
        StartTime = startTime;
        Loop = loop;
        Mask = mask;
        Weight = weight;
        FadeIn = fadeIn;
        FadeOut = fadeOut;
    }
}

public sealed class JointTrack
{
    private static int _lastId;
    public int Id { get; } = ++_lastId;
    public JointPlayer Player { get; }
    public JointClip Clip { get; }
    public JointPlayback Playback { get; }
    public float At { get; private set; }
    public bool Stopped { get; private set; }

    internal JointTrack(JointPlayer player, JointClip clip, JointPlayback playback)
    {
        Player = player;
        Clip = clip;
        Playback = playback;
    }

    // Puts the clip at `seconds`; false once it has played out or was stopped.
    public bool Seek(float seconds)
    {
        if (Stopped) return false;
        At = seconds;
        if (!Playback.Loop && seconds >= Clip.Duration) { Stop(); return false; }
        return true;
    }

    public void Stop() => Stop(0f);

    public void Stop(float fade)
    {
        if (Stopped) return;
        Stopped = true;
        JointPlayer.Playing.Remove(this);
        Recording.Report(new ShownPose { Anchor = Recording.Anchor(Player.Animator.transform), Kind = ShownPoseKind.Stop, Track = Id, FadeOut = fade });
    }
}

public sealed class JointPlayer
{
    // Tracks playing now, on any body.
    public static readonly List<JointTrack> Playing = [];

    public Animator Animator { get; }
    public string Label { get; }
    public Object Root => Animator;

    internal JointPlayer(Animator animator, string label) { Animator = animator; Label = label; }

    public JointTrack Play(JointClip clip, ref JointPlayback playback)
    {
        if (clip == null) throw new ArgumentException("no clip");
        if (Animator == null) throw new InvalidOperationException("the body is gone");
        var track = new JointTrack(this, clip, playback);
        Playing.Add(track);
        Fx.Add("pose", clip.Name, Animator.transform.position, Animator.transform.position);
        Recording.Report(new ShownPose
        {
            Anchor = Recording.Anchor(Animator.transform), Kind = ShownPoseKind.Play, Track = track.Id,
            Name = RecordingNames.Id(clip.Name), Joints = playback.Mask?.ToArray() ?? [],
            Elapsed = Time.time - playback.StartTime, Weight = playback.Weight,
            FadeIn = playback.FadeIn, FadeOut = playback.FadeOut, Loop = playback.Loop,
        });
        return track;
    }

    // A clip of the animator's own state `state`, as long as the animator says that state is.
    public JointClip? CaptureGameClip(string state, Animator animator, int? layer, out string why)
    {
        why = "";
        if (animator == null) { why = "no animator"; return null; }
        if (!animator.StateLengths.TryGetValue(Animator.StringToHash(state), out var s))
        { why = "the animator has no state " + state; return null; }
        return new JointClip("game/" + state, s.Length);
    }
}

// ---- People and projectiles ----

public sealed class PersonHide
{
    public Animator Body { get; }
    public string Reason { get; }
    private readonly List<Renderer> _hidden = [];
    private bool _released;

    internal PersonHide(Animator body, string reason)
    {
        Body = body;
        Reason = reason;
        Models.HideRenderers(body.transform, null, _hidden);
        Persons.Hidden.Add(this);
    }

    public void Release()
    {
        if (_released) return;
        _released = true;
        Models.ShowRenderers(_hidden);
        Persons.Hidden.Remove(this);
    }
}

public static class Persons
{
    public static readonly List<PersonHide> Hidden = [];

    public static PersonHide Hide(Animator body, string reason) => new(body, reason);
}

// A component the renderer puts on things that fade away over time.
public class Decay : MonoBehaviour
{
    public float Seconds;
}

public static class ProjectileLooks
{
    public static readonly List<GameObject> Made = [];

    // A copy of how a projectile of `type` looks (no behaviour), at a place.
    public static GameObject? Copy(ProjectileType type, Vector3 position, Quaternion rotation, bool forChild, out int parts, out string why)
    {
        parts = 0;
        why = "";
        var body = new GameObject("Projectile " + type);
        body.transform.SetPositionAndRotation(position, rotation);
        Made.Add(body);
        parts = 1;
        return body;
    }
}
