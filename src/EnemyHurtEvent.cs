namespace ForgeReplay;


/// <summary>
/// An enemy's per-hit feedback: whether the hit took (<see cref="Settled"/>), the damage taken
/// (<see cref="Taken"/>), and the kill with the shot's excess (<see cref="Lethal"/>,
/// <see cref="Overkill"/>). <see cref="LimbId"/> names the hit limb's data block;
/// <see cref="Behind"/> says whether the hit came from behind.
/// </summary>
internal readonly record struct EnemyHurtEvent(
    int Entity, int Kind, float Damage, ulong Attacker, ulong LimbId,
    bool Settled, float Taken,
    bool Lethal, float Overkill,
    int LimbType, float Multiplier, bool Behind,
    // The gear the hit answered to and the distance it was made from.
    ulong Gear, float Metres)
{
    /// <summary>Whether the hit struck a limb the body is weak to.</summary>
    internal bool Weak => LimbType == 1;

    /// <summary>
    /// C# evaluates arguments left to right, so the reads follow the field order the payload was
    /// written in. Damage, taken and overkill are in tenths (125 gives 12.5). Multiplier and metres
    /// are in hundredths. A flag is true only when it reads exactly 1.
    /// </summary>
    internal static EnemyHurtEvent Read(PayloadReader read) => new(
        (int)read.U(), (int)read.U(), read.U() / 10f, read.U(), read.U(),
        read.U() == 1, read.U() / 10f, read.U() == 1, read.U() / 10f,
        (int)read.U(), read.U() / 100f, read.U() == 1,
        read.U(), read.U() / 100f);
}
