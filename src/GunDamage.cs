using System;

namespace ForgeReplay;

/// <summary>
/// What one shot from a gun does, at the metre it lands.
/// </summary>
internal readonly record struct GunDamage(
	float Damage, float FalloffStart, float FalloffEnd,
	float Precision, int Booster = 0, bool Piercing = false,
	float SentryLong = 0f, float SentryShort = 0f)
{
	/// <summary>
	/// Even the bottom of a fade keeps ten per cent.
	/// </summary>
	private const float FalloffFloor = 0.1f;

	/// <summary>
	/// What the shot is worth at <paramref name="metres"/>: full damage at and
	/// inside <see cref="FalloffStart"/>, easing linearly to a floor at
	/// <see cref="FalloffEnd"/> and beyond.
	/// </summary>
	internal float At(float metres)
	{
		if (metres <= FalloffStart) return Damage;
		// With no fade span past the start, anything beyond it gets the floor, and the division
		// below never sees a zero or negative width.
		if (FalloffEnd <= FalloffStart) return Damage * FalloffFloor;
		// Damage 100, fade 10 to 30: at 20 metres 1 − 10/20 gives 50; at 40 the line drops below
		// zero, so the floor gives 10.
		return Damage * Math.Max(FalloffFloor,
			1f - (metres - FalloffStart) / (FalloffEnd - FalloffStart));
	}
}

/// <summary>
/// Two strikes: a light swing, and the same swing built up and let go. Each
/// has its own damage, precision, back and sleeper multipliers and range.
/// </summary>
internal readonly record struct SwingDamage(
	float Light, float Charged,
	float LightPrecision, float ChargedPrecision,
	float LightBack, float ChargedBack,
	float LightSleeper, float ChargedSleeper,
	float FullCharge, float Reach, bool Multiple,
	float LightFrom, float LightTo, float ChargedFrom, float ChargedTo)
{
	/// <summary>
	/// The fraction of a full charge reached after <paramref name="heldSeconds"/>,
	/// clamped to one and cubed.
	/// </summary>
	internal float Share(float heldSeconds)
	{
		// A zero or negative full-charge time counts as fully built up.
		var linear = FullCharge > 0f
			? Math.Clamp(heldSeconds / FullCharge, 0f, 1f)
			: 1f;
		// Holding half the full time gives 0.125 of the charge.
		return linear * linear * linear;
	}
}

/// <summary>
/// An enemy's weak-spot and armour multipliers, and whether it was struck from behind.
/// </summary>
internal readonly record struct EnemyLimbs(float Weak, float Armour, bool FromBehind);

/// <summary>
/// Lookups for gun, enemy, melee, booster and sentry damage data.
/// </summary>
internal sealed record DamageData(
	Func<ulong, GunDamage?> Gun, Func<ulong, EnemyLimbs?> Enemy,
	Func<uint, SwingDamage?> Swing,
	Func<uint, int?>? Booster = null, Func<ulong, ulong?>? SentryGun = null);
