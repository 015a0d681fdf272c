namespace ForgeReplay;

// A slow load gets the detail its diagnosis needs: how long it took and whether the level had reached
// building.
internal readonly record struct LoadReport(LoadReportKind Kind, double TotalMs, double BuildingAtMs);

internal enum LoadReportKind { StillLoading, EnteredSlow, Failed }

internal sealed class LoadWatch
{
    internal const double SlowMs = 60_000;
    private bool _loading;
    private bool _limitWritten;
    /// <summary>
    /// -1 means the level hadn't reached building when the report was made.
    /// </summary>
    private double _buildingAtMs = -1;

    internal bool Loading { get { return _loading; } }

    internal void Start() { _loading = true; _limitWritten = false; _buildingAtMs = -1; }

    internal void BuildStarted(double nowMs) { if (_loading) { _buildingAtMs = nowMs; } }

    // Written once, whether or not the load ever ends.
    internal LoadReport? Tick(double nowMs)
    {
        // nowMs is compared straight against SlowMs, so it has to count from the start of the
        // load.
        if (!_loading || _limitWritten || nowMs < SlowMs) { return null; }
        _limitWritten = true;
        return new LoadReport(LoadReportKind.StillLoading, nowMs, _buildingAtMs);
    }

    internal LoadReport? Entered(double nowMs)
    {
        if (!_loading) { return null; }
        _loading = false;
        // A quick load ends with no report. One past 60 s still reports, even if StillLoading
        // already did.
        return nowMs >= SlowMs ? new LoadReport(LoadReportKind.EnteredSlow, nowMs, _buildingAtMs) : null;
    }

    internal LoadReport? Failed(double nowMs)
    {
        if (!_loading) { return null; }
        _loading = false;
        // A failure reports whatever its duration.
        return new LoadReport(LoadReportKind.Failed, nowMs, _buildingAtMs);
    }
}
