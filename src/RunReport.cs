namespace ForgeReplay;

using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;

/// <summary>Everything one pass over the events gives that the log does not, over the whole
/// run and kept per death. Entity ids, zone keys and dimension ids are raw here; names are
/// resolved when the report is printed.</summary>
internal sealed class RunReport
{
    /// <summary>How far back before a down a hurt or a grab is taken as its cause.</summary>
    internal const uint CauseWindowMs = 3000;

    /// <summary>How close in time a hit has to be to a sentry shot to be taken as that shot.</summary>
    internal const uint SentryMatchMs = 120;

    /// <summary>The longest a wave is taken to last when no following wave ends it.</summary>
    internal const uint WaveCapMs = 90_000;

    /// <summary>Tension is sampled at this period, whatever the tick rate does.</summary>
    internal const uint TensionStepMs = 1_000;

    /// <summary>The grab kinds in a player's status that count as being held by an enemy.</summary>
    private const int GrabbedByTrap = 12,
        GrabbedByTank = 13,
        GrabbedByPouncer = 16;

    /// <summary>What a hit or a kill was dealt with.</summary>
    private const int KindBullet = 0, KindMelee = 1, KindExplosive = 2, KindSentry = 3;

    /// <summary>The weapon slots that stand for what nobody holds in hand.</summary>
    private const int WieldedExplosive = -2, WieldedSentry = -3;

    /// <summary>The recorded event types this report reads.</summary>
    private static class EventId
    {
        internal const ushort EnemyKilled = EventKind.EnemyGone, EnemyHurt = EventKind.EnemyHurt, PlayerStatus = EventKind.PlayerStatus,
            ShotFired = EventKind.Shot, PlayerHurt = EventKind.PlayerHurt, PlayerRevived = EventKind.Revive, ObjectState = EventKind.Door,
            ScanProgress = EventKind.Scan, WaveChanged = EventKind.Wave, Checkpoint = EventKind.Checkpoint, SentryPlaced = EventKind.Sentry,
            SentryFired = EventKind.SentryShot, MinePlaced = EventKind.Mine, PickupState = EventKind.ResourceBox, PlayerInLevel = EventKind.Presence,
            HostChanged = EventKind.HostChanged, PackItem = EventKind.PlayerKit, ReviveBy = EventKind.ReviveBy, ResourceGiven = EventKind.Supply,
            FoamDart = EventKind.Foam, PlayerGun = EventKind.PlayerGun, TerminalUser = EventKind.TerminalState, ZoneEntered = EventKind.PlayerPlace,
            AimChanged = EventKind.PlayerAim, ResourceShared = EventKind.HostSupply, PlayerHurtDelayed = EventKind.HostHurt;
    }

    private readonly WorldState _state;

    private readonly List<Hit> _hits = new();
    private readonly List<Hurt> _hurts = new();
    private readonly List<ShotAt> _shots = new();

    private readonly List<(uint TimeMs, int Slot, int Grabber)> _grabs = new();
    private readonly List<(uint TimeMs, int Slot, int By)> _reviveBy = new();

    /// <summary>Every move of a client out of or back into its wounded state. Reported or
    /// observed, depending on who flips it.</summary>
    private readonly List<(uint TimeMs, int Slot, bool Up, bool Revived)> _downEdges = new();

    /// <summary>
    /// These are shot times per owner slot, kept in the order they arrived.
    /// </summary>
    private readonly List<uint>[] _sentryShots =
        { new(), new(), new(), new() };

    private readonly Dictionary<ulong, int> _sentryOwner = new();
    private readonly HashSet<ulong> _sentriesSeen = new();
    private readonly HashSet<ulong> _foamSeen = new();
    private readonly HashSet<ulong> _minesSeen = new();

    /// <summary>Every enemy that was ever alive, with the datum it was living under at that
    /// moment. An enemy can live twice under one id, so a lookup with one has to ask which
    /// life was meant, and the hit's own time names it.</summary>
    private readonly Dictionary<int, List<(uint TimeMs, ulong DataId)>> _spawns = new();

    private readonly Dictionary<int, uint> _firstHit = new();

    private readonly HashSet<int> _live = new();

    /// <summary>The last state seen of each door and box, by event type and id.</summary>
    private readonly Dictionary<(ushort Type, ulong Id), ulong> _stateSeen = new();

    /// <summary>
    /// -1 when no wave is open.
    /// </summary>
    private int _wave = -1;

    /// <summary>The last value seen of each ammo count, so that a fall between two reads is
    /// ammo used and a rise is ammo gained.</summary>
    private readonly int[,] _lastAmmo = new int[4, 3];

    /// <summary>
    /// -1 until the slot's first status arrives.
    /// </summary>
    private readonly int[] _wielded = { -1, -1, -1, -1 };
    private readonly bool[] _down = new bool[4];

    /// <summary>Whether each is aiming, and whether that is known from the event made for it
    /// rather than read from the status.</summary>
    private readonly bool[] _aiming = new bool[4];

    private readonly bool[] _aimFromEvent = new bool[4];
    private bool _anyAiming;

    /// <summary>Ammo used and gained by each player and ammo type, and how often each picked
    /// some up.</summary>
    internal readonly int[,] AmmoUsed = new int[4, 3],
        AmmoGained = new int[4, 3];
    internal readonly int[] AmmoPickups = new int[4],
        AmmoRestored = new int[4];

    /// <summary>What each gave and what each received, by kind, summed over the run.</summary>
    internal readonly int[,] Gave = new int[4, 3],
        Got = new int[4, 3];

    /// <summary>What each received from packs, summed over the run.</summary>
    internal readonly float[] HealedShare = new float[4],
        InfectionCleared = new float[4];

    /// <summary>The zone each player is in right now.</summary>
    private readonly (int Dimension, int Layer, int Zone)?[] _in = new (int, int, int)?[4];

    /// <summary>Each scan that progressed: when it started, what it reported, and when it was done.</summary>
    private readonly Dictionary<ulong, (uint FromMs, int Flags, long DoneMs, int MaxPercent, uint LastMs)> _scanning = new();

    /// <summary>Each terminal in use: by whom, and since when.</summary>
    private readonly Dictionary<ulong, (int Slot, uint FromMs)> _terminalOpen = new();

    private readonly uint[] _packItem = new uint[4];

    /// <summary>Every wave, in the order it started.</summary>
    internal List<WaveStat> Waves { get; } = new();

    internal int FiercestWave = -1;

    /// <summary>What each weapon did, by player and by what it was, summed over the run.</summary>
    internal Dictionary<(int Slot, int Kind), WeaponStat> Weapons { get; } = new();

    /// <summary>Every type of enemy that was around, whatever happened to each individual.</summary>
    internal Dictionary<ulong, EnemyTypeStat> Enemies { get; } = new();

    internal bool SentryEstimated;

    /// <summary>Ammo, infection and stamina of each player over the run.</summary>
    internal readonly Series[,] Ammo = new Series[4, 3];
    internal readonly Series[] Infection = { new(), new(), new(), new() };
    internal readonly Series[] Stamina =
        { new(), new(), new(), new() };

    /// <summary>Down intervals: when each slot went down, how long before it came back, what
    /// put it there and who revived it. Ordered by the moment the down began.</summary>
    internal List<DownLine> Downs { get; } = new();

    /// <summary>How much of the run each client spent down, the whole team's too, and how
    /// often each was brought back.</summary>
    internal readonly uint[] DownMsOf = new uint[4];
    internal uint TeamDownMs;
    internal readonly int[] RescuedOf = new int[4];
    internal readonly uint[] RescueMsOf = new uint[4];

    internal readonly float[,] FriendlyDamage = new float[4, 4];
    internal readonly int[] FriendlyShots = new int[4];
    internal readonly bool[] HurtKnown = new bool[4];
    internal bool FriendlyFireKnown => HurtKnown.Any(k => k);

    internal RunReport(WorldState state)
    {
        _state = state;
        for (int slot = 0; slot < 4; slot++)
            for (int kind = 0; kind < 3; kind++)
            {
                Ammo[slot, kind] = new();
                // -1 means no reading yet.
                _lastAmmo[slot, kind] = -1;
            }
    }

    /// <summary>The datum a body stood for at one moment. Entities are recycled across waves,
    /// so the time of the hit is what names the right one.</summary>
    private ulong DataAt(int entity, uint timeMs)
    {
        // Lives are appended in time order, so the last one starting at or before the time is the
        // right one. An unknown entity, or a time before its first life, gives datum 0.
        if (!_spawns.TryGetValue(entity, out var lives)) return 0;
        ulong id = 0;
        foreach (var (at, data) in lives)
        {
            if (at > timeMs) break;
            id = data;
        }
        return id;
    }

    /// <summary>One sampled body state: a player's health, or an enemy being present.</summary>
    internal void Sample(uint timeMs, int entity, byte state)
    {
        // Entities 0 to 3 are the players, and any higher entity is an enemy.
        if (entity < 4) Health[entity].Add(timeMs, state);
        else Seen(entity, timeMs);

        Tick(timeMs);
    }

    /// <summary>An enemy first present now, recorded under the datum it lives as and counted
    /// against the wave it appeared in.</summary>
    private void Seen(int entity, uint timeMs)
    {
        // The lookup does nothing while the entity is live. Once its kill event removes it, the
        // same id starts a new life under whatever datum it has then.
        if (_live.Contains(entity) || !_state.Enemies.TryGetValue(entity, out var enemy)) return;
        _live.Add(entity);

        if (!_spawns.TryGetValue(entity, out var lives)) _spawns[entity] = lives = new();
        lives.Add((timeMs, enemy.Item1));

        Type(enemy.Item1).Appeared++;

        int wave = ActiveWave(timeMs);
        if (wave >= 0) Waves[wave].Spawned++;
    }

    /// <summary>How many enemies were hunting, once per step over the run.</summary>
    private uint _nextTension;

    internal List<ushort> Tension { get; } = new();
    internal uint PeakTensionMs;
    internal int PeakTension;

    private void Tick(uint timeMs)
    {
        // A gap between events is filled with one sample per missed step, and each of them reads
        // the world as it is now. Samples fall at 0, 1000, 2000 and so on. The peak is stamped
        // with the step's time rather than the event's.
        while (timeMs >= _nextTension)
        {
            int hunters = 0;
            foreach (var (entity, _) in _state.Enemies)
            {
                var pose = _state.Poses[entity];
                // The low two bits of the pose state are the alert, and they are settled together
                // with the enemy's locomotion.
                if (pose.Present && EnemyAlerts.Settle((EnemyAlert)(byte)(pose.State & 3),
                    (int)_state.EnemyLocomotion[entity]) == EnemyAlert.Hunting) hunters++;
            }
            Tension.Add((ushort)Math.Min(hunters, ushort.MaxValue));
            if (hunters > PeakTension) { PeakTension = hunters; PeakTensionMs = _nextTension; }
            _nextTension += TensionStepMs;
        }
    }

    /// <summary>One recorded event.</summary>
    internal void Take(uint timeMs, ushort type, byte[] payload)
    {
        Tick(timeMs);
        // Only short payloads are skipped and counted, and any other exception still escapes. The
        // tension clock has already advanced by then.
        try { TakeEvent(timeMs, type, payload); }
        catch (FormatException) { SkippedEvents++; }
    }

    /// <summary>Events too short for what they should hold, skipped rather than read.</summary>
    internal int SkippedEvents;

    private void TakeEvent(uint timeMs, ushort type, byte[] payload)
    {
        var r = PayloadReader.Over(payload);

        // Every enemy is taken in under its own id before what happens to it, so that a hit or
        // a death finds the datum it lived under.
        if (type is EventId.EnemyKilled or EventId.EnemyHurt) Seen((int)PayloadReader.Over(payload).U(), timeMs);

        // An enemy that hurts a player may be one nothing else has named yet.
        else if (type == EventId.PlayerHurt)
        {
            var t = PayloadReader.Over(payload);
            t.U(); t.U(); t.U();
            ulong enemy = t.U();
            if (enemy > 0) Seen((int)enemy - 1, timeMs);
        }

        r = PayloadReader.Over(payload);
        switch (type)
        {
            case EventId.EnemyHurt:
            {
                var hurt = EnemyHurtEvent.Read(r);
                int entity = hurt.Entity, kind = hurt.Kind;
                var attacker = hurt.Attacker;
                bool settled = hurt.Settled, died = hurt.Lethal, weak = hurt.Weak;
                bool behind = hurt.Behind;
                float damage = hurt.Taken, excess = hurt.Overkill, metres = hurt.Metres;

                // Only hits by players are kept.
                if (attacker > 3) break;

                int slot = (int)attacker;
                ulong data = DataAt(entity, timeMs);

                // Only the first hit of a life is kept, as the start of its time to kill. It is
                // cleared on death so the next life starts fresh.
                _firstHit.TryAdd(entity, timeMs);
                _hits.Add(new(timeMs, entity, slot, kind, settled, died, weak, behind,
                    kind == KindExplosive ? WieldedExplosive : _wielded[slot]));

                var enemyType = Type(data);
                // Only settled hits add damage and overkill, to the enemy type and to the zone the
                // player struck from.
                if (settled) { enemyType.HealthTaken += damage; enemyType.Overkill += excess; }
                if (settled && _in[slot] is { } at && Zones.TryGetValue(at, out var where)) { where.Damage += damage; if (died) where.Enemies++; }
                // Distance is only meaningful for what was fired or swung by hand.
                if (metres >= 0 && kind <= KindMelee)
                {
                    enemyType.DistMetres += metres;
                    enemyType.DistCount++;
                }
                break;
            }

            case EventId.EnemyKilled:
            {
                int killed = (int)r.U();
                // A kill event that is not lethal counts the enemy as escaped. Both end its life.
                bool lethal = r.U() == 1;
                ulong dataid = DataAt(killed, timeMs);
                var enemyType = Type(dataid);

                if (lethal)
                {
                    enemyType.Killed++;
                    if (_firstHit.TryGetValue(killed, out var first)) { enemyType.TtkMs += timeMs - first; enemyType.TtkCount++; }
                    int wave = ActiveWave(timeMs);
                    if (wave >= 0) Waves[wave].Killed++;
                }
                else enemyType.Escaped++;

                _live.Remove(killed);
                _firstHit.Remove(killed);
                break;
            }

            case EventId.ShotFired:
            {
                // The mask keeps the slot inside the arrays.
                int firer = (int)r.U() & 3;
                r.U();
                r.Pos();
                r.Pos();
                r.U();
                int result = (int)r.U();

                _shots.Add(new(timeMs, firer, _wielded[firer], _aiming[firer], result));
                if (result == 3) FriendlyShots[firer]++;
                break;
            }

            case EventId.PlayerHurt:
            {
                int victim = (int)r.U() & 3;
                int kind = (int)r.U();
                float blow = r.U() / 10f;
                ulong enemy = r.U();
                // The striking player is one-based. Damage dealt to oneself is never counted as
                // friendly.
                int striker = (int)r.U() - 1;
                HurtKnown[victim] = true;
                ulong enemyData = enemy > 0 ? DataAt((int)enemy - 1, timeMs) : 0;

                if (striker >= 0 && striker <= 3 && striker != victim) FriendlyDamage[victim, striker] += blow;
                _hurts.Add(new(timeMs, victim, kind, enemyData, striker is >= 0 and <= 3 && striker != victim ? striker : -1, blow));

                int wave = ActiveWave(timeMs);
                if (wave >= 0) Waves[wave].DamageTaken += blow;
                break;
            }

            case EventId.PlayerHurtDelayed:
            {
                int victim = (int)r.U() & 3;
                int kind = (int)r.U();
                float blow = r.U() / 10f;
                int striker = (int)r.U() - 1;
                int enemy = (int)r.U() - 1;
                // The delay is clamped to the event's own time, so the hurt is placed no earlier
                // than zero. At 2000 ms with a delay of 5000, atMs becomes 0.
                uint atMs = timeMs - (uint)Math.Min(r.U(), (ulong)timeMs);
                HurtKnown[victim] = true;
                ulong enemyData = enemy >= 0 ? DataAt(enemy, atMs) : 0;

                if (striker >= 0 && striker <= 3 && striker != victim) FriendlyDamage[victim, striker] += blow;
                _hurts.Add(new(atMs, victim, kind, enemyData, striker is >= 0 and <= 3 && striker != victim ? striker : -1, blow));

                int wave = ActiveWave(atMs);
                if (wave >= 0) Waves[wave].DamageTaken += blow;
                break;
            }

            case EventId.PlayerStatus:
            {
                int slot = (int)r.U() & 3;
                int grab = (int)r.U();
                _wielded[slot] = (int)r.U();
                int infection = (int)r.U();

                bool found = false;
                for (int ammo = 0; ammo < 3; ammo++)
                {
                    int count = (int)r.U();
                    int last = _lastAmmo[slot, ammo];
                    // The first reading after -1 only sets the baseline. A rise in several ammo
                    // types in one status still counts as one pickup.
                    if (last >= 0 && count < last) AmmoUsed[slot, ammo] += last - count;
                    else if (last >= 0 && count > last) { AmmoGained[slot, ammo] += count - last; found = true; }
                    _lastAmmo[slot, ammo] = count;
                    Ammo[slot, ammo].Add(timeMs, count);
                }
                bool down = r.U() == 1;
                if (found) AmmoPickups[slot]++;
                Infection[slot].Add(timeMs, infection);

                if (grab is GrabbedByTrap or GrabbedByTank or GrabbedByPouncer) _grabs.Add((timeMs, slot, grab));

                // Only a change is recorded. An observed edge is never a reported revive, and the
                // down counts toward a wave only while one is active.
                if (down != _down[slot])
                {
                    _down[slot] = down;
                    _downEdges.Add((timeMs, slot, !down, false));
                    if (down && ActiveWave(timeMs) >= 0) Waves[ActiveWave(timeMs)].Downs++;
                }
                break;
            }

            case EventId.PlayerRevived:
                _downEdges.Add((timeMs, (int)r.U() & 3, true, true));
                break;

            case EventId.ReviveBy:
                _reviveBy.Add((timeMs, (int)r.U(), (int)r.U()));
                break;

            case EventId.PlayerGun:
            {
                int aimer = (int)r.U() & 3;
                r.U();
                r.U();
                bool aiming = r.U() == 1;

                // The status only says whether one is aiming until the event made for it is seen.
                if (!_aimFromEvent[aimer])
                {
                    _aiming[aimer] = aiming;
                    _anyAiming = true;
                }
                // Stamina is one-based, and 0 means it was not sent.
                int stamina = (int)r.U() - 1;
                if (stamina >= 0) Stamina[aimer].Add(timeMs, stamina);
                break;
            }

            case EventId.AimChanged:
            {
                int aimer = (int)r.U() & 3;
                _aiming[aimer] = r.U() == 1;
                _anyAiming = true;
                _aimFromEvent[aimer] = true;
                break;
            }

            case EventId.ResourceGiven:
            {
                int giver = (int)r.U();
                int receiver = (int)r.U();
                int kind = (int)r.U();
                if (giver > 3 || receiver > 3 || kind > 2) break;

                Gave[giver, kind]++;
                // A gift to oneself counts as given but not as received.
                if (giver != receiver) Got[receiver, kind]++;
                break;
            }

            case EventId.ResourceShared:
            {
                int giver = (int)r.U();
                int receiver = (int)r.U();
                int kind = (int)r.U();
                r.U();
                if (giver > 3 || receiver > 3 || kind > 2) break;

                Gave[giver, kind]++;
                if (giver != receiver) Got[receiver, kind]++;
                break;
            }

            case EventId.PackItem:
            {
                int slot = (int)r.U() & 3;

                PlayerKit kit = PlayerKit.Read(r);
                // Only a change to a nonzero item counts. Holding the same item across events is
                // not counted again, but dropping it and picking it up again is.
                if (kit.PackItem != 0 && kit.PackItem != _packItem[slot])
                {
                    PackPickups.Add((timeMs, slot, kit.PackItem));
                    PackPickupsBy[slot]++;
                }
                _packItem[slot] = kit.PackItem;
                break;
            }

            case EventId.ObjectState:
            {
                ulong door = r.U();
                ulong state = r.U();

                r.U();
                r.Pos();
                int opener = (int)r.U() - 1;

                // Each door's first opened state is the only one kept.
                if ((state == 10 || state == 16) && _stateSeen.TryAdd((type, door), state))
                    Doors.Add(new DoorOpen(timeMs, door, opener is >= 0 and <= 3 ? opener : -1));
                break;
            }

            case EventId.ScanProgress:
            {
                ulong scan = r.U();

                r.U();
                ulong progress = r.U();
                // The low eight bits hold the percent and the next four the flags. Progress 0x364
                // gives percent 100 and flags 3. The start kept is the first event with progress
                // above zero.
                int percent = (int)(progress & 0xff);
                int flags = (int)(progress >> 8 & 0xf);

                // A starting event carries no progress and opens nothing.
                if (percent <= 0) break;

                if (!_scanning.TryGetValue(scan, out var open)) open = (timeMs, 0, -1, 0, 0);
                open.Flags |= flags;
                open.MaxPercent = Math.Max(open.MaxPercent, percent);
                open.LastMs = timeMs;
                if (percent >= 100 && open.DoneMs < 0) open.DoneMs = timeMs;
                _scanning[scan] = open;
                break;
            }

            case EventId.WaveChanged:
            {
                bool up = r.U() == 1;
                ulong waveId = r.U();

                if (up)
                {
                    CloseWave(timeMs, false);
                    // Object initializers run in written order, so the settings id is read before
                    // the population id.
                    var opened = new WaveStat { StartMs = timeMs, WaveId = waveId, SettingsId = r.U(), PopulationId = r.U() };
                    Waves.Add(opened); _wave = Waves.Count - 1;
                }
                else CloseWave(timeMs, true);
                break;
            }

            case EventId.PickupState:
            {
                ulong box = r.U();
                ulong state = r.U();
                r.U();
                var (x, y, z) = r.Pos();
                // An open is a move into state 3 from any other state, or a first sighting already
                // in it. The state is stored every time, so a box that leaves 3 and returns counts
                // again.
                bool opening = state == 3 && (!_stateSeen.TryGetValue((type, box), out var before) || before != 3);
                _stateSeen[(type, box)] = state;
                if (!opening) break;

                // 900 is thirty metres squared. Ties go to the higher slot.
                int who = Nearest(x, y, z);
                BoxesOpened.Add((timeMs, box, who));
                if (who >= 0) BoxesBy[who]++;
                break;
            }

            case EventId.TerminalUser:
            {
                ulong terminal = r.U();
                r.U();
                int user = (int)r.U() - 1;

                // A terminal's span ends when someone else, or nobody, is at it.
                if (_terminalOpen.TryGetValue(terminal, out var open) && open.Slot != user)
                {
                    TerminalSpans.Add(new TerminalSpan(terminal, open.Slot, open.FromMs, timeMs, TerminalSpans.Count(t => t.Key == terminal) + 1));
                    _terminalOpen.Remove(terminal);
                }
                if (user >= 0 && user <= 3 && !_terminalOpen.ContainsKey(terminal)) _terminalOpen[terminal] = (user, timeMs);
                break;
            }

            case EventId.ZoneEntered:
            {
                int mover = (int)r.U() & 3;
                int dimension = (int)r.U();
                int zone = (int)r.U() - 1;
                int layer = (int)r.U();
                // A player always leaves the zone they were in first, even when re-entering the
                // same zone. A negative zone means they are in none.
                var from = _in[mover];
                Leave(mover, timeMs);
                if (zone < 0)
                {
                    _in[mover] = null;
                    break;
                }

                var key = (dimension, layer, zone);
                _in[mover] = key;
                if (!Zones.TryGetValue(key, out var stat))
                {
                    Zones[key] = stat = new ZoneStat { Dimension = dimension, Layer = layer, Zone = zone, FirstSlot = mover, FirstMs = timeMs, Other = from ?? (-1, -1, -1) };

                    // A new zone is credited to whoever last opened a door in the two minutes before.
                    for (int i = Doors.Count - 1; i >= 0; i--)
                        if (Doors[i].Slot >= 0 && timeMs - Doors[i].TimeMs <= 120_000 && Doors[i].TimeMs <= timeMs)
                        {
                            stat.OpenedBy = Doors[i].Slot;
                            break;
                        }
                }
                // A stay runs only while someone is in the zone. With A there from 0 to 50 and B
                // from 20 to 80, the zone gets one stay of 80.
                if (stat.Occupants++ == 0) stat.SinceMs = timeMs;
                break;
            }

            case EventId.PlayerInLevel:
            {
                int joined = (int)r.U();
                if (joined > 3) break;

                Session.Add(new SessionLine(timeMs, r.U() == 1 ? SessionKind.Joined : SessionKind.Left, joined));
                break;
            }

            case EventId.Checkpoint:
                Session.Add(new SessionLine(timeMs, r.U() == 1 ? SessionKind.CheckpointReloaded : SessionKind.CheckpointReached, -1));
                break;

            case EventId.HostChanged:
                Session.Add(new SessionLine(timeMs, SessionKind.HostChanged, (int)r.U()));
                break;

            case EventId.SentryPlaced:
            {
                ulong sentry = r.U();
                ulong sentryState = r.U();
                int owner = (int)r.U() - 1;

                if (owner < 0 || owner > 3) break;

                _sentryOwner[sentry] = owner;
                // The owner is updated on every placement, so later shots go to the latest owner.
                // The placed count rises once per sentry id, and only with a zero state.
                if (sentryState == 0 && _sentriesSeen.Add(sentry)) SentriesPlaced[owner]++;
                break;
            }

            case EventId.SentryFired:
            {
                r.U();
                r.Pos();
                ulong gun = r.U();

                if (_sentryOwner.TryGetValue(gun, out int owner)) _sentryShots[owner].Add(timeMs);
                break;
            }

            case EventId.MinePlaced:
            {
                ulong mine = r.U();
                ulong mineState = r.U();
                int planter = (int)r.U() - 1;

                if (mineState == 0 && planter is >= 0 and <= 3 && _minesSeen.Add(mine)) MinesPlaced[planter]++;
                break;
            }

            case EventId.FoamDart:
            {
                ulong dart = r.U();
                ulong phase = r.U();
                r.U(); r.Pos(); r.Pos(); r.U(); r.U(); r.U(); r.U();
                int owner = (int)r.U() - 1;

                if (phase == 0 && owner is >= 0 and <= 3 && _foamSeen.Add(dart)) FoamFired[owner]++;
                break;
            }
        }
    }

    /// <summary>
    /// The unsigned difference wraps for a time before the wave's start, such as a delayed hurt
    /// placed earlier, so that time gets no wave. A wave counts as active for at most 90 s.
    /// </summary>
    private int ActiveWave(uint timeMs) =>
        _wave < 0 || timeMs - Waves[_wave].StartMs > WaveCapMs ? -1 : _wave;

    private EnemyTypeStat Type(ulong data)
    {
        if (!Enemies.TryGetValue(data, out var type))
            Enemies[data] = type = new EnemyTypeStat { DataId = data };

        return type;
    }

    internal uint DurationMs;

    private void CloseWave(uint timeMs, bool ended)
    {
        if (_wave < 0) return;
        var wave = Waves[_wave];
        wave.EndMs = timeMs;
        wave.Ended = ended;
        _wave = -1;
    }

    /// <summary>A player leaving the zone they were in, which closes that zone's stay once
    /// nobody is left in it.</summary>
    private void Leave(int slot, uint timeMs)
    {
        if (_in[slot] is not { } key || !Zones.TryGetValue(key, out var zone)) return;

        if (--zone.Occupants == 0) zone.StayMs += timeMs - zone.SinceMs;
        _in[slot] = null;
    }

    /// <summary>The player standing nearest a point, within thirty metres, or -1.</summary>
    private int Nearest(float x, float y, float z)
    {
        int nearest = -1;
        float best = 900f;
        for (int slot = 0; slot < 4; slot++)
        {
            var pose = _state.Poses[slot];
            if (!pose.Present) continue;

            float dx = pose.X - x, dy = pose.Y - y, dz = pose.Z - z;
            float distSq = dx * dx + dy * dy + dz * dz;
            if (distSq <= best) { best = distSq; nearest = slot; }
        }
        return nearest;
    }

    /// <summary>What each player has placed, fired and opened this run.</summary>
    internal readonly int[] SentriesPlaced = new int[4],
        MinesPlaced = new int[4],
        FoamFired = new int[4],
        BoxesBy = new int[4],
        PackPickupsBy = new int[4];
    internal readonly float[] SentryDamage = new float[4];
    internal readonly int[] SentryKills = new int[4];

    /// <summary>Every box that reached fully open, with the player nearest it at the time.</summary>
    internal List<(uint TimeMs, ulong Box, int Slot)> BoxesOpened { get; } = new();

    internal Dictionary<(int, int, int), ZoneStat> Zones { get; } = new();
    internal List<DoorOpen> Doors { get; } = new();
    internal List<ScanSpan> Scans { get; } = new();
    internal List<TerminalSpan> TerminalSpans { get; } = new();
    internal List<ObjectiveSpan> ObjectiveSpans { get; } = new();
    internal List<(uint TimeMs, int Slot, uint ItemId)> PackPickups { get; } = new();

    /// <summary>Every joining and leaving of the session, in the order it arrived.</summary>
    internal List<SessionLine> Session { get; } = new();

    /// <summary>Each player's health over the run.</summary>
    internal readonly Series[] Health = { new(), new(), new(), new() };

    internal void Finish(Analysis analysis, ClientInference? inferred, uint durationMs)
    {
        DurationMs = durationMs;
        Tick(durationMs);
        // Everyone leaves at the run's end, and the sweep after it catches any zone whose count
        // did not return to zero.
        for (int slot = 0; slot < 4; slot++) Leave(slot, durationMs);

        foreach (var z in Zones.Values)
            if (z.Occupants > 0) { z.StayMs += durationMs - z.SinceMs; z.Occupants = 0; }

        foreach (var (scan, open) in _scanning) Scans.Add(new(scan, open.FromMs, open.DoneMs, open.Flags, open.MaxPercent, open.LastMs));
        foreach (var (term, open) in _terminalOpen) TerminalSpans.Add(new(term, open.Slot, open.FromMs, durationMs, TerminalSpans.Count(t => t.Key == term) + 1));
        // Spans are appended as they close, so they are sorted by start here.
        TerminalSpans.Sort((a, b) => a.FromMs.CompareTo(b.FromMs));
        Scans.Sort((a, b) => a.FromMs.CompareTo(b.FromMs));

        // A wave still open ends with the run, or at its cap if that comes first; a wave that
        // never saw its own end ends at the next one's start.
        uint lastCapMs = Waves.Count > 0 ? Waves[^1].StartMs + WaveCapMs : durationMs;
        CloseWave(Math.Min(durationMs, lastCapMs), false);
        for (int i = 0; i < Waves.Count; i++)
        {
            var wave = Waves[i];
            if (wave.Ended) continue;

            uint capMs = wave.StartMs + WaveCapMs;
            // Every wave not seen to end is cut at the earliest of its cap, the run's end and the
            // next wave's start. This overrides the end CloseWave gave it. A wave starting at
            // 10000 with the next at 60000 ends at 60000. A last wave starting at 150000 in a
            // 200000 ms run ends at 200000.
            wave.EndMs = Math.Min(Math.Min(capMs, durationMs), i + 1 < Waves.Count ? Waves[i + 1].StartMs : durationMs);
        }
        for (int i = 0; i < Waves.Count; i++)
            if (FiercestWave < 0 || Waves[i].Spawned > Waves[FiercestWave].Spawned) FiercestWave = i;

        ObjectiveSpansOf(analysis);
        DownsOf(inferred, durationMs);
        WeaponsOf(analysis);

        if (inferred != null)
            foreach (var pack in inferred.Packs)
            {
                HealedShare[pack.Receiver & 3] += pack.HealthFraction;
                AmmoRestored[pack.Receiver & 3] += pack.AmmoGained;
                InfectionCleared[pack.Receiver & 3] += pack.InfectionRemoved;
            }
    }

    /// <summary>The intervals during which each layer's objective was in progress.</summary>
    private void ObjectiveSpansOf(Analysis analysis)
    {
        var open = new long[3] { -1, -1, -1 };

        foreach (var line in analysis.Objectives)
        {
            // Status 0 or 40 and above closes the layer's span, and any other status opens one if
            // none is open. A span still open is closed at the run's end, but only when it has
            // some length.
            bool closes = line.Status is 0 or >= 40;
            if (line.Layer is < 0 or > 2) continue;

            if (!closes && open[line.Layer] < 0) open[line.Layer] = line.TimeMs;
            else if (closes && open[line.Layer] >= 0)
            {
                ObjectiveSpans.Add(new(line.Layer, (uint)open[line.Layer], line.TimeMs));
                open[line.Layer] = -1;
            }
        }
        for (int layer = 0; layer < 3; layer++)
            if (open[layer] >= 0 && DurationMs > open[layer])
                ObjectiveSpans.Add(new(layer, (uint)open[layer], DurationMs));
    }

    /// <summary>Every down, whatever its cause: which slot, how long, what put it there as far
    /// as what was sent shows, and who brought it back.</summary>
    private void DownsOf(ClientInference? inferred, uint durationMs)
    {
        var open = new long[4] { -1, -1, -1, -1 };
        // Edges are replayed in time order, and OrderBy keeps the order of arrival for equal
        // times. A down opens only if none is open. An up with no open down can only be a revive
        // reported after the observed up, so it marks the last closed down instead.
        foreach (var (atMs, slot, up, revived) in _downEdges.OrderBy(e => e.TimeMs))
            if (!up) { if (open[slot] < 0) open[slot] = atMs; }
            else if (open[slot] < 0) { if (revived) MarkRescued(slot, atMs); }
            else { AddDown(slot, (uint)open[slot], atMs, revived || Revived(slot, atMs), inferred); open[slot] = -1; }

        // A down still open at the end runs to the end of the run and is not rescued.
        for (int slot = 0; slot < 4; slot++)
            if (open[slot] >= 0) AddDown(slot, (uint)open[slot], durationMs, false, inferred);

        // Downs are added as they close, so they are sorted by start here.
        Downs.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));

        for (int slot = 0; slot < 4; slot++)
            foreach (var line in Downs.Where(d => d.Slot == slot))
            {
                DownMsOf[slot] += line.DownMs;
                if (line.Rescued) { RescuedOf[slot]++; RescueMsOf[slot] += line.DownMs; }
            }

        for (int slot = 0; slot < 4; slot++) TeamDownMs += DownMsOf[slot];
    }

    /// <summary>
    /// The time comparison comes first so that the unsigned difference is never taken for a revive
    /// earlier than the up.
    /// </summary>
    private bool Revived(int slot, uint upMs) =>
        _downEdges.Exists(e => e.Revived && e.Slot == slot && e.TimeMs >= upMs && e.TimeMs - upMs <= 500);

    /// <summary>A revive reported after the down it ended was already closed marks that down
    /// as rescued.</summary>
    private void MarkRescued(int slot, uint reviveMs)
    {
        for (int i = Downs.Count - 1; i >= 0; i--)
            if (Downs[i].Slot == slot && !Downs[i].Rescued && reviveMs - (Downs[i].TimeMs + Downs[i].DownMs) <= 500)
            { Downs[i] = Downs[i] with { Rescued = true }; return; }
    }

    /// <summary>One down, with its cause taken from the last hurt before it, from the
    /// inferred hurts where none was reported, or from a grab, and its reviver.</summary>
    private void AddDown(int slot, uint fromMs, uint toMs, bool rescued, ClientInference? inferred)
    {
        var cause = DownCause.Unknown;
        ulong data = 0;
        int attacker = -1;
        bool estimated = false;
        int grabbedBy = 0;
        // Clamped so the window does not wrap below zero. A down at 1200 looks back from 0, and a
        // down at 10000 looks back from 7000.
        uint from = fromMs > CauseWindowMs ? fromMs - CauseWindowMs : 0;

        // Once any hurt has been reported for this slot, inferred hurts are never used for it,
        // even when none of the reported ones falls in the window.
        if (HurtKnown[slot])
        {
            Hurt last = default;
            bool found = false;
            foreach (var hurt in _hurts)
                if (hurt.Slot == slot && hurt.TimeMs >= from && hurt.TimeMs <= fromMs && (!found || hurt.TimeMs >= last.TimeMs))
                {
                    last = hurt;
                    found = true;
                }

            if (found)
            {
                // A hurt dealt by another player counts as a bullet, whatever kind it reports.
                cause = last.AttackerPlayer >= 0 ? DownCause.Bullet : last.Kind switch
                {
                    0 => DownCause.Bullet,
                    1 => DownCause.Melee,
                    2 => DownCause.Explosion,
                    3 => DownCause.Tongue,
                    4 => DownCause.Projectile,
                    5 => DownCause.Fall,
                    _ => DownCause.Other,
                };
                data = last.EnemyDataId;
                attacker = last.AttackerPlayer;
            }
        }
        else if (inferred != null)
        {
            InferredHurt worst = default;
            bool found = false;
            foreach (var hurt in inferred.Hurts)
                if (hurt.Slot == slot && hurt.TimeMs >= from && hurt.TimeMs <= fromMs && (!found || hurt.Fraction >= worst.Fraction))
                {
                    worst = hurt;
                    found = true;
                }

            if (found)
            {
                estimated = true;
                cause = worst.Source switch
                {
                    HurtSource.EnemyAttack => DownCause.Melee,
                    HurtSource.Tongue => DownCause.Tongue,
                    HurtSource.Projectile => DownCause.Projectile,
                    HurtSource.Explosion => DownCause.Explosion,
                    _ => DownCause.Unknown,
                };
                data = worst.Entity >= 0 ? DataAt(worst.Entity, worst.TimeMs) : 0;
            }
        }

        // The last grab in the list within the window wins, and any grab overrides the cause taken
        // from hurts.
        foreach (var (atMs, grabbed, grabber) in _grabs)
            if (grabbed == slot && atMs + CauseWindowMs >= fromMs && atMs <= fromMs) grabbedBy = grabber;

        if (grabbedBy != 0) cause = DownCause.Grabbed;

        int reviver = -1;
        if (rescued)
            foreach (var (atMs, revived, by) in _reviveBy)
                if (revived == slot && atMs + 500 >= toMs && atMs <= toMs + 500)
                    reviver = by >= 0 && by <= 3 ? by : -1;

        Downs.Add(new DownLine(fromMs, slot, cause, grabbedBy, data, attacker, toMs - fromMs, rescued, reviver, estimated));
    }

    /// <summary>What each weapon did. A bullet hit that lines up with a sentry's shot and with
    /// none of its owner's is credited to the sentry, as an estimate.</summary>
    private void WeaponsOf(Analysis analysis)
    {
        int recorder = analysis.RecorderSlot;
        var shotTimes = new List<uint>[4];

        WeaponStat Of(int slot, int wielded)
        {
            if (!Weapons.TryGetValue((slot, wielded), out var stat))
                Weapons[(slot, wielded)] = stat = new WeaponStat { Slot = slot, Wielded = wielded };

            return stat;
        }

        // A bullet hit is taken as the sentry's when one of the slot's sentries fired within 120
        // ms of it and the slot itself fired no shot within 120 ms.
        bool SentryBullet(int slot, uint timeMs) =>
            NearIn(_sentryShots[slot], timeMs) && !NearIn(shotTimes[slot], timeMs);

        for (int slot = 0; slot < 4; slot++) shotTimes[slot] = new();

        foreach (var shot in _shots)
        {
            shotTimes[shot.Slot].Add(shot.TimeMs);
            var stat = Of(shot.Slot, shot.Wielded);
            stat.Shots++;
            if (shot.Hit == 2) stat.Hits++;

            // Aim is only known for the one recording, and only once it has been reported.
            if (shot.Slot == recorder && _anyAiming)
            {
                stat.AimKnown = true;
                if (shot.Aimed) stat.AimedShots++;
            }
        }

        var sentryKillHits = new Dictionary<int, List<uint>>();
        foreach (var hit in _hits)
        {
            int wielded = hit.Wielded;
            if (hit.Kind == KindBullet && SentryBullet(hit.Slot, hit.TimeMs))
            {
                wielded = WieldedSentry;
                if (hit.Lethal && hit.Settled)
                {
                    if (!sentryKillHits.TryGetValue(hit.Entity, out var times)) sentryKillHits[hit.Entity] = times = new();
                    times.Add(hit.TimeMs);
                }
                // A hit credited to a sentry is counted here. Hits from the player's own weapons
                // come from the shots above.
                Of(hit.Slot, wielded).Hits++;
            }

            var stat = Of(hit.Slot, wielded);
            if (wielded == WieldedSentry)
            {
                stat.Estimated = true;
                SentryEstimated = true;
            }
            else if (hit.Kind <= KindMelee)
            {
                if (hit.Weak) stat.Weak++;
                if (hit.Behind) stat.Backstabs++;
            }
        }

        foreach (var damage in analysis.Damages)
        {
            // A damage is taken as the sentry's only when its weapon is not known.
            int wielded = !damage.WeaponKnown && damage.Kind == KindBullet && SentryBullet(damage.Slot, damage.TimeMs) ? WieldedSentry : damage.Wielded;
            var stat = Of(damage.Slot, wielded);
            stat.Damage += damage.Amount;
            if (damage.Estimated) stat.Estimated = true;
            if (wielded == WieldedSentry)
            {
                stat.Estimated = true;
                SentryEstimated = true;
                SentryDamage[damage.Slot] += damage.Amount;
            }
        }

        foreach (var kill in analysis.Kills)
        {
            int killer = kill.Killer & 3;
            int wielded = kill.Kind == KindExplosive ? WieldedExplosive : kill.Kind == KindSentry ? WieldedSentry : kill.Wielded;
            if (kill.Kind == KindSentry) SentryKills[killer]++;

            // A bullet kill goes to the sentry when a lethal, settled hit on the same entity,
            // already credited to a sentry, lies within 50 ms on either side. The gap is taken as
            // a long so that a hit after the kill gives a negative gap rather than a wrapped one.
            if (kill.Kind == KindBullet && sentryKillHits.TryGetValue(kill.Entity, out var times) && times.Exists(t =>
            {
                long gap = (long)kill.TimeMs - t;
                return gap >= -50 && gap <= 50;
            }))
            {
                SentryKills[killer]++;
                wielded = WieldedSentry;
            }

            var stat = Of(killer, wielded);
            stat.Kills++;
            if (!kill.Exact || wielded == WieldedSentry) stat.Estimated = true;
        }
    }

    /// <summary>Whether a sorted list holds a time within the sentry match window of this one.</summary>
    private static bool NearIn(List<uint> sorted, uint t)
    {
        int lo = 0, hi = sorted.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // The list has to be in ascending order for this search to work. Sentry times are
            // appended as events arrive and own shot times in the order the shots were kept, so
            // both follow the event clock. A shot at 1000 matches a hit at 1100, because 1000 +
            // 120 reaches 1100 and 1000 lies within 1100 + 120.
            if (sorted[mid] + SentryMatchMs < t) lo = mid + 1;
            else if (sorted[mid] > t + SentryMatchMs) hi = mid - 1;
            else return true;
        }
        return false;
    }

    /// <summary>The moment the most enemies were hunting, and how many, if any ever were.</summary>
    internal bool Danger(out uint timeMs, out int hunters)
    {
        timeMs = PeakTensionMs;
        hunters = PeakTension;
        return PeakTension > 0;
    }

    /// <summary>Friendly fire a slot dealt: the rays of it that hit a player, and the damage
    /// its victims were known to take from it.</summary>
    internal (int Count, float Amount) GivenWithAmount(int slot)
    {
        float amount = 0;
        for (int victim = 0; victim < 4; victim++) amount += FriendlyDamage[victim, slot];
        return (FriendlyShots[slot], amount);
    }

    /// <summary>Friendly fire a slot took: no count is kept, only the damage where its hurts
    /// were known.</summary>
    internal (int Count, float Amount) TakenWithAmount(int slot)
    {
        float amount = 0;
        for (int attacker = 0; attacker < 4; attacker++) amount += FriendlyDamage[slot, attacker];
        return (-1, amount);
    }

    /// <summary>A slot's downs and its time down. -1 is unknown: the time spent getting up is
    /// not recorded.</summary>
    internal (int Episodes, long DownMs, long UpMs) DownTalliesOf(int slot) =>
        (Downs.Count(d => d.Slot == slot), DownMsOf[slot], -1);

    /// <summary>How often a slot was brought back and how long it lay down before, which
    /// stands for the revive time. -1 is unknown: crouching time is not recorded.</summary>
    internal (int Episodes, long ReviveMs, long CrouchMs) RescueTalliesOf(int slot) =>
        (RescuedOf[slot], RescueMsOf[slot], -1);

    /// <summary>What put a slot down, by kind of cause.</summary>
    internal DownCauses Devastation(int slot)
    {
        int friendly = 0, self = 0, hazard = 0, edge = 0, enemy = 0;
        foreach (var d in Downs.Where(d => d.Slot == slot))
            if (d.Attacker >= 0) friendly++;
            else if (d.Cause == DownCause.Explosion && d.EnemyDataId == 0) self++;
            else if (d.Cause == DownCause.Fall) edge++;
            else if (d.Cause == DownCause.Other) hazard++;
            else if (d.Cause != DownCause.Unknown) enemy++;
        return new DownCauses(friendly, self, hazard, edge, enemy);
    }

    /// <summary>What each player used, gave, found and placed.</summary>
    internal ResourceBook Resources => new(this);

    internal List<WeaponStat> WeaponsOfSlot(int slot) =>
        Weapons.Values.Where(w => w.Slot == slot).OrderByDescending(w => w.Damage).ToList();

    internal List<EnemyTypeStat> EnemyTypes() =>
        Enemies.Values.Where(t => t.DataId != 0).OrderByDescending(t => t.Killed + t.Escaped).ToList();

    /// <summary>The enemy types merged by the name each resolves to, each under the datum that
    /// appeared most.</summary>
    internal List<EnemyTypeStat> EnemyTypes(Func<ulong, string> name) =>
        EnemyTypes().GroupBy(t => name(t.DataId)).Select(g =>
        {
            // The merged entry keeps the datum with the most appearances, and on a tie the first
            // in order.
            var merged = new EnemyTypeStat { DataId = g.OrderByDescending(t => t.Appeared).First().DataId };
            foreach (var t in g)
            {
                merged.Appeared += t.Appeared;
                merged.Killed += t.Killed;
                merged.Escaped += t.Escaped;
                merged.TtkCount += t.TtkCount;
                merged.DistCount += t.DistCount;
                merged.TtkMs += t.TtkMs;
                merged.DistMetres += t.DistMetres;
                merged.HealthTaken += t.HealthTaken;
                merged.Overkill += t.Overkill;
            }
            return merged;
        }).OrderByDescending(t => t.Killed + t.Escaped).ToList();

    private readonly record struct Hit(uint TimeMs, int Entity, int Slot, int Kind, bool Settled, bool Lethal, bool Weak, bool Behind, int Wielded);

    private readonly record struct Hurt(uint TimeMs, int Slot, int Kind, ulong EnemyDataId, int AttackerPlayer, float Damage);

    private readonly record struct ShotAt(uint TimeMs, int Slot, int Wielded, bool Aimed, int Hit);
}
