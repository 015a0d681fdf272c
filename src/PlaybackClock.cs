namespace ForgeReplay;

/// How much of the recorded sound plays at a speed.
internal enum SoundTier { All, KeyOnly, Mute }

/// The timeline's transport: where we are, whether we're playing, and how fast.
internal sealed class PlaybackClock(uint durationMs)
{
	// The speed steps, and how much sound plays at each: everything up to 2x, key sounds only up to 4x, none beyond.
	internal static readonly float[] Speeds = [0.25f, 0.5f, 1f, 2f, 4f, 8f];
	/// <summary>
	/// For example, 2x gives All, 4x KeyOnly and 8x Mute.
	/// </summary>
	internal static SoundTier Tier(float speed) => speed switch { <= 2 => SoundTier.All, <= 4 => SoundTier.KeyOnly, _ => SoundTier.Mute };

	internal const uint StepMs = 33;   // one frame, for the step buttons

	private double _position;
	internal bool Playing { get; private set; }
	internal float Speed { get; private set; } = 1f;
	internal uint DurationMs { get; } = durationMs;
	/// <summary>
	/// A double keeps the fractional milliseconds of each frame; the cast drops the fraction only
	/// when read.
	/// </summary>
	internal uint PositionMs => (uint)Math.Min(_position, DurationMs);
	internal bool AtEnd => PositionMs >= DurationMs;

	/// <summary>
	/// Play at the end does nothing until a seek or step moves back.
	/// </summary>
	internal void Play() { if (!AtEnd) Playing = true; }
	internal void Pause() => Playing = false;
	internal void Toggle() { if (Playing) Pause(); else Play(); }

	internal void ChangeSpeed(int notches)
	{
		// The exact float match holds because Speed is only ever set from Speeds, and 1f is in it.
		var at = Array.IndexOf(Speeds, Speed);
		Speed = Speeds[Math.Clamp(at + notches, 0, Speeds.Length - 1)];
	}

	internal void Advance(float realSeconds)
	{
		if (!Playing) return;
		_position += realSeconds * 1000d * Speed;
		// Reaching the end clamps to the duration and stops.
		if (_position < DurationMs) return;
		_position = DurationMs;
		Playing = false;
	}

	internal void Seek(uint ms) => _position = Math.Min(ms, DurationMs);
	internal void Step(int direction) { Playing = false; _position = direction < 0 ? Math.Max(0, _position - StepMs) : Math.Min(DurationMs, _position + StepMs); }
}
