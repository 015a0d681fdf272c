/*
 * Records what the game shows, not where entities are, by registering one observer instance with
 * Recording and turning each callback (effects, sounds, poses, models, tracked props, state
 * strings and mod notes) into a ShownCodec record written into Rec.Begin() and emitted as a plain
 * or keyed event. Tick runs per frame. It sweeps registered props, releases held effects that
 * stopped being reported, and polls model transforms. All state is static and shared by these
 * paths, including name-declared flags, look ids, held-effect snapshots and token keys. Start
 * calls Stop first, and Stop clears everything, so each recording declares its names again.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeVisual;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeReplay;

/// What the game puts on screen in real time, not where entities
/// are. `Recording.Observe` reports effects, sounds and poses as they
/// are shown, so this records what the player sees. Names cross the
/// wire as bare decimals and `name` records declare them once.
internal sealed partial class ShownRecorder : IShownObserver
{
    /// <summary>
    /// The single observer handed to Recording.Observe; every piece of state is static, so the
    /// instance carries none of its own.
    /// </summary>
    private static readonly ShownRecorder Instance = new();
    /// <summary>
    /// Handles for the two subscriptions. Tick treats a null _subscription as not wired and returns
    /// early.
    /// </summary>
    private static IDisposable? _subscription, _notes;
    /// <summary>
    /// Indexed by name id; an entry turns true once a name record has gone out for that id. NameId
    /// grows the array, and Stop clears it.
    /// </summary>
    private static bool[] _named = new bool[256];

    // Visual look blocks get ids from a large base so they never
    // meet a declared name id.
    private const int LookBase = 0x0100_0000;
    /// <summary>
    /// Models and hot props are polled only on frames divisible by 3, for example frames 3, 6 and
    /// 9.
    /// </summary>
    private const int MoveEveryFrames = 3;
    /// <summary>
    /// A held effect last reported on frame 10 is released by Tick on frame 13 unless it is
    /// reported again first.
    /// </summary>
    private const int StaleFrames = 3;

    /// <summary>
    /// Matched by reference in LookId with a linear scan; the id of entry i is LookBase + i.
    /// </summary>
    private static readonly List<(object Look, int Name)> Looks = [];

    /// <summary>
    /// Quantized copy of a held effect's last written values, compared field by field in Effect so
    /// an unchanged re-report writes nothing. Frame is the last frame the effect was reported.
    /// </summary>
    private struct Held
    {
        internal ulong Kind;
        internal ulong Name;
        internal long Ax, Ay, Az;
        internal long Bx, By, Bz;
        internal long Size;
        internal long Colour;
        internal long Seconds;
        internal int Frame;
    }

    /// <summary>
    /// Keyed by the effect key; each entry lives until a Stop effect or until Tick finds it stale.
    /// </summary>
    private static readonly Dictionary<int, Held> HeldNow = [];
    /// <summary>
    /// Scratch list, because HeldNow cannot be changed while it is being enumerated.
    /// </summary>
    private static readonly List<int> Stale = [];

    /// <summary>
    /// Stop runs first so a repeated Start leaves neither a second subscription nor old ids behind.
    /// </summary>
    internal static void Start()
    {
        Stop();
        _subscription = Recording.Observe(Instance);
        _notes = Recording.ObserveNotes(Note);
    }

    /// <summary>
    /// Each note becomes one Note event: mod id, kind and payload text with limits 200, 200 and
    /// 1024, then 1 or 0 for the mark. Failures go to Rec.Fail instead of reaching the caller.
    /// </summary>
    private static void Note(RecordingNote note)
    {
        if (!Rec.On) return;
        try
        {
            Rec.Begin().Text(note.ModId, 200).Text(note.Kind, 200).Text(note.Payload, 1024)
                .U(note.Mark ? 1UL : 0);
            Rec.Emit(EventKind.Note);
        }
        catch (Exception e) { Rec.Fail("note", e); }
    }

    /// <summary>
    /// Disposes both subscriptions and empties every cache, so after Stop names and looks are
    /// declared again and model keys restart at 0.
    /// </summary>
    internal static void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
        _notes?.Dispose();
        _notes = null;
        Array.Clear(_named);
        Looks.Clear();
        HeldNow.Clear();
        Loops.Clear();
        Models.Clear();
        Tokens.Clear();
        _nextToken = 0;
        DeclaredByName.Clear();
        Declared.Clear();
        Hot.Clear();
        States.Clear();
        _sweep = 0;
    }

    /// A prop the mod registered through `Show.Track`. Its position
    /// changes the tick it moves, so polling notices it frame by
    /// frame until it has stood still for a while.
    private sealed class DeclaredObject
    {
        internal int Name;
        internal GameObject Body = null!;
        internal Transform Place = null!;
        /// <summary>
        /// Slots 0 to 9 hold the quantized transform written by Moved; slot 10 holds 1 or 0 for
        /// activeSelf.
        /// </summary>
        internal readonly long[] Last = new long[11];
        /// <summary>
        /// The object is in the hot set while this exceeds the current frame; it stays 0 until the
        /// first detected change.
        /// </summary>
        internal int HotUntil;
    }
    private static readonly Dictionary<int, DeclaredObject> DeclaredByName = [];
    private static readonly List<DeclaredObject> Declared = [];  // visited round-robin
    private static readonly List<DeclaredObject> Hot = [];       // polled every few ticks
    /// <summary>
    /// Cursor into Declared, advanced before each visit.
    /// </summary>
    private static int _sweep;

    /// <summary>
    /// With 100 declared props, each is visited roughly every fourth frame.
    /// </summary>
    private const int SweepPerFrame = 32;
    /// <summary>
    /// A change seen on frame 100 keeps the object hot through frame 159.
    /// </summary>
    private const int StillFrames = 60;

    /// <summary>
    /// Re-registering a name replaces the old entry in all three lists. A null or collected body
    /// only unregisters. The Look call with write false stores the baseline without emitting, so
    /// the first sweep writes only if the prop has changed since registration.
    /// </summary>
    public void Tracked(int name, GameObject body)
    {
        if (DeclaredByName.Remove(name, out var gone)) { Declared.Remove(gone); Hot.Remove(gone); }
        if (body == null || body.WasCollected) return;
        DeclaredObject d = new()
        {
            Name = name,
            Body = body,
            Place = body.transform
        };
        Look(d, false);                      // the baseline, so nothing re-declares
        DeclaredByName[name] = d;
        Declared.Add(d);
    }

    /// <summary>
    /// Emits only when a name's value differs from the last one stored, so the first value for a
    /// name is always written.
    /// </summary>
    public void StateChanged(int name, string value)
    {
        if (!Rec.On) return;
        if (States.TryGetValue(name, out string? p) && p == value) return;
        States[name] = value;
        try
        {
            int nameId = (int)NameId(name);
            ShownCodec.Write(Rec.Begin(), new TrackedStateRecord(nameId, value));
            Rec.EmitState(EventKind.TrackedState, (ulong)nameId);
        }
        catch (Exception e) { Rec.Fail("tracked-state", e); }
    }

    private static readonly Dictionary<int, string> States = [];

    /// <summary>
    /// The round-robin pass skips hot objects, because the second pass polls them every third
    /// frame. It promotes any object whose check renews HotUntil. Check may remove entries, so n is
    /// read again. The hot pass walks backward so RemoveAt skips nothing, and it drops an object
    /// once it is collected or its HotUntil has passed.
    /// </summary>
    private static void SweepDeclared(int frame)
    {
        int n = Declared.Count;
        for (int k = 0; k < Math.Min(SweepPerFrame, n) && n > 0; k++)
        {
            _sweep = (_sweep + 1) % n;
            DeclaredObject d = Declared[_sweep];
            if (d.HotUntil > frame) continue;            // polled by the hot pass
            if (!Check(d, frame)) { n = Declared.Count; continue; }
            if (d.HotUntil > frame) Hot.Add(d);
        }
        if (Hot.Count == 0 || frame % MoveEveryFrames != 0) return;
        for (int j = Hot.Count - 1; j >= 0; j--)
        {
            DeclaredObject d = Hot[j];
            if (Check(d, frame) && d.HotUntil > frame) continue;
            Hot.RemoveAt(j);
        }
    }

    /// <summary>
    /// A collected body is dropped from DeclaredByName and Declared and false is returned; a caller
    /// holding it in Hot removes it there. Otherwise a detected change renews HotUntil.
    /// </summary>
    private static bool Check(DeclaredObject d, int frame)
    {
        if (d.Body == null || d.Body.WasCollected)
        {
            DeclaredByName.Remove(d.Name);
            Declared.Remove(d);
            return false;
        }
        if (Look(d, true)) d.HotUntil = frame + StillFrames;
        return true;
    }

    /// <summary>
    /// Compares the world transform and the active flag against Last and returns whether anything
    /// changed. With write false it only refreshes Last. With write true it emits a TrackedObject
    /// record with the unquantized values, and it returns true even if writing failed.
    /// </summary>
    private static bool Look(DeclaredObject d, bool write)
    {
        bool moved = Moved(d.Place, false, d.Last, out Vector3 p, out Quaternion r, out Vector3 s);
        long live = d.Body.activeSelf ? 1 : 0;
        if (d.Last[10] != live) { d.Last[10] = live; moved = true; }
        if (!moved || !write) return moved;
        try
        {
            int name = (int)NameId(d.Name);
            ShownCodec.Write(Rec.Begin(), new TrackedRecord(name, live == 1,
                                                           p.x, p.y, p.z,
                                                           r.x, r.y, r.z, r.w,
                                                           s.x, s.y, s.z));
            Rec.EmitState(EventKind.TrackedObject, (ulong)name);
        }
        catch (Exception e) { Rec.Fail("tracked-object", e); }
        return true;
    }

    /// <summary>
    /// State for one model that Tick keeps polling. Anchor is Resolve's result (0 world, 1 player,
    /// 2 enemy), and Id and Path locate the parent.
    /// </summary>
    private sealed class TrackedModel
    {
        internal GameObject Model = null!;
        internal Transform Place = null!;
        internal ulong Key;
        internal int Name, Id;
        internal string Path = "";
        internal byte Anchor;
        internal int Follows = -1;                // last thing the wire said it rides, -1 for the start
        internal readonly long[] Last = new long[10];
        internal bool Written;                    // at least once: a model that never moves still has to be said to exist
    }

    private static readonly List<TrackedModel> Models = [];

    /// <summary>
    /// Counter fed to ShownCodec.ModelKey to give each new token its key.
    /// </summary>
    private static int _nextToken;
    /// <summary>
    /// Token to key, matched by ReferenceEquals; an entry is removed when its token reports Gone.
    /// </summary>
    private static readonly List<(object Token, int Key)> Tokens = [];

    void IShownObserver.Model(in ShownModel model) => Model(in model);

    /// A model put into the world, something in it hidden, or either of them ended. Each token
    /// gets its own key on first sight. A model put in is followed by Tick from then on,
    /// something hidden is said once, and the end of either is said once.
    private static void Model(in ShownModel model)
    {
        if (!Rec.On) return;
        try
        {
            object token = model.Token;
            int at = Tokens.FindIndex(t => ReferenceEquals(t.Token, token));
            if (model.Phase == ShownModelPhase.Gone)
            {
                // A token never reported has nothing to end.
                if (at < 0) return;
                // Hidden tokens have no Models entry, so RemoveAll finds nothing for them, yet
                // their end is still written.
                ulong gone = (ulong)Tokens[at].Key;
                Tokens.RemoveAt(at);
                Models.RemoveAll(m => m.Key == gone);
                WriteEnd(gone);
                return;
            }
            bool hidden = model.Phase == ShownModelPhase.Hidden;
            // The hidden bit keeps what was hidden apart from a model put in under the same number.
            if (at < 0) { at = Tokens.Count; Tokens.Add((token, (int)ShownCodec.ModelKey((ulong)_nextToken++, hidden))); }
            ulong key = (ulong)Tokens[at].Key;
            if (hidden)
            {
                // Hidden on a player or enemy, it is found again by its path there; anywhere else,
                // by what stands near the place it was hidden at.
                int id = 0;
                string path = "";
                // A hidden report with no node is placed at the world root.
                byte anchor = model.Node == null ? (byte)0 : Resolve(model.Node, out id, out path);
                // Name 0, identity rotation (0,0,0,1), unit scale and Follows -1; only the anchor
                // and position carry information.
                ShownCodec.Write(Rec.Begin(), new ShownModelRecord(key, ShownCodec.ModelHidden, 0,
                    anchor == 0 ? ShownCodec.WorldRoot : anchor, id, path,
                    model.At.x, model.At.y, model.At.z, 0, 0, 0, 1, 1, 1, 1, -1));
                Rec.EmitState(EventKind.ShownModelState, key);
                return;
            }
            // The token keeps its key even when the body is already gone.
            if (model.Body == null || model.Body.WasCollected) return;
            TrackedModel? tracked = Models.Find(m => m.Key == key);
            if (tracked == null)
            {
                // A model hung on a player or enemy keeps its place under what it hangs on; any
                // other keeps its place in the world.
                Transform? parent = model.Body.transform.parent;
                tracked = new TrackedModel { Model = model.Body, Place = model.Body.transform, Key = key };
                // The anchor is resolved once, at first sight; later reports keep it.
                tracked.Anchor = parent == null ? (byte)0 : Resolve(parent, out tracked.Id, out tracked.Path);
                Models.Add(tracked);
            }
            // A model reported again, for example to follow someone now, is said again at once.
            tracked.Name = (int)NameId(model.Name);
            tracked.Follows = model.Follows;
            // Clearing Written forces WriteState to emit even when the transform is unchanged.
            tracked.Written = false;
            WriteState(tracked);
        }
        catch (Exception e) { Rec.Fail("model", e); }
    }

    /// <summary>
    /// Order per frame: sweep props, release stale held effects, then poll models on every third
    /// frame. The model loop walks backward so RemoveAt skips nothing, and each collected model
    /// gets an end record.
    /// </summary>
    internal static void Tick()
    {
        if (_subscription == null || !Rec.On) return;
        int frame = Frame.Count;
        if (Declared.Count > 0) SweepDeclared(frame);
        if (HeldNow.Count > 0)
        {
            foreach ((int key, Held held) in HeldNow)
                if (frame - held.Frame >= StaleFrames) Stale.Add(key);
            foreach (int key in Stale) { HeldNow.Remove(key); WriteRelease(key); }
            Stale.Clear();
        }
        if (Models.Count > 0 && frame % MoveEveryFrames == 0)
            for (int j = Models.Count - 1; j >= 0; j--)
            {
                TrackedModel m = Models[j];
                if (m.Model == null || m.Model.WasCollected)
                {
                    Models.RemoveAt(j);
                    WriteEnd(m.Key);
                    continue;
                }
                WriteState(m);
            }
    }

    /// <summary>
    /// Player- or enemy-anchored models are written with their local transform relative to the
    /// parent, and world models with their world transform. A record goes out when a quantized
    /// value changed or the model was never written.
    /// </summary>
    private static void WriteState(TrackedModel tracked)
    {
        bool local = tracked.Anchor is 1 or 2;
        if (!Moved(tracked.Place, local, tracked.Last, out Vector3 position, out Quaternion rotation,
                   out Vector3 scale) && tracked.Written) return;
        tracked.Written = true;
        ShownCodec.Write(Rec.Begin(), new ShownModelRecord(tracked.Key, 0, tracked.Name,
            tracked.Anchor, tracked.Id, tracked.Path,
            position.x, position.y, position.z,
            rotation.x, rotation.y, rotation.z, rotation.w,
            scale.x, scale.y, scale.z, tracked.Follows));
        Rec.EmitState(EventKind.ShownModelState, tracked.Key);
    }

    // Stored at a coarse resolution; what a viewer draws with this
    // is nowhere near sensitive to a hundredth of a unit of a
    // position on a fixed timestep.
    private static bool Moved(Transform t, bool local, long[] last,
                              out Vector3 position, out Quaternion rotation, out Vector3 scale)
    {
        position = local ? t.localPosition : t.position;
        rotation = local ? t.localRotation : t.rotation;
        // Scale is always the local scale, even when position and rotation are world values.
        scale = t.localScale;
        bool changed = false;
        // Stores each changed value and raises the flag, so every slot of last stays current even
        // after the first difference.
        void put(int i, long v) { if (last[i] == v) return; last[i] = v; changed = true; }
        // Position is kept in hundredths and rotation components in thousandths, so a 0.004-unit
        // move leaves the stored values and the result unchanged.
        put(0, Q(position.x));
        put(1, Q(position.y));
        put(2, Q(position.z));
        put(3, (long)MathF.Round(rotation.x * 1000));
        put(4, (long)MathF.Round(rotation.y * 1000));
        put(5, (long)MathF.Round(rotation.z * 1000));
        put(6, (long)MathF.Round(rotation.w * 1000));
        put(7, (long)MathF.Round(scale.x * 100));
        put(8, (long)MathF.Round(scale.y * 100));
        put(9, (long)MathF.Round(scale.z * 100));
        return changed;
    }

    private static void WriteEnd(ulong key)
    {
        // Written under the same state kind and key as the model's own records.
        ShownCodec.Write(Rec.Begin(), ShownCodec.EndedModel(key));
        Rec.EmitState(EventKind.ShownModelState, key);
    }

    // First use as the wire field, once; after that the bare decimal.
    private static ulong NameId(int id)
    {
        // 0 means no name and is never declared; Sound and Pose treat it as nothing to record.
        if (id == 0) return 0;
        // For example, id 300 with length 256 grows the array to max(301, 512) = 512.
        if (id >= _named.Length) Array.Resize(ref _named, Math.Max(id + 1, _named.Length * 2));
        if (_named[id]) return (ulong)id;
        _named[id] = true;
        ShownCodec.Name(Rec.Begin(), id, RecordingNames.Name(id));
        Rec.EmitState(EventKind.ShownName, (ulong)id);
        return (ulong)id;
    }

    /// <summary>
    /// Null gives 0. The first sight of a look writes its text from LookText.Write with limit 6000
    /// under a fresh id; the third distinct look, for example, gets LookBase + 2.
    /// </summary>
    private static ulong LookId(object? look)
    {
        if (look == null) return 0;
        foreach ((object Look, int Name) x in Looks)
            if (ReferenceEquals(x.Look, look)) return (ulong)x.Name;
        int id = LookBase + Looks.Count;
        Looks.Add((look, id));
        ShownCodec.Name(Rec.Begin(), id, LookText.Write(look), 6000);
        Rec.EmitState(EventKind.ShownName, (ulong)id);
        return (ulong)id;
    }

    /// <summary>
    /// Hundredths: 1.237 becomes 124.
    /// </summary>
    private static long Q(float v) => (long)MathF.Round(v * 100);

    /// <summary>
    /// Stop releases a key only if it still has held state. Decal and Model effects are named by
    /// look, all others by name id. Held kinds need a non-zero key and write a keyed ShownHeld
    /// record only when something changed; every other kind writes a one-off ShownFx.
    /// </summary>
    public void Effect(in ShownEffect e)
    {
        if (!Rec.On) return;

        if (e.Kind == ShownKind.Stop)
        {
            if (e.Key != 0 && HeldNow.Remove(e.Key)) WriteRelease(e.Key);
            return;
        }

        ulong name = e.Kind is ShownKind.Decal or ShownKind.Model ? LookId(e.Look) : NameId(e.Name);
        bool held = e.Kind is ShownKind.Cue or ShownKind.Beam or ShownKind.Decal or ShownKind.Model;
        if (held)
        {
            if (e.Key == 0) return;
            Held state = new()
            {
                Kind = (uint)e.Kind,
                Name = name,
                Ax = Q(e.At.x),
                Ay = Q(e.At.y),
                Az = Q(e.At.z),
                Bx = Q(e.To.x),
                By = Q(e.To.y),
                Bz = Q(e.To.z),
                Size = float.IsNaN(e.Size) ? long.MinValue : (long)MathF.Round(e.Size * 1000),
                Colour = Pack(e.Colour),
                Seconds = (long)MathF.Round(e.Seconds * 100),
                Frame = Frame.Count
            };
            // A reference into the dictionary slot, adding a default entry when the key is new;
            // exists is then false, so same is false.
            ref Held seen = ref System.Runtime.InteropServices.CollectionsMarshal
                .GetValueRefOrAddDefault(HeldNow, e.Key, out bool exists);
            bool same = exists && seen.Kind == state.Kind && seen.Name == state.Name && seen.Ax == state.Ax
                && seen.Ay == state.Ay && seen.Az == state.Az && seen.Bx == state.Bx
                && seen.By == state.By && seen.Bz == state.Bz && seen.Size == state.Size
                && seen.Colour == state.Colour && seen.Seconds == state.Seconds;
            // Assigned before the same check so an unchanged re-report still refreshes Frame and
            // keeps Tick from releasing it.
            seen = state;
            if (same) return;
        }
        // Written with the original floats, not the quantized snapshot.
        ShownCodec.Write(Rec.Begin(), new ShownFxRecord((byte)e.Kind, (int)name, (ulong)e.Key,
            e.At.x, e.At.y, e.At.z, e.To.x, e.To.y, e.To.z,
            e.Size, (uint)Pack(e.Colour), e.Head, e.Seconds, e.Fade));
        if (held) Rec.EmitState(EventKind.ShownHeld, (ulong)e.Key);
        else Rec.Emit(EventKind.ShownFx);
    }

    private static long Pack(Color colour)
    {
        // Color32 conversion turns each channel into a byte. Opaque red (255,0,0,255) packs to
        // 0xFF0000FF, with r in the low byte.
        Color32 c = colour;
        return c.r | ((long)c.g << 8) | ((long)c.b << 16) | ((long)c.a << 24);
    }

    private static void WriteRelease(int key)
    {
        // Release kind, NaN size and all-ones colour, keyed like the held effect it ends.
        ShownCodec.Write(Rec.Begin(),
            new ShownFxRecord(ShownCodec.Release, 0, (ulong)key, 0, 0, 0, 0, 0, 0, float.NaN, uint.MaxValue, true, 0, 0));
        Rec.EmitState(EventKind.ShownHeld, (ulong)key);
    }

    // An id nobody declared: nothing to say.
    public void Sound(in ShownSound s)
    {
        if (!Rec.On) return;
        ulong name = NameId(s.Name);
        if (name == 0) return;
        ShownCodec.Write(Rec.Begin(), new ShownSoundRecord((int)name, (byte)s.Place, s.Self,
            s.At.x, s.At.y, s.At.z, s.Variant, s.Pitch, s.Gain, (ulong)(s.Loop > 0 ? s.Loop : 0)));
        // A looping sound is remembered in Loops so that SoundEnded only ends loops that had a
        // start record. Loop values of 0 or below are written as 0.
        if (s.Loop > 0)
        {
            Loops.Add(s.Loop);
            Rec.EmitState(EventKind.ShownLoop, (ulong)s.Loop);
        }
        else Rec.Emit(EventKind.ShownSound);
    }

    private static readonly HashSet<long> Loops = [];

    // No record if it never had one.
    public void SoundEnded(long loop)
    {
        // An ended loop is written as a sound record with name 0 that carries only the loop id.
        if (loop == 0 || !Loops.Remove(loop) || !Rec.On) return;
        ShownCodec.Write(Rec.Begin(), new ShownSoundRecord(0, 0, false, 0, 0, 0, 0, 0, 0, (ulong)loop));
        Rec.EmitState(EventKind.ShownLoop, (ulong)loop);
    }

    /// <summary>
    /// Only a player in slots 0 to 3 (kind 1) or an enemy known to EnemyRecorder (kind 2) gets a
    /// record; anything else is dropped.
    /// </summary>
    public void Pose(in ShownPose p)
    {
        if (!Rec.On) return;
        byte kind;
        int id;
        switch (p.Anchor.Kind)
        {
            case AnchorKind.Player when p.Anchor.Player != null
                                        && p.Anchor.Player is { PlayerSlotIndex: >= 0 and < 4 } player:
                kind = 1;
                id = player.PlayerSlotIndex;
                break;
            case AnchorKind.Enemy when p.Anchor.Enemy != null:
                int e = EnemyRecorder.Entity(p.Anchor.Enemy);
                if (e < 0) return;
                kind = 2;
                id = e;
                break;
            default: return;
        }

        if (p.Kind == ShownPoseKind.Stop)
        {
            // A stop carries only anchor, track and fade-out.
            ShownCodec.Write(Rec.Begin(), new ShownPoseRecord(true, kind, id, p.Track,
                0, 0, false, 0, 0, 0, 0, null, p.FadeOut));
            Rec.EmitState(EventKind.ShownPose, (ulong)id, p.Track, kind);
            return;
        }

        ulong name = NameId(p.Name);
        if (name == 0 || p.Joints == null) return;
        ulong mask = 0;
        bool all = true;
        for (int j = 0; j < p.Joints.Length; j++)
        {
            // The negated test also skips NaN weights.
            if (!(p.Joints[j] > 0)) continue;
            mask |= 1UL << j;
            // When every included joint is at least 0.995, the per-joint bytes are left out. With
            // no joint included, the mask is 0 and weights stays null.
            all &= p.Joints[j] >= 0.995f;
        }
        byte[]? weights = null;
        if (!all)
        {
            // One byte per included joint, in joint order. Joints [1, 0, 0.5] give mask 0b101 and
            // weights [100, 50].
            weights = new byte[System.Numerics.BitOperations.PopCount(mask)];
            int k = 0;
            for (int j = 0; j < p.Joints.Length; j++)
                if (p.Joints[j] > 0)
                    weights[k++] = (byte)Math.Clamp((int)MathF.Round(p.Joints[j] * 100), 1, 100);
        }
        // Back-dates the start: Elapsed 0.25 subtracts 250 from PlayerRecorder.Now.
        long start = PlayerRecorder.Now - (long)MathF.Round(p.Elapsed * 1000);
        ShownCodec.Write(Rec.Begin(), new ShownPoseRecord(false, kind, id, p.Track,
            (int)name, start, p.Loop, p.Weight, p.FadeIn, p.FadeOut, mask, weights, 0));
        Rec.EmitState(EventKind.ShownPose, (ulong)id, p.Track, kind);
    }

    /// <summary>
    /// Returns 1 for a player (id is the slot), 2 for an enemy (id is its entity), and 0 when
    /// neither applies or no path is found. A player node that is not under the player's transform
    /// is tried under AnimatorBody, and that path is marked with a leading "~".
    /// </summary>
    private static byte Resolve(Transform on, out int id, out string path)
    {
        id = 0;
        path = "";
        ShownAnchor anchor = Recording.Anchor(on);
        // A player's children move with the player, so local is
        // the whole answer; failing that, the path under the part
        // that actually animates.
        if (anchor.Kind == AnchorKind.Player && anchor.Player != null
            && anchor.Player is { PlayerSlotIndex: >= 0 and < 4 } p)
        {
            string? path1 = anchor.Node == null ? "" : PathUnder(anchor.Node, p.transform);
            if (path1 == null && p.AnimatorBody != null)
            {
                string? below = PathUnder(anchor.Node, p.AnimatorBody.transform);
                if (below != null) path1 = "~" + below;
            }
            if (path1 == null) return 0;
            id = p.PlayerSlotIndex;
            path = path1;
            return 1;
        }
        if (anchor.Kind == AnchorKind.Enemy && anchor.Enemy != null)
        {
            int e = EnemyRecorder.Entity(anchor.Enemy);
            string? path1 = anchor.Node == null ? "" : PathUnder(anchor.Node, anchor.Enemy.transform);
            if (e < 0 || path1 == null) return 0;
            id = e;
            path = path1;
            return 2;
        }
        return 0;
    }

    /// <summary>
    /// Walks the parents from node, joining names until root is reached, with root itself excluded.
    /// Hand under Arm under root gives "Arm/Hand", node equal to root gives "", and null means root
    /// was never met. Transforms are compared by native Pointer.
    /// </summary>
    private static string? PathUnder(Transform node, Transform root)
    {
        string path = "";
        for (Transform? t = node; t != null; t = t.parent)
        {
            if (t.Pointer == root.Pointer) return path;
            path = path.Length == 0 ? t.name : t.name + "/" + path;
        }
        return null;
    }
}
