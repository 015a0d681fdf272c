using System;
using ForgeCore;
using ForgeUI;
using ForgeVisual;
using UnityEngine;

namespace ForgeReplay;

// The replay options that change what the viewed player's eyes show: the
// level's fog cleared, the brightness raised and an outline on each player.
internal static class ReplayAssist
{
    // Reach of the ambient light the brightness option leases.
    private const float BrightRange = 64f;

    private static bool _fog;
    private static bool _bright;

    internal static bool Fog
    {
        get => _fog;
        set
        {
            if (_fog == value) return;
            _fog = value;
            // Turning an option off restores the level at once. Turning it on waits for the next
            // Frame.
            if (!value) RestoreFog();
        }
    }

    internal static bool Bright
    {
        get => _bright;
        set
        {
            if (_bright == value) return;
            _bright = value;
            if (!value) RestoreBright();
        }
    }

    private static float _brightLevel = 0.2f;

    // A new level drops the current lease; the next frame takes one at the
    // new level.
    internal static void BrightAt(float level)
    {
        _brightLevel = level;
        // Dropping the lease makes HoldBright take a new one at the new level. This also turns
        // brightness on without passing through the setter.
        if (_bright) RestoreBright();
        _bright = true;
    }

    // A line for the fog report: the assist state, the volume under the eyes
    // and the level's fog block.
    internal static string State()
    {
        var volume = PreLitVolume.Current;
        var volumeText = volume == null ? "fog volume none"
            : $"fog density {volume.m_fogDensity:0.#####} boost {volume.m_densityHeightMaxBoost:0.#####}";
        uint fogBlock;
        // A failed lookup is reported as block 0.
        try { fogBlock = WorldStates.CurrentFog(); }
        catch (Exception) { fogBlock = 0; }
        return $"assist fog {(_fog ? "on" : "off")} brightness {(_bright ? $"on {_brightLevel:0.##}" + (_lease is { Active: true } ? " lease" : " no-lease") : "off")} | {volumeText} level-fog-block {fogBlock}";
    }

    internal static bool Allies
    {
        get => _allies;
        set
        {
            // There is no equality check, so every false removes the outlines.
            _allies = value;
            if (!value) RemoveAllies();
        }
    }

    // Every frame of a replay: holds the fog and brightness options and keeps
    // one outline per player, none on the player whose eyes are shown.
    internal static void Frame(int viewed, bool eyes)
    {
        if (_fog) HoldFog();
        if (_bright) HoldBright();

        // -1 when not looking through someone's eyes, so no slot is left unmarked.
        var allyViewed = eyes ? viewed : -1;
        var changed = allyViewed != _viewedSeen;
        _viewedSeen = allyViewed;
        // At 60 frames a second this is once a second.
        var forced = changed || Time.frameCount % 60 == 0; // every 60 frames all markers are checked again
        for (var s = 0; s < 4; s++)
        {
            var stand = Puppeteer.StandInOf(s);
            var ver = stand?.Version ?? -1;
            // Skipped when nothing is forced and the stand's version matches the one the marker
            // drew.
            if (!forced && ver == Seen[s]) continue;
            if (!_allies || stand == null || (eyes && s == viewed))
            {
                // Seen is set to -1, so the slot redraws once it qualifies again.
                Ally[s]?.Remove(); Ally[s] = null; Seen[s] = -1;
                continue;
            }
            // Nothing has moved on the stand since this marker drew and the
            // marker is still active: redrawing cannot look any different.
            if (!changed && ver == Seen[s] && Ally[s] is { Active: true }) continue;
            Seen[s] = ver;
            Ally[s]?.Remove();
            var c = ReplayScreen.SlotColour(s);
            Ally[s] = Outlines.Add("EvtaNix.ForgeReplay", stand.Body, new OutlineColor(c.r, c.g, c.b, 0.95f), 10, 0f, true);
        }
    }

    internal static void Reset()
    {
        if (_fog) RestoreFog();
        if (_bright) RestoreBright();
        _fog = _bright = false;
        // Reset puts the ally outlines back to their default of on.
        _allies = true;
        RemoveAllies();
        _viewedSeen = -1;
        Array.Fill(Seen, -1);
    }

    private static void RemoveAllies()
    {
        for (var s = 0; s < 4; s++) { Ally[s]?.Remove(); Ally[s] = null; }
        Array.Fill(Seen, -1);
    }

    private static float _fogAsked = float.MinValue;

    // The fog is cleared again once a second while the volume under the eyes
    // carries any.
    private static void HoldFog()
    {
        try
        {
            var volume = PreLitVolume.Current;
            // No volume, or one that already carries no fog: nothing to hold.
            if (volume == null || (volume.m_fogDensity <= 0.0001f && volume.m_densityHeightMaxBoost <= 0.0001f)) return;
            // Qualified because this class's own Frame method hides ForgeCore.Frame. _fogAsked
            // starts at float.MinValue, so the first attempt runs at once.
            if (ForgeCore.Frame.UnscaledTime - _fogAsked < 1f) return;
            _fogAsked = ForgeCore.Frame.UnscaledTime;
            // A failure turns the option off so it is not retried on every frame.
            if (!WorldStates.ClearFog()) { Plugin.Logger.ErrorOnce("Clearing the fog failed: the level has no environment manager."); _fog = false; }
        }
        catch (Exception e) { Plugin.Logger.ErrorOnce("Clearing the fog failed: " + e.Message); _fog = false; }
    }

    private static void RestoreFog()
    {
        // Reset so that turning the fog back on clears it at once.
        _fogAsked = float.MinValue;
        try { WorldStates.LevelFog(); } catch (Exception e) { Plugin.Logger.ErrorOnce("The fog could not be put back: " + e.Message); }
    }

    private static ForgeVisual.AmbientLease _lease;

    private static void HoldBright()
    {
        try
        {
            // A lease is taken only when none is active. Follow runs every frame so the light
            // moves with the shown subject.
            if (_lease is not { Active: true }) _lease = Ambient.Lease("EvtaNix.ForgeReplay", _brightLevel, BrightRange, ReplayScreen.White);
            // A lease can come back inactive. That turns the option off rather than retrying.
            if (!_lease.Active) { Plugin.Logger.ErrorOnce("Global brightness failed: the local player has no ambient light."); _bright = false; return; }
            _lease.Follow(ReplayCamera.Shown);
        }
        catch (Exception e) { Plugin.Logger.ErrorOnce("Global brightness failed: " + e.Message); _bright = false; }
    }

    private static void RestoreBright()
    {
        try { _lease?.Release(); } catch (Exception e) { Plugin.Logger.ErrorOnce("The ambient light could not be put back: " + e.Message); }
        // Nulled even if Release threw, so the next hold takes a new lease.
        _lease = null;
    }

    private static bool _allies = true;
    private static readonly ForgeVisual.OutlineHandle[] Ally = new ForgeVisual.OutlineHandle[4];

    // What the ally marker's renderers carry now: the stand's version the
    // marker drew (-1 for none), and the slot whose eyes are shown.
    private static readonly int[] Seen = [-1, -1, -1, -1];
    /// <summary>
    /// -1 when no one's eyes are shown.
    /// </summary>
    private static int _viewedSeen = -1;
}
