/*
 * Gives each kind of recorded event a fixed number, adds second names for some of them, and sorts
 * kinds two ways: IsExtraState marks the kinds where only each frame's last event matters, and
 * Ends reads the payload of a few kinds to tell whether the action they describe is over. Ends
 * skips the payload's leading varints by their continuation bits and tests the byte after them
 * against a value picked per kind. Both take the kind as a plain number, so they work on the raw
 * value an event carries.
 */
namespace ForgeReplay;

using System;

/// <summary>
/// The number that says what kind of thing an event is.
/// </summary>
internal static class EventKind
{
    /// <summary>
    /// Each value must stay distinct from the others, apart from the aliases below, since a kind is
    /// told apart by its number alone.
    /// </summary>
    internal const ushort EnemySpawn = 1;
    internal const ushort EnemyGone = 2;
    internal const ushort EnemyHurt = 3;
    internal const ushort EnemyLimb = 4;
    internal const ushort PlayerStatus = 10;
    internal const ushort Shot = 11;
    internal const ushort Melee = 12;
    internal const ushort PlayerHurt = 13;
    internal const ushort Revive = 14;
    internal const ushort Pack = 15;
    internal const ushort Door = 20;
    internal const ushort Scan = 21;
    internal const ushort Puzzle = 22;
    internal const ushort Wave = 23;
    internal const ushort Terminal = 24;
    internal const ushort Generator = 25;
    internal const ushort ItemSpawn = 26;
    internal const ushort ItemState = 27;
    internal const ushort Checkpoint = 28;
    internal const ushort Chat = 29;
    internal const ushort Interact = 30;
    internal const ushort Throw = 31;
    internal const ushort Sentry = 32;
    internal const ushort SentryShot = 33;
    internal const ushort Mine = 34;
    internal const ushort Explosion = 35;
    internal const ushort Tongue = 36;
    internal const ushort Projectile = 37;
    internal const ushort Scream = 38;
    internal const ushort Scout = 39;
    internal const ushort Noise = 40;
    internal const ushort Ping = 41;
    internal const ushort ResourceBox = 42;
    internal const ushort Reactor = 43;
    internal const ushort Environment = 44;
    internal const ushort Presence = 45;
    internal const ushort HostChanged = 46;
    internal const ushort GameLog = 47;
    internal const ushort WeaponSound = 48;
    internal const ushort EnemyAttack = 49;
    internal const ushort EnemyHit = 50;
    internal const ushort EnemyState = 51;
    internal const ushort Reload = 52;
    internal const ushort Wake = 53;
    internal const ushort PlayerMotion = 54;
    internal const ushort PlayerKit = 55;
    internal const ushort ReviveBy = 56;
    internal const ushort Supply = 57;
    internal const ushort Objective = 58;
    internal const ushort Disinfection = 59;
    internal const ushort Music = 60;
    internal const ushort Foam = 61;
    internal const ushort PlayerGun = 62;
    internal const ushort MeleeCharge = 63;
    internal const ushort Say = 64;
    internal const ushort WorldEvent = 65;
    internal const ushort ZoneLights = 66;
    internal const ushort Intel = 67;
    internal const ushort ObjectiveTimer = 68;
    internal const ushort EnemyMind = 69;
    internal const ushort EnemyBeat = 70;
    internal const ushort EnemyLook = 71;
    internal const ushort Thrown = 72;
    internal const ushort TerminalLine = 73;
    internal const ushort TerminalState = 74;
    internal const ushort TerminalInput = 75;
    internal const ushort WeakLock = 76;
    internal const ushort Bulkhead = 77;
    internal const ushort HsuActivator = 78;
    internal const ushort Portal = 79;
    internal const ushort GeneratorCluster = 80;
    internal const ushort FogTurbine = 81;
    internal const ushort Cluster = 82;
    internal const ushort Holopath = 83;
    internal const ushort ScanMove = 84;
    internal const ushort Spitter = 85;
    internal const ushort Boosters = 86;
    internal const ushort InteractHold = 87;
    internal const ushort PlayerPlace = 88;
    internal const ushort ReactorText = 89;
    internal const ushort EnemyHealth = 90;
    internal const ushort PlayerHealth = 91;
    internal const ushort WakeUp = 92;
    internal const ushort SentryAmmo = 93;
    internal const ushort ShownName = 94;
    internal const ushort ShownFx = 95;
    internal const ushort ShownSound = 96;
    internal const ushort ShownPose = 98;
    internal const ushort ShownModelState = 99;
    internal const ushort MeleeHit = 100;
    internal const ushort Note = 101;
    internal const ushort ShownHeld = 102;
    internal const ushort ShownLoop = 103;
    internal const ushort HostHit = 104;
    internal const ushort HostWake = 105;
    internal const ushort HostLink = 106;
    internal const ushort PlayerAim = 108;
    internal const ushort HostSupply = 109;
    internal const ushort HostPack = 110;
    internal const ushort HostHurt = 111;
    internal const ushort HostRay = 112;
    internal const ushort PlayerAnimLayer = 113;
    internal const ushort TrackedObject = 114;
    internal const ushort TrackedState = 115;

    /// <summary>Second names some readers use for the kinds above.</summary>
    internal const ushort EnemySpawned = EnemySpawn, EnemyDied = EnemyGone, EnemyLimbGone = EnemyLimb;
    /// <summary>
    /// Each alias holds the same number as its original, so a switch over kinds cannot list both as
    /// cases; the compiler rejects the duplicate value.
    /// </summary>
    internal const ushort ItemSpawned = ItemSpawn, Pickup = ItemState, EnemyStateChange = EnemyState;
    internal const ushort HitEffect = PlayerStatus, PlayerGear = PlayerKit, PlayerOffline = Presence;
    /// <summary>
    /// These aliases resolve to the same numbers as their originals, so IsExtraState treats HSU
    /// exactly as it treats HsuActivator.
    /// </summary>
    internal const ushort Container = ResourceBox, WardenReactor = Reactor, HSU = HsuActivator, SlimeSpitter = Spitter;
    /// <summary>
    /// PoseLinePoint and BodyState alias ShownPose and PlayerAnimLayer, so IsExtraState counts both
    /// as extra state, and Ends reads PoseLinePoint payloads with the three-varint skip.
    /// </summary>
    internal const ushort PoseLinePoint = ShownPose, BodyState = PlayerAnimLayer;

    /// <summary>The kinds kept per enemy in the extras, which go when the enemy dies.</summary>
    internal const ushort SentryState = EnemyMind, MineDeckState = EnemyLook, BulkheadTurretState = WakeUp;

    /// <summary>
    /// A kind whose every event sets the state the next one starts from rather than saying what
    /// happened, so only the last one in each frame is worth writing down.
    /// </summary>
    internal static bool IsExtraState(ushort kind) => kind
        is PlayerGun or MeleeCharge or ZoneLights or ObjectiveTimer
            or EnemyMind or EnemyLook or Thrown or TerminalState
            or WeakLock or Bulkhead or HsuActivator or Portal or GeneratorCluster or FogTurbine or Cluster or Holopath or ScanMove or Spitter or Boosters or InteractHold or PlayerPlace or ReactorText
            or WakeUp or SentryAmmo or ShownName or ShownPose or ShownModelState or ShownHeld or ShownLoop
            or PlayerAim or PlayerAnimLayer or TrackedObject or TrackedState;

    /// <summary>
    /// Whether an event of one of the kinds that carry an end state says its action has ended,
    /// read off the byte behind the leading numbers of its payload.
    /// </summary>
    internal static bool Ends(ushort kind, ReadOnlySpan<byte> payload)
    {
        // Any kind outside these eight returns false without the payload being looked at.
        if (kind is not (Foam or Thrown or ShownPose or ShownModelState or Sentry or Mine or ShownHeld or ShownLoop)) return false;

        // Skip the leading varints: three for a pose, one for the rest.
        var skip = kind == ShownPose ? 3 : 1;
        // Each varint ends at the first byte whose top bit is clear: the inner loop walks to that
        // byte, and the step after it moves past it. For a Foam payload of bytes 0x85, 0x01, 0x02,
        // at goes from 0 to 1, stops on 0x01, steps to 2, and the byte 0x02 makes Ends true.
        var at = 0;
        for (var done = 0; done < skip; done++)
        {
            while (at < payload.Length && (payload[at] & 0x80) != 0) at++;
            at++;
        }
        // A payload that ends inside or right after the skipped numbers has no byte left to test
        // and returns false; a cut-off varint leaves at beyond the length, and this check catches
        // that too.
        if (at >= payload.Length) return false;
        // Sentry and Mine end on any nonzero byte, ShownLoop on zero, ShownHeld on 4, and Foam,
        // Thrown, ShownPose and ShownModelState on 2.
        return kind switch
        {
            Sentry or Mine => payload[at] != 0,
            ShownLoop => payload[at] == 0,
            ShownHeld => payload[at] == 4,
            _ => payload[at] == 2,
        };
    }
}
