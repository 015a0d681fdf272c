using System;
using System.Collections.Generic;
using ForgeVisual;
using UnityEngine;
using Math = System.Math;
using Models = ForgeVisual.Models;

namespace ForgeReplay;

/// <summary>The pose anchor of a replayed person's stand-in.</summary>
internal static class ReplayerPuppet
{
    internal const byte Official = 1;
}

/// <summary>
/// A pose the world showed while it played: started when the log reaches it, followed every frame until it ends, and
/// restored when playback jumps past where it started.
/// <para>Only what the log says is kept: where it acted, the name of what ran and its settings. A clip is played again here
/// from the game's own files, never from the recorder's.
/// </para>
/// </summary>
internal static class ShownPoses
{
    private static readonly Dictionary<PoseTrackId, Playing> Tracks = new();
    /// <summary>
    /// Keyed by the native pointer; a null entry marks a body that could not be bound.
    /// </summary>
    private static readonly Dictionary<nint, JointPlayer> Players = new();
    private static readonly Dictionary<int, JointClip> Clips = new();
    private static readonly List<PoseTrackId> Done = new();
    private static readonly Dictionary<PoseTrackId, ShownPoseRecord> Waiting = new();
    private static readonly List<PoseTrackId> Retrying = new();
    /// <summary>
    /// The state a jump went to; its poses are begun on the next Frame, after StopAll.
    /// </summary>
    private static WorldState _restore;
    /// <summary>
    /// The state the last pose began with; Retry gives up poses whose entry it no longer holds.
    /// </summary>
    private static WorldState _state;

    /// <summary>A pose the world showed, when the log reaches it.</summary>
    internal static void Present(PayloadReader r, WorldState state, uint timeMs)
    {
        var pose = ShownCodec.ReadPose(r);
        if (pose.Stopped) { Stop(pose.Key, pose.StopFade); return; }
        Begin(in pose, state, timeMs);
    }

    /// <summary>Every frame: starts the poses a jump restored, retries those whose puppet was not there yet, and moves the
    /// playing ones to the position, ending those that are done.</summary>
    internal static void Frame(uint positionMs)
    {
        if (_restore is { } r)
        {
            _restore = null;
            foreach (var (key, rd) in r.Extras)
                if (key.Kind == EventKind.ShownPose)
                {
                    var posed = ShownCodec.ReadPose(new PayloadReader(rd));
                    Begin(in posed, r, positionMs);
                }
        }
        if (Waiting.Count > 0) Retry(positionMs);
        if (Tracks.Count == 0) return;
        foreach (var (key, playing) in Tracks)
            if (!playing.Track.Seek((positionMs - playing.StartMs) / 1000f)) Done.Add(key);
        // Removed after the loop since the dictionary cannot change while it is enumerated.
        foreach (var key in Done) Tracks.Remove(key);
        Done.Clear();
    }

    internal static void Jumped(WorldState state) { StopAll(); _restore = state; }

    internal static void Reset() { StopAll(); _restore = null; Players.Clear(); Clips.Clear(); _state = null; }

    // ---- Used by the poses the world showed ----

    /// <summary>Tries again the poses whose puppet was not there yet; a pose the current state no longer holds is given up.</summary>
    private static void Retry(uint nowMs)
    {
        // Keys are copied because Begin may put a pose back in Waiting during the loop.
        Retrying.AddRange(Waiting.Keys);
        foreach (var key in Retrying)
        {
            var p = Waiting[key];
            Waiting.Remove(key);
            if (_state == null || !_state.Extras.ContainsKey(key.State))
            {
                if (p.Anchor == ReplayerPuppet.Official) Skipped.Note("a clip's puppet was never there while it played", "pose " + key);
                continue;
            }
            Begin(in p, _state, nowMs);
        }
        Retrying.Clear();
    }

    /// <summary>Stops every playing pose and forgets the waiting ones.</summary>
    private static void StopAll()
    {
        Waiting.Clear();
        foreach (var t in Tracks.Values) t.Track.Stop();
        Tracks.Clear();
    }

    private static void Stop(PoseTrackId key, float fade)
    {
        Waiting.Remove(key);
        if (!Tracks.Remove(key, out var p)) return;
        p.Track.Stop(fade);
    }

    private static void Begin(in ShownPoseRecord p, WorldState state, uint nowMs)
    {
        var key = p.Key;
        // A pose with the same key replaces the old track and its waiting entry.
        Stop(key, 0);
        // Set before the body check so a pose left waiting is retried against this state.
        _state = state;
        var name = ShownPlayback.Name(state, p.Name);
        if (name == null) return;
        var at = (nowMs - p.StartMs) / 1000f;
        var body = Body(p.Anchor, p.Id, out var animator);
        if (body == null) { Waiting[key] = p; return; }
        var clip = Clip(p.Name, name, body, animator);
        if (clip == null) return;
        // Looping poses are never played out.
        if (!p.Loop && at >= clip.Duration) return; // Already played out by the position the level played from.
        var mask = new JointMask();
        var w = 0;
        // Bit j of Joints selects joint j; Weights has one percent per set bit in order, so 75
        // gives 0.75, and no Weights gives 1.
        for (var j = 0; j < 50; j++)
            if (((long)p.Joints & 1L << j) != 0) mask.AddJoints(new[] { j }, p.Weights == null ? 1 : p.Weights[w++] / 100f);
        try
        {
            // Back-dating the start by at puts the clip where the log is; a negative at starts it
            // now.
            var playback = new JointPlayback(Time.time - Math.Max(0, at), p.Loop, mask,
                Math.Clamp(p.Weight, 0, 1), p.FadeIn, p.FadeOut);
            var played = body.Play(clip, ref playback);
            Tracks[key] = new Playing { Track = played, StartMs = p.StartMs };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Skipped.Note("a clip could not be played on its puppet", name + ": " + ex.Message);
        }
    }

    /// <summary>The puppet a pose moves, and the game animator one of its puppets carries.</summary>
    private static JointPlayer Body(byte anchor, int id, out Animator animator)
    {
        animator = null;
        if (anchor == ReplayerPuppet.Official)
        {
            var copy = Puppeteer.StandInOf(id)?.Animator;
            if (copy == null || copy.WasCollected) return null;
            animator = copy;
            return Bound(copy.Pointer, () => Models.BindJoints(copy, "player copy " + id, out _));
        }
        var enemy = Puppeteer.EnemyAgent(id);
        if (enemy == null || enemy.WasCollected) return null;
        animator = enemy.Anim;
        return Bound(enemy.Pointer, () => Models.BindJoints(enemy, out _));
    }

    /// <summary>A body is bound once; it is bound again only when what it was bound to is gone, and a body that could not
    /// be bound is not tried again.</summary>
    private static JointPlayer Bound(nint body, Func<JointPlayer> bind)
    {
        // A null entry is returned as is, so a failed bind is never retried; a bound body is
        // reused while its root lives.
        if (Players.TryGetValue(body, out var p) && (p == null || p.Root != null && !p.Root.WasCollected)) return p;
        var player = bind();
        if (player == null) Skipped.Note("a puppet's body cannot take a joint clip", "body " + body);
        return Players[body] = player;
    }

    /// <summary>A found clip is remembered and reused; one not found is looked up again.</summary>
    private static JointClip Clip(int id, string name, JointPlayer player, Animator animator)
    {
        // Only a found clip is reused; one not found is searched again on the next Begin.
        if (Clips.TryGetValue(id, out var c) && c != null) return c;
        var clip = JointClip.Find(name);
        if (clip == null && name.StartsWith("game/", StringComparison.Ordinal) && animator != null)
        {
            // A clip of the game's own animator, captured from it since no file holds it.
            clip = player.CaptureGameClip(name[5..], animator, null, out var why);
            if (clip == null) Skipped.Note("a game clip the puppet cannot play", name + ": " + why);
        }
        else if (clip == null) Skipped.Note("a clip this install does not have (its mod is not installed)", name);
        return Clips[id] = clip;
    }

    private sealed class Playing { internal JointTrack Track; internal long StartMs; }
}
