/*
 * Replays one recording from start to end and folds each logged event and each sampled pose into
 * the per-player figures and the logs the views read. Run builds the Analysis and feeds every
 * record through Take, with ClientInference and RunReport taking the same records and samples
 * beside it. It then calls Settle to close held enemy hits and Infer to merge the
 * recording-derived estimates and re-sort deltas and damage lines, and finishes the report last.
 * Figures come from host records while the host link is live, from the exact logs when the
 * timeline is exact, and otherwise from HitMatch and DamageEstimate guesses. Count is the funnel
 * for every figure; its host and guess tallies let TakeSnapshot credit only the host gain not
 * already counted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Forge;
using SNetwork;

namespace ForgeReplay;

/// <summary>
/// Everything the tables and per-player stats tabs read, worked out once in time order: the
/// game-line log, the per-player totals with the host's figures where they reached the recording
/// and the recorder's own derivation beside them, the damage, kill, wake and rescue logs, the
/// world events and the terminal screens. A payload that does not parse is skipped and counted,
/// so analysis never throws into the polling thread.
/// </summary>
internal sealed class Analysis
{
    /// <summary>
    /// How close a player has to be to a marker's place to be named beside it.
    /// </summary>
    internal const float NearMetres = 30f;

    /// <summary>
    /// The session this was analysed from, kept so the derivations can sample any instant of it.
    /// </summary>
    private WorldState _state;

    /// <summary>
    /// Kept for Source and for GoneData, which EnemyGone reads as the data of a removed enemy; with
    /// no timeline that data is 0.
    /// </summary>
    private Timeline _timeline;

    /// <summary>
    /// Decides from an enemy's data whether its kill earns a Kill marker; when null, no kill
    /// markers are added.
    /// </summary>
    private Func<ulong, bool> _notable;

    /// <summary>
    /// Two wakes of one entity within 3 s are taken as one: WokeLately skips the repeat, and Infer
    /// pairs inferred wakes with logged ones inside this window.
    /// </summary>
    private const uint WakeSameMs = 3000u;
    /// <summary>
    /// The EnemyState value compared in Take; only a change into it from another value, not a
    /// repeat of it, can add a wake.
    /// </summary>
    private const int WakingState = 15;

    /// <summary>
    /// Guesses which player hit and killed an enemy. It is created only when the timeline is not
    /// exact, either in Run or when a HostChanged record turns exactness off; the estimate helpers
    /// that call it are reached only from the block in Take that checks it is set.
    /// </summary>
    private HitMatch _match;
    /// <summary>
    /// True from a live HostSync block until a non-live one; while true, host records are taken and
    /// the local guesses stop adding to _guessed.
    /// </summary>
    private bool _hostLive;
    /// <summary>
    /// Set only around the handling of one host-sourced record, so Count tallies into _hosted and
    /// Hurt treats the hit as the host's; every case that sets it clears it again before leaving.
    /// </summary>
    private bool _fromHost;
    /// <summary>
    /// Set when the host link drops after being seen, or when a live block comes after such a drop;
    /// it is never cleared, so HostWhole stays false from then on.
    /// </summary>
    private bool _hostGap;

    /// <summary>
    /// How long a destroyed enemy waits in _pendingKills for the host's lethal hit; once dropped it
    /// is never counted.
    /// </summary>
    private const uint KillWaitMs = 2000u;

    /// <summary>
    /// Damage guesser built from DamageData; null when Run gets no damage data, which leaves
    /// EstimatedHits empty and skips every estimate call.
    /// </summary>
    private DamageEstimate _estimate;
    /// <summary>
    /// EstimateSwing held as one delegate, created on first use, and handed to every HitMatch.Watch
    /// call.
    /// </summary>
    private Action<uint, uint, int, int, float, int> _landed;

    /// <summary>
    /// Passed to DamageEstimate.Swing as a flag when the enemy's last logged EnemyState equals it.
    /// </summary>
    private const int HibernateState = 14;
    /// <summary>
    /// A blast is a placed mine's only if it went off within 1 m of that mine's place.
    /// </summary>
    private const float MineSameMetres = 1f;

    /// <summary>
    /// When a sentry last fired or an explosion last went off; a destruction within 1.5 s of it is
    /// not reported to the estimate as killed by the held hits.
    /// </summary>
    private uint _otherKillerMs;
    private bool _otherKiller;

    /// <summary>
    /// A standing player within 3 m of the revived one is named the rescuer.
    /// </summary>
    internal const float RescueMetres = 3f;
    /// <summary>
    /// A player must move at least 1.5 m from their last anchor before the second is marked busy.
    /// </summary>
    internal const float MoveMetres = 1.5f;

    /// <summary>
    /// Whether the last status check found every present player down, so each wipe is logged once,
    /// at its start.
    /// </summary>
    private bool _wiped;
    /// <summary>
    /// Set by the first KitChanged record; from then on pack uses are counted only from kit
    /// changes, and Pack and HostPack records stop counting them.
    /// </summary>
    private bool _hasKit;

    /// <summary>Whether someone's log said who revived whom at all.</summary>
    private bool _hasReviveBy;

    /// <summary>
    /// A bullet hit counts as BulletHit only within 1 s of that slot's last shot.
    /// </summary>
    private const uint ShotToHitMs = 1000u;
    /// <summary>
    /// An emptied pack slot counts as a use only within 3 s of a use seen for that slot.
    /// </summary>
    private const uint PackUseWindowMs = 3000u;
    /// <summary>
    /// How far back a door, blast or sentry shot can still be blamed for a wake.
    /// </summary>
    private const uint WakeSourceMs = 3000u;
    /// <summary>
    /// Reach of each wake source kind in metres, as SourceOf applies it: doors, then blasts, then
    /// sentries.
    /// </summary>
    private const float DoorWakeMetres = 25f;
    private const float BlastWakeMetres = 20f;
    private const float SentryWakeMetres = 35f;
    /// <summary>
    /// The columns a 100% pos or indent stands for in TerminalColumns.
    /// </summary>
    private const int TerminalWidth = 60;

    /// <summary>
    /// The one of <paramref name="slot"/>'s terminals that was open then, so the screen can be
    /// looked up at the instant shown.
    /// </summary>
    internal bool TerminalOf(int slot, uint nowMs, out ulong terminal)
    {
        // Walks back from the newest use, so the latest one by that slot at or before nowMs wins;
        // uses are appended as records arrive, in time order.
        for (int i = TerminalUses.Count - 1; i >= 0; i--)
        {
            TerminalUse use = TerminalUses[i];
            if (use.TimeMs <= nowMs && use.Slot == slot) { terminal = use.Terminal; return true; }
        }

        // With no use by that slot yet, 0 comes back with false, so callers check the result
        // before the key.
        terminal = 0;
        return false;
    }

    /// <summary>
    /// The screen that terminal held at that instant -- whatever was last typed at it, unless a
    /// print came after -- up to <paramref name="most"/> lines of what has been printed on it
    /// (into <paramref name="into"/>), and how many lines it has printed at all.
    /// </summary>
    internal int TerminalScreenAt(ulong terminal, uint nowMs, int most, List<string> into, out string typed)
    {
        typed = "";
        // Only the latest text entry for this terminal at or before nowMs decides; if it is a
        // print, typed stays empty.
        for (int i = TerminalTexts.Count - 1; i >= 0; i--)
        {
            TerminalText screen = TerminalTexts[i];
            if (screen.TimeMs <= nowMs && screen.Terminal == terminal)
            {
                if (!screen.Typed) break;
                typed = screen.Text;
                break;
            }
        }

        // count runs over every print of this terminal up to nowMs, while first stops moving at
        // the oldest of the newest most of them. Example: five prints with most = 3 leave first at
        // the third newest and count at 5.
        int count = 0, first = -1;
        for (int i = TerminalPrints.Count - 1; i >= 0; i--)
        {
            var (timeMs, line) = TerminalPrints[i];
            if (timeMs <= nowMs && line.Key == terminal && count++ < most) first = i;
        }
        // Copies forward from first, stopping at the first entry later than nowMs and skipping
        // other terminals' prints; each line is laid out by ScreenLine.
        if (into != null && first >= 0)
            for (int i = first; i < TerminalPrints.Count && TerminalPrints[i].TimeMs <= nowMs; i++)
            {
                var (_, line) = TerminalPrints[i];
                if (line.Key == terminal) into.Add(ScreenLine(line));
            }
        // The total of prints so far, which can exceed most.
        return count;
    }

    /// <summary>
    /// Whether the timeline this came from was built to be exact; the recorder's own guesses stand
    /// in only where it was not.
    /// </summary>
    internal bool Exact { get; private set; }

    /// <summary>
    /// The recording this derivation was analysed from.
    /// </summary>
    internal Timeline Source => _timeline;

    /// <summary>
    /// Timeline markers in arrival order; the third value is the acting slot and the fourth the
    /// nearest player found, each -1 when none.
    /// </summary>
    internal List<Marker> Markers { get; } = new();

    /// <summary>
    /// Chat lines; a sender value above 3 is kept as slot -1.
    /// </summary>
    internal List<ChatLine> Chat { get; } = new();

    /// <summary>
    /// Intel, subtitles and item hints, kept in time order by AddGameLine, since a subtitle can be
    /// stamped later than its record.
    /// </summary>
    internal List<GameLine> GameLines { get; } = new();

    /// <summary>
    /// Notes taken, each with three texts and a mark flag.
    /// </summary>
    internal List<NoteLine> Notes { get; } = new();

    /// <summary>
    /// The world events shown, in timeline time.
    /// </summary>
    internal List<(uint TimeMs, WorldEventLine Event)> WorldEvents { get; } = new();

    /// <summary>
    /// Each ping with its place; pinger values above 3 become -1.
    /// </summary>
    internal List<PingMark> Pings { get; } = new();

    /// <summary>
    /// Screen rows from prints, with Typed false, and typed commands, with Typed true, in arrival
    /// order; TerminalScreenAt reads back through it.
    /// </summary>
    internal List<TerminalText> TerminalTexts { get; } = new();

    /// <summary>
    /// Each time a slot opened a terminal other than the one it already had open.
    /// </summary>
    internal List<TerminalUse> TerminalUses { get; } = new();

    /// <summary>
    /// Every raw print with its time, read back by TerminalScreenAt and ScreenLine.
    /// </summary>
    internal List<(uint TimeMs, TerminalPrint Print)> TerminalPrints { get; } = new();

    /// <summary>
    /// Where each terminal was standing.
    /// </summary>
    internal Dictionary<ulong, (float X, float Y, float Z)> TerminalPlaces { get; } = new();

    /// <summary>
    /// Objective records; layer values of 3 or more are kept as -1.
    /// </summary>
    internal List<ObjectiveLine> Objectives { get; } = new();

    /// <summary>
    /// The per-slot totals the board reads after analysis.
    /// </summary>
    internal PlayerStats[] Players { get; } = { new(), new(), new(), new() };

    /// <summary>
    /// Each player's figures in the order they were counted.
    /// </summary>
    internal List<StatDelta> Deltas { get; } = new();

    /// <summary>
    /// Every point of damage in time order with where it went and whether it was estimated.
    /// </summary>
    internal List<DamageLine> Damages { get; } = new();

    /// <summary>
    /// -1 when no recorder slot is known; many checks treat this slot's own figures as exact.
    /// </summary>
    private int _recorderSlot = -1;
    /// <summary>
    /// The slot this session's recording belongs to, or -1.
    /// </summary>
    internal int RecorderSlot
    {
        get => _recorderSlot;
        init => _recorderSlot = value;
    }

    /// <summary>
    /// Each kill, oldest first.
    /// </summary>
    internal List<KillLine> Kills { get; } = new();

    /// <summary>
    /// Each wake of an enemy, with who or what caused it -- what the enemy map plots.
    /// </summary>
    internal List<WakeLine> Wakes { get; } = new();

    /// <summary>The data GUID of each spawned enemy.</summary>
    private readonly Dictionary<int, ulong> _dataOf = new();
    /// <summary>When each entity was last seen to wake.</summary>
    private readonly Dictionary<int, uint> _wokeAt = new();
    /// <summary>The wake line each entity's wake was put on.</summary>
    private readonly Dictionary<int, int> _wakeLine = new();
    /// <summary>
    /// The last EnemyState value per entity, 0 until one arrives; read to spot a change into the
    /// waking state and to flag hibernating enemies for swings.
    /// </summary>
    private readonly Dictionary<int, int> _locomotion = new();

    /// <summary>Each slot's item in hand.</summary>
    private readonly int[] _wielded = { -1, -1, -1, -1 };

    /// <summary>
    /// Host totals per slot as of the last live block, plus any host-sourced counts since;
    /// TakeSnapshot subtracts this from the next block to find the new gain.
    /// </summary>
    private readonly HostTotals[] _hosted = new HostTotals[4];
    /// <summary>
    /// What local guesses added per slot since the last block while the host was not live and the
    /// timeline not exact; each block clears it so those guesses are not counted twice.
    /// </summary>
    private readonly HostTotals[] _guessed = new HostTotals[4];
    /// <summary>
    /// Enemies whose lethal hit came from a host record, so their EnemyGone counts the kill as the
    /// host's.
    /// </summary>
    private readonly HashSet<int> _hostKilled = new();
    /// <summary>
    /// Destroyed enemies still waiting for a lethal hit while the host is live, with destroy time,
    /// data and spawn time. A later host hit settles one, FlushKills drops it after KillWaitMs, and
    /// a host drop clears them all.
    /// </summary>
    private readonly Dictionary<int, (uint TimeMs, ulong Data, uint SpawnMs)> _pendingKills = new();
    /// <summary>
    /// Scratch list, so FlushKills does not remove from the dictionary while enumerating it.
    /// </summary>
    private readonly List<int> _expired = new();

    /// <summary>
    /// Per slot, and per kind, the most ammo seen in a sample.
    /// </summary>
    internal readonly ulong[,] AmmoPeak = new ulong[4, 3];

    /// <summary>
    /// What kind of hit last landed on each enemy, so the killing blow's weapon can be named.
    /// </summary>
    private readonly Dictionary<int, int> _lastKind = new();

    /// <summary>Owners of placed sentries and mines by entity GUID.</summary>
    private readonly Dictionary<ulong, int> _sentryOwners = new();
    /// <summary>
    /// Mine owner and place by key; EstimateBlast picks the mine nearest a blast among these.
    /// </summary>
    private readonly Dictionary<ulong, (int Owner, float X, float Y, float Z)> _mineOwners = new();

    /// <summary>
    /// Loadout text per slot, from the players list and presence records; DamageEstimate.MeleeOf
    /// reads it for melee estimates.
    /// </summary>
    private readonly string[] _loadouts = { "", "", "", "" };

    /// <summary>
    /// Who closed each enemy and whether exactly, set by a lethal hit or a health sync to zero and
    /// taken up when the enemy is gone.
    /// </summary>
    private readonly Dictionary<int, (int Slot, bool Exact)> _killer = new();

    /// <summary>
    /// Health readings per enemy from its spawn and every health sync, exact or not.
    /// </summary>
    internal EnemyHealthTrack HealthTrack { get; } = new();

    /// <summary>
    /// Hits on enemies with no host reading, held until the enemy is gone and the health they
    /// could have taken is known.
    /// </summary>
    private readonly Dictionary<int, List<(uint TimeMs, int Slot, int Kind, int Wielded, float Damage)>> _readings = new();
    /// <summary>
    /// Enemies that had a health sync while guessing; their hits are no longer held and the
    /// estimate drops them.
    /// </summary>
    private readonly HashSet<int> _syncedEnemies = new();
    /// <summary>
    /// Spawn health per entity, used by OwnReadings when the state no longer holds the enemy.
    /// </summary>
    private readonly Dictionary<int, float> _fullHealth = new();
    /// <summary>
    /// Scratch per-slot hit counts filled by HitMatch.Match.
    /// </summary>
    private readonly int[] _matchCounts = new int[4];
    /// <summary>
    /// Slots whose damage taken came from PlayerHealthSync; makes HurtExact true for them.
    /// </summary>
    private readonly bool[] _healthSynced = new bool[4];
    /// <summary>
    /// Whether each slot was down at its last status, so only the step into down counts.
    /// </summary>
    private readonly bool[] _wasDown = new bool[4];
    /// <summary>
    /// Last state per record type and object key, so Changed marks only changes.
    /// </summary>
    private readonly Dictionary<(ushort Type, ulong Key), ulong> _seen = new();

    /// <summary>
    /// Whether anything happened in each second of the round.
    /// </summary>
    internal List<bool> Busy { get; } = new();

    /// <summary>
    /// Each revive with the rescuer found by position, or -1.
    /// </summary>
    internal List<RescueLine> Rescues { get; } = new();

    /// <summary>Every wipe -- every player down at once -- in time order.</summary>
    internal List<uint> Wipes { get; } = new();

    /// <summary>Where each enemy's spawn instant is known.</summary>
    private readonly Dictionary<int, uint> _spawnMs = new();

    /// <summary>Where each player last stood when found to have moved.</summary>
    private readonly (float X, float Y, float Z, bool Seen)[] _anchor = new (float, float, float, bool)[4];

    /// <summary>
    /// Joins and leaves per slot, with empty names and blank loadouts kept as null.
    /// </summary>
    internal List<PresenceLine> Presence { get; } = new();

    /// <summary>Foam projectiles launched.</summary>
    internal List<uint> FoamLaunches { get; } = new();

    /// <summary>
    /// Slots that had a Pack or HostPack record, making PacksExact true for them.
    /// </summary>
    private readonly bool[] _exactPacks = new bool[4];
    /// <summary>
    /// Last kit per slot, compared with each new KitChanged to find a pack used.
    /// </summary>
    private readonly PlayerKit[] _kits = new PlayerKit[4];
    /// <summary>
    /// Last time each slot used a pack, tool or supply; 0 stands for never, which KitChanged
    /// checks.
    /// </summary>
    private readonly uint[] _lastUseMs = new uint[4];
    /// <summary>
    /// Time of each slot's last shot; together with _shot it decides whether a hit counts as
    /// BulletHit.
    /// </summary>
    private readonly uint[] _lastShotMs = new uint[4];
    /// <summary>
    /// Slots seen giving a supply by log, so Infer does not also credit their inferred supplies
    /// once kit records exist.
    /// </summary>
    private readonly bool[] _gave = new bool[4];
    private readonly bool[] _shot = new bool[4];
    /// <summary>
    /// Slots that had a PlayerHurt record, set even when its amount was not counted.
    /// </summary>
    private readonly bool[] _hurtSeen = new bool[4];
    /// <summary>
    /// Mine keys already counted from MinePlaced, so Infer skips the same mines.
    /// </summary>
    private readonly HashSet<ulong> _minesCounted = new();
    /// <summary>
    /// The player credited with each enemy's wake, so a wake passed on from that enemy credits the
    /// same player.
    /// </summary>
    private readonly Dictionary<int, int> _wokenBy = new();
    /// <summary>
    /// Counted wakes by entity and time, so Infer does not count the same wake again.
    /// </summary>
    private readonly List<(int Entity, uint TimeMs)> _wakesPlaced = new();
    /// <summary>
    /// Recent doors, blasts and sentry shots, capped by WakeSource; SourceOf reads it from the
    /// newest.
    /// </summary>
    private readonly List<(uint TimeMs, WakeCause Cause, float X, float Y, float Z)> _wakeSources = new();
    /// <summary>
    /// Last status per door, so only a change makes a wake source.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _doorStatus = new();

    /// <summary>
    /// exact is only the starting value; a HostChanged record can change Exact later.
    /// </summary>
    internal Analysis(bool exact)
    {
        Exact = exact;
    }

    /// <summary>
    /// When set, the kill, damage, delta, wake, rescue, wipe, busy, world-event and terminal-use
    /// logs are not kept, and a HostChanged record leaves Exact as it was; the totals in Players
    /// still count.
    /// </summary>
    internal bool TotalsOnly { get; init; }

    /// <summary>
    /// True once any live host block has arrived.
    /// </summary>
    internal bool HostSeen { get; private set; }

    /// <summary>
    /// The host was seen and its link never dropped.
    /// </summary>
    internal bool HostWhole => HostSeen && !_hostGap;

    /// <summary>
    /// Exact figures are on hand either from the timeline or from an unbroken host link.
    /// </summary>
    internal bool Settled => Exact || HostWhole;

    /// <summary>
    /// Adds to one slot's running totals in the host's units: damage as rounded tenths, everything
    /// else as whole numbers, each floored at zero, so a negative gain lowers a field but never
    /// below zero. Kinds with no field here, such as Ray or Taken, change nothing. Example: 12.34
    /// bullet damage adds 123 tenths.
    /// </summary>
    private static void Tally(HostTotals[] into, int slot, StatKind kind, float amount)
    {
        ref HostTotals totals = ref into[slot & 3];
        long tenths = (long)MathF.Round(amount * 10f);
        switch (kind)
        {
            case StatKind.Bullet:
                totals.BulletTenths = (uint)Math.Max(0L, totals.BulletTenths + tenths);
                break;
            case StatKind.Melee:
                totals.MeleeTenths = (uint)Math.Max(0L, totals.MeleeTenths + tenths);
                break;
            case StatKind.Explosion:
                totals.ExplosionTenths = (uint)Math.Max(0L, totals.ExplosionTenths + tenths);
                break;
            case StatKind.Kill:
                totals.Kills = (uint)Math.Max(0L, totals.Kills + (long)amount);
                break;
            case StatKind.Landed:
                totals.Landed = (uint)Math.Max(0L, totals.Landed + (long)amount);
                break;
            case StatKind.Weak:
                totals.Weak = (uint)Math.Max(0L, totals.Weak + (long)amount);
                break;
            case StatKind.Backstab:
                totals.Backstabs = (uint)Math.Max(0L, totals.Backstabs + (long)amount);
                break;
            case StatKind.Woken:
                totals.Woken = (uint)Math.Max(0L, totals.Woken + (long)amount);
                break;
            case StatKind.Pack:
                totals.Packs = (uint)Math.Max(0L, totals.Packs + (long)amount);
                break;
            case StatKind.Supplied:
                totals.Supplied = (uint)Math.Max(0L, totals.Supplied + (long)amount);
                break;
        }
    }

    /// <summary>The per-player totals in the host's own form.</summary>
    internal void HostTotalsOf(Span<HostTotals> into)
    {
        // Uses the same tenths rounding as Tally, so these compare with host blocks; into must
        // have room for four slots.
        for (int slot = 0; slot < 4; slot++)
        {
            PlayerStats stats = Players[slot];
            into[slot] = new HostTotals
            {
                BulletTenths = (uint)MathF.Round(stats.BulletDamage * 10f),
                MeleeTenths = (uint)MathF.Round(stats.MeleeDamage * 10f),
                ExplosionTenths = (uint)MathF.Round(stats.ExplosionDamage * 10f),
                Kills = (uint)stats.Kills,
                Landed = (uint)stats.Landed,
                Weak = (uint)stats.Weak,
                Backstabs = (uint)stats.Backstabs,
                Woken = (uint)stats.Woken,
                Packs = (uint)stats.Packs,
                Supplied = (uint)stats.Supplied,
            };
        }
    }

    /// <summary>
    /// Takes in a host totals block: each listed slot's gain since the last block, less what was
    /// guessed meanwhile, is counted as the host's.
    /// </summary>
    private void TakeSnapshot(uint timeMs, int mask, HostTotals[] totals, bool extended)
    {
        _hostLive = true;
        HostSeen = true;
        for (int slot = 0; slot < 4; slot++)
        {
            // Slots not in the mask keep their previous _hosted and _guessed values.
            if ((mask >> slot & 1) == 0) continue;

            // Example: a host bullet total of 50 tenths now, 30 at the last block, and 5 guessed
            // meanwhile gives 15 tenths, counted as 1.5 damage.
            HostTotals now = totals[slot], was = _hosted[slot], guess = _guessed[slot];
            Add(StatKind.Bullet, now.BulletTenths, was.BulletTenths, guess.BulletTenths, 10f);
            Add(StatKind.Melee, now.MeleeTenths, was.MeleeTenths, guess.MeleeTenths, 10f);
            Add(StatKind.Explosion, now.ExplosionTenths, was.ExplosionTenths, guess.ExplosionTenths, 10f);
            Add(StatKind.Kill, now.Kills, was.Kills, guess.Kills, 1f);
            Add(StatKind.Landed, now.Landed, was.Landed, guess.Landed, 1f);
            Add(StatKind.Weak, now.Weak, was.Weak, guess.Weak, 1f);
            Add(StatKind.Backstab, now.Backstabs, was.Backstabs, guess.Backstabs, 1f);
            Add(StatKind.Woken, now.Woken, was.Woken, guess.Woken, 1f);
            // Pack and supply figures are read only from extended blocks.
            if (extended)
            {
                Add(StatKind.Pack, now.Packs, was.Packs, guess.Packs, 1f);
                Add(StatKind.Supplied, now.Supplied, was.Supplied, guess.Supplied, 1f);
            }
            // The block becomes the new base and the guesses restart from zero, so the next gain
            // is measured from here.
            _hosted[slot] = now;
            _guessed[slot] = default;

            void Add(StatKind kind, long current, long previous, long guessed, float scale)
            {
                // Count runs here with _fromHost clear and the host live, so the gain reaches
                // Players and Deltas without being tallied again.
                long gain = current - previous - guessed;
                if (gain != 0)
                    Count(timeMs, slot, kind, gain / scale);
            }
        }
    }

    /// <summary>Drops the kills still waiting on the host's word once it has stayed silent too long.</summary>
    private void FlushKills(uint timeMs)
    {
        // Compares unsigned differences against KillWaitMs; a kill dropped here is never counted.
        foreach (var (entity, pending) in _pendingKills)
            if (timeMs - pending.TimeMs > KillWaitMs)
                _expired.Add(entity);
        foreach (int entity in _expired)
            _pendingKills.Remove(entity);
        _expired.Clear();
    }

    /// <summary>
    /// Counts one kill to the killer, as an estimate when not exact, adds a Kill marker when the
    /// notable check passes, and logs the kill line with the item the killer held.
    /// </summary>
    private void CountKill(uint timeMs, int entity, int killer, bool exact, int kind, ulong data, uint spawnMs)
    {
        Count(timeMs, killer, StatKind.Kill, 1, !exact);
        if (_notable?.Invoke(data) ?? false)
            Markers.Add(new Marker(timeMs, MarkerKind.Kill, killer, -1));
        if (!TotalsOnly)
            Kills.Add(new KillLine(timeMs, killer, kind, data, _wielded[killer], exact, entity, spawnMs));
    }

    /// <summary>
    /// Handles one player hit on an enemy: remembers its kind for the kill line, counts landed,
    /// weak-spot and behind hits, and for a settled hit counts the damage taken; a settled lethal
    /// hit then closes the enemy's kill.
    /// </summary>
    private void Hurt(uint timeMs, int entity, int kind, int slot, bool weak, bool behind, bool settled, float taken, bool lethal)
    {
        _lastKind[entity] = kind;
        // Only kind 0 can count as a bullet hit, and only within ShotToHitMs of that slot's shot.
        if (kind == 0 && _shot[slot] && timeMs - _lastShotMs[slot] <= ShotToHitMs)
            Count(timeMs, slot, StatKind.BulletHit, 1);
        if (kind <= 1)
        {
            Count(timeMs, slot, StatKind.Landed, 1);
            if (weak) Count(timeMs, slot, StatKind.Weak, 1);
            if (behind) Count(timeMs, slot, StatKind.Backstab, 1);
        }
        // An unsettled hit counts only as landed here; its damage is held or estimated by the
        // caller.
        if (!settled) return;

        Damaged(timeMs, slot, kind, WeaponOf(slot, kind), taken, false);
        if (!lethal) return;

        // An enemy already destroyed and waiting for the host is settled by this host hit, at the
        // destroy time, exactly.
        if (_fromHost && _pendingKills.Remove(entity, out var pending))
        {
            CountKill(pending.TimeMs, entity, slot, true, kind, pending.Data, pending.SpawnMs);
            _lastKind.Remove(entity);
            return;
        }
        // Otherwise the killer waits for EnemyGone; a host-sourced one is flagged so that kill
        // counts as the host's.
        _killer[entity] = (slot, true);
        if (_fromHost) _hostKilled.Add(entity);
    }

    internal IReadOnlyList<EstimatedHit> EstimatedHits => (IReadOnlyList<EstimatedHit>?)_estimate?.Hits ?? Array.Empty<EstimatedHit>();

    /// <summary>
    /// True once any enemy health sync arrived while neither exact nor host-live.
    /// </summary>
    internal bool Synced { get; private set; }

    /// <summary>Marks the second of <paramref name="timeMs"/> as one in which something happened.</summary>
    private void Busied(uint timeMs)
    {
        if (TotalsOnly) return;
        // Example: 2500 ms marks Busy[2], padding seconds 0 and 1 with false if the list was
        // shorter.
        int second = (int)(timeMs / 1000);
        while (Busy.Count <= second) Busy.Add(false);
        Busy[second] = true;
    }

    private void Moved(uint timeMs, int slot, float x, float y, float z)
    {
        ref var anchor = ref _anchor[slot];
        float dx = x - anchor.X, dy = y - anchor.Y, dz = z - anchor.Z;
        // The first sample only sets the anchor; later ones mark the second busy only after a move
        // of MoveMetres or more, and re-anchor there. Squared distances are compared.
        if (anchor.Seen && dx * dx + dy * dy + dz * dz < MoveMetres * MoveMetres) return;
        if (anchor.Seen) Busied(timeMs);
        anchor = (x, y, z, true);
    }

    private void Count(uint timeMs, int slot, StatKind kind, float amount, bool estimated = false)
    {
        // Every figure passes here: the slot's PlayerStats through StatsClock, a delta, then the
        // tallies TakeSnapshot subtracts. Host-sourced figures go to _hosted; local ones go to
        // _guessed only while the host is not live and the timeline not exact, and supplies never
        // do.
        StatsClock.Add(Players[slot & 3], kind, amount, estimated);
        if (!TotalsOnly)
            Deltas.Add(new StatDelta(timeMs, slot & 3, kind, amount, estimated));
        if (_fromHost)
        {
            Tally(_hosted, slot, kind, amount);
            return;
        }
        if (!_hostLive && !Exact && kind != StatKind.Supplied)
            Tally(_guessed, slot, kind, amount);
    }

    /// <summary>
    /// Kinds 0 and 3 are bullet damage, 1 melee, and any other explosion.
    /// </summary>
    private static StatKind DamageKind(int kind) =>
        kind is 0 or 3 ? StatKind.Bullet : kind == 1 ? StatKind.Melee : StatKind.Explosion;

    /// <summary>
    /// Kinds 3 and 2 give -3 and -2 in place of an item; other kinds use what the slot held when
    /// the hit was handled.
    /// </summary>
    private int WeaponOf(int slot, int kind) => kind switch
    {
        3 => -3,
        2 => -2,
        _ => _wielded[slot & 3],
    };

    private void Damaged(uint timeMs, int slot, int kind, int wielded, float amount, bool estimated, bool weaponKnown = false)
    {
        // Every call here leaves weaponKnown false; only Infer's estimated lines set it.
        Count(timeMs, slot, DamageKind(kind), amount, estimated);
        if (!TotalsOnly)
            Damages.Add(new DamageLine(timeMs, slot & 3, kind, wielded, amount, estimated, weaponKnown));
    }

    /// <summary>
    /// Drains one recording through the session and the logs in time order, so every figure a tab
    /// or the board reads is computed here once, ready.
    /// </summary>
    internal static Analysis Run(Timeline timeline, bool exact, int recorderSlot = -1, Func<ulong, bool> notable = null,
        Func<ulong, Hearing?> hearing = null, DamageData damage = null, IReadOnlyList<PlayerEntry> players = null,
        CancellationToken cancel = default)
    {
        // exact decides whether a HitMatch is built; notable, damage and players are optional, and
        // each leaves its feature off when null.
        var analysis = new Analysis(exact)
        {
            _state = timeline.State,
            _timeline = timeline,
            _notable = notable,
            RecorderSlot = recorderSlot,
        };
        if (!exact) analysis._match = new HitMatch(recorderSlot);
        if (damage != null) analysis._estimate = new DamageEstimate(damage);
        // Slots outside 0 to 3 in the players list are ignored.
        if (players != null)
            foreach (PlayerEntry player in players)
                if (player.Slot is >= 0 and <= 3)
                    analysis._loadouts[player.Slot] = player.Loadout;

        // ClientInference and RunReport see the same records and samples as this analysis, each
        // through its own Take and Sample.
        var inference = new ClientInference(timeline.State, hearing);
        var report = new RunReport(timeline.State);
        // Starting at 0 lets Advance replay the whole duration once.
        timeline.Seek(0);
        timeline.Advance(timeline.DurationMs, r =>
        {
            // Cancellation is checked per record and throws out of Run.
            cancel.ThrowIfCancellationRequested();
            // A FormatException in one reader is counted and skipped; the next reader still sees
            // the record.
            try { analysis.Take(r.TimeMs, r.EventType, new PayloadReader(r.Payload), r.Payload); }
            catch (FormatException) { analysis.SkippedEvents++; }
            try { inference.Take(r.TimeMs, r.EventType, r.Payload); }
            catch (FormatException) { analysis.SkippedEvents++; }
            report.Take(r.TimeMs, r.EventType, r.Payload);
        }, r =>
        {
            // The second callback gets entity samples; entities below 4 are players, whose moves
            // feed Busy.
            inference.Sample(r.TimeMs, r.Entity, r.State);
            report.Sample(r.TimeMs, r.Entity, r.State);
            if (r.Entity < 4)
                analysis.Moved(r.TimeMs, r.Entity, r.X, r.Y, r.Z);
        });

        // Held hits are closed and inference finished before Infer folds its results in; the
        // report runs last, as it is handed the finished analysis.
        analysis.Settle(timeline.DurationMs);
        inference.Finish();
        analysis.Infer(inference);
        try
        {
            report.Finish(analysis, inference, timeline.DurationMs);
            analysis.Report = report;
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or ArgumentException
            or IndexOutOfRangeException or KeyNotFoundException)
        {
            // A report failure is kept as its message, so the analysis is still returned.
            analysis.ReportFailure = e.Message;
        }
        return analysis;
    }

    /// <summary>Records skipped because their payload did not parse.</summary>
    internal int SkippedEvents { get; private set; }

    /// <summary>The deep-dive report of the round.</summary>
    internal RunReport Report { get; private set; }

    /// <summary>
    /// Why the deep-dive report failed, shown where it would have been rather than lost with it.
    /// </summary>
    internal string ReportFailure { get; private set; }

    /// <summary>
    /// What the recording itself showed of each player. Null until analysis runs.
    /// </summary>
    internal ClientInference Inferred { get; private set; }

    /// <summary>
    /// Pack counts are exact once any kit record exists, for the recorder's slot, and for a slot
    /// that had a pack record.
    /// </summary>
    internal bool PacksExact(int slot) => _hasKit || (slot & 3) == RecorderSlot || _exactPacks[slot & 3];

    /// <summary>
    /// Damage taken is exact for the recorder, for a slot with PlayerHurt records in an exact
    /// timeline, and for a slot with player health syncs.
    /// </summary>
    internal bool HurtExact(int slot) => (slot & 3) == RecorderSlot || (Exact && _hurtSeen[slot & 3]) || _healthSynced[slot & 3];

    /// <summary>
    /// Damage dealt is known when settled, synced, the recorder's, or when a damage estimate
    /// exists.
    /// </summary>
    internal bool DamageKnown(int slot) => Settled || Synced || (slot & 3) == RecorderSlot || _estimate != null;

    /// <summary>
    /// Kills are known on the same terms, with a HitMatch in place of the damage estimate.
    /// </summary>
    internal bool KillsKnown(int slot) => Settled || Synced || (slot & 3) == RecorderSlot || _match != null;

    internal bool HitsKnown(int slot) => Settled || (slot & 3) == RecorderSlot;

    /// <summary>
    /// Whether a figure of <paramref name="kind"/> for <paramref name="slot"/> can be estimated
    /// from what the recording showed.
    /// </summary>
    internal bool Estimable(StatKind kind, int slot)
    {
        // Nothing is estimable before Infer runs. For rescues, wakes and mines a figure counts as
        // estimable if an exact log of that kind exists, inference found none, or at least one
        // inferred item names a player.
        if (Inferred == null) return false;
        return kind switch
        {
            StatKind.TakenShare => Inferred.HealthSeen(slot),
            StatKind.Rescue => _hasReviveBy || Inferred.Revives.Count == 0 || Inferred.Revives.Exists(r => r.Reviver >= 0),
            StatKind.Woken => _wakesPlaced.Count > 0 || Inferred.Wakes.Count == 0 || Inferred.Wakes.Exists(w => w.NoiseSlot >= 0),
            StatKind.Mine => _minesCounted.Count > 0 || Inferred.Mines.Count == 0 || Inferred.Mines.Exists(m => m.Owner >= 0),
            _ => true,
        };
    }

    /// <summary>
    /// Merges what the recording's own samples showed of each slot into the totals as estimates,
    /// leaving out whatever a log already counted exactly, then puts the deltas and damage lines
    /// back into time order.
    /// </summary>
    private void Infer(ClientInference inferred)
    {
        Inferred = inferred;
        var counted = new List<StatDelta>();
        // Inferred damage taken always counts as an estimated TakenShare.
        foreach (InferredHurt hurt in inferred.Hurts)
            counted.Add(new StatDelta(hurt.TimeMs, hurt.Slot, StatKind.TakenShare, hurt.Fraction, true));
        // Once any revive-by record was seen, inferred rescues are skipped entirely.
        if (!_hasReviveBy)
            foreach (InferredRevive revive in inferred.Revives)
                if (revive.Reviver >= 0)
                    counted.Add(new StatDelta(revive.TimeMs, revive.Reviver, StatKind.Rescue, 1f, true));
        // A use counts only for slots whose packs are not exact; a supply to someone else counts
        // unless kit records exist and the user is the recorder or already gave by log.
        foreach (InferredPack pack in inferred.Packs)
        {
            if (!PacksExact(pack.User))
                counted.Add(new StatDelta(pack.TimeMs, pack.User, StatKind.Pack, 1f, true));
            if (pack.User != pack.Receiver
                && (!_hasKit || (pack.User != RecorderSlot && !_gave[pack.User])))
                counted.Add(new StatDelta(pack.TimeMs, pack.Receiver, StatKind.Supplied, 1f, true));
        }
        // First pass: the first wake line of that entity with no waker and no cause, within
        // WakeSameMs of an inferred noise wake, takes that player as its waker with cause Noise.
        foreach (InferredWake wake in inferred.Wakes)
            if (wake.NoiseSlot >= 0)
                for (int i = 0; i < Wakes.Count; i++)
                    if (Wakes[i].Entity == wake.Entity && Wakes[i].Waker < 0 && Wakes[i].Cause == WakeCause.Unknown
                        && Math.Abs((long)Wakes[i].TimeMs - wake.TimeMs) <= WakeSameMs)
                    { Wakes[i] = Wakes[i] with { Waker = wake.NoiseSlot, Cause = WakeCause.Noise }; break; }
        // Second pass: each inferred noise wake with no counted wake of that entity within
        // WakeSameMs adds an estimated Woken.
        foreach (InferredWake wake in inferred.Wakes)
            if (wake.NoiseSlot >= 0 && !_wakesPlaced.Exists(e => e.Entity == wake.Entity
                && Math.Abs((long)e.TimeMs - wake.TimeMs) <= WakeSameMs))
                counted.Add(new StatDelta(wake.TimeMs, wake.NoiseSlot, StatKind.Woken, 1f, true));
        // Inferred mines with an owner count unless a MinePlaced record already counted that key.
        foreach (InferredMine mine in inferred.Mines)
            if (mine.Owner >= 0 && !_minesCounted.Contains(mine.Key))
                counted.Add(new StatDelta(mine.TimeMs, mine.Owner, StatKind.Mine, 1f, true));
        // A dodge is estimated when its target was not recorded, or when the timeline is not exact
        // and it is not the recorder's.
        foreach (InferredDodge dodge in inferred.Dodges)
            counted.Add(new StatDelta(dodge.TimeMs, dodge.Slot, StatKind.Dodge, 1f,
                !dodge.TargetRecorded || (!Exact && dodge.Slot != RecorderSlot)));
        // Each estimated hit adds a delta and a damage line, both estimated and with a known
        // weapon.
        foreach (EstimatedHit hit in EstimatedHits)
        {
            counted.Add(new StatDelta(hit.TimeMs, hit.Slot, DamageKind(hit.Kind), hit.Damage, true));
            Damages.Add(new DamageLine(hit.TimeMs, hit.Slot, hit.Kind, hit.Wielded, hit.Damage, true, true));
        }
        // Only the new deltas are added to Players here; the logged ones were added in Count.
        foreach (StatDelta delta in counted)
            StatsClock.Add(Players[delta.Slot & 3], delta.Kind, delta.Amount, delta.Estimated);
        // OrderBy is stable, so at equal times logged deltas stay ahead of inferred ones.
        List<StatDelta> deltas = Deltas.Concat(counted).OrderBy(d => d.TimeMs).ToList();
        Deltas.Clear();
        Deltas.AddRange(deltas);
        // Estimated damage lines were appended at the end, so the whole list is re-sorted by time.
        List<DamageLine> damages = Damages.OrderBy(d => d.TimeMs).ToList();
        Damages.Clear();
        Damages.AddRange(damages);
    }

    /// <summary>
    /// Takes one recorded event into the figures.
    /// </summary>
    public void Take(uint timeMs, ushort type, PayloadReader read, byte[] payload = null)
    {
        // The estimate side runs first, only while guessing, on fresh readers over the raw
        // payload, so the switch below still reads the record from its start.
        if (_match != null && _state != null && payload != null)
        {
            // Watch runs on every record, so swings HitMatch is holding can land through
            // EstimateSwing.
            _match.Watch(timeMs, _state, _landed ??= EstimateSwing);
            // Shot returns the enemy matched to the shot; EstimateShot does nothing for a negative
            // one.
            if (type == (ushort)LogRecord.Shot)
                EstimateShot(timeMs, _match.Shot(timeMs, new PayloadReader(payload), _state), payload);
            else if (type is (ushort)LogRecord.MeleeCharge or (ushort)LogRecord.Melee)
            {
                // The first value is the slot; for MeleeCharge the next is 1 when charged, and for
                // Melee it is passed to Swung as it stands.
                var read2 = new PayloadReader(payload);
                int firer = (int)read2.U() & 3;
                if (type == (ushort)LogRecord.MeleeCharge)
                    _match.Charge(timeMs, firer, read2.U() == 1);
                else
                    _match.Swung(timeMs, firer, (int)read2.U(), _estimate?.MeleeOf(_loadouts[firer]));
            }
            else if (type == (ushort)LogRecord.Boosters)
                _estimate?.Boosters(new PayloadReader(payload));
            else if (type == (ushort)LogRecord.MeleeHit)
                EstimateStruck(timeMs, new PayloadReader(payload));
            else if (type is (ushort)LogRecord.SentryPlaced or (ushort)LogRecord.MinePlaced)
                Placed(type, new PayloadReader(payload));
            else if (type == (ushort)LogRecord.SentryFired)
                EstimateSentry(timeMs, new PayloadReader(payload));
            else if (type == (ushort)LogRecord.Explosion)
                EstimateBlast(timeMs, new PayloadReader(payload));
        }

        // Pending kills are aged on every record, not only on kill records.
        if (_pendingKills.Count > 0)
            FlushKills(timeMs);
        switch (type)
        {
            case (ushort)LogRecord.Shot:
            {
                // Reads past one value and the from and to positions to reach the hit flag and
                // target; only a hit on target value 2 counts as RayHit.
                int shooter = (int)read.U() & 3;
                read.U();
                read.Pos();
                read.Pos();
                Count(timeMs, shooter, StatKind.Ray, 1);
                Busied(timeMs);
                _shot[shooter] = true;
                _lastShotMs[shooter] = timeMs;
                bool hit = read.U() == 1;
                ulong target = read.U();
                if (hit && target == 2)
                    Count(timeMs, shooter, StatKind.RayHit, 1);
                break;
            }
            case (ushort)LogRecord.EnemyHurt:
            {
                EnemyHurtEvent hurt = EnemyHurtEvent.Read(read);
                int entity = hurt.Entity;
                int kind = hurt.Kind;
                float damage = hurt.Damage;
                ulong attacker = hurt.Attacker;
                bool settled = hurt.Settled;
                bool lethal = hurt.Lethal;
                bool behind = hurt.Behind;
                int limb = hurt.LimbType;
                float taken = hurt.Taken;
                Busied(timeMs);
                // An attacker above 3 is not a player slot; the hit only marks the second busy.
                if (attacker > 3) break;

                int wielder = (int)attacker;
                // While the host is live only settled hits are taken here; unsettled ones are left
                // to host records.
                if (settled || !_hostLive)
                {
                    Hurt(timeMs, entity, kind, wielder, hurt.Weak, behind, settled, taken, lethal);
                    // An unsettled hit goes to the guessers and, unless the enemy's health was
                    // synced, is held with its weapon until the enemy is gone.
                    if (!settled)
                    {
                        _match?.Hit(timeMs, entity, wielder, kind);
                        _estimate?.Own(kind, limb);
                        if (!_syncedEnemies.Contains(entity))
                        {
                            if (!_readings.TryGetValue(entity, out var pending))
                                _readings[entity] = pending = new();
                            pending.Add((timeMs, wielder, kind, WeaponOf(wielder, kind), damage));
                        }
                    }
                }
                break;
            }
            case (ushort)LogRecord.EnemySpawned:
            {
                int entity = (int)read.U();
                _dataOf[entity] = read.U();
                read.U(); // map entity id
                read.Pos();
                _spawnMs[entity] = timeMs;
                HealthTrack.Spawned(entity, timeMs);
                // Spawn health arrives in tenths.
                _fullHealth[entity] = read.U() / 10f;
                break;
            }
            case (ushort)LogRecord.EnemyGone:
            {
                int entity = (int)read.U();
                bool destroyed = read.U() == 1;
                // The data value for the kill line comes from the timeline, or 0 with none.
                ulong gone = _timeline?.GoneData ?? 0;
                // Held hits are settled first, while the enemy's health is still on hand.
                OwnReadings(timeMs, entity, destroyed);
                bool closed = _killer.Remove(entity, out var killer);
                uint spawned = _spawnMs.GetValueOrDefault(entity);
                // With the host live, a destruction with no known killer waits for the host's
                // lethal hit instead of counting now.
                if (destroyed && !closed && _hostLive)
                {
                    // the host's kill report may follow in the same tick or arrive later -- wait for it
                    _pendingKills[entity] = (timeMs, gone, spawned);
                    closed = false;
                }
                else if (closed && _hostKilled.Remove(entity))
                { _fromHost = true; }

                // Without a host, HitMatch picks the killer: exact only if one player matched and
                // the kind was 0 or 1.
                if (destroyed && !closed && !_hostLive && _match != null)
                {
                    int matched = _match.Match(timeMs, entity, _matchCounts, out int sole, out int soleKind);
                    if (matched > 0)
                    { killer = (sole, matched == 1 && soleKind <= 1); closed = true; _lastKind[entity] = soleKind; }
                }

                // A removal that was not a destruction counts no kill, and any held killer for it
                // is dropped.
                if (destroyed && closed)
                    CountKill(timeMs, entity, killer.Slot, killer.Exact,
                        _lastKind.GetValueOrDefault(entity), gone, spawned);
                // Every per-entity map is cleared, so nothing of this enemy carries to a later one
                // with the same id.
                _fromHost = false;
                _match?.Forget(entity);
                _lastKind.Remove(entity);
                _wokenBy.Remove(entity);
                _syncedEnemies.Remove(entity);
                _fullHealth.Remove(entity);
                _dataOf.Remove(entity);
                _spawnMs.Remove(entity);
                _wokeAt.Remove(entity);
                _wakeLine.Remove(entity);
                _locomotion.Remove(entity);
                break;
            }
            case (ushort)LogRecord.PlayerHurt:
            {
                int slot = (int)read.U() & 3;
                read.U();
                // Marked even when the amount is skipped, which keeps PlayerHealthSync from
                // counting this slot in an exact timeline.
                _hurtSeen[slot] = true;
                Busied(timeMs);
                // Only the recorder's own hurts count unless the timeline is exact.
                if (!Exact && slot != RecorderSlot) break;

                Count(timeMs, slot, StatKind.Taken, read.U() / 10f);
                break;
            }
            case (ushort)LogRecord.PlayerStatus:
            {
                int slot = (int)read.U() & 3;
                read.U();
                // Reads the item in hand, raises each of three ammo peaks, and counts a down only
                // on the step from up to down.
                _wielded[slot] = (int)read.U();
                read.U();
                for (int k = 0; k < 3; k++)
                    AmmoPeak[slot, k] = Math.Max(AmmoPeak[slot, k], read.U());
                bool down = read.U() == 1;
                if (down && !_wasDown[slot]) { Count(timeMs, slot, StatKind.Down, 1); Markers.Add(new Marker(timeMs, MarkerKind.Down, slot, -1)); }
                _wasDown[slot] = down;
                // Every status record re-checks for a wipe.
                Wiped(timeMs);
                break;
            }
            case (ushort)LogRecord.ExpeditionerRevived:
            {
                int revived = (int)read.U() & 3;
                // The revived slot gets a Revive count and marker; Rescued then looks for a
                // rescuer by position.
                Count(timeMs, revived, StatKind.Revive, 1);
                Markers.Add(new Marker(timeMs, MarkerKind.Revive, revived, -1));
                Rescued(timeMs, revived);
                break;
            }
            case (ushort)LogRecord.ExpeditionerRevivedBy:
            {
                int revived = (int)read.U();
                int reviver = (int)read.U();
                // Set even when the record is skipped, which makes Infer drop every inferred
                // rescue.
                _hasReviveBy = true;
                if (reviver > 3 || reviver == revived) break;
                Count(timeMs, reviver, StatKind.Rescue, 1);
                break;
            }
            case (ushort)LogRecord.Pack:
            {
                int user = (int)read.U() & 3;
                // Always marks the slot exact and stamps the use time; the use itself counts only
                // before any kit record.
                _exactPacks[user] = true;
                _lastUseMs[user] = timeMs;
                if (_hasKit) break; // an exact signal already stands
                Count(timeMs, user, StatKind.Pack, 1);
                break;
            }
            case (ushort)LogRecord.KitChanged:
            {
                int who = (int)read.U() & 3;
                var now = PlayerKit.Read(read);
                var before = _kits[who];
                _hasKit = true;
                _kits[who] = now;
                // Example: the same pack item going from 2 to 1 counts one use; the slot going
                // from 1 to empty counts only if a use was seen within PackUseWindowMs. An unknown
                // previous kit never counts.
                bool used = before.Known && before.PackItem != 0 && before.PackCount > 0 &&
                    (now.PackItem == before.PackItem ? now.PackCount < before.PackCount
                    // the slot cleared: the pack was the use, just after a use was seen
                    : now.PackItem == 0 && _lastUseMs[who] != 0 && timeMs - _lastUseMs[who] <= PackUseWindowMs);
                if (used) Count(timeMs, who, StatKind.Pack, 1);
                break;
            }
            case (ushort)LogRecord.Interact:
            {
                int user = (int)read.U() & 3;
                Busied(timeMs);
                ulong action = read.U();
                // Using a foam or tank tool stamps the use time, which lets a pack slot that
                // empties soon after count as a use.
                if (action is (ulong)UsableAction.FoamActivate or (ulong)UsableAction.BuildWithTank)
                    _lastUseMs[user] = timeMs;
                break;
            }
            case (ushort)LogRecord.Supply:
            {
                int giver = (int)read.U();
                int receiver = (int)read.U();
                // Values above 3 are not player slots; a supply to oneself marks the giver but
                // counts nothing.
                if (giver > 3 || receiver > 3) break;
                _gave[giver] = true;
                _lastUseMs[giver] = timeMs;
                if (giver == receiver) break;
                Count(timeMs, receiver, StatKind.Supplied, 1);
                break;
            }
            case (ushort)LogRecord.MinePlaced:
            {
                ulong mineGuid = read.U();
                ulong removed = read.U();
                ulong owner = read.U();
                // The owner field holds the owner slot plus one. Removals and values outside 1 to
                // 4 are skipped, and each mine GUID counts once.
                if (removed != 0 || owner is < 1 or > 4) break;
                if (_minesCounted.Add(mineGuid))
                    Count(timeMs, (int)owner - 1, StatKind.Mine, 1);
                break;
            }
            case (ushort)LogRecord.Wake:
            {
                int entity = (int)read.U();
                bool propagated = read.U() == 1;
                read.U(); read.U();
                // Propagator and player arrive plus one, so 0 becomes -1 for none.
                int propagator = (int)read.U() - 1;
                int detection = (int)read.U();
                bool heard = read.U() == 1;
                int player = (int)read.U() - 1;
                int action = (int)read.U();
                // Counted only in an exact timeline; otherwise the wake is logged but not
                // credited.
                Waked(timeMs, entity, propagated, propagator, detection, heard, player, action, Exact);
                break;
            }
            case (ushort)LogRecord.EnemyState:
            {
                int entity = (int)read.U();
                int state = (int)read.U();
                int before = _locomotion.TryGetValue(entity, out var was) ? was : 0;
                _locomotion[entity] = state;
                // A local state wake is used only while neither exact nor host-live, on a change
                // into the waking state, and not within WakeSameMs of another wake of the same
                // enemy.
                if (Exact || _hostLive || state != WakingState || before == WakingState || WokeLately(entity, timeMs)) break;
                Woke(timeMs, entity, -1, WakeCause.Unknown, 0, -1);
                break;
            }
            case (ushort)LogRecord.SentryFired:
            {
                // Also stamps _otherKillerMs, so a destruction soon after is not reported to the
                // estimate as killed by held hits.
                _otherKiller = true;
                _otherKillerMs = timeMs;
                read.U();
                var (sentryX, sentryY, sentryZ) = read.Pos();
                WakeSource(timeMs, WakeCause.Sentry, sentryX, sentryY, sentryZ);
                break;
            }
            case (ushort)LogRecord.Explosion:
            {
                _otherKiller = true;
                _otherKillerMs = timeMs;
                read.U();
                var (blastX, blastY, blastZ) = read.Pos();
                WakeSource(timeMs, WakeCause.Explosion, blastX, blastY, blastZ);
                break;
            }
            case (ushort)LogRecord.Projectile:
            {
                // Only a first value of 1 is a foam launch.
                if (read.U() == 1) FoamLaunches.Add(timeMs);
                break;
            }
            case (ushort)LogRecord.PresenceChanged:
            {
                int slot = (int)read.U();
                // Slot values above 3 are ignored entirely.
                if (slot > 3) break;

                bool present = read.U() == 1;
                string name = read.Text(), loadout = read.Text();
                Presence.Add(new PresenceLine(timeMs, slot, present,
                    string.IsNullOrEmpty(name) ? null : name,
                    string.IsNullOrWhiteSpace(loadout) ? null : loadout));
                // A join with a loadout replaces that slot's loadout for melee estimates from then
                // on.
                if (present && !string.IsNullOrEmpty(loadout)) _loadouts[slot] = loadout;
                break;
            }
            case (ushort)LogRecord.Door:
            {
                // The door side reads its own reader over the raw payload, so read is left at the
                // start for Changed.
                if (payload != null)
                {
                    var pread = new PayloadReader(payload);
                    ulong door = pread.U(), status = pread.U();
                    pread.U();
                    var (X, Y, Z) = pread.Pos();
                    // A door or scan becomes a wake source only when this door's status changes,
                    // its first sighting included.
                    bool change = !_doorStatus.TryGetValue(door, out ulong before) || before != status;
                    _doorStatus[door] = status;
                    if (change && status is (ulong)VitalInteraction.Door or (ulong)VitalInteraction.Scan)
                        WakeSource(timeMs, WakeCause.Door, X, Y, Z);
                }

                Changed(timeMs, type, read, MarkerKind.Door, _seen);
                break;
            }
            case (ushort)LogRecord.Puzzle:
                Changed(timeMs, type, read, MarkerKind.Alarm, _seen);
                break;
            case (ushort)LogRecord.Scan:
                Changed(timeMs, type, read, MarkerKind.Scan, _seen);
                break;
            case (ushort)LogRecord.Reactor:
                Changed(timeMs, type, read, MarkerKind.Reactor, _seen);
                break;
            case (ushort)LogRecord.AssaultStarted:
                // Only a first value of 1 adds a Wave marker.
                if (read.U() == 1) Markers.Add(new Marker(timeMs, MarkerKind.Wave, -1, -1));
                break;
            case (ushort)LogRecord.TerminalOpened:
            {
                ulong key = read.U();
                var (X, Y, Z) = read.Pos();
                // The marker names the present player nearest the terminal.
                Markers.Add(new Marker(timeMs, MarkerKind.Terminal, -1, NearestPlayer(X, Y, Z)));
                TerminalPlaces[key] = (X, Y, Z);
                break;
            }
            case (ushort)LogRecord.CheckpointPassed:
                Markers.Add(new Marker(timeMs, MarkerKind.Checkpoint, -1, -1));
                break;
            case (ushort)LogRecord.HostChanged:
            {
                // From here the figures follow the new exactness; a guesser is created the first
                // time it turns off.
                read.U();
                if (TotalsOnly) break;
                Exact = read.U() == 1;
                if (!Exact && _match == null) _match = new(RecorderSlot);
                break;
            }
            case (ushort)LogRecord.Objective:
            {
                ulong layer = read.U();
                Objectives.Add(new ObjectiveLine(timeMs, layer >= 3 ? -1 : (int)layer, read.U()));
                break;
            }
            case (ushort)LogRecord.IntelReceived:
            {
                // Markup tags are stripped; empty text adds no line.
                string full = Untagged(ReplayExtras.Intel(payload).Text);
                if (full.Length > 0)
                    AddGameLine(new GameLine(timeMs, full));
                break;
            }
            case (ushort)LogRecord.WorldEventShown:
            {
                if (TotalsOnly) break;
                WorldEventLine display = ReplayExtras.WorldEvent(payload);
                // Only accepted events with some text are shown. The subtitle becomes a game line
                // at its delay. Example: DelayS 2.4 stamps it 2400 ms after the record.
                display = display with { Intel = Untagged(display.Intel), SubHeader = Untagged(display.SubHeader),
                    SubText = Untagged(display.SubText), Subtitle = Untagged(display.Subtitle) };
                if (display.Accepted && display.Intel.Length + display.SubHeader.Length + display.SubText.Length + display.Subtitle.Length > 0)
                {
                    WorldEvents.Add((timeMs, display));
                    Markers.Add(new Marker(timeMs, MarkerKind.WorldEvent, -1, -1));
                    if (display.Subtitle.Length > 0)
                        AddGameLine(new GameLine(timeMs + (uint)MathF.Round(display.DelayS * 1000f), display.Subtitle));
                }
                break;
            }
            case (ushort)LogRecord.ItemHint:
            {
                if (read.U() == 1) break; // muted refresh

                string hint = Untagged(read.Text());
                if (hint.Length > 0)
                    AddGameLine(new GameLine(timeMs, hint));
                break;
            }
            case (ushort)LogRecord.PingPlaced:
            {
                ulong pinger = read.U();
                var (px, py, pz) = read.Pos();
                Pings.Add(new PingMark(timeMs, pinger > 3 ? -1 : (int)pinger, px, py, pz));
                // The ping's marker carries the same slot, -1 for values above 3.
                Markers.Add(new Marker(timeMs, MarkerKind.Ping, pinger > 3 ? -1 : (int)pinger, -1));
                break;
            }
            case (ushort)LogRecord.ChatSent:
            {
                ulong sender = read.U();
                ChatLine chat = new(timeMs, sender > 3 ? -1 : (int)sender, read.Text());
                Chat.Add(chat);
                Markers.Add(new Marker(timeMs, MarkerKind.Chat, chat.Slot, -1));
                break;
            }
            case (ushort)LogRecord.NoteTaken:
            {
                // Three texts then a flag; a non-zero flag adds a Note marker.
                NoteLine note = new(timeMs, read.Text(), read.Text(), read.Text(), read.U() != 0);
                Notes.Add(note);
                if (note.Mark) Markers.Add(new Marker(timeMs, MarkerKind.Note, -1, -1));
                break;
            }
            case (ushort)LogRecord.TerminalPrinted:
            {
                TerminalPrint printed = ReplayExtras.Printed(payload);
                TerminalPrints.Add((timeMs, printed));
                // A prefixed print becomes rows whose first carries the column tag and the rest an
                // empty tag; any other print is laid out into columns and split into rows with no
                // tag.
                if (Prefixed(printed, out string tag, out string text))
                {
                    string[] screenRows = text.Split('\n');
                    for (int screenRow = 0; screenRow < screenRows.Length; screenRow++)
                        TerminalTexts.Add(new(timeMs, printed.Key, screenRows[screenRow].TrimEnd(), false,
                            screenRow == 0 ? tag : ""));
                }
                else
                {
                    foreach (string screenLine in TerminalColumns(printed.Text).Split('\n'))
                        TerminalTexts.Add(new(timeMs, printed.Key, screenLine.TrimEnd(), false, null));
                }

                break;
            }
            case (ushort)LogRecord.TerminalTyped:
            {
                var (tkey, committed) = ReplayExtras.Typed(payload);
                // A typed command is one row with its tags stripped, and hides the prints before
                // it in TerminalScreenAt.
                TerminalTexts.Add(new(timeMs, tkey, Untagged(committed), true, null));
                break;
            }
            case (ushort)LogRecord.TerminalUsed:
            {
                ulong terminal = read.U();
                read.U();
                // The slot arrives plus one; the terminal's place is recorded even when no player
                // slot came with it.
                int slot = (int)read.U() - 1;
                var (x, y, z) = read.Pos();
                TerminalPlaces[terminal] = (x, y, z);
                if (slot is < 0 or > 3 || TotalsOnly) break;

                // re-presses of the terminal already open log nothing new
                if (TerminalOf(slot, timeMs, out ulong open) && open == terminal) break;
                TerminalUses.Add(new(timeMs, slot, terminal));
                break;
            }
            case (ushort)LogRecord.EnemyHealthSync:
            {
                int entity = (int)read.U();
                // Health before and after arrive in tenths; every sync feeds HealthTrack.
                float before = read.U() / 10f;
                float after = read.U() / 10f;
                HealthTrack.Add(entity, timeMs, after);
                // With exact or host data on hand, the sync is kept only as health.
                if (Exact || _hostLive) break;

                // The enemy's health is now known, so its held readings and estimate are dropped
                // and the health lost is shared out by matched hits.
                Synced = true;
                _syncedEnemies.Add(entity);
                _readings.Remove(entity);
                _estimate?.Forget(entity);
                float lost = before - after;
                if (lost <= 0f || _match == null) break;

                int matched = _match.Match(timeMs, entity, _matchCounts, out int sole, out int soleKind);
                if (matched == 0) break;

                // Example: matched counts of 3 and 1 with 40 lost give 30 and 10; the split is
                // estimated when more than one player matched.
                int total = 0;
                foreach (int n in _matchCounts) total += n;
                for (int s = 0; s < 4; s++)
                    if (_matchCounts[s] > 0)
                        Damaged(timeMs, s, _match.KindOf[s], WeaponOf(s, _match.KindOf[s]), lost * _matchCounts[s] / total, matched > 1);
                _lastKind[entity] = soleKind;
                // Health crossing to zero makes the sole match the held killer, exact only if it
                // was alone.
                if (after <= 0f && before > 0f)
                    _killer[entity] = (sole, matched == 1);
                break;
            }
            case (ushort)LogRecord.PlayerHealthSync:
            {
                int slot = (int)read.U() & 3;
                float before = read.U() / 10f;
                float after = read.U() / 10f;
                // Skips slots whose damage taken already comes from PlayerHurt, and counts only
                // losses.
                if (slot == RecorderSlot || (Exact && _hurtSeen[slot])) break;

                // Marked even when health rose, which makes HurtExact true for the slot.
                _healthSynced[slot] = true;
                if (before > after)
                    Count(timeMs, slot, StatKind.Taken, before - after);
                break;
            }
            case (ushort)LogRecord.HostWake:
            {
                int entity = (int)read.U();
                bool propagated = read.U() == 1;
                int detection = (int)read.U();
                bool heard = read.U() == 1;
                int player = (int)read.U() - 1;
                int action = (int)read.U();
                int propagator = (int)read.U() - 1;
                // The fields come in a different order from Wake; the age is capped at the record
                // time, so the dated-back time never goes below zero.
                ulong ageMs = Math.Min(read.U(), (ulong)timeMs);
                if (!_hostLive) break;

                _fromHost = true;
                // Dated back by its age and always counted as the host's; a detection of 7 is
                // passed as 255, which matches none of the values Waked checks.
                Waked(timeMs - (uint)ageMs, entity, propagated, propagator, detection == 7 ? 255 : detection,
                    heard, player, action, true);
                _fromHost = false;
                break;
            }
            case (ushort)LogRecord.HostHit:
            {
                int entity = (int)read.U();
                int kind = (int)read.U();
                int slot = (int)read.U() & 3;
                float taken = read.U() / 10f;
                bool weak = read.U() == 1;
                ulong flags = read.U();
                read.U();
                read.U();
                // Flag bit 1 marks a lethal hit and bit 2 a hit from behind; the kind keeps its
                // low two bits.
                ulong ageMs = Math.Min(read.U(), (ulong)timeMs);
                if (!_hostLive) break;

                Busied(timeMs);
                _fromHost = true;
                Hurt(timeMs - (uint)ageMs, entity, kind & 3, slot, weak, (flags & 2) != 0, true, taken, (flags & 1) != 0);
                _fromHost = false;
                break;
            }
            case (ushort)LogRecord.HostSync:
            {
                HostTotals[] totals = HostLink.ReadLink(read, out bool live, out int mask, out bool extended);
                if (live)
                {
                    // A live block after a drop marks a gap, so HostWhole turns false.
                    _hostGap |= HostSeen && !_hostLive;
                    TakeSnapshot(timeMs, mask, totals, extended);
                    break;
                }
                // A non-live block while live ends host trust: the gap is set and pending kills
                // are dropped uncounted.
                if (!_hostLive) break;

                _hostLive = false;
                _hostGap = true;
                _pendingKills.Clear();
                break;
            }
            case (ushort)LogRecord.HostSupplied:
            {
                int user = (int)read.U();
                int receiver = (int)read.U();
                int kind = (int)read.U();
                ulong ageMs = Math.Min(read.U(), (ulong)timeMs);
                // Skipped when the host is not live or any value is out of range; dated back by
                // its age.
                if (!_hostLive || user > 3 || receiver > 3 || kind > 2) break;

                uint usedMs = timeMs - (uint)ageMs;
                _gave[user] = true;
                _lastUseMs[user] = usedMs;
                if (user == receiver) break;

                _fromHost = true;
                Count(usedMs, receiver, StatKind.Supplied, 1);
                _fromHost = false;
                break;
            }
            case (ushort)LogRecord.HostPack:
            {
                int user = (int)read.U() & 3;
                ulong ageMs = Math.Min(read.U(), (ulong)timeMs);
                // Same as Pack, dated back by its age and counted as the host's only before any
                // kit record.
                if (!_hostLive) break;

                uint usedMs = timeMs - (uint)ageMs;
                _exactPacks[user] = true;
                _lastUseMs[user] = usedMs;
                if (_hasKit) break;

                _fromHost = true;
                Count(usedMs, user, StatKind.Pack, 1);
                _fromHost = false;
                break;
            }
            case (ushort)LogRecord.HostShot:
            {
                int shooter = (int)read.U() & 3;
                bool hit = read.U() == 1;
                ulong ageMs = Math.Min(read.U(), (ulong)timeMs);
                // Only a live host's shot counts; it also arms BulletHit for hits from that slot
                // within ShotToHitMs.
                if (!_hostLive) break;

                uint shotMs = timeMs - (uint)ageMs;
                _shot[shooter] = true;
                _lastShotMs[shooter] = shotMs;
                _fromHost = true;
                Count(shotMs, shooter, StatKind.Ray, 1);
                if (hit) Count(shotMs, shooter, StatKind.RayHit, 1);
                _fromHost = false;
                break;
            }
            case (ushort)LogRecord.EnemyWoke:
            {
                int entity = (int)read.U();
                read.U();
                read.U();
                read.U();
                // Reads past three values to the passed flag; the wake is logged only while
                // guessing and not within WakeSameMs of another.
                bool passed = read.U() == 1;
                if (Exact || _hostLive || WokeLately(entity, timeMs)) break;

                Woke(timeMs, entity, -1, passed ? WakeCause.Passed : WakeCause.Unknown, 0, -1);
                break;
            }
        }
    }

    /// <summary>
    /// Settles the hits held for an enemy that is gone: each counts up to the health left in it.
    /// </summary>
    private void OwnReadings(uint timeMs, int entity, bool killed = false)
    {
        float dealt = 0f;
        if (_readings.Remove(entity, out var pending))
        {
            // The cap is the enemy's health in the state, or else its spawn health; zero or less
            // means no cap.
            float health = _state != null && _state.Enemies.TryGetValue(entity, out var enemy)
                ? enemy.Item3
                : _fullHealth.GetValueOrDefault(entity);
            float left = health > 0f ? health : float.MaxValue;
            foreach (var (time, slot, kind, wielded, damage) in pending)
            {
                // Example: held hits of 30 and 30 on an enemy with 50 left count 30 and 20.
                float took = Math.Min(damage, left);
                left -= took;
                dealt += took;
                // Each held hit is estimated unless it was the recorder's.
                Damaged(time, slot, kind, wielded, took, slot != RecorderSlot);
            }
        }
        // The estimate learns what was dealt and whether to take the destruction as its kill: not
        // when a sentry or blast went off in the last 1.5 s.
        _estimate?.Gone(entity, dealt, killed && (!_otherKiller || timeMs - _otherKillerMs > 1500));
    }

    private void Settle(uint durationMs)
    {
        // Runs after the last record: a final Watch lets waiting swings land, every held reading
        // is settled as if the enemy were gone but not killed, and the estimate finishes.
        if (_state != null)
            _match?.Watch(durationMs, _state, _landed ??= EstimateSwing);
        // ToList, since OwnReadings removes from _readings.
        foreach (int entity in _readings.Keys.ToList())
            OwnReadings(durationMs, entity);
        _estimate?.Finish();
    }

    private bool Estimating(int entity, out (ulong, ulong, float) enemy)
    {
        enemy = default;
        // Estimates apply only while guessing, for a non-negative entity with no health sync that
        // the state still holds; its first item is passed on as the enemy's data and its third as
        // health.
        return _estimate != null && !Exact && !_hostLive && entity >= 0 && !_syncedEnemies.Contains(entity)
            && _state.Enemies.TryGetValue(entity, out enemy);
    }

    private void EstimateShot(uint timeMs, int entity, byte[] payload)
    {
        if (!Estimating(entity, out var enemy)) return;

        var shot = new PayloadReader(payload);
        int shooter = (int)shot.U() & 3;
        ulong item = shot.U();
        var (fromX, fromY, fromZ) = shot.Pos();
        var (toX, toY, toZ) = shot.Pos();
        // Range is the straight distance from the shot's origin to its end; BackDot gets the
        // shot's direction.
        float range = MathF.Sqrt((toX - fromX) * (toX - fromX) + (toY - fromY) * (toY - fromY) + (toZ - fromZ) * (toZ - fromZ));
        _estimate.Shot(timeMs, entity, enemy.Item1, enemy.Item3, shooter, _wielded[shooter], item, range,
            DamageEstimate.BackDot(_state, entity, timeMs, toX - fromX, toY - fromY, toZ - fromZ));
    }

    private void Placed(ushort type, PayloadReader read)
    {
        ulong key = read.U();
        ulong removed = read.U();
        // The owner arrives plus one; removals and owners outside 1 to 4 are skipped. Sentries
        // keep only the owner, mines their place as well.
        int owner = (int)read.U() - 1;
        if (removed != 0 || owner is < 0 or > 3) return;

        if (type == (ushort)LogRecord.SentryPlaced)
        {
            _sentryOwners[key] = owner;
            return;
        }
        var (x, y, z) = read.Pos();
        _mineOwners[key] = (owner, x, y, z);
    }

    private void EstimateSentry(uint timeMs, PayloadReader read)
    {
        read.U();
        var (fromX, fromY, fromZ) = read.Pos();
        ulong sentry = read.U();
        var (dirX, dirY, dirZ) = read.Pos();
        read.U();
        ulong mode = read.U();
        // Only shots from sentries whose placement was seen are estimated; HitMatch finds the
        // enemy along the firing direction and its range.
        if (!_sentryOwners.TryGetValue(sentry, out int owner)) return;

        int entity = _match.Sentry(timeMs, owner, fromX, fromY, fromZ, dirX, dirY, dirZ, _state, out float range);
        if (Estimating(entity, out var enemy))
            _estimate.Sentry(timeMs, entity, enemy.Item1, enemy.Item3, owner, mode, range,
                DamageEstimate.BackDot(_state, entity, timeMs, dirX, dirY, dirZ));
    }

    private void EstimateBlast(uint timeMs, PayloadReader read)
    {
        ulong source = read.U();
        var (x, y, z) = read.Pos();
        // Only blasts with a source value of 0 are weighed, and only when a placed mine lies
        // within MineSameMetres; the nearest such mine owns it.
        if (source != 0) return;

        int owner = -1;
        float best = MineSameMetres * MineSameMetres;
        foreach (var (mineOwner, mx, my, mz) in _mineOwners.Values)
        {
            float d = (mx - x) * (mx - x) + (my - y) * (my - y) + (mz - z) * (mz - z);
            if (d <= best) { best = d; owner = mineOwner; }
        }
        if (owner < 0) return;

        float damage = read.U() / 10f;
        float falloff = read.U() / 10f;
        float inner = read.U() / 10f;
        float radius = read.U() / 10f;
        // Every enemy placed within the radius at that time is matched as a kind 2 hit and, when
        // estimating, gets a blast estimate by its distance.
        foreach (int entity in _state.Enemies.Keys)
        {
            if (!_state.Place(entity, timeMs, out float ex, out float ey, out float ez, out _, out _, out _, out _)) continue;

            float distance = MathF.Sqrt((ex - x) * (ex - x) + (ey - y) * (ey - y) + (ez - z) * (ez - z));
            if (distance > radius) continue;

            _match.Hit(timeMs, entity, owner, 2);
            if (Estimating(entity, out var enemy))
                _estimate.Blast(timeMs, entity, enemy.Item1, enemy.Item3, owner, distance, inner, radius, damage, falloff);
        }
    }

    private void EstimateStruck(uint timeMs, PayloadReader read)
    {
        int slot = (int)read.U() - 1;
        var (x, y, z) = read.Pos();
        if (slot is < 0 or > 3) return;

        // The slot arrives plus one. HitMatch picks the struck enemy, the kind and the hold; back
        // is -1 when the striker's place is unknown.
        int entity = _match.Struck(timeMs, slot, x, y, z, _state, out int kind, out float held);
        if (!Estimating(entity, out var enemy)) return;

        float back = _state.Place(slot, timeMs, out float px, out float py, out float pz, out _, out _, out _, out _)
            ? DamageEstimate.BackDot(_state, entity, timeMs, x - px, y - py, z - pz)
            : -1f;
        _estimate.Swing(timeMs, entity, enemy.Item1, enemy.Item3, slot, _wielded[slot], kind, held,
            _estimate.MeleeOf(_loadouts[slot]), back, _locomotion.GetValueOrDefault(entity) == HibernateState, true);
    }

    private void EstimateSwing(uint swungMs, uint timeMs, int slot, int kind, float held, int entity)
    {
        // Called by HitMatch when a held swing lands; both places must be known for the back
        // check.
        if (!Estimating(entity, out var enemy)
            || !_state.Place(slot, timeMs, out float px, out float py, out float pz, out _, out _, out _, out _)
            || !_state.Place(entity, timeMs, out float ex, out float ey, out float ez, out _, out _, out _, out _))
            return;

        _estimate.Swing(timeMs, entity, enemy.Item1, enemy.Item3, slot, _wielded[slot], kind, held,
            _estimate.MeleeOf(_loadouts[slot]), DamageEstimate.BackDot(_state, entity, timeMs, ex - px, ey - py, ez - pz),
            _locomotion.GetValueOrDefault(entity) == HibernateState, false);
    }

    private void AddGameLine(GameLine line)
    {
        // Inserts after every line with the same or an earlier time, so equal times keep their
        // arrival order.
        int at = GameLines.Count;
        while (at > 0 && GameLines[at - 1].TimeMs > line.TimeMs) at--;
        GameLines.Insert(at, line);
    }

    private void Wiped(uint timeMs)
    {
        if (_state == null || TotalsOnly) return;

        // Only present players count, so with nobody present there is no wipe.
        int present = 0, down = 0;
        for (int slot = 0; slot < 4; slot++)
        {
            if (!_state.Poses[slot].Present) continue;
            present++;
            if (_wasDown[slot]) down++;
        }
        bool wiped = present > 0 && down == present;
        if (wiped && !_wiped) Wipes.Add(timeMs);
        _wiped = wiped;
    }

    /// <summary>Records a revive with the nearest standing player within reach as the rescuer.</summary>
    private void Rescued(uint timeMs, int revived)
    {
        if (_state == null || TotalsOnly) return;

        // The rescuer is the nearest present, standing player other than the revived within
        // RescueMetres, or -1; the last figure is that player's pose state over 127, or 1 with
        // none.
        ref Pose subject = ref _state.Poses[revived];
        int best = -1;
        float bestD = RescueMetres * RescueMetres;
        for (int slot = 0; slot < 4; slot++)
        {
            ref Pose pose = ref _state.Poses[slot];
            if (slot == revived || !pose.Present || _wasDown[slot]) continue;
            float dx = pose.X - subject.X, dy = pose.Y - subject.Y, dz = pose.Z - subject.Z;
            float d = dx * dx + dy * dy + dz * dz;
            if (d <= bestD) { bestD = d; best = slot; }
        }
        Rescues.Add(new RescueLine(timeMs, revived, best, best < 0 ? 1f : _state.Poses[best].State / 127f));
    }

    private void WakeSource(uint timeMs, WakeCause cause, float x, float y, float z)
    {
        if (TotalsOnly) return;
        _wakeSources.Add((timeMs, cause, x, y, z));
        // Past 256 entries the oldest 128 are dropped.
        if (_wakeSources.Count > 256) _wakeSources.RemoveRange(0, 128);
    }

    /// <summary>The nearest recent door, blast or sentry within its reach of a waking enemy.</summary>
    private WakeCause SourceOf(uint timeMs, int entity)
    {
        // Scans newest first, skipping sources after the wake and stopping at the first older than
        // WakeSourceMs. Example: a door 20 m away and a blast 15 m away are both in reach, and the
        // blast wins as nearer.
        if (_state == null || !_state.Place(entity, timeMs, out float x, out float y, out float z, out _, out _, out _, out _))
            return WakeCause.Unknown;

        WakeCause cause = WakeCause.Unknown;
        float nearest = float.MaxValue;
        for (int i = _wakeSources.Count - 1; i >= 0; i--)
        {
            var source = _wakeSources[i];
            if (source.TimeMs > timeMs) continue;
            if (timeMs - source.TimeMs > WakeSourceMs) break;

            float reach = source.Cause == WakeCause.Door ? DoorWakeMetres
                : source.Cause == WakeCause.Explosion ? BlastWakeMetres : SentryWakeMetres;
            float d = MathF.Sqrt((source.X - x) * (source.X - x) + (source.Y - y) * (source.Y - y) + (source.Z - z) * (source.Z - z));
            if (d <= reach && d < nearest) { nearest = d; cause = source.Cause; }
        }
        return cause;
    }

    /// <summary>
    /// A wake stamped later than timeMs does not count as recent.
    /// </summary>
    private bool WokeLately(int entity, uint timeMs) =>
        _wokeAt.TryGetValue(entity, out uint at) && timeMs >= at && timeMs - at <= WakeSameMs;

    private void Waked(uint timeMs, int entity, bool propagated, int propagator, int detection, bool heard, int player, int action, bool count)
    {
        if (player > 3) player = -1;
        // Heard wins over passed, passed over damage, damage over sensed; the action is kept only
        // for a sensed wake.
        WakeCause cause = heard ? WakeCause.Noise
            : propagated || detection == 5 ? WakeCause.Passed
            : detection == 4 ? WakeCause.Damage
            : detection == 2 ? WakeCause.Sensed
            : WakeCause.Unknown;
        Woke(timeMs, entity, player, cause, cause == WakeCause.Sensed ? action : 0, propagated ? propagator : -1);
        if (!count) return;

        // A wake passed on from an enemy credits whoever woke that enemy, else the named player;
        // with no one, nothing counts.
        int waker = propagated && propagator >= 0 && _wokenBy.TryGetValue(propagator, out int by) ? by : player;
        if (waker < 0) return;

        _wokenBy[entity] = waker;
        if (!TotalsOnly) _wakesPlaced.Add((entity, timeMs));
        Count(timeMs, waker, StatKind.Woken, 1);
    }

    private void Woke(uint timeMs, int entity, int waker, WakeCause cause, int action, int root)
    {
        // The wake time is stamped even in totals-only mode, so repeats are still caught.
        _wokeAt[entity] = timeMs;
        if (TotalsOnly) return;

        // An unknown cause is looked up among recent wake sources.
        if (cause == WakeCause.Unknown) cause = SourceOf(timeMs, entity);
        // A wake passed on from an enemy that has a line joins that line and lengthens its chain
        // instead of adding a line.
        if (root >= 0 && _wakeLine.TryGetValue(root, out int line))
        {
            Wakes[line] = Wakes[line] with { Chain = Wakes[line].Chain + 1 };
            _wakeLine[entity] = line;
            return;
        }
        _wakeLine[entity] = Wakes.Count;
        Wakes.Add(new WakeLine(timeMs, entity,
            _state != null && _state.Enemies.TryGetValue(entity, out var enemy) ? enemy.Item1 : _dataOf.GetValueOrDefault(entity),
            waker, cause, action, 0));
    }

    /// <summary>
    /// Removes anything in angle brackets and trims.
    /// </summary>
    internal static string Untagged(string text) => Regex.Replace(text, "<[^>]*>", "").Trim();

    internal static bool Prefixed(TerminalPrint line, out string column, out string text)
    {
        // Only print types 253 and 254 that hold a tab split; the tag before the tab is stripped,
        // and a literal backslash-n in the rest becomes a line break.
        int tab = line.Type is 253 or 254 ? line.Text.IndexOf('\t') : -1;
        column = tab < 0 ? "" : Untagged(line.Text.Substring(0, tab));
        text = tab < 0 ? "" : TerminalColumns(line.Text.Substring(tab + 1).Replace("\\n", "\n"));
        return tab >= 0;
    }

    internal static string ScreenLine(TerminalPrint line)
    {
        if (!Prefixed(line, out string column, out string text)) return line.Text;
        // Pads the tag to 16 columns or its length plus 2, whichever is more, and indents later
        // rows by the same. Example: a two-letter tag gives 16 columns.
        int width = Math.Max(16, column.Length + 2);
        return column.PadRight(width) + text.Replace("\n", "\n" + new string(' ', width));
    }

    /// <summary>Lays out the spacing tags and tabs of terminal text as plain columns.</summary>
    internal static string TerminalColumns(string text)
    {
        string[] rows = text.Split('\n');
        for (int r = 0; r < rows.Length; r++)
        {
            string row = rows[r];
            var built = new StringBuilder();
            int at = 0;
            foreach (Match match in Spacing.Matches(row))
            {
                built.Append(Regex.Replace(row.Substring(at, match.Index - at), "<[^>]*>", ""));
                at = match.Index + match.Length;
                // Each spacing tag or tab moves on to at least two past the text so far.
                int target = built.Length + 2;
                if (match.Groups[2].Success
                    && float.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    string unit = match.Groups[3].Value;
                    // Example: pos=50% is 30 columns, 100px is 10, 2em is 3; pos sets an absolute
                    // column, while indent and space add to the current one.
                    int columns = unit == "%" ? (int)MathF.Round(value * TerminalWidth / 100f)
                        : unit == "px" ? (int)MathF.Round(value / 10f)
                        : (int)MathF.Round(value * 1.5f);
                    target = match.Groups[1].Value.Equals("pos", StringComparison.OrdinalIgnoreCase)
                        ? Math.Max(target, columns)
                        : Math.Max(target, built.Length + columns);
                }
                else if (match.Value == "\t")
                {
                    // A tab goes to the next multiple of 8, or two past the text when that is
                    // further. Example: at 7 characters the stop 8 is too close, so 9.
                    int stop = (built.Length / 8 + 1) * 8;
                    target = stop < built.Length + 2 ? built.Length + 2 : stop;
                }
                built.Append(' ', target - built.Length);
            }
            built.Append(Regex.Replace(row.Substring(at), "<[^>]*>", ""));
            rows[r] = built.ToString();
        }
        return string.Join("\n", rows).Trim();
    }

    /// <summary>Adds a marker when an object's state changed, named beside the nearest player.</summary>
    private void Changed(uint timeMs, ushort type, PayloadReader read, MarkerKind kind, Dictionary<(ushort Type, ulong Key), ulong> seen)
    {
        ulong key = read.U();
        ulong state = read.U();
        // A first sighting always counts as a change; the position is read only for a change.
        if (seen.TryGetValue((type, key), out ulong was) && was == state) return;

        seen[(type, key)] = state;
        read.U();
        var (x, y, z) = read.Pos();
        Markers.Add(new Marker(timeMs, kind, -1, NearestPlayer(x, y, z)));
    }

    /// <summary>
    /// The present player nearest a position within <see cref="NearMetres"/>, or -1.
    /// </summary>
    private int NearestPlayer(float x, float y, float z)
    {
        if (_state == null) return -1;
        int best = -1;
        // Squared distances are compared; ties keep the lower slot.
        float bestD = NearMetres * NearMetres;
        for (int slot = 0; slot < 4; slot++)
        {
            ref Pose pose = ref _state.Poses[slot];
            if (!pose.Present) continue;
            float dx = pose.X - x, dy = pose.Y - y, dz = pose.Z - z;
            float d = dx * dx + dy * dy + dz * dz;
            if (d <= bestD) { bestD = d; best = slot; }
        }
        return best;
    }

    /// <summary>
    /// Group 1 is the tag name, group 2 its number and group 3 its unit; a bare tab matches with no
    /// groups.
    /// </summary>
    private static readonly Regex Spacing = new(@"<(pos|indent|space)=([0-9.]+)(%|px|em)?>|\t",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// <summary>The game's interaction values that use a tool or a pack (its pGenericInteractAnimation.TypeEnum).</summary>
internal enum UsableAction { FoamActivate = 8, BuildWithTank = 9 }

/// <summary>The game's door states (eDoorStatus) that make a door a wake source: opened, and its security scan started.</summary>
internal enum VitalInteraction { Door = 10, Scan = 4 }
