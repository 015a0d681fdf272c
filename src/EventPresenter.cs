using ForgeAudio;
using ForgeCore;
using ForgeVisual;
using GameData;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// What the logged game heard and showed, on the player's machine: the shots, hits and voices on
/// the recording, and the state of every machine, door and deployed item just before a jump.
/// </summary>
internal static class EventPresenter
{
    /// <summary>
    /// Minimum gap between two hurt voices of one enemy. For hits at 1000, 1200 and 1450 ms, voices
    /// play at 1000 and 1450, because 1450 - 1000 = 450 is at least 400.
    /// </summary>
    private const uint HurtVoiceGapMs = 400u;
    /// <summary>
    /// Foam launches no more than this far apart are treated as one volley by FoamLaunch.
    /// </summary>
    private const uint BurstGapMs = 250u;
    /// <summary>
    /// How many frames a voice waits in HeldVoices before Flush decides whether to post it.
    /// </summary>
    private const int HoldFrames = 3;
    /// <summary>
    /// The window passed to GameVoices.PostedWithin: a held voice whose event the game posted
    /// within this many frames is dropped as already heard.
    /// </summary>
    private const int MatchFrames = 8;
    /// <summary>
    /// The same text is used for Skipped.Note in Unrestored and for Skipped.Resolve in Put, so a
    /// later successful put clears the note for that kind and key.
    /// </summary>
    private const string NotRestored = "level objects could not be put into their recorded state after a jump";

    /// <summary>
    /// Set at the start of every Present from the playback speed, and read by Sound, HoldSound,
    /// Show and Jumped. Jumped therefore uses the tier of the last presented record.
    /// </summary>
    private static SoundTier _tier;
    /// <summary>
    /// Effect handles filled lazily by Impact. If Fx.Find returns null the field stays null, so the
    /// lookup is tried again next time.
    /// </summary>
    private static FxHandle? _blood;
    private static FxHandle? _concrete;
    private static FxHandle? _mineBurst;
    private static FxHandle? _foamBurst;

    /// <summary>
    /// A sentry shot that Deployables.Shot could not show yet. The next presented record (through
    /// SentryAfter) or the next Flush completes it from _sentryMs and _sentryAt.
    /// </summary>
    private static bool _sentryPending;
    private static uint _sentryMs;
    private static Vector3 _sentryAt;

    /// <summary>
    /// True only while Jumped restores objects. Put reads it to silence the game's own sounds for
    /// door-like kinds.
    /// </summary>
    private static bool _jumping;

    /// <summary>
    /// The last state seen of each level object, by kind and key, so an unchanged state is not put again.
    /// </summary>
    private static readonly Dictionary<(ushort Kind, ulong Key), ulong> Last = new();

    /// <summary>
    /// When null, Put returns false without changing the level. ItemHome does nothing, Touch
    /// records no originals, and the ItemState, ItemSpawn and Show paths add no skip notes.
    /// </summary>
    internal static WorldStateSetter? Setter { get; set; }

    /// <summary>
    /// What each enemy type sounds like, looked up once.
    /// </summary>
    private static readonly Dictionary<ulong, EnemyVoice> Voices = new();

    /// <summary>
    /// The instant of each enemy's last hurt voice, so a burst of hits plays it once.
    /// </summary>
    private static readonly Dictionary<int, uint> LastHurtVoice = new();

    /// <summary>
    /// The pieces the recording moved during playback, and where they are.
    /// </summary>
    private static readonly Dictionary<(ushort Kind, ulong Key), Vector3> Touched = new();

    /// <summary>
    /// What every touched piece was in before anything recorded moved it, read only the
    /// first time it is touched.
    /// </summary>
    private static readonly Dictionary<(ushort Kind, ulong Key), (ulong State, ulong Extra)> Originals = new();

    /// <summary>
    /// What each moved piece was last put to.
    /// </summary>
    private static readonly Dictionary<(ushort Kind, ulong Key), (ulong State, ulong Extra)> Applied = new();

    /// <summary>
    /// Reads the payload of the event being presented.
    /// </summary>
    private static readonly PayloadReader EventReader = new(System.Array.Empty<byte>());

    /// <summary>
    /// Reads a payload carried alongside the event: a stored object state or the next event.
    /// </summary>
    private static readonly PayloadReader InnerReader = new(System.Array.Empty<byte>());

    /// <summary>
    /// The enemies whose tongue was launched at a target and has not come back yet.
    /// </summary>
    private static readonly HashSet<int> Launched = new();

    /// <summary>
    /// The death effect of each kind of enemy, found by name the first time one of it is shown.
    /// </summary>
    private static readonly Dictionary<string, FxHandle?> DeathBursts = new();

    /// <summary>
    /// The third-person muzzle flash of each gun kind, found once.
    /// </summary>
    private static readonly FxHandle?[] Flashes = new FxHandle?[4];

    /// <summary>
    /// Indexed in step with Flashes. Index 0 is also used for every sentry shot, and a gun's flash
    /// index is clamped to 3 before indexing.
    /// </summary>
    private static readonly string[] FlashNames =
    {
        "Game:AssaultRifle_MuzzleFlash_3RD", "Game:Pistol_MuzzleFlash_3RD", "Game:Shotgun_MuzzleFlash_3RD", "Game:SubMachine_MuzzleFlash_3RD"
    };

    /// <summary>
    /// The instant of the last foam burst played, so a volley is heard once.
    /// </summary>
    private static uint _foamBurstMs = uint.MaxValue;

    /// <summary>
    /// The instant and the item of each player's last shot, so pellets fired together sound once.
    /// </summary>
    private static readonly uint[] _shotMs = { uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue };

    /// <summary>
    /// Paired with _shotMs by player slot. A shot counts as fresh when either its time or its item
    /// differs from that slot's previous shot.
    /// </summary>
    private static readonly ulong[] _shotItem = new ulong[4];

    /// <summary>
    /// Who of the four is down.
    /// </summary>
    private static readonly bool[] Down = new bool[4];

    /// <summary>
    /// The bio scans the followed player is inside.
    /// </summary>
    private static readonly HashSet<ulong> ScanFollowed = new();

    /// <summary>
    /// Voices held back a few frames, so one the game plays itself is not heard twice.
    /// </summary>
    private static readonly List<(string Name, Vector3 At, int Frame, uint EventId)> HeldVoices = new();

    /// <summary>
    /// The game's own sounds caught while a state is put, stopped afterwards.
    /// </summary>
    private static readonly List<uint> Caught = new();

    /// <summary>
    /// Reads the record's payload through the shared EventReader, so each case reads its fields in
    /// recorded order. Unused fields are still read to advance past them. Any exception is turned
    /// into a Skipped note rather than thrown. The speed sets the tier and also limits damage pops
    /// to 2x speed or slower.
    /// </summary>
    internal static void Present(Record r, WorldState state, float speed)
    {
        // Must come first: SentryAfter and every Sound call below depend on the tier.
        _tier = PlaybackClock.Tier(speed);
        // The shared reader is re-pointed at this record. Nested payloads use InnerReader so they
        // do not move this reader's position.
        var read = EventReader.On(r.Payload);
        try
        {
            // A deferred sentry shot is resolved against this record before the record itself is
            // shown, so a same-millisecond hurt can supply the hit point.
            if (_sentryPending)
            {
                SentryAfter(r);
            }
            switch (r.EventType)
            {
                case EventKind.Shot:
                    Shot(read, state, r.TimeMs);
                    break;
                case EventKind.Note:
                    // C# evaluates arguments left to right, so the three texts and the flag are
                    // read in payload order.
                    ReplayEvents.Noted(new ReplayNote(r.TimeMs, read.Text(), read.Text(), read.Text(), read.U() != 0));
                    break;
                case EventKind.EnemyLimb:
                    Puppeteer.EnemyLimb((int)read.U(), read.U());
                    break;
                case EventKind.SentryShot:
                {
                    // The first field is read only to advance the reader.
                    read.U();
                    var (fromX, fromY, fromZ) = read.Pos();
                    var item = read.U();
                    var (toX, toY, toZ) = read.Pos();
                    var sound = read.U();
                    var burst = (int)read.U();
                    // Shot may rewrite the sound and burst through ref and supplies the muzzle
                    // point. A false result defers the shot to SentryAfter or Flush.
                    if (Deployables.Shot(item, new Vector3(fromX, fromY, fromZ), new Vector3(toX, toY, toZ), ref sound, ref burst, out var muzzle))
                    {
                        // Fire sounds need the All tier and a nonzero sound. They go straight to
                        // Post because the tier has already been checked here.
                        if (_tier == SoundTier.All && sound != 0)
                        {
                            var sounds = Deployables.FireSound(item, (uint)sound, burst, r.TimeMs);
                            if (sounds != null)
                            {
                                foreach (var name in sounds)
                                {
                                    Post(name, muzzle);
                                }
                            }
                        }
                        // Sentries always use the first muzzle flash, looked up once.
                        var flash = Flashes[0] ??= Fx.Find(FlashNames[0]);
                        if (flash != null)
                        {
                            Fx.Play(flash, muzzle, new Vector3(toX, toY, toZ));
                        }
                    }
                    else
                    {
                        // Only the firing position and time are kept. The hit point, if any, comes
                        // from the next record.
                        _sentryPending = true;
                        _sentryMs = r.TimeMs;
                        _sentryAt = new Vector3(fromX, fromY, fromZ);
                    }
                    break;
                }
                case EventKind.Scout:
                {
                    var enemy = (int)read.U();
                    var outward = read.U() == 1;
                    Puppeteer.EnemyFeelers(enemy, outward);
                    // The feeler sound plays only if the enemy's position can be placed at its
                    // pose time; the animation runs either way.
                    if (Where(state, enemy, out var at))
                    {
                        Sound(outward ? "SCOUT_FEELERS_OUT" : "SCOUT_FEELERS_IN", at, false);
                    }
                    break;
                }
                case EventKind.ItemSpawn:
                    // A positive result from Spawns is treated as spawns that could not be shown,
                    // and is noted.
                    if (Setter != null && Setter.Spawns(state.ItemSpawns, state.ItemSpawns.Count) > 0)
                    {
                        Skipped.Note("an item spawned during the recorded level could not be shown", "after a jump");
                    }
                    break;
                case EventKind.PlayerStatus:
                    Downed(read);
                    break;
                case EventKind.Melee:
                {
                    // Masking with 3 keeps the slot in 0..3; for example, 5 becomes 1. The slot is
                    // then used directly as the pose index in Where.
                    var slot = (int)read.U() & 3;
                    var swing = read.U();
                    read.U();
                    if (Where(state, slot, out var at))
                    {
                        // Swing 2 is a shove, 1 a heavy swing, and any other value a regular
                        // swing.
                        Sound(swing == 2 ? "MELEE_SHOVE" : swing == 1 ? "MELEE_SWISH_HEAVY" : "MELEE_SWISH_REGULAR", at, false);
                    }
                    break;
                }
                case EventKind.EnemyHurt:
                {
                    var hurt = EnemyHurtEvent.Read(read);
                    // When the limb point is known, the hit effects and the damage pop use it
                    // instead of the body position.
                    var onLimb = Puppeteer.LimbPoint(hurt.Entity, hurt.LimbId, out var limb);
                    if (Where(state, hurt.Entity, out var body))
                    {
                        // Only kind 0 plays the bullet-hit sound and blood. Other kinds still get
                        // the damage pop and hurt voice.
                        if (hurt.Kind == 0)
                        {
                            var hit = onLimb ? limb : body;
                            Sound("BULLETHITENEMYSYNC", hit, false);
                            Impact(ref _blood, "Game:FX_3D_Blood_Impact", hit, Vec.Up);
                        }
                        if (speed <= 2f)
                        {
                            // Shows the taken amount once settled, otherwise the raw damage.
                            // Without a limb point, the pop sits one unit above the body.
                            ReplayScreen.DamagePop(onLimb ? limb : body + Vec.Up, hurt.Settled ? hurt.Taken : hurt.Damage, hurt.Weak, hurt.Behind);
                        }
                        // The unsigned subtraction means an earlier time than the stored one wraps
                        // to a huge gap, so the voice plays.
                        if (!LastHurtVoice.TryGetValue(hurt.Entity, out var last) || r.TimeMs - last >= HurtVoiceGapMs)
                        {
                            LastHurtVoice[hurt.Entity] = r.TimeMs;
                            HoldSound(VoiceOf(state, hurt.Entity).Hurt, body);
                        }
                    }
                    break;
                }
                case EventKind.EnemyGone:
                {
                    var enemy = (int)read.U();
                    // The uint cast makes negative ids fail the 4096 bound too, before Poses is
                    // indexed. A death sound is a key sound, so it is heard in the KeyOnly tier as
                    // well.
                    if (read.U() == 1 && (uint)enemy < 4096u && state.Poses[enemy].Present)
                    {
                        ref var pose = ref state.Poses[enemy];
                        var at = new Vector3(pose.X, pose.Y, pose.Z);
                        var voice = VoiceOf(state, enemy);
                        Sound(voice.Death, at, true);
                        Burst(voice.DeathFx, at);
                    }
                    // Cleared on every removal, so a reused id starts without a throttle.
                    LastHurtVoice.Remove(enemy);
                    break;
                }
                case EventKind.Say:
                    if (_tier == SoundTier.All)
                    {
                        var said = ReplayExtras.Said(r.Payload);
                        if (said.Slot >= 0)
                        {
                            Puppeteer.StandInOf(said.Slot)?.Say(said.Slot, said.Event);
                        }
                    }
                    break;
                case EventKind.EnemyBeat:
                {
                    // Also parsed from the raw payload.
                    var (enemy, phase, x, y, z) = ReplayExtras.Beat(r.Payload);
                    Puppeteer.EnemyBeat(enemy, phase, new Vector3(x, y, z));
                    break;
                }
                case EventKind.Wake:
                {
                    var enemy = (int)read.U();
                    if (Where(state, enemy, out var at))
                    {
                        HoldSound(VoiceOf(state, enemy).Scream, at);
                    }
                    break;
                }
                case EventKind.Tongue:
                {
                    // Phase 2 launches at a target, phase 0 plays an untargeted tongue unless one
                    // is already out, and any other phase retracts.
                    var enemy = (int)read.U();
                    var phase = read.U();
                    var (x, y, z) = read.Pos();
                    var to = new Vector3(x, y, z);
                    // Field skipped. In phase 2 one more field, the target passed to EnemyTongue,
                    // is read below.
                    read.U();
                    var voice = VoiceOf(state, enemy);
                    if (phase == 2)
                    {
                        // A launch is remembered only when the puppet accepts it. That stops a
                        // phase 0 event from replaying the out animation and voice while the
                        // tongue is still out.
                        if (Puppeteer.EnemyTongue(enemy, (int)read.U(), to))
                        {
                            Launched.Add(enemy);
                        }
                        if (voice.TongueOut.Length > 0)
                        {
                            HoldSound(voice.TongueOut, to);
                        }
                    }
                    else if (phase == 0)
                    {
                        if (!Launched.Contains(enemy))
                        {
                            Puppeteer.EnemyTongue(enemy, 0, to);
                            if (voice.TongueOut.Length > 0)
                            {
                                HoldSound(voice.TongueOut, to);
                            }
                        }
                    }
                    else
                    {
                        // Removed on retract whether or not a launch was recorded.
                        Launched.Remove(enemy);
                        if (voice.TongueBack.Length > 0)
                        {
                            HoldSound(voice.TongueBack, to);
                        }
                    }
                    break;
                }
                case EventKind.Projectile:
                {
                    var kind = read.U();
                    var id = read.U();
                    var (x, y, z) = read.Pos();
                    var at = new Vector3(x, y, z);
                    // Kind 0 is an aimed projectile, 1 a foam launch, 3 a flight sample carrying a
                    // type and velocity, and 4 the end of a flight. Other kinds only consume the
                    // header.
                    if (kind == 0)
                    {
                        Flights.Fired(ReplayExtras.AimedProjectile(r.Payload).Item2);
                        Sound("SHOOTERFIREMEDIUMPROJECTILE", at, false);
                    }
                    else if (kind == 1)
                    {
                        FoamLaunch(r.TimeMs, at);
                    }
                    else if (kind == 3)
                    {
                        var type = read.U();
                        var (vx, vy, vz) = read.Pos();
                        Flights.Sample(id, r.TimeMs, at, type, new Vector3(vx, vy, vz));
                    }
                    else if (kind == 4)
                    {
                        Flights.Ended(id);
                    }
                    break;
                }
                case EventKind.Wave:
                    // The roar is posted at the camera as a key sound.
                    if (read.U() == 1 && Camera.main != null)
                    {
                        Sound("PLAY_WAVE_DISTANT_ROAR", Camera.main.transform.position, true);
                    }
                    break;
                case EventKind.Terminal:
                {
                    read.U();
                    var (x, y, z) = read.Pos();
                    Sound("TERMINAL_INPUT_3RD_PERSON", new Vector3(x, y, z), false);
                    break;
                }
                case EventKind.TerminalLine:
                case EventKind.TerminalState:
                case EventKind.TerminalInput:
                    // The flag tells Terminals whether all sounds are allowed.
                    Terminals.Present(r, _tier == SoundTier.All);
                    break;
                case EventKind.PlayerHurt:
                    if (Where(state, (int)read.U() & 3, out var hurtAt))
                    {
                        Sound("PLAYERHURTGENERIC", hurtAt, false);
                    }
                    break;
                case EventKind.EnemyAttack:
                {
                    var enemy = (int)read.U();
                    var attack = (Enemies.ES_StateEnum)(byte)read.U();
                    var target = (int)read.U();
                    var (x, y, z) = read.Pos();
                    // The last field is stored in thousandths; 1500 becomes 1.5f.
                    Puppeteer.EnemyAttack(enemy, attack, new Vector3(x, y, z), target, (float)read.U() / 1000f);
                    break;
                }
                case EventKind.EnemyHit:
                {
                    var enemy = (int)read.U();
                    var reaction = (ES_HitreactType)(byte)read.U();
                    var direction = (ImpactDirection)(byte)read.U();
                    Puppeteer.EnemyHit(enemy, reaction, direction, (int)read.U());
                    break;
                }
                case EventKind.Scream:
                {
                    var enemy = (int)read.U();
                    var kind = read.U();
                    // Kind 0 animates the scream and uses the enemy type's own scream. Any other
                    // kind plays the scout detection scream without animation.
                    if (kind == 0)
                    {
                        Puppeteer.EnemyScream(enemy, (int)read.U());
                    }
                    if (Where(state, enemy, out var at))
                    {
                        Sound(kind == 0 ? VoiceOf(state, enemy).Scream : "SCOUT_DETECT_SCREAM", at, false);
                    }
                    break;
                }
                case EventKind.Revive:
                    if (Where(state, (int)read.U() & 3, out var revivedAt))
                    {
                        Sound("REVIVEEND", revivedAt, false);
                    }
                    break;
                case EventKind.Ping:
                {
                    read.U();
                    var (x, y, z) = read.Pos();
                    Sound("PING_PLACED_GENERIC", new Vector3(x, y, z), false);
                    break;
                }
                case EventKind.ShownFx:
                case EventKind.ShownSound:
                case EventKind.ShownPose:
                case EventKind.ShownModelState:
                case EventKind.ShownHeld:
                case EventKind.ShownLoop:
                case EventKind.TrackedObject:
                case EventKind.TrackedState:
                    // These get the raw payload, the state and the tier, and present themselves.
                    ShownPlayback.Present(r.EventType, r.Payload, state, _tier, r.TimeMs);
                    break;
                case EventKind.Explosion:
                {
                    var kind = read.U();
                    var (x, y, z) = read.Pos();
                    var at = new Vector3(x, y, z);
                    // Deployables hears of every explosion. Kind 1 is the glue mine with sound and
                    // foam effect; any other kind shows only the tripmine effect.
                    Deployables.Exploded(at);
                    if (kind == 1)
                    {
                        Sound("GLUE_MINE_EXPLODE", at, false);
                        Impact(ref _foamBurst, "Game:FX_TripmineGlue", at, Vec.Up);
                    }
                    else
                    {
                        Impact(ref _mineBurst, "Game:FX_Tripmine", at, Vec.Up);
                    }
                    break;
                }
                default:
                    // Event kinds not handled above are presented only if they are state events or
                    // level pieces; others are ignored.
                    if (Timeline.IsStateEvent(r.EventType) || LevelPiece(r.EventType))
                    {
                        StateChanged(r.EventType, read);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // A failure ends only this record, and the note carries the exception message.
            Skipped.Note("event " + r.EventType + " could not be presented", ex.Message);
        }
    }

    /// <summary>
    /// Stores the lookup result even when it is null. TryGetValue then succeeds, so a missing
    /// effect is searched for only once, unlike Impact.
    /// </summary>
    private static void Burst(string name, Vector3 at)
    {
        if (!DeathBursts.TryGetValue(name, out var burst))
        {
            DeathBursts[name] = burst = Fx.Find(name);
        }
        if (burst != null)
        {
            Fx.Play(burst, at, Vec.Up);
        }
    }

    private static Vector3 MuzzleFlash(int slot, ulong flash, Vector3 origin, Vector3 end)
    {
        var standIn = Puppeteer.StandInOf(slot);
        if (standIn != null && standIn.Visible && standIn.MuzzleFlash(out var at))
        {
            return at;
        }
        var index = (int)Math.Min(flash, 3ul);
        var handle = Flashes[index] ??= Fx.Find(FlashNames[index]);
        if (handle != null)
        {
            Fx.Play(handle, origin, end - origin);
        }
        return origin;
    }

    /// <summary>
    /// The cache is passed by ref so each caller's static field fills on the first successful
    /// lookup.
    /// </summary>
    private static void Impact(ref FxHandle? cache, string name, Vector3 at, Vector3 normal)
    {
        cache ??= Fx.Find(name);
        if (cache != null)
        {
            Fx.Play(cache, at, normal);
        }
    }

    /// <summary>
    /// Reads shooter, item, origin, end, a struck flag and a hit code. The gun's stored payload
    /// under WeaponSound supplies the flash index and sound name. Three pellet records at 5000 ms
    /// with the same item draw three tracers, but only the first plays the shot and concrete-hit
    /// sounds.
    /// </summary>
    private static void Shot(PayloadReader read, WorldState state, uint timeMs)
    {
        var shooter = read.U();
        var item = read.U();
        var (ox, oy, oz) = read.Pos();
        var (ex, ey, ez) = read.Pos();
        var struck = read.U() == 1;
        var hit = read.U();
        var origin = new Vector3(ox, oy, oz);
        var end = new Vector3(ex, ey, ez);
        var slot = (int)shooter & 3;
        ulong flash = 0;
        // The stored gun payload is skip, text, flash index. Only the index is taken here.
        if (state.Objects.TryGetValue((StateKey)(EventKind.WeaponSound, item), out var gun))
        {
            var inner = InnerReader.On(gun);
            inner.U();
            inner.Text();
            flash = inner.U();
        }
        if (!FirstPerson.Muzzle(slot, out var muzzle))
        {
            muzzle = MuzzleFlash(slot, flash, origin, end);
        }
        Fx.Tracer(muzzle, end);
        if (hit == 2)
        {
            // The normal points from the hit back toward the shooter.
            Impact(ref _blood, "Game:FX_3D_Blood_Impact", end, origin - end);
        }
        // Updated before any sound, so the next pellet of the same volley compares against this
        // one.
        var fresh = _shotMs[slot] != timeMs || _shotItem[slot] != item;
        _shotMs[slot] = timeMs;
        _shotItem[slot] = item;
        if (fresh && state.Objects.TryGetValue((StateKey)(EventKind.WeaponSound, item), out var payload))
        {
            var inner = InnerReader.On(payload);
            inner.U();
            var name = inner.Text();
            // A name may stand for a list of sounds. Otherwise the name itself is played, unless
            // it is empty.
            var sounds = Deployables.ShotList(name);
            if (sounds != null)
            {
                foreach (var sound in sounds)
                {
                    Sound(sound, muzzle, false);
                }
            }
            else if (name.Length > 0)
            {
                Sound(name, muzzle, false);
            }
        }
        if (hit == 1)
        {
            Impact(ref _concrete, "Game:FX_BulletImpact_Concrete", end, origin - end);
        }
        // The concrete sound needs hit 1, or hit 0 with the struck flag set, and a fresh shot.
        if (fresh && (hit == 1 || hit == 0 && struck))
        {
            Sound("BULLETHITCONCRETESYNC", end, false);
        }
    }

    /// <summary>
    /// BinarySearch requires the report's launch times in ascending order. For launches at 1000,
    /// 1200 and 1400 ms, the one at 1000 counts 3, which is clamped up to 5, giving
    /// GLUEGUN_BURST_05. The later two stay silent because each is within 250 ms of the one before.
    /// </summary>
    private static void FoamLaunch(uint timeMs, Vector3 at)
    {
        // With no report launch list, every launch plays the single-shot sound.
        var launches = Replayer.Report?.FoamLaunches;
        if (launches == null)
        {
            Sound("GLUEGUNFIRE1SHOT", at, false);
            return;
        }
        var index = launches.BinarySearch(timeMs);
        // A time not in the list, or one already voiced, plays nothing.
        if (index < 0 || timeMs == _foamBurstMs)
        {
            return;
        }
        // Steps back to the first of several launches sharing this time, so the previous-launch
        // check looks at an earlier time.
        while (index > 0 && launches[index - 1] == timeMs)
        {
            index--;
        }
        if (index > 0 && timeMs - launches[index - 1] <= BurstGapMs)
        {
            return;
        }
        _foamBurstMs = timeMs;
        var count = 1;
        for (var i = index + 1; i < launches.Count && launches[i] - launches[i - 1] <= BurstGapMs; i++)
        {
            count++;
        }
        Sound(count == 1 ? "GLUEGUNFIRE1SHOT" : "GLUEGUN_BURST_" + Math.Clamp(count, 5, 12).ToString("00"), at, false);
    }

    /// <summary>
    /// Clears the flag first so the shot is finished exactly once. The hurt payload is read by
    /// position with InnerReader: enemy, kind, two skipped fields, then the limb id. EventReader
    /// must stay at the start for Present's switch.
    /// </summary>
    private static void SentryAfter(Record next)
    {
        _sentryPending = false;
        if (next.EventType == EventKind.EnemyHurt && next.TimeMs == _sentryMs)
        {
            var read = InnerReader.On(next.Payload);
            var enemy = (int)read.U();
            var kind = read.U();
            read.U();
            read.U();
            // Only a kind 0 hurt at the same millisecond with a known limb point aims the flash
            // and draws a tracer. All other cases show an unaimed flash.
            if (kind == 0 && Puppeteer.LimbPoint(enemy, read.U(), out var limb))
            {
                SentryShow(limb);
                return;
            }
        }
        SentryShow(null);
    }

    private static void SentryShow(Vector3? hit)
    {
        var flash = Flashes[0] ??= Fx.Find(FlashNames[0]);
        if (flash != null)
        {
            // With no hit point the flash gets a zero direction.
            Fx.Play(flash, _sentryAt, hit.HasValue ? hit.Value - _sentryAt : Vec.Zero);
        }
        if (hit is { } at)
        {
            Fx.Tracer(_sentryAt, at);
        }
    }

    private static void Downed(PayloadReader read)
    {
        var slot = (int)read.U() & 3;
        // The down flag is the eighth field here. DownedAt skips seven fields instead because it
        // skips the leading slot rather than reading it.
        for (var i = 0; i < 6; i++)
        {
            read.U();
        }
        var down = read.U() == 1;
        // Only a change from the remembered flag goes further, so repeated status records make no
        // sound.
        if (down == Down[slot])
        {
            return;
        }
        Down[slot] = down;
        // The first-person downed sound plays only for the followed player going down while the
        // camera is in Eye mode.
        if (down && slot == Replayer.Follow && ReplayCamera.Mode == ViewMode.Eye && Camera.main != null)
        {
            Sound("PLAYER_DOWNED_1ST_PERSON", Camera.main.transform.position, true);
        }
    }

    /// <summary>
    /// Rebuilds Down from the jumped-to state, so Downed's change check compares against that
    /// moment. A slot without a stored status counts as not down.
    /// </summary>
    private static void DownedAt(WorldState state)
    {
        for (var slot = 0; slot < 4; slot++)
        {
            Down[slot] = false;
            var status = state.PlayerStatus[slot];
            if (status != null)
            {
                var read = InnerReader.On(status);
                for (var i = 0; i < 7; i++)
                {
                    read.U();
                }
                Down[slot] = read.U() == 1;
            }
        }
    }

    /// <summary>
    /// Reads key, value, extra and position, then packs them with Seen. A state equal to the last
    /// one for that kind and key is dropped before any side effect.
    /// </summary>
    private static void StateChanged(ushort kind, PayloadReader read)
    {
        var key = read.U();
        var value = read.U();
        var extra = read.U();
        var (x, y, z) = read.Pos();
        var seen = Seen(kind, value, extra);
        var known = Last.TryGetValue((kind, key), out var last);
        if (known && last == seen)
        {
            return;
        }
        Last[(kind, key)] = seen;
        var at = new Vector3(x, y, z);
        // Touch runs before the put, so the piece's original state is read before the first
        // recorded change alters it.
        if (Settable(kind))
        {
            Touch(kind, key, at);
        }
        // Does something only for items, and reads the fields after the position.
        ItemHome(kind, key, read);
        switch (kind)
        {
            case EventKind.Door:
                Show(kind, key, at, value, extra, true);
                break;
            case EventKind.Scan:
            {
                // The low byte of the packed last state is the previous value, so a change of
                // extra alone does not re-put the scan. The inside check below still sees it.
                var changed = !known || (last & 255) != value;
                if (changed)
                {
                    Put(kind, key, at, value, extra, true);
                }
                if (value == 4 && changed)
                {
                    Sound("BIOSCAN_PROGRESS_COUNTER_COMPLETE", at, true);
                }
                // Bit 8 + slot of extra flags the followed player. With Follow 2 and extra 0x400,
                // bit 10 is set, so the player counts as inside while the value is 3.
                var inside = ((extra >> (8 + (Replayer.Follow & 3))) & 1) == 1 && value == 3;
                if (inside != ScanFollowed.Contains(key))
                {
                    if (inside)
                    {
                        ScanFollowed.Add(key);
                        Sound("BIOSCAN_ENTER", at, true);
                    }
                    else
                    {
                        ScanFollowed.Remove(key);
                        Sound("BIOSCAN_EXIT", at, true);
                    }
                }
                break;
            }
            case EventKind.Puzzle:
            case EventKind.Music:
                Put(kind, key, at, value, extra, true);
                break;
            case EventKind.Generator:
            case EventKind.ResourceBox:
            case EventKind.Disinfection:
            case EventKind.WeakLock:
                Show(kind, key, at, value, extra, false);
                break;
            case EventKind.ItemState:
                // A failed put is noted only when a Setter exists.
                if (Setter != null && !Put(kind, key, at, value, extra, true))
                {
                    Skipped.Note("a recorded item has no item in the replay level", "key " + key + " near " + at);
                }
                break;
            case EventKind.Sentry:
                // The deploy sound is held so the game's own deploy sound is not doubled.
                // Deployables gets the reader positioned after the position field.
                if (value == 0)
                {
                    HoldSound("SENTRYGUN_DEPLOY", at);
                }
                Deployables.Note(kind, key, value, extra, at, read, true);
                break;
            case EventKind.Mine:
                if (value == 1)
                {
                    Sound("STICKYMINETRIGGER", at, false);
                }
                Deployables.Note(kind, key, value, extra, at, read, true);
                break;
            case EventKind.Reactor:
                Put(kind, key, at, value, extra, true);
                if (value == 2)
                {
                    Sound("REACTOR_STARTUP", at, false);
                }
                else if (value == 6)
                {
                    Sound("REACTOR_SHUTDOWN", at, false);
                }
                break;
            case EventKind.Environment:
                // Environment values bypass the object setter and go straight to EnvironmentView.
                EnvironmentView.Recorded((uint)value);
                break;
            case EventKind.Foam:
                Deployables.Note(kind, key, value, extra, at, read, true);
                break;
            case EventKind.Bulkhead:
            case EventKind.HsuActivator:
            case EventKind.Portal:
                Show(kind, key, at, value, extra, true);
                break;
            case EventKind.GeneratorCluster:
            case EventKind.FogTurbine:
            case EventKind.ScanMove:
            case EventKind.Spitter:
                Show(kind, key, at, value, extra, false);
                break;
            case EventKind.Cluster:
                // As with scans, only a change in the low byte re-shows a cluster.
                if (!known || (last & 255) != value)
                {
                    Show(kind, key, at, value, extra, true);
                }
                break;
        }
    }

    /// <summary>
    /// The put is instant exactly when the change would not be heard. Key objects are heard in the
    /// KeyOnly tier as well as in All.
    /// </summary>
    private static void Show(ushort kind, ulong objectKey, Vector3 at, ulong value, ulong extra, bool key)
    {
        var heard = _tier == SoundTier.All || _tier == SoundTier.KeyOnly && key;
        if (Setter != null && !Put(kind, objectKey, at, value, extra, !heard))
        {
            Skipped.Note("a level object has no object of its kind near its recorded place", "kind " + kind + " near " + at);
        }
    }

    /// <summary>
    /// An unknown entity gets EnemyVoice.Of(null). Known ones are cached per enemy type, looked up
    /// by the type's data block name.
    /// </summary>
    private static EnemyVoice VoiceOf(WorldState state, int entity)
    {
        if (!state.Enemies.TryGetValue(entity, out var enemy))
        {
            return EnemyVoice.Of(null);
        }
        if (!Voices.TryGetValue(enemy.Item1, out var voice))
        {
            Voices[enemy.Item1] = voice = EnemyVoice.Of(GameDataBlockBase<EnemyDataBlock>.GetBlock((uint)enemy.Item1)?.name);
        }
        return voice;
    }

    /// <summary>
    /// The kinds tracked in Touched and restored on a jump.
    /// </summary>
    private static bool Settable(ushort kind)
        => kind is EventKind.Door or EventKind.Scan or EventKind.Puzzle or EventKind.Generator or EventKind.ItemState or EventKind.ResourceBox or EventKind.Reactor or EventKind.Disinfection or EventKind.Music || LevelPiece(kind);

    private static bool LevelPiece(ushort kind)
        => kind is EventKind.WeakLock or EventKind.Cluster || Machine(kind);

    /// <summary>
    /// The range test depends on the numeric order of EventKind values between Bulkhead and
    /// FogTurbine.
    /// </summary>
    private static bool Machine(ushort kind)
        => kind is >= EventKind.Bulkhead and <= EventKind.FogTurbine or EventKind.ScanMove or EventKind.Spitter;

    /// <summary>
    /// Packs extra above value so an extra-only change counts as new. A scan with value 3 and extra
    /// 5 gives 0x503; a machine with value 2 and extra 1 gives 0x10002. Other kinds compare the
    /// value alone.
    /// </summary>
    private static ulong Seen(ushort kind, ulong value, ulong extra)
    {
        if (kind is EventKind.Scan or EventKind.Foam or EventKind.WeakLock or EventKind.Cluster)
        {
            return value | extra << 8;
        }
        return Machine(kind) ? value | extra << 16 : value;
    }

    /// <summary>
    /// Skips four fields after the position, then reads a home position if the payload still has
    /// one. Each AtEnd check lets a shorter payload end without a home.
    /// </summary>
    private static void ItemHome(ushort kind, ulong key, PayloadReader read)
    {
        if (kind != EventKind.ItemState || Setter == null)
        {
            return;
        }
        for (var i = 0; i < 4; i++)
        {
            if (read.AtEnd)
            {
                return;
            }
            read.U();
        }
        if (read.AtEnd)
        {
            return;
        }
        var (x, y, z) = read.Pos();
        Setter.Home(key, new Vector3(x, y, z));
    }

    /// <summary>
    /// Originals are read only on the first touch, and only if the Setter can supply one. The last
    /// touched position is always updated.
    /// </summary>
    private static void Touch(ushort kind, ulong key, Vector3 at)
    {
        if (!Touched.ContainsKey((kind, key)) && Setter != null && Setter.Original(kind, at, out var state, out var extra))
        {
            Originals[(kind, key)] = (state, extra);
        }
        Touched[(kind, key)] = at;
    }

    /// <summary>
    /// Places the entity at its own pose time and reports whether that worked. The position is
    /// zero-initialised by Place's out parameters either way.
    /// </summary>
    private static bool Where(WorldState state, int entity, out Vector3 at)
    {
        var known = state.Place(entity, state.Poses[entity].TimeMs, out var x, out var y, out var z, out _, out _, out _, out _);
        at = new Vector3(x, y, z);
        return known;
    }

    /// <summary>
    /// Mute drops every sound. KeyOnly keeps only sounds marked as key.
    /// </summary>
    private static void Sound(string name, Vector3 at, bool key)
    {
        if (_tier == SoundTier.Mute || _tier == SoundTier.KeyOnly && !key)
        {
            return;
        }
        Post(name, at);
    }

    private static void Post(string name, Vector3 at)
    {
        ReplaySounds.Post(name, at);
    }

    /// <summary>
    /// Held voices are dropped entirely in the Mute and KeyOnly tiers, and when the name has no
    /// game event id to match against.
    /// </summary>
    private static void HoldSound(string name, Vector3 at)
    {
        if (_tier == SoundTier.Mute || _tier == SoundTier.KeyOnly)
        {
            return;
        }
        if (!AudioKit.TryGameEventId(name, out var eventId))
        {
            return;
        }
        HeldVoices.Add((name, at, Time.frameCount + HoldFrames, eventId));
    }

    /// <summary>
    /// A sentry shot still pending here had no following record, so it gets an unaimed flash. Held
    /// voices are walked backwards so RemoveAt does not skip entries.
    /// </summary>
    internal static void Flush()
    {
        if (_sentryPending)
        {
            _sentryPending = false;
            SentryShow(null);
        }
        EnvironmentView.Frame();
        ShownPlayback.Frame();
        for (var i = HeldVoices.Count - 1; i >= 0; i--)
        {
            var held = HeldVoices[i];
            if (Time.frameCount >= held.Frame)
            {
                HeldVoices.RemoveAt(i);
                // The voice is posted only if the game did not post the same event itself within
                // MatchFrames.
                if (!GameVoices.PostedWithin(held.EventId, MatchFrames))
                {
                    Post(held.Name, held.At);
                }
            }
        }
    }

    /// <summary>
    /// The fallback original state when the Setter gave none: doors and generators 1, resource
    /// boxes 2, every other kind 0.
    /// </summary>
    private static ulong FirstState(ushort kind)
    {
        return kind switch
        {
            EventKind.Door => 1,
            EventKind.Generator => 1,
            EventKind.ResourceBox => 2,
            _ => 0,
        };
    }

    /// <summary>
    /// Clears per-moment caches but keeps Touched, Originals and Applied, so pieces moved at any
    /// earlier time can be reset. Touched pieces missing from the target state go back to their
    /// originals first. Then stored extras and objects are applied, puzzle steps last. The
    /// environment value is collected along the way and given to EnvironmentView once.
    /// </summary>
    internal static void Jumped(WorldState state)
    {
        ReplaySounds.StopAll();
        ShownPlayback.Jumped(state, _tier == SoundTier.All);
        Last.Clear();
        LastHurtVoice.Clear();
        HeldVoices.Clear();
        Launched.Clear();
        Flights.Clear();
        _sentryPending = false;
        _foamBurstMs = uint.MaxValue;
        Array.Fill(_shotMs, uint.MaxValue);
        DownedAt(state);
        Setter?.Spawns(state.ItemSpawns, state.ItemSpawns.Count);
        uint environment = 0;
        // Set inside the try so the finally always clears it, even when a put throws.
        _jumping = true;
        try
        {
            foreach (var (id, at) in Touched)
            {
                // Pieces the target state stores, or that puzzle rebuilding owns, are handled by
                // the later loops.
                if (PuzzleRebuild.Owns(id.Kind) || state.Objects.ContainsKey((StateKey)id) || state.Extras.ContainsKey((StateKey)id))
                {
                    continue;
                }
                if (id.Kind == EventKind.ItemState && Setter != null && Setter.NotSpawnedYet(id.Key))
                {
                    // An item not spawned yet at the target time is forgotten in Applied, so a
                    // later put is not skipped as already done.
                    Applied.Remove(id);
                    continue;
                }
                // Without a recorded original, the kind's first state with extra 0 is used.
                var (value, extra) = Originals.TryGetValue(id, out var original) ? original : (FirstState(id.Kind), 0ul);
                if (Holds(id, value, extra))
                {
                    continue;
                }
                // Items go back to the home the Setter holds for them. Other pieces use their last
                // touched place.
                var place = id.Kind == EventKind.ItemState && Setter?.Home(id.Key) is { } home ? home : at;
                if (!Put(id.Kind, id.Key, place, value, extra, true))
                {
                    Unrestored(id.Kind, id.Key);
                }
            }
            foreach (var (key, payload) in state.Extras)
            {
                var (kind, _) = key;
                if (LevelPiece(kind) && !PuzzleRebuild.Owns(kind))
                {
                    environment = JumpedTo(kind, payload, environment);
                }
            }
            foreach (var (key, payload) in state.Objects)
            {
                var (kind, _) = key;
                // Weapon sound payloads are lookup data for Shot, not level objects.
                if (kind != EventKind.WeaponSound && !PuzzleRebuild.Owns(kind))
                {
                    environment = JumpedTo(kind, payload, environment);
                }
            }
            foreach (var step in PuzzleRebuild.Steps(Touched.Keys, state))
            {
                if (step.Payload != null)
                {
                    // The environment value returned for puzzle steps is discarded.
                    JumpedTo(step.Kind, step.Payload, environment);
                }
                else
                {
                    // A step without a payload is put back to its kind's first state at its
                    // touched place. Touched must contain the step's key, or the indexer throws.
                    if (!Put(step.Kind, step.Key, Touched[(step.Kind, step.Key)], FirstState(step.Kind), 0, true))
                    {
                        Unrestored(step.Kind, step.Key);
                    }
                    // Forgetting the applied state lets a later Holds check re-put this piece.
                    Applied.Remove((step.Kind, step.Key));
                }
            }
        }
        finally
        {
            _jumping = false;
        }
        // Given 0 when the target state stored no environment.
        EnvironmentView.Recorded(environment);
        Terminals.Jumped(state);
        ScanFollowed.Clear();
        Deployables.Restore(state);
    }

    private static void Unrestored(ushort kind, ulong key)
    {
        Skipped.Note(NotRestored, "kind " + kind + " key " + key);
    }

    /// <summary>
    /// An item whose state has a low byte of 0 never holds, so it is always put again. Other pieces
    /// hold when Applied already matches both state and extra.
    /// </summary>
    private static bool Holds((ushort Kind, ulong Key) id, ulong state, ulong extra)
    {
        if ((id.Kind != EventKind.ItemState || (byte)state != 0) && Applied.TryGetValue(id, out var applied))
        {
            return applied.State == state && applied.Extra == extra;
        }
        return false;
    }

    private static bool Put(ushort kind, ulong key, Vector3 at, ulong value, ulong extra, bool instant)
    {
        if (Setter == null)
        {
            return false;
        }
        // Quiet during a jump for doors, resource boxes and kinds from WeakLock to Portal (by
        // numeric order), and for instant spitter puts at any time. && binds tighter than ||.
        var quiet = _jumping && kind is EventKind.Door or EventKind.ResourceBox or >= EventKind.WeakLock and <= EventKind.Portal || instant && kind == EventKind.Spitter;
        if (quiet)
        {
            // The game's sounds triggered by the set are collected into Caught. The finally stops
            // the collection even if Set throws.
            GameVoices.Catch(Caught);
        }
        bool done;
        try
        {
            done = Setter.Set(kind, key, at, value, extra, instant);
        }
        finally
        {
            if (quiet)
            {
                GameVoices.Catch(null);
            }
        }
        // Stops each caught game sound, then empties the list for the next put.
        if (quiet)
        {
            foreach (var eventId in Caught)
            {
                AudioKit.StopGameEvent(eventId);
            }
            Caught.Clear();
        }
        if (done)
        {
            // Recorded only on success. A success also clears any earlier unrestored note for this
            // kind and key.
            Applied[(kind, key)] = (value, extra);
            Skipped.Resolve(NotRestored, "kind " + kind + " key " + key);
        }
        return done;
    }

    /// <summary>
    /// Uses its own reader per payload, so neither shared reader is disturbed. Setting Last makes
    /// the next recorded event with the same state a no-op. An Environment payload returns its
    /// value; other non-settable kinds only update Last. Settable ones are touched and put
    /// instantly unless they already hold.
    /// </summary>
    private static uint JumpedTo(ushort kind, byte[] payload, uint environment)
    {
        var read = new PayloadReader(payload);
        var key = read.U();
        var value = read.U();
        var extra = read.U();
        var (x, y, z) = read.Pos();
        Last[(kind, key)] = Seen(kind, value, extra);
        if (kind == EventKind.Environment)
        {
            return (uint)value;
        }
        if (!Settable(kind))
        {
            return environment;
        }
        var at = new Vector3(x, y, z);
        Touch(kind, key, at);
        ItemHome(kind, key, read);
        if (Holds((kind, key), value, extra))
        {
            return environment;
        }
        if (!Put(kind, key, at, value, extra, true))
        {
            Unrestored(kind, key);
        }
        return environment;
    }

    /// <summary>
    /// Unlike Jumped, this also forgets touched pieces, their originals and applied states, the
    /// down flags and scan membership, and clears deployables, the environment view and terminals.
    /// </summary>
    internal static void Reset()
    {
        ReplaySounds.StopAll();
        ShownPlayback.Reset();
        Last.Clear();
        LastHurtVoice.Clear();
        HeldVoices.Clear();
        Touched.Clear();
        Originals.Clear();
        Applied.Clear();
        Caught.Clear();
        _jumping = false;
        Launched.Clear();
        Flights.Clear();
        _sentryPending = false;
        _foamBurstMs = uint.MaxValue;
        Array.Fill(_shotMs, uint.MaxValue);
        Array.Clear(Down);
        ScanFollowed.Clear();
        Deployables.Clear();
        EnvironmentView.Reset();
        Terminals.Reset();
    }
}
