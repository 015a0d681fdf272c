using System;
using ForgeCore;
namespace ForgeReplay;
/// <summary>
/// Show the fog the player was in: lighting lives in the environments, in the one that
/// is present at the time. The recorded fog is shown on the level; when the recording
/// goes back to the level's own, the level's own fog is put back.
/// </summary>
internal static class EnvironmentView
{
    /// <summary>The environment (0: the level's own) the Recording has shown.</summary>
    private static uint _recorded;

    /// <summary>The environment (0: the level's own) the level has.</summary>
    private static uint _shown;

    /// <summary>The fog is cleared by the toggle: the recorded fog is not shown for the moment.</summary>
    private static bool _cleared;
    /// <summary>The replay has moved the level's environment out.</summary>
    private static bool _changed;

    /// <summary>Read the level's own environment; nothing has been shown.</summary>
    internal static void Begin()
    {
        _recorded = 0;
        _changed = false;
        // This starts at the toggle, so Frame answers only to a change made after Begin.
        _cleared = ReplayAssist.Fog;
        try
        {
            _shown = WorldStates.CurrentFog();
        }
        catch (Exception ex)
        {
            // The level's own light shows until that is known, and nothing is changed
            // back for a light that was never moved.
            _shown = 0;
            Plugin.Logger.ErrorOnce($"The level's fog could not be read: {ex.Message}");
        }
    }

    /// <summary>Show the environment the moment belongs to.</summary>
    internal static void Recorded(uint fogId)
    {
        _recorded = fogId;
        Apply();
    }

    /// <summary>Add or give back the recorded fog when the toggle changes.</summary>
    internal static void Frame()
    {
        var cleared = ReplayAssist.Fog;
        if (cleared == _cleared)
            return;

        _cleared = cleared;
        if (cleared)
            return;

        // Whatever the level shows now is taken as its own, so with a recorded 0 it is left as it
        // is.
        _changed = false;
        try
        {
            // The level's current fog is read again, not kept.
            _shown = WorldStates.CurrentFog();
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce($"The level's fog could not be read: {ex.Message}");
        }

        Apply();
    }

    /// <summary>Show the recorded environment on the level.</summary>
    private static void Apply()
    {
        // Recorded still stores the moment, so Frame shows it once the toggle goes off.
        if (ReplayAssist.Fog)
            return;

        try
        {
            if (_recorded == 0)
            {
                if (!_changed)
                    return; // the one the level already has
                WorldStates.LevelFog();
                // This is read back rather than set to 0, as the level's own may have another id.
                _shown = WorldStates.CurrentFog();
                _changed = false;
                return;
            }

            // Repeated moments with one fog do not call WorldStates.Fog again.
            if (_recorded == _shown)
                return; // already there

            if (!WorldStates.Fog(_recorded))
            {
                Plugin.Logger.ErrorOnce($"The recorded fog {_recorded} could not be shown: the level has no environment manager.");
                return;
            }

            // The fog counts as shown only on success, so after a failure the next moment with the
            // same fog tries again.
            _shown = _recorded;
            _changed = true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce($"The fog {_recorded} (0: the level's own) could not be shown: {ex.Message}");
        }
    }

    /// <summary>Back to the level's own environment.</summary>
    internal static void Reset()
    {
        // While the toggle clears the fog, the level's fog is not put back here.
        if (_changed && !ReplayAssist.Fog)
        {
            try
            {
                WorldStates.LevelFog();
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce($"The level's fog could not be put back: {ex.Message}");
            }
        }

        _recorded = _shown = 0;
        _changed = false;
    }
}
