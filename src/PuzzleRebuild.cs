namespace ForgeReplay;

/// Rebuilds the puzzle steps (plants and terminals) a replay touched, with their recorded state where there is one.
internal static class PuzzleRebuild
{
	internal readonly record struct Step(ushort Kind, ulong Key, byte[]? Payload);

	/// The kinds this rebuild handles.
	internal static bool Owns(ushort kind) => kind is EventKind.Scan or EventKind.Cluster;

	/// <summary>
	/// The result lists plants, then terminals, then recorded states, each in the order given.
	/// </summary>
	internal static List<Step> Steps(IEnumerable<(ushort Kind, ulong Key)> touched, WorldState state)
	{
		var plants = new List<ulong>();
		var terminals = new List<ulong>();
		List<Step> steps = [];

		// Kinds other than 21 and 82 add nothing.
		foreach (var (kind, key) in touched)
			switch (kind)
			{
				case 82: plants.Add(key); break;
				case 21: terminals.Add(key); break;
			}

		// First every touched plant and terminal without state.
		foreach (var key in plants)
			steps.Add(new(82, key, null));

		foreach (var key in terminals)
			steps.Add(new(21, key, null));

		// Then the recorded states, and a bare step for each touched terminal that has none.
		foreach (var (stateKey, pending) in state.Extras)
			if (stateKey.Kind == 82) steps.Add(new(stateKey.Kind, stateKey.Key, pending));
		foreach (var (stateKey, payload) in state.Objects)
			if (stateKey.Kind == 21) steps.Add(new(stateKey.Kind, stateKey.Key, payload));
		foreach (var key in terminals)
			if (!state.Objects.ContainsKey((StateKey)((ushort)21, key))) steps.Add(new(21, key, null));

		return steps;
	}
}
