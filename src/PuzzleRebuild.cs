namespace ForgeReplay;

/// Rebuilds the puzzle steps (clusters and scans) a replay touched, with their recorded state where there is one.
internal static class PuzzleRebuild
{
	internal readonly record struct Step(ushort Kind, ulong Key, byte[]? Payload);

	/// The kinds this rebuild handles.
	internal static bool Owns(ushort kind) => kind is EventKind.Scan or EventKind.Cluster;

	/// <summary>
	/// The result lists plants, then terminals that have a recorded state, then recorded states, then the
	/// terminals that have none, each in the order given.
	/// </summary>
	internal static List<Step> Steps(IEnumerable<(ushort Kind, ulong Key)> touched, WorldState state)
	{
		var clusters = new List<ulong>();
		var scans = new List<ulong>();
		List<Step> steps = [];

		// Kinds other than Scan and Cluster add nothing.
		foreach (var (kind, key) in touched)
			switch (kind)
			{
				case EventKind.Cluster: clusters.Add(key); break;
				case EventKind.Scan: scans.Add(key); break;
			}

		// First every touched cluster, and every touched scan that has a recorded state, without state.
		foreach (var key in clusters)
			steps.Add(new(EventKind.Cluster, key, null));

		foreach (var key in scans)
			if (state.Objects.ContainsKey((StateKey)(EventKind.Scan, key))) steps.Add(new(EventKind.Scan, key, null));

		// Then the recorded states, and a bare step for each touched scan that has none.
		foreach (var (stateKey, pending) in state.Extras)
			if (stateKey.Kind == EventKind.Cluster) steps.Add(new(stateKey.Kind, stateKey.Key, pending));
		foreach (var (stateKey, payload) in state.Objects)
			if (stateKey.Kind == EventKind.Scan) steps.Add(new(stateKey.Kind, stateKey.Key, payload));
		foreach (var key in scans)
			if (!state.Objects.ContainsKey((StateKey)(EventKind.Scan, key))) steps.Add(new(EventKind.Scan, key, null));

		return steps;
	}
}
