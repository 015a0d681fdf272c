/*
 * Maps an enemy's block name to the sound and effect event names it plays by testing the name
 * against a fixed run of prefixes, with case ignored, and returning the first match. Each breed
 * starts from the shared defaults and overrides only the fields it has its own events for, so any
 * field it leaves alone keeps the generic value. A name that matches no prefix, or a null one,
 * gets the defaults unchanged.
 */
namespace ForgeReplay;

using System;

/// <summary>The sounds one breed of enemy has its own events for.</summary>
/// <remarks>
/// The defaults are the generic enemy's own voice events.
/// </remarks>
internal readonly record struct EnemyVoice(
    string Death, string Hurt, string Scream, string TongueOut, string TongueBack, string DeathFx)
{
    /// <summary>Picks a breed's events by the start of its block name.</summary>
    internal static EnemyVoice Of(string blockName)
    {
        var n = blockName ?? "";
        // Being static, it takes the name as an argument; the test ignores case, so a name
        // beginning "striker_big" matches "Striker_Big" just as well.
        static bool Is(string prefix, ref string m) => m.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        // The longer prefixes go first: a name such as Striker_Big_A also starts with Striker, so
        // testing Striker earlier would hand it the plain striker's events.
        if (Is("Striker_Big", ref n)) return Default with
        {
            Death = "STRIKER_BIG_DIE",
            Hurt = "STRIKER_BIG_HURT_SHORT",
            Scream = "STRIKERDETECTSCREAM",
            TongueOut = "STRIKER_BIG_CHARGE_TENTACLE",
            TongueBack = "STRIKER_BIG_TENTACLE_RETRACT",
        };
        if (Is("Striker_Child", ref n)) return Default with
        {
            Death = "STRIKER_CHILD_DIE",
            Hurt = "STRIKER_CHILD_HURT_SHORT",
            Scream = "STRIKERDETECTSCREAM",
        };
        if (Is("Striker", ref n)) return Default with
        {
            Death = "STRIKER_DIE",
            Hurt = "STRIKER_HURT_SHORT",
            Scream = "STRIKERDETECTSCREAM",
        };

        if (Is("Shooter", ref n)) return Default with
        {
            Death = "SHOOTERDEATHSCREAM",
            Hurt = "SHOOTERHURT",
            Scream = "SHOOTER_COMBAT_SCREAM",
        };

        // Birther_Boss must be tested before Birther, and MegaMother shares the boss's events.
        if (Is("Birther_Boss", ref n) || Is("MegaMother", ref n)) return Default with { Death = "BIRTHER_BOSS_DEATHSCREAM", Hurt = "BIRTHER_BOSS_HURT_SMALL" };
        if (Is("Birther", ref n)) return Default with { Death = "BIRTHERDEATHSCREAM", Hurt = "BIRTHER_HURT_SMALL" };

        if (Is("Scout", ref n)) return Default with { Death = "SCOUT_DEATH_SCREAM", Scream = "SCOUT_DETECT_SCREAM" };

        if (Is("Shadow", ref n)) return Default with { Hurt = "SHADOW_VOICE_HURT_SMALL", Scream = "SHADOW_VOICE_SCREAM_SMALL" };

        if (Is("Tank", ref n)) return Default with { Death = "TANK_DIE", Hurt = "TANK_HURT_SHORT" };

        if (Is("Flyer_Big", ref n)) return Default with
        {
            Death = "FLYER_BIG_DIE",
            Hurt = "FLYER_BIG_HURT_SMALL",
            Scream = "FLYER_BIG_SCREAM",
            DeathFx = "Game:fxc_flyerbigdeath",
        };
        if (Is("Flyer", ref n)) return Default with
        {
            Death = "FLYER_DIE",
            Hurt = "FLYER_HURT_SMALL",
            Scream = "FLYER_SCREAM",
            DeathFx = "Game:fxc_flyerdeath",
        };

        if (Is("Pouncer", ref n)) return Default with { Death = "POUNCER_DIE", Hurt = "POUNCER_HURT_SML" };

        if (Is("Squid", ref n)) return Default with { Hurt = "IMMORTALHURT" };

        return Default;
    }

    /// <summary>
    /// Positional order is Death, Hurt, Scream, TongueOut, TongueBack, DeathFx.
    /// </summary>
    private static readonly EnemyVoice Default = new(
        "ENEMYVOICEDEATH", "ENEMYVOICEHURT", "ENEMYDETECTIONSCREAM",
        "SNATCHERTENTACLESHOOT", "", "Game:FXC_MeshBloodBomb");
}
