namespace ForgeReplay;

/// Rebuilds the noises the players made from the recorded events, each placed at the player who made it.
internal sealed class NoiseRebuild
{
	internal const int Run = 2, Jump = 3, Land = 5;
	internal List<PlayerAction> Actions { get; } = [];
	internal int Locomotion(int slot) => _locomotion[slot & 3];
	private readonly WorldState _state;
	/// <summary>
	/// -1 means no level seen yet for the slot, so the first report only sets a baseline and makes
	/// no noise.
	/// </summary>
	private readonly int[] _locomotion = [-1, -1, -1, -1];
	/// <summary>
	/// uint.MaxValue marks "no shot yet", so a first shot at 0 ms is not taken as a repeat.
	/// </summary>
	private readonly uint[] _shotMs = [uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue];

	private const int DoorOpen = 10, DoorDestroyed = 11, DoorOpening = 16;
	private readonly Dictionary<ulong, ulong> _doors = [];
	internal NoiseRebuild(WorldState state) => _state = state;

	/// Takes one recorded event and adds the noise it stands for, if any.
	internal void Take(uint timeMs, ushort type, PayloadReader read)
	{
		switch (type)
		{
			// Locomotion: the slot, then the new level. A change to Run, Jump or Land is a noise at the player.
			case EventKind.PlayerStatus:
			{
				// Masking keeps the slot in 0 to 3, so any value indexes the four-slot arrays.
				var slot = (int)read.U() & 3;
				var level = (int)read.U();
				var before = _locomotion[slot];
				_locomotion[slot] = level;
				// Only a change counts: repeated Run reports make one noise, not one each.
				if (before >= 0 && before != level && level is Run or Jump or Land)
					AtPlayer(timeMs, slot, level switch { Run => NoiseAction.Run, Jump => NoiseAction.Jump, _ => NoiseAction.Land });
				break;
			}
			// Shot: the slot, an unused value, then where it was fired.
			case EventKind.Shot:
			{
				var slot = (int)read.U() & 3;
				var gun = read.U();
				var (x, y, z) = read.Pos();
				// Dedupe per player, not for everyone: two players firing at the same time are two noise events.
				if (_shotMs[slot] == timeMs) break;
				_shotMs[slot] = timeMs;
				Actions.Add(new(timeMs, slot, NoiseAction.Shot, x, y, z));
				break;
			}
			// Melee: the slot; the noise is at the player.
			case EventKind.Melee:
				AtPlayer(timeMs, (int)read.U() & 3, NoiseAction.Melee);
				break;
			// A door's state change: breaking it, or starting to open it, is given to the nearest player.
			case EventKind.Door:
			{
				var door = read.U();
				var resting = read.U();
				_ = read.U();
				var (x, y, z) = read.Pos();
				// The first state seen for a door is only stored; a noise needs a known earlier
				// state.
				var before = _doors.TryGetValue(door, out var previous);
				_doors[door] = resting;
				if (before && previous != resting)
				{
					// Opening and Open count as one state, so Opening then Open is not a second
					// noise. Destroyed always counts.
					var noisy = resting switch { DoorDestroyed => true, DoorOpening or DoorOpen => previous is not (DoorOpening or DoorOpen), _ => false };
					if (!noisy) break;
					var nearest = Nearest(x, y, z);
					if (nearest >= 0)
						Actions.Add(new(timeMs, nearest, resting == DoorDestroyed ? NoiseAction.DoorBreak : NoiseAction.DoorOpen, x, y, z));
				}
				break;
			}
		}
	}

	private void AtPlayer(uint timeMs, int slot, NoiseAction action)
	{
		ref var pose = ref _state.Poses[slot];
		// A noise from a slot with no present player is dropped.
		if (pose.Present) Actions.Add(new(timeMs, slot, action, pose.X, pose.Y, pose.Z));
	}

	/// The present player nearest to a point, within 4 m; -1 when there is none.
	private int Nearest(float x, float y, float z)
	{
		const float Reach2 = DoorReach * DoorReach;
		var best = -1;
		var at = Reach2;
		for (var i = 0; i < 4; i++)
		{
			ref var p = ref _state.Poses[i];
			if (!p.Present) continue;
			var d2 = (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y) + (p.Z - z) * (p.Z - z);
			// Starting `at` at 16 keeps the reach to 4 m; a player 3 m away gives 9. On a tie the
			// higher slot wins.
			if (d2 <= at) (at, best) = (d2, i);
		}
		return best;
	}

	/// How far from a door a player may stand and still be given its noise.
	internal const float DoorReach = 4f;

	/// How far a noise of this kind carries: movement noises by `Movement`, shots and door breaks by
	/// `Gunfire`, anything else NaN.
	internal static float Reach(NoiseAction action, Hearing hearing) => action switch
	{
		NoiseAction.Run or NoiseAction.Jump or NoiseAction.Land or NoiseAction.Melee or NoiseAction.DoorOpen => hearing.Movement,
		NoiseAction.Shot or NoiseAction.DoorBreak => hearing.Gunfire,
		_ => float.NaN,
	};
}
