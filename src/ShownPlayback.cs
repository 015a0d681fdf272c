using System.Collections.Generic;
using System.Text;
using ForgeAudio;
using ForgeCore;
using ForgeVisual;
using UnityEngine;
using LgPickupItem = LevelGeneration.LG_PickupItem_Sync;
using Object = UnityEngine.Object;

namespace ForgeReplay;

// Makes the shown layer visible again on playback: effects where they happened, sounds, models
// where recorded, and declared objects put back when playback jumps.
internal static class ShownPlayback
{
    // Every name a recorded id resolved to, and the effect each name found.
    private static readonly Dictionary<int, string> Names = new();
    /// <summary>
    /// Null is cached too, so an effect this install lacks is noted once per id and not looked up
    /// again.
    /// </summary>
    private static readonly Dictionary<int, FxHandle?> Handles = new();

    /// <summary>
    /// Both style caches keep null as well, so a look that has no name or does not read is not read
    /// again.
    /// </summary>
    private static readonly Dictionary<int, BeamStyle?> BeamStyles = new();
    private static readonly Dictionary<int, TrailStyle?> TrailStyles = new();

    private sealed class HeldFx
    {
        internal ShownKind Kind;
        internal FxHandle? Handle;
        internal int Key;
        internal Vector3 At, To;
        internal float Size;
        internal Color Colour;
        internal bool Head;
        internal Beam? Beam;
        internal Trail? Trail;
    }

    // What an effect that lasts has running right now, by its key.
    private static readonly Dictionary<ulong, HeldFx> Held = new();

    // The handle each looping sound started with.
    private static readonly Dictionary<ulong, AudioHandle> Loops = new();

    /// <summary>
    /// Models spawned, renderers hidden and people hidden, each by model key. EndAll undoes all
    /// three.
    /// </summary>
    private static readonly Dictionary<ulong, GameObject> Spawned = new();
    private static readonly Dictionary<ulong, List<Renderer>> Hidden = new();
    private static readonly Dictionary<ulong, PersonHide> HiddenPeople = new();
    /// <summary>
    /// Model records whose anchor is not there yet, each with the unscaled time at which it lapses.
    /// </summary>
    private static readonly Dictionary<ulong, (ShownModelRecord M, WorldState State, float Until)> Waiting = new();
    /// <summary>
    /// Reused for the keys to drop after walking Waiting, because a dictionary cannot change while
    /// it is enumerated.
    /// </summary>
    private static readonly List<ulong> WaitingDone = new();

    /// <summary>
    /// Set by Jumped and used once by the next Frame.
    /// </summary>
    private static WorldState? _restore;
    private static bool _restoreAudible;
    /// <summary>
    /// Measured in unscaled time, so pausing or slowing playback does not stretch the wait.
    /// </summary>
    private const float WaitSeconds = 30f;

    // The model phase that hides what is already in the world, and the anchor kind of an enemy.
    private const byte HidePhase = ShownCodec.ModelHidden;
    private const byte EnemyAnchor = 2;

    // The state kinds of effects and sounds brought back when the world is restored.
    private const ushort RestoredEffect = EventKind.ShownHeld;
    private const ushort RestoredSound = EventKind.ShownLoop;

    // The audit's words for a declared object or state this client cannot place.
    private const string ObjectMissing = "a recorded world object is not in the replay level";
    private const string StateRefused = "a recorded object state has no owner in this install";

    // The declared objects, keyed by their recorded name, each with the pose it had before playback moved it.
    private static readonly Dictionary<int, SetObject> SetObjects = new();
    /// <summary>
    /// Reused buffer that gathers one kind of payload at a time, so each kind is applied in its own
    /// pass and in a fixed order.
    /// </summary>
    private static readonly List<byte[]> Restoring = new();
    /// <summary>
    /// The states that were applied, so PutDeclaredBack knows which ones to hand back.
    /// </summary>
    private static readonly Dictionary<int, string> StatedKeys = new() { };

    private sealed class SetObject
    {
        internal GameObject? Body;
        internal Transform Place = null!;
        internal Vector3 P, S;
        internal Quaternion Q;
        internal bool Shown;
        internal string Key = "";
    }

    // A spawned model copying the pose of a replayed person's stand-in.
    private sealed class Follower
    {
        internal PoseTarget? Target;
        internal PoseCopy? Copy;
        internal Animator? Body;
    }

    private static readonly Dictionary<ulong, Follower> Followers = new();

    internal static void Present(ushort kind, byte[] payload, WorldState state, SoundTier tier, uint timeMs)
    {
        var r = new PayloadReader(payload);
        switch (kind)
        {
            case ShownLog.Effect:
            case ShownLog.EffectToMe: Effect(r, state); break;
            case ShownLog.Sound:
            case ShownLog.SoundToMe: Sound(r, state, tier == SoundTier.All); break;
            case ShownLog.Model: var m = ShownCodec.ReadModel(r); ModelState(in m, state); break;
            case ShownLog.Pose: ShownPoses.Present(r, state, timeMs); break;
            case ShownLog.Tracked: var d = ShownCodec.ReadTracked(r); Place(in d, state); break;
            case ShownLog.TrackedState: var o = ShownCodec.ReadTrackedState(r); Stated(in o, state); break;
            default: break;
        }
    }

    // A declared thing put where it was recorded. One the replay level does not have is passed
    // over and counted.
    private static void Place(in TrackedRecord t, WorldState state)
    {
        var set = Declared(t.Name, state);
        if (set == null) return;
        set.Place.SetPositionAndRotation(new Vector3(t.X, t.Y, t.Z), new Quaternion(t.Qx, t.Qy, t.Qz, t.Qw));
        set.Place.localScale = new Vector3(t.Sx, t.Sy, t.Sz);
        set.Body.SetActive(t.Shown);
        Recording.Placed(set.Key);
    }

    // The declared object for a slot: the one recorded, else the one under the name now.
    private static SetObject? Declared(int name, WorldState state)
    {
        // A remembered object is reused only while its body is alive. Otherwise it is looked up
        // again by name, and its pose at that moment is saved as the one to put back.
        if (SetObjects.TryGetValue(name, out var set) && set.Body != null && !set.Body!.WasCollected) return set;
        var key = Name(state, name);
        if (key == null) return null;
        var body = Recording.Find(key);
        if (body == null) { Skipped.Note(ObjectMissing, key); return null; }
        // Clears an earlier missing note once the object turns up.
        Skipped.Resolve(ObjectMissing, key);
        set = Remember(body);
        set.Key = key;
        return SetObjects[name] = set;
    }

    private static SetObject Remember(GameObject body)
    {
        var place = body.transform;
        return new SetObject { Body = body, Place = place, P = place.position, Q = place.rotation, S = place.localScale, Shown = body.activeSelf };
    }

    // A declared state written where it was recorded.
    private static void Stated(in TrackedStateRecord s, WorldState state)
    {
        var key = Name(state, s.Name);
        if (key == null) return;
        // False means no owner took the state. That is noted, and a later success resolves the
        // note.
        if (Recording.Apply(key, s.Value))
        {
            StatedKeys[s.Name] = key;
            Skipped.Resolve(StateRefused, key);
        }
        else Skipped.Note(StateRefused, key);
    }

    // The declared objects as the inspect command reads them, so a test sees what a player sees.
    internal static string InspectTracked()
    {
        var b = new StringBuilder();
        foreach (var set in SetObjects.Values)
        {
            b.Append(set.Key);
            if (set.Body == null || set.Body!.WasCollected) { b.Append(" gone\n"); continue; }
            b.Append(" at ").Append(set.Place.position).Append(" scale ").Append(set.Place.localScale)
                .Append(" shown ").Append(set.Body.activeSelf).Append('\n');
        }
        foreach (var key in StatedKeys.Values)
            b.Append("state ").Append(key).Append('\n');
        return b.ToString();
    }

    // Every declared object and state goes back where the live world has them.
    private static void PutDeclaredBack()
    {
        foreach (var set in SetObjects.Values)
        {
            if (set.Body == null || set.Body!.WasCollected) continue;
            set.Place.SetPositionAndRotation(set.P, set.Q);
            set.Place.localScale = set.S;
            set.Body.SetActive(set.Shown);
            Recording.Placed(set.Key);
        }
        // A null value gives the key back to the live world.
        foreach (var key in StatedKeys.Values) Recording.Apply(key, null);
        StatedKeys.Clear();
    }

    // Each update: restore a rewound world, retry waiting models, and redraw held effects.
    // Restoring brings models back before declared things, then effects, then sounds.
    internal static void Frame()
    {
        if (_restore is { } state)
        {
            // Cleared first so a restore runs only once.
            _restore = null;
            Restoring.Clear();
            // Extras are keyed by kind and id. Only the kind matters here.
            foreach (var ((kind, _), v) in state.Extras)
                if (kind == ShownLog.Model) Restoring.Add(v);
            foreach (var v in Restoring)
            {
                var m = ShownCodec.ReadModel(new PayloadReader(v));
                ModelState(in m, state);
            }
            foreach (var ((kind, _), v) in state.Extras)
            {
                var r = new PayloadReader(v);
                if (kind == ShownLog.Tracked) { var t = ShownCodec.ReadTracked(r); Place(in t, state); }
                else if (kind == ShownLog.TrackedState) { var s = ShownCodec.ReadTrackedState(r); Stated(in s, state); }
            }
            Restoring.Clear();
            foreach (var ((kind, _), v) in state.Extras)
                if (kind == RestoredEffect) Restoring.Add(v);
            foreach (var v in Restoring) Effect(new PayloadReader(v), state);
            Restoring.Clear();
            foreach (var ((kind, _), v) in state.Extras)
                if (kind == RestoredSound) Restoring.Add(v);
            foreach (var v in Restoring) Sound(new PayloadReader(v), state, _restoreAudible);
        }
        if (Waiting.Count > 0)
        {
            var now = ForgeCore.Frame.UnscaledTime;
            foreach (var (key, (m, st, until)) in Waiting)
                if (now >= until || ApplyModel(in m, st)) WaitingDone.Add(key);
            foreach (var key in WaitingDone)
            {
                // Only records that lapsed are noted. Those that applied leave quietly.
                if (Waiting.Remove(key, out var left) && now >= left.Until)
                    Skipped.Note("what a shown model hangs on never appeared", $"key {key}");
            }
            WaitingDone.Clear();
        }
        // Hold and Line are called on every update for as long as an entry stays held.
        foreach (var held in Held.Values)
        {
            switch (held.Kind)
            {
                case ShownKind.BeamOn when held.Handle != null:
                    Fx.Hold(held.Handle, held.Key, held.At, held.To, held.Size, held.Colour);
                    break;
                case ShownKind.BeamTo when held.Handle != null:
                    Fx.Line(held.Handle, held.Key, held.At, held.To, held.Head, held.Colour);
                    break;
                // A styled beam that could not be built or was released draws nothing.
                case ShownKind.BeamStyled:
                    if (held.Beam is { Alive: true } beam) beam.Show(held.At, held.To);
                    break;
            }
        }
    }

    // Playback jumped; the world is restored from the given state on the next update.
    internal static void Jumped(WorldState state, bool audible)
    {
        // Everything is released now, but the world is rebuilt only on the next update.
        ShownPoses.Jumped(state);
        EndAll();
        // This must come after EndAll, because EndAll clears _restore.
        _restore = state;
        _restoreAudible = audible;
    }

    // Everything the replay made or hid, released, and the declared objects put back.
    private static void EndAll()
    {
        foreach (var held in Held.Values) Stop(held);
        Held.Clear();
        foreach (var audio in Loops.Values) audio.Stop();
        Loops.Clear();
        foreach (var follower in Followers.Values) Unfollow(follower);
        Followers.Clear();
        foreach (var body in Spawned.Values)
            if (body != null && !body.WasCollected) Object.Destroy(body);
        Spawned.Clear();
        foreach (var hidden in Hidden.Values) Models.ShowRenderers(hidden);
        Hidden.Clear();
        foreach (var hidden in HiddenPeople.Values) hidden.Release();
        HiddenPeople.Clear();
        Waiting.Clear();
        PutDeclaredBack();
        // A restore waiting from an earlier jump is dropped.
        _restore = null;
    }

    internal static void Reset()
    {
        ShownPoses.Reset();
        EndAll();
        // Unlike EndAll, this also forgets the name and look caches.
        Names.Clear();
        Handles.Clear();
        BeamStyles.Clear();
        TrailStyles.Clear();
        // Cleared after EndAll, so the declared objects are first put back through the saved
        // poses.
        SetObjects.Clear();
    }

    // What a held thing leaves behind when the thing ends or the level ends.
    private static void Stop(HeldFx held)
    {
        if (held.Handle != null) Fx.Release(held.Handle!, held.Key);
        held.Beam?.Release();
        held.Trail?.End();
    }

    // What a recorded name is called to this game.
    internal static string? Name(WorldState state, int id)
    {
        // Zero means no name. It returns null without a note.
        if (id == 0) return null;
        if (Names.TryGetValue(id, out var known)) return known;
        if (!state.Extras.TryGetValue((ShownLog.Name, (ulong)id), out var raw))
        { Skipped.Note("a shown thing's name is missing from the recording", $"entry {id}"); return null; }
        var reader = new PayloadReader(raw);
        // The entry's leading number is read past, and only the text is kept.
        reader.U();
        return Names[id] = reader.Text();
    }

    // The effect a recorded name finds in this install.
    private static FxHandle? Handle(WorldState state, int id)
    {
        if (Handles.TryGetValue(id, out var known)) return known;
        var name = Name(state, id);
        var handle = name == null ? null : Fx.Find(name);
        if (name != null && handle == null) Skipped.Note("an effect this game or install does not have", name);
        return Handles[id] = handle;
    }

    private static void Effect(PayloadReader r, WorldState state)
    {
        var fx = ShownCodec.ReadFx(r);
        var kind = (ShownKind)fx.Kind;
        // A stop for a key that is not held does nothing.
        if (kind == ShownKind.Stop)
        {
            if (Held.Remove(fx.Key, out var held)) Stop(held);
            return;
        }
        var at = new Vector3(fx.Ax, fx.Ay, fx.Az);
        var to = new Vector3(fx.Bx, fx.By, fx.Bz);
        // The colour is packed with red in the lowest byte and alpha in the highest. For example,
        // 0xFF0000FF is opaque red.
        var colour = new Color32((byte)fx.Colour, (byte)(fx.Colour >> 8), (byte)(fx.Colour >> 16), (byte)(fx.Colour >> 24));
        switch (kind)
        {
            // When no handle is found, no case matches and nothing is drawn.
            case ShownKind.Pulse when Handle(state, fx.Name) is { } pulse:
                Fx.Play(pulse, at, to, fx.Size, colour);
                break;
            case ShownKind.Strike when Handle(state, fx.Name) is { } strike:
                Fx.Line(strike, at, to, fx.Head, colour);
                break;
            case ShownKind.BeamOn:
            case ShownKind.BeamTo:
                if (Handle(state, fx.Name) is not { } beam) return;
                // Only the first record creates the entry and sets its kind, handle and Fx key.
                // Later records with the same key update only the place, size, colour and head.
                if (!Held.TryGetValue(fx.Key, out var held))
                    Held[fx.Key] = held = new HeldFx { Kind = kind, Handle = beam, Key = Fx.NewKey() };
                held.At = at;
                held.To = to;
                held.Size = fx.Size;
                held.Colour = colour;
                held.Head = fx.Head;
                break;
            // A styled beam held over time; its look is read the first time it is seen.
            case ShownKind.BeamStyled:
                BeamAt(state, fx.Key, fx.Name, at, to, fx.Size, fx.Seconds, colour);
                break;
            // A styled trail held until the recording stops it.
            case ShownKind.Trail:
                TrailAt(state, fx.Key, fx.Name, at, fx.Size);
                break;
            case ShownKind.Decal:
                DecalAt(state, fx.Name, at, to, fx.Size, colour, fx.Seconds, fx.Fade);
                break;
        }
    }

    // A styled beam between two places, started when it is seen here and held until the recording
    // says it ends.
    private static void BeamAt(WorldState state, ulong key, int look, Vector3 from, Vector3 to,
        float width, float opacity, Color colour)
    {
        if (!Held.TryGetValue(key, out var held))
        {
            if (!BeamStyles.TryGetValue(look, out var style))
                BeamStyles[look] = style = Name(state, look) is { } name ? LookText.Read<BeamStyle>(name) : null;
            if (style == null) return;
            var beam = Beams.Create(colour, style);
            if (beam == null) { Skipped.Note("a beam could not be made", $"style {look}"); return; }
            Held[key] = held = new HeldFx { Kind = ShownKind.BeamStyled, Beam = beam };
        }
        // A beam that died stays held, and later records do nothing until the recording stops it.
        if (held.Beam is not { Alive: true } live) return;
        live.Colour = colour;
        // A NaN width counts as 1, and an opacity of 0 or below counts as full.
        live.Width = float.IsNaN(width) ? 1f : width;
        live.Opacity = opacity > 0 ? opacity : 1f;
        held.At = from;
        held.To = to;
        live.Show(from, to);
    }

    // A styled trail, started when it is seen here and moved on by each later record until the
    // recording says it ends.
    private static void TrailAt(WorldState state, ulong key, int look, Vector3 at, float progress)
    {
        if (!Held.TryGetValue(key, out var held))
        {
            if (!TrailStyles.TryGetValue(look, out var style))
                TrailStyles[look] = style = Name(state, look) is { } name ? LookText.Read<TrailStyle>(name) : null;
            if (style == null) return;
            var trail = Trails.Rent(at, style);
            if (trail == null) { Skipped.Note("a trail could not be made", $"style {look}"); return; }
            Held[key] = held = new HeldFx { Kind = ShownKind.Trail, Trail = trail };
        }
        // A NaN progress counts as 0.
        held.Trail?.Move(at, float.IsNaN(progress) ? 0f : progress);
    }

    // A decal set on a surface.
    private static void DecalAt(WorldState state, int name, Vector3 at, Vector3 normal,
        float size, Color colour, float life, float fade)
    {
        var look = Name(state, name);
        if (look == null) return;
        var sheet = SpriteSheet.Get(look);
        if (sheet == null) { Skipped.Note("a sprite sheet this install does not have", look); return; }
        // Without a shared decal layer nothing is placed, and nothing is noted.
        Decals.Shared?.Place(sheet, at, normal, float.IsNaN(size) ? 1f : size, colour, life, fade);
    }

    // A recorded sound played again. A looping one is kept by its key until the recording stops it.
    private static void Sound(PayloadReader r, WorldState state, bool audible)
    {
        var snd = ShownCodec.ReadSound(r);
        // A record with no name stops the loop with that key. This runs even when sound is off, so
        // loops always end.
        if (snd.Name == 0)
        {
            if (Loops.Remove(snd.Loop, out var gone)) gone.Stop();
            return;
        }
        if (!audible) return;
        // A loop already held whose handle has no Reason is left playing. A loop with a Reason is
        // started again.
        if (snd.Loop != 0 && Loops.TryGetValue(snd.Loop, out var existing) && existing.Reason == null) return;
        var name = snd.Name;
        var at = new Vector3(snd.X, snd.Y, snd.Z);
        var variant = snd.Variant;
        var pitch = snd.Pitch;
        var gain = snd.Gain;
        var loop = snd.Loop;
        var label = Name(state, name);
        if (label == null) return;
        // A label such as "steps/run" plays "run" from library "steps". A label without a slash
        // finds no library and is noted whole.
        var slash = label.IndexOf('/');
        var library = slash < 0 ? null : AudioLibrary.Find(label[..slash]);
        var sound = slash < 0 ? label : label[(slash + 1)..];
        if (library == null)
        { Skipped.Note("a sound library this install does not have", slash < 0 ? label : label[..slash]); return; }
        if (!library.Has(sound)) { Skipped.Note("a sound this install's library does not have", label); return; }
        var options = new PlayOptions { Gain = gain, Pitch = pitch, Variant = variant };
        // Place 0 plays the sound without a position.
        var played = snd.Place == 0 ? library.Play(sound, options) : library.Play(sound, at, options);
        // A handle is kept only for a looping record that actually started.
        if (loop != 0 && played.Handle != null) Loops[loop] = played.Handle;
    }

    // Brought into or out of the world. A model whose anchor is not there yet waits, and lapses
    // after WaitSeconds.
    private static void ModelState(in ShownModelRecord m, WorldState state)
    {
        if (m.Phase == ShownModelRecord.Gone) Waiting.Remove(m.Key);
        if (ApplyModel(in m, state)) { Waiting.Remove(m.Key); return; }
        // A newer record for the same key replaces the waiting one and restarts its deadline.
        Waiting[m.Key] = (m, state, ForgeCore.Frame.UnscaledTime + WaitSeconds);
    }

    // Tries to bring a model into or out of the world now. False while what it hangs on is not
    // built yet, or when no body was near the place the model was asked about.
    private static bool ApplyModel(in ShownModelRecord m, WorldState state)
    {
        if (m.Phase == ShownModelRecord.Gone)
        {
            if (Followers.Remove(m.Key, out var follower)) Unfollow(follower);
            if (Spawned.Remove(m.Key, out var body) && body != null && !body.WasCollected) Object.Destroy(body);
            if (Hidden.Remove(m.Key, out var renderers)) Models.ShowRenderers(renderers);
            if (HiddenPeople.Remove(m.Key, out var hidden)) hidden.Release();
            return true;
        }
        if (m.Phase == HidePhase)
        {
            // Already hidden, so it is not hidden twice.
            if (Hidden.ContainsKey(m.Key) || HiddenPeople.ContainsKey(m.Key)) return true;
            if (m.Anchor == ShownModelRecord.PersonHead && m.Path.Length == 0)
            {
                if (Puppeteer.StandInOf(m.Id)?.Animator is not { } body || body.WasCollected) return false;
                HiddenPeople[m.Key] = Persons.Hide(body, "replay hidden person");
                return true;
            }
            var hide = new List<Renderer>();
            int parts;
            if (m.Anchor == ShownModelRecord.Near)
            {
                // A sentry or pickup near the recorded place has its renderers hidden until the
                // model is gone.
                var place = new Vector3(m.X, m.Y, m.Z);
                if (Deployables.SentryNear(place) is { } sentry && sentry != null)
                    parts = Models.HideSentryBody(sentry, hide);
                else if (EventPresenter.Setter?.ItemNear(place) is LgPickupItem item)
                    parts = Models.HideRenderers(item.transform, null, hide);
                else return false;
            }
            else if (Anchor(m.Anchor, m.Id, m.Path) is not { } anchor || anchor == null) return false;
            else parts = Models.HideRenderers(anchor, null, hide);
            // Even when nothing was hidden, the record counts as done and does not wait.
            if (parts > 0) Hidden[m.Key] = hide;
            return true;
        }
        // Anchored models take their pose in the anchor's space. All others take it in world
        // space.
        var anchored = m.Anchor == ShownModelRecord.PersonHead || m.Anchor == EnemyAnchor;
        var at = new Vector3(m.X, m.Y, m.Z);
        var rotation = new Quaternion(m.Qx, m.Qy, m.Qz, m.Qw);
        var name = Name(state, m.Name);
        if (Spawned.TryGetValue(m.Key, out var existing) && existing != null && !existing.WasCollected)
        {
            var place = existing.transform;
            if (anchored) { place.localPosition = at; place.localRotation = rotation; }
            else place.SetPositionAndRotation(at, rotation);
            place.localScale = new Vector3(m.Sx, m.Sy, m.Sz);
            return name == null || Follow(m.Key, existing, name, m.Follows);
        }
        // Without a name there is nothing to spawn. Name has already noted why.
        if (name == null) return true;
        var parent = anchored ? Anchor(m.Anchor, m.Id, m.Path) : null;
        // Waits until the anchor exists.
        if (anchored && parent == null) return false;
        var handle = Models.Get(name);
        // A missing model is done for good, so it does not wait or retry.
        if (handle == null) { Skipped.Note("a model this install does not have", name); return true; }
        var spawned = handle.Spawn(at, rotation, parent);
        if (spawned == null) return true;
        // With a parent, the recorded pose is set again in the parent's space.
        if (parent != null) { spawned.transform.localPosition = at; spawned.transform.localRotation = rotation; }
        spawned.transform.localScale = new Vector3(m.Sx, m.Sy, m.Sz);
        Spawned[m.Key] = spawned;
        return Follow(m.Key, spawned, name, m.Follows);
    }

    // Keeps a spawned model copying the pose of the stand-in in a slot. False only while that
    // stand-in is not there yet.
    private static bool Follow(ulong key, GameObject model, string name, int slot)
    {
        Follower? old;
        Followers.TryGetValue(key, out old);
        // A negative slot means no following, and nothing to undo.
        if (slot < 0 && old == null) return true;
        var body = slot >= 0 ? Puppeteer.StandInOf(slot)?.Animator : null;
        if (body != null && body.WasCollected) body = null;
        if (old?.Copy != null)
        {
            // Already following this stand-in.
            if (body != null && old.Body != null && !old.Body!.WasCollected
                && old.Body!.Pointer == body.Pointer) return true;
            Unfollow(old);
        }
        if (slot < 0) return true;
        if (body == null) return false;
        // The pose target is read once per key. If it is missing, the model stays unposed and is
        // noted once.
        if (old == null)
        {
            old = new Follower { Target = Models.Get(name) is { } handle ? Models.ReadPoseTarget(model, handle, "replay " + name) : null };
            Followers[key] = old;
            if (old.Target == null) Skipped.Note("a model that followed a body but is not a body model in this install", name);
        }
        // True so a model that cannot follow does not sit waiting.
        if (old.Target == null) return true;
        old.Copy = Models.CopyPose(body!, old.Target, "replay " + name);
        if (old.Copy == null) return true;
        old.Body = body;
        old.Copy.Follow();
        return true;
    }

    // Stops following, leaving the model where it stood.
    private static void Unfollow(Follower follower)
    {
        follower.Copy?.Release();
        follower.Copy = null;
        follower.Body = null;
        follower.Target?.Rest();
    }

    // The body part a kind and id name, which has to still be there. A path starting with '~' is
    // looked up below the person's stand-in rather than their body.
    private static Transform? Anchor(ulong kind, int id, string path)
    {
        if (kind == ShownModelRecord.Nothing) return null;
        Transform? at;
        if (kind == ShownModelRecord.PersonHead && path.StartsWith("~"))
        {
            at = Puppeteer.StandInOf(id)?.Animator.transform;
            path = path[1..];
        }
        else at = kind == ShownModelRecord.PersonHead ? Puppeteer.BodyOf(id)?.transform
            : Puppeteer.EnemyRoot(id);
        if (path.Length == 0 || at == null) return at;
        // Each step is a child found by name. Any missing step gives null.
        foreach (var step in path.Split('/')) { at = at!.Find(step); if (at == null) return null; }
        return at;
    }
}
