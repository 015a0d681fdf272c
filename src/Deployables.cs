using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeReplay;

/// Sentries, placed mines, foam blobs and thrown items of the recording, kept standing
/// in the replayed level while recorded frames want them and taken away once none does.
internal static class Deployables
{
    /// <summary>
    /// A recorded sentry or mine, keyed by its kind and recorded key.
    /// </summary>
    private sealed class Piece
    {
        internal ushort Kind;
        internal ulong Key;
        internal bool Wanted;          // set while the recording holds the piece
        internal bool Asked;           // a sentry this client asked the game to spawn
        internal bool Failed;          // told once, then left alone
        internal uint ItemId;          // a mine's item
        internal string Gear;          // a sentry's gear
        internal Vector3 At;
        internal Quaternion Rotation = Vec.Identity;
        /// <summary>
        /// -1 means never asked.
        /// </summary>
        internal float FirstAsk = -1; // when this client first tried
        internal float AskAt;         // when a refused ask may be retried
        internal float AimUntil;      // how long the facing from the last shot is kept up
        internal Vector3 Aim;
        internal SentryGunInstance Sentry;
        internal MineDeployerInstance Mine;
        internal bool LaserSet;       // a mine's detection range is set once it stands here
        internal int Owner = -1;      // the player it was put down by, -1 when not known
        internal float RemoveAt = -1; // when a queued removal clears the piece
        internal long Bullets = -1;   // last ammunition set on this client's sentry (-1 unknown,
                                      // -2 tried without ammunition to read)
    }

    /// <summary>
    /// A foam blob, keyed by its sync id. Phase is FoamSprayed, FoamGrown or FoamGone.
    /// </summary>
    private sealed class Blob
    {
        internal uint Id;
        internal ulong Phase;
        internal bool Live;           // the blob has been spawned here
        internal bool Flown;          // the spray was sent, so it is not sent again
        internal Vector3 At;
        internal Vector3 Velocity;    // the direction it was sprayed in
        internal float Volume;
        internal float Expand;
        internal float Scale;
        internal float Strength;
        /// <summary>
        /// This is the volume last handed to the game. KeepFoam compares it with Volume to choose
        /// between spawn, shrink and merge.
        /// </summary>
        internal float ShownVolume;
        internal float ShownExpand;
        internal bool Splat;
        internal int Owner = -1;
    }

    private const float RetrySeconds = 0.25f;
    private const float GiveUpSeconds = 30f;
    private const float TriggeredSeconds = 1.5f;
    private const float AimSeconds = 0.6f;
    private const float ExplosionReach = 1.5f;
    private const float ShotReach = 1.0f;
    private const uint SentryBaseItem = 97;
    private const uint ExplosiveMineItem = 125;
    /// <summary>
    /// In milliseconds, the same unit as the times FireSound is given.
    /// </summary>
    private const uint BurstGapMs = 400;

    private const ushort SentryKind = EventKind.Sentry;
    private const ushort MineKind = EventKind.Mine;
    private const ushort FoamKind = EventKind.Foam;
    private const ushort LightsExtra = EventKind.ZoneLights;
    private const ushort AmmoExtra = EventKind.SentryAmmo;
    private const ulong FoamSprayed = 0;
    private const ulong FoamGrown = 1;
    private const ulong FoamGone = 2;

    private static readonly Dictionary<(ushort kind, ulong key), Piece> Pieces = new();
    private static readonly Dictionary<uint, Blob> Blobs = new();
    private static readonly List<(ushort, ulong)> PieceGone = new();
    private static readonly List<uint> BlobGone = new();

    private static int _foamPasses;
    private static readonly Dictionary<ulong, uint> LastBurstSound = new();
    private static readonly Dictionary<string, Il2CppSystem.Collections.Generic.List<string>> ShotLists = new();
    private static readonly Vector3 Right = Vec.Of(1, 0, 0);

    private const float ThrownSnap = 3f;   // a recorded item this far from where it should be is put there
    private const float ThrownGlide = 0.06f; // seconds to reach where it should be when it moved a little

    private static readonly Dictionary<ulong, Flying> Thrown = new();
    private static readonly List<ulong> ThrownGone = new();

    /// A recorded sentry, mine or foam blob. A triggered mine stays a little before it goes.
    internal static void Note(ushort kind, ulong key, ulong value, ulong extra, Vector3 at,
                              PayloadReader read, bool live)
    {
        if (kind == FoamKind) { NoteFoam(key, value, extra, at, read, live); return; }
        // A new piece starts on the explosive mine item. A recorded item of 0 keeps whatever id
        // the piece already has.
        if (!Pieces.TryGetValue((kind, key), out var piece)) Pieces[(kind, key)] = piece = new Piece { Kind = kind, Key = key, ItemId = ExplosiveMineItem };
        piece.At = at;
        // Slots are recorded plus one, with 0 meaning unknown, and masked into 0..3. For example,
        // extra 1 gives slot 0, extra 4 gives slot 3, and extra 5 wraps to slot 0.
        piece.Owner = extra == 0 ? -1 : (int)(extra - 1) & 3;
        // The payload is read in a fixed order: rotation, then item, then a sentry's gear text. It
        // must match the order the recording was written in.
        var (pitch, yaw, roll) = read.Pos();
        piece.Rotation = Quaternion.Euler(pitch, yaw, roll);
        var item = read.U();
        if (item != 0) piece.ItemId = (uint)item;
        if (kind == SentryKind) { var gear = read.Text(); if (gear is { Length: > 0 }) piece.Gear = gear; }
        // Only value 0 keeps a piece. A live triggered mine (value 1) stays for TriggeredSeconds,
        // and each such note sets its removal time afresh from now. During a restore a triggered
        // mine is simply not wanted.
        piece.Wanted = value == 0;
        if (kind == MineKind && value == 1 && live) { piece.Wanted = true; piece.RemoveAt = ForgeCore.Frame.UnscaledTime + TriggeredSeconds; }
    }

    private static void NoteFoam(ulong key, ulong value, ulong extra, Vector3 at, PayloadReader read, bool live)
    {
        var id = (uint)key;
        if (!Blobs.TryGetValue(id, out var blob)) Blobs[id] = blob = new Blob { Id = id };
        var (dx, dy, dz) = read.Pos();
        var expand = read.U() / 1000f;
        var scale = read.U() / 1000f;
        var strength = read.U() / 1000f;
        var splat = read.U() == 1;
        var owner = read.U();
        // A blob restored while it was still being sprayed is taken away.
        blob.Phase = !live && value == FoamSprayed ? FoamGone : value;
        if (value == FoamGone) return;
        // A gone blob keeps its last place and sizes. Volume is recorded in thousandths, so extra
        // 2500 gives 2.5.
        blob.At = at; blob.Volume = extra / 1000f; blob.Expand = expand; blob.Scale = scale;
        // Only a sprayed note carries direction, strength, splat and owner; a grown note leaves
        // the earlier ones in place.
        if (value != FoamSprayed) return;
        blob.Velocity = new Vector3(dx, dy, dz);
        blob.Strength = strength; blob.Splat = splat;
        blob.Owner = owner == 0 ? -1 : (int)(owner - 1) & 3;
    }

    internal static void Restore(WorldState state)
    {
        _lightsInstant = true;
        // Everything is unwanted until the restored state names it, so pieces missing from the
        // state are taken away on the next Frame. A triggered mine's pending removal does not
        // survive the restore.
        foreach (var piece in Pieces.Values) { piece.Wanted = false; piece.RemoveAt = -1; }
        // Blobs the state does not name end as gone and are destroyed on the next foam pass.
        foreach (var blob in Blobs.Values) blob.Phase = FoamGone;
        // Each body holds key, value, extra and position; Note reads the kind's own fields from
        // the same reader after these.
        foreach (var ((kind, _), body) in state.Objects)
        {
            if (kind != SentryKind && kind != MineKind && kind != FoamKind) continue;
            var read = new PayloadReader(body);
            var key = read.U();
            var value = read.U();
            var extra = read.U();
            var (x, y, z) = read.Pos();
            var at = new Vector3(x, y, z);
            Note(kind, key, value, extra, at, read, false);
        }
    }

    /// The replayed sentry nearest to a recorded shot, within reach.
    internal static SentryGunInstance SentryNear(Vector3 at)
    {
        SentryGunInstance found = null;
        // Starting at ShotReach means no sentry farther than 1 m is ever returned. On equal
        // distances, the later piece in table order wins.
        var best = ShotReach;
        foreach (var piece in Pieces.Values)
        {
            if (piece.Kind != SentryKind || piece.Sentry == null || piece.Sentry.WasCollected) continue;
            // This uses the sentry's live position, while Exploded uses the recorded one.
            var distance = Vector3.Distance(piece.Sentry.transform.position, at);
            if (distance > best) continue;
            best = distance; found = piece.Sentry;
        }
        return found;
    }

    /// A mine just detonated at that spot: the nearest wanted mine within reach is no
    /// longer wanted.
    internal static void Exploded(Vector3 at)
    {
        Piece nearest = null;
        var best = ExplosionReach;
        foreach (var piece in Pieces.Values)
        {
            // Only wanted mines are matched, so one explosion clears at most one mine.
            if (piece.Kind != MineKind || !piece.Wanted) continue;
            var distance = Vector3.Distance(piece.At, at);
            if (distance > best) continue;
            best = distance; nearest = piece;
        }
        if (nearest != null) nearest.Wanted = false;
    }

    /// A recorded shot fired by the replayed sentry's own firing component. Returns the
    /// muzzle, so the bullet and its tracer leave from the barrel.
    internal static bool Shot(ulong key, Vector3 at, Vector3 direction, ref ulong audioId, ref int fireMode, out Vector3 muzzle)
    {
        muzzle = at;
        // The recorded key is preferred; the position is only a fallback.
        if (!Pieces.TryGetValue((SentryKind, key), out var piece))
            foreach (var candidate in Pieces.Values)
                if (candidate.Kind == SentryKind && candidate.Sentry != null
                    && Vector3.Distance(candidate.At, at) <= ShotReach) { piece = candidate; break; }
        if (piece?.Sentry == null || piece.Sentry.WasCollected) return false;
        piece.Aim = direction;
        piece.AimUntil = ForgeCore.Frame.UnscaledTime + AimSeconds;
        try
        {
            // 0 means the caller has no audio id. Both the id and the fire mode then come from the
            // recorded gear; otherwise the fire mode is left as passed in.
            if (audioId == 0 && piece.Gear != null)
            {
                var gear = new Gear.GearIDRange(piece.Gear);
                audioId = gear.GetCompID(Gear.eGearComponent.AudioSetting);
                fireMode = (int)gear.GetCompID(Gear.eGearComponent.FireMode);
            }
            var fire = piece.Sentry.m_firingComp?.TryCast<SentryGunInstance_Firing_Bullets>();
            if (fire == null) return false;
            fire.FireBullet(false, false);
            if (fire.MuzzleAlign != null) muzzle = fire.MuzzleAlign.position;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce($"A replayed sentry could not shoot: {ex.Message}");
            return false;
        }
    }

    /// The sound list for a replayed sentry shot. A burst whose block does not sound every
    /// shot sounds only when the sentry has not fired within the burst gap.
    internal static Il2CppSystem.Collections.Generic.List<string> FireSound(ulong sentry, uint audioId, int fireMode, uint timeMs)
    {
        var block = GameData.GameDataBlockBase<GameData.WeaponAudioDataBlock>.GetBlock(audioId);
        if (block == null) return null;
        var list = PerShot(block, fireMode);
        if (list == null || list.Count == 0) return null;
        // These are the same modes that PerShot maps to the burst list.
        var burst = fireMode == 1 || fireMode == 3
                    || fireMode == 12;
        if (burst && !block.TriggerBurstAudioForEachShot)
        {
            // The gap is measured from the previous shot, not from the last one that sounded,
            // because the time is stored even when the sound is dropped. With last = 1000 and now
            // = 1300, 300 < 400, so it stays silent and last becomes 1300. The subtraction is
            // unsigned, so a time earlier than last wraps to a large value and sounds.
            if (LastBurstSound.TryGetValue(sentry, out var last) && timeMs - last < BurstGapMs)
            { LastBurstSound[sentry] = timeMs; return null; }
            LastBurstSound[sentry] = timeMs;
        }
        return list;
    }

    private static Il2CppSystem.Collections.Generic.List<string> PerShot(GameData.WeaponAudioDataBlock block, int fireMode) => fireMode switch
    {
        2 or 11 => block.eventOnSyncedAutoFirePerShot3D,
        1 or 3 or 12 => block.eventOnSyncedBurstFirePerShot3D,
        _ => block.eventOnSemiFire3D,
    };

    /// The weapon audio block's list that holds the named event, remembered per name.
    internal static Il2CppSystem.Collections.Generic.List<string> ShotList(string name)
    {
        if (ShotLists.TryGetValue(name, out var found)) return found;
        found = null;
        foreach (var block in GameData.GameDataBlockBase<GameData.WeaponAudioDataBlock>.GetAllBlocks())
        {
            foreach (var list in new[] { block.eventOnSemiFire3D, block.eventOnSyncedAutoFirePerShot3D, block.eventOnSyncedBurstFirePerShot3D })
                if (list != null && list.Contains(name)) { found = list; break; }
            if (found != null) break;
        }
        // A name that no block holds is remembered as null, so the blocks are not searched again.
        ShotLists[name] = found;
        return found;
    }

    /// Each frame: pieces no longer wanted are taken away, the rest are kept standing,
    /// then the foam is kept.
    internal static void Frame(uint nowMs)
    {
        WorldStateSetter.KeepMusic();
        var now = ForgeCore.Frame.UnscaledTime;
        PieceGone.Clear();
        foreach (var (key, piece) in Pieces)
            try
            {
                if (piece.RemoveAt >= 0 && now >= piece.RemoveAt) { piece.Wanted = false; piece.RemoveAt = -1; }
                // A piece whose removal is refused stays in the table and is tried again next
                // frame.
                if (!piece.Wanted) { if (Remove(piece)) PieceGone.Add(key); continue; }
                if (piece.Kind == SentryKind) KeepSentry(piece, nowMs, now);
                else KeepMine(piece, now);
            }
            catch (Exception ex)
            {
                Skipped.Note($"a replayed {(piece.Kind == SentryKind ? "sentry" : "mine")} failed", ex.Message);
                // A failing piece stays in the table and is skipped from then on by the Failed
                // checks.
                piece.Failed = true;
            }
        // Removed after the loop because the dictionary cannot change while it is being
        // enumerated.
        foreach (var key in PieceGone) Pieces.Remove(key);
        KeepFoam();
    }

    private static bool Remove(Piece piece)
    {
        // A sentry asked for but not made yet is kept until it is there to be taken away.
        if (piece.Asked && piece.Kind == SentryKind && piece.Sentry == null) return false;
        var replicator = piece.Sentry != null && !piece.Sentry.WasCollected ? piece.Sentry.Replicator
                       : piece.Mine != null && !piece.Mine.WasCollected ? piece.Mine.Replicator
                       : null;
        if (replicator != null) Items.Despawn(replicator);
        // True even when nothing was there to despawn, so the piece is always forgotten.
        return true;
    }

    /// A refused sentry ask is retried a little later, and given up, told once, when it
    /// has not gone through in its time.
    private static bool Waited(Piece piece, float now, string what)
    {
        // The retry time is set on every refusal, including the last one.
        piece.AskAt = now + RetrySeconds;
        if (piece.FirstAsk < 0) piece.FirstAsk = now;
        // For example, first refused at t = 10 s, it is given up at t = 40 s or later.
        if (now - piece.FirstAsk < GiveUpSeconds) return false;
        Skipped.Note($"a replayed sentry could not be stood in {GiveUpSeconds} s", what);
        piece.Failed = true;
        return true;
    }

    private static void KeepSentry(Piece piece, uint nowMs, float now)
    {
        if (piece.Sentry != null && !piece.Sentry.WasCollected)
        {
            var transform = piece.Sentry.transform;
            // The threshold is compared squared, so the sentry is moved only when it is more than
            // 1 cm off.
            if (Vec.SqrLength(transform.position - piece.At) > 0.0001f)
                transform.position = piece.At;
            // The facing from the last recorded shot is held for AimSeconds after it.
            if (now < piece.AimUntil) piece.Sentry.UpdateRotation(true, false, piece.Aim);
            return;
        }
        // Once asked, no second ask is made; the piece waits for SentryMade to fill in Sentry.
        if (piece.Asked || piece.Failed || now < piece.AskAt) return;
        // The recorded gear, else the owner's recorded sentry line, else the game's first sentry.
        var gear = piece.Gear ?? SentryLine(piece.Owner, nowMs) ?? StockSentry();
        if (gear == null) { Skipped.Note("a replayed sentry could not be stood", "the recording names no sentry gear and the game lists none"); piece.Failed = true; return; }
        var range = new Gear.GearIDRange(gear);
        var prepared = ForgeCore.Gear.Prepare(range);
        // The gear and the sentry itself must both be prepared, or the ask is retried later.
        if (prepared.Status != GearAssetStatus.OK || ForgeCore.Gear.PrepareSentry().Status != GearAssetStatus.OK)
        { Waited(piece, now, prepared.Detail); return; }
        var player = OwnerAgent(piece.Owner);
        if (player == null) { Waited(piece, now, "no player's class ammunition is readable"); return; }
        var node = NodeNear(piece.At, piece.Rotation, piece.Owner);
        if (node == null) { Waited(piece, now, $"no course node near {piece.At}"); return; }
        // Asked is set before the spawn call, so the next frame does not ask again while the spawn
        // is under way.
        piece.Asked = true;
        ForgeCore.Gear.SpawnSentry(range, SentryMade(piece), piece.At, piece.Rotation, node, player);
    }

    private static ItemReplicationManager.delItemCallback SentryMade(Piece piece) =>
        new Action<ISyncedItem, Player.PlayerAgent>((ISyncedItem item, Player.PlayerAgent _) =>
        {
            try
            {
                var sentry = item.TryCast<SentryGunInstance>();
                if (sentry == null) { Plugin.Logger.ErrorOnce("The replay's sentry gear spawned something that is not a sentry."); return; }
                sentry.enabled = false;
                // Its own pickup goes, so it cannot be picked up.
                if (sentry.m_interactPickup != null) HoldPoint.Disable(sentry.m_interactPickup);
                if (sentry.TryCast<IWarpableObject>() is { } warpable)
                    LevelGeneration.Dimension.RemoveWarpable(warpable);
                piece.Sentry = sentry;
                // -1 makes KeepAmmo treat the new instance as having no ammunition set yet.
                piece.Bullets = -1;
                // If the piece was forgotten while the spawn was under way, the new sentry is
                // despawned at once.
                if (!Pieces.ContainsKey((piece.Kind, piece.Key))) Items.Despawn(sentry.Replicator);
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce($"The replay's sentry could not be set up: {ex.Message}");
            }
        });

    /// The sentry gear the owner carries now, else the newest recorded line of the owner's
    /// that holds one, else one from the recording's player list; with a known owner that
    /// finds none, the same search is made for any player.
    private static string SentryLine(int owner, uint nowMs)
    {
        if (owner >= 0 && IsSentry(Recorded.LoadoutOf(owner), out var live)) return live;
        var pending = Replayer.Pending; var report = Replayer.Report;
        var header = pending?.Header;
        var lines = report?.Presence;
        if (lines != null)
        {
            // The presence lines are scanned newest first.
            for (var i = lines.Count - 1; i >= 0; i--)
            {
                if (owner >= 0 && lines[i].Slot != owner) continue;
                if (lines[i].Loadout == null) continue;
                if (IsSentry(lines[i].Loadout, out var wanted)) return wanted;
            }
        }
        if (header != null)
            foreach (var player in header.Players)
                if (IsSentry(player.Loadout, out var wanted)) return wanted;
        // The second search has owner -1, so the recursion stops there.
        return owner < 0 ? null : SentryLine(-1, nowMs);
    }

    /// The first sentry gear the game lists for the class slot.
    private static string StockSentry()
    {
        foreach (var range in Gear.GearManager.GetAllGearForSlot(InventorySlot.GearClass))
            if (range != null && range.GetCompID(Gear.eGearComponent.BaseItem) == SentryBaseItem)
                return range.ToJSON().Replace("\n", " ");
        return null;
    }

    private static bool IsSentry(string loadout, out string line)
    {
        line = "";
        var lines = loadout.Split('\n');
        // A loadout of fewer than four lines holds no class gear line; line is then left empty.
        if (lines.Length <= 3) return false;
        line = lines[3].Trim();
        return line.Length > 0 && new Gear.GearIDRange(line).GetCompID(Gear.eGearComponent.BaseItem) == SentryBaseItem;
    }

    private static Player.PlayerAgent OwnerAgent(int slot)
    {
        foreach (var agent in Player.PlayerManager.PlayerAgentsInLevel)
            if (agent != null && ForgeCore.Gear.SentryAmmoReady(agent)) return agent;
        return null;
    }

    /// The course node at the spot, else one found a little way along the piece's own axes
    /// and the level's up, either side, else the local player's.
    private static AIGraph.AIG_CourseNode NodeNear(Vector3 at, Quaternion rotation, int owner)
    {
        if (LevelGeneration.Dimension.TryGetCourseNodeFromPos(at, out var node) && node != null) return node;
        Vector3[] axes = { rotation * Vec.Forward, rotation * Vec.Up, rotation * Right, Vec.Up };
        // Every axis is tried at the nearest distance before any farther one, each axis forward
        // and then backward. That is up to 24 lookups after the spot itself.
        foreach (var distance in new[] { 0.25f, 0.5f, 1.0f })
            foreach (var axis in axes)
            {
                if (LevelGeneration.Dimension.TryGetCourseNodeFromPos(at + axis * distance, out node) && node != null) return node;
                if (LevelGeneration.Dimension.TryGetCourseNodeFromPos(at - axis * distance, out node) && node != null) return node;
            }
        // This may still be null when there is no local player or it has no node.
        return ForgeCore.Players.Local?.CourseNode;
    }

    private static void KeepMine(Piece piece, float now)
    {
        if (piece.Mine != null && !piece.Mine.WasCollected)
        {
            // The laser is laid on the first frame after the mine is spawned, then never again for
            // that instance.
            if (!piece.LaserSet) { piece.LaserSet = true; LayLaser(piece.Mine); }
            return;
        }
        // A mine spawn returns at once, so unlike a sentry it needs no Asked flag.
        if (piece.Failed || now < piece.AskAt) return;
        var block = GameData.GameDataBlockBase<GameData.ItemDataBlock>.GetBlock(piece.ItemId);
        if (block == null) { Skipped.Note("a replayed mine has no item block", piece.ItemId.ToString()); piece.Failed = true; return; }
        var node = NodeNear(piece.At, piece.Rotation, piece.Owner);
        if (node == null) { piece.AskAt = now + RetrySeconds; return; }
        var mine = Items.Spawn(piece.ItemId, block.inventorySlot, null, ItemMode.ForceOutline, piece.At, piece.Rotation, node, out var refusal)
            ?.Item?.TryCast<MineDeployerInstance>();
        if (mine == null)
        {
            // A declined spawn is asked again on later frames rather than given up.
            if (refusal == ItemSpawnRefusal.Declined) { piece.AskAt = now + RetrySeconds; return; }
            Skipped.Note("a replayed mine could not be spawned", $"item {piece.ItemId}: {refusal}");
            piece.Failed = true; return;
        }
        // The replayed mine does not detect or run, and its own pickup goes.
        mine.m_detectionEnabled = false;
        mine.enabled = false;
        if (mine.m_interactPickup is { } pickup && pickup != null) HoldPoint.Disable(pickup);
        piece.Mine = mine;
        // A new instance gets its laser on the next frame.
        piece.LaserSet = false;
    }

    /// The mine's laser reaches to what it hits, or to its full length.
    private static void LayLaser(MineDeployerInstance mine)
    {
        var detection = mine.m_detectionComp?.TryCast<MineDeployerInstance_Detect_Laser>();
        var line = detection?.m_lineRendererAlign;
        if (detection == null || line == null) return;
        var range = detection.m_maxLineDistance;
        // The ray starts at the line renderer and goes along its forward, limited to the scan
        // mask.
        if (Physics.Raycast(line.position, line.forward, out var hit, range, detection.m_scanMask)) range = hit.distance;
        detection.UpdateDetectionRange(range);
    }

    // A sprayed blob is fired once; a grown blob is spawned, or shrunk by being taken away
    // and spawned again, or grown through the game's own merge; every thirtieth pass a grown
    // blob is checked even when its volume has not changed. Any other blob is taken away.
    private static void KeepFoam()
    {
        var manager = ProjectileManager.Current;
        if (manager == null || Blobs.Count == 0) return;
        BlobGone.Clear();
        var map = manager.m_glueGunProjectiles;
        // Passes are counted only when there is a manager and at least one blob. Every thirtieth
        // counted pass rechecks grown blobs whose volume is unchanged.
        var recheck = ++_foamPasses % 30 == 0;
        foreach (var (id, blob) in Blobs)
            try
            {
                // A sprayed blob stays tracked after being sent, until a grown or gone note
                // changes its phase.
                if (blob.Phase == FoamSprayed && blob.Flown) continue;
                if (blob.Phase == FoamGrown && blob.Live
                    && blob.Volume == blob.ShownVolume && !recheck) continue;
                var has = map != null && map.ContainsKey(id);
                if (blob.Phase == FoamSprayed)
                {
                    // One sending, once: a second send would make a second blob.
                    if (has || blob.Flown) continue;
                    blob.Flown = true;
                    var send = new ProjectileManager.pFireGlue
                    {
                        syncID = id, position = blob.At, velocity = blob.Velocity,
                        expandVolume = blob.Expand, glueStrengthMultiplier = blob.Strength, allowSplat = blob.Splat,
                    };
                    var player = OwnerAgentOrAny(blob.Owner);
                    if (player == null) continue;
                    send.owner.Set(player);
                    manager.DoFireGlue(send);
                    continue;
                }
                if (blob.Phase == FoamGrown)
                {
                    if (!has || !blob.Live)
                    {
                        manager.DoSpawnGlueStatic(new ProjectileManager.pSpawnGlueOnStatic
                        {
                            syncID = id, position = blob.At,
                            volumeDesc = new GlueVolumeDesc { volume = blob.Volume, expandVolume = blob.Expand, currentScale = blob.Scale },
                        });
                        blob.Live = true; blob.ShownVolume = blob.Volume; blob.ShownExpand = blob.Expand;
                        continue;
                    }
                    // A blob taken away here has Live cleared, so the branch above spawns it again
                    // at the recorded volume on a later pass.
                    if (blob.Volume < blob.ShownVolume)
                    {
                        // Shrank: taken away, and spawned again on a later pass.
                        manager.DoDestroyGlue(new ProjectileManager.pDestroyGlue { syncID = id });
                        blob.Live = false;
                        continue;
                    }
                    if (blob.Volume > blob.ShownVolume)
                    {
                        // Grown through the game's own merge, so its own animation runs.
                        map[id]?.SyncIncomingMerge(blob.Volume - blob.ShownVolume, System.Math.Max(0f, blob.Expand - blob.ShownExpand));
                        blob.ShownVolume = blob.Volume; blob.ShownExpand = blob.Expand;
                    }
                    continue;
                }
                // A gone blob is destroyed only if the game still holds it, and it is always
                // dropped from tracking.
                if (has) manager.DoDestroyGlue(new ProjectileManager.pDestroyGlue { syncID = id });
                BlobGone.Add(id);
            }
            catch (Exception ex)
            {
                Skipped.Note("a replayed foam blob failed", ex.Message);
                // A blob that throws is dropped, so it is not retried.
                BlobGone.Add(id);
            }
        foreach (var id in BlobGone) Blobs.Remove(id);
    }

    internal static void World(WorldState state)
    {
        // Each part has its own try, so one failing does not stop the others.
        try { KeepThrown(state); } catch (Exception ex) { Skipped.Note("a replayed thrown item failed", ex.Message); }
        try { KeepLights(state); } catch (Exception ex) { Plugin.Logger.ErrorOnce($"The recorded zone lights could not be shown: {ex.Message}"); }
        try { KeepAmmo(state); } catch (Exception ex) { Plugin.Logger.ErrorOnce($"A replayed sentry's ammunition could not be shown: {ex.Message}"); }
    }

    /// A replayed sentry's ammunition is set from its recorded bullet count whenever that
    /// changes. A sentry without a record has its own ammunition written back once.
    private static void KeepAmmo(WorldState state)
    {
        foreach (var piece in Pieces.Values)
        {
            if (piece.Kind != SentryKind || piece.Sentry == null || piece.Sentry.WasCollected)
                continue;
            if (!state.Extras.TryGetValue((AmmoExtra, piece.Key), out var data))
            {
                // -2 marks the write-back as done, so it happens once per spawned sentry.
                // SentryMade resets the mark to -1 for a new instance.
                if (piece.Bullets == -1) { piece.Bullets = -2; piece.Sentry.Ammo = piece.Sentry.Ammo; }
                continue;
            }
            var read = PayloadReader.Over(data);
            read.U();
            // The first field of the record is skipped; the bullet count is the second.
            var bullets = (long)read.U();
            if (bullets != piece.Bullets)
            {
                piece.Bullets = bullets;
                // Ammunition is the bullet count times the cost per bullet; 40 bullets at a cost
                // of 2.5 give 100. It is written only when the recorded count changes.
                piece.Sentry.Ammo = bullets * piece.Sentry.CostOfBullet;
            }
        }
    }

    private static byte[] _lights;
    private static bool _lightsInstant = true;

    /// The recorded zone lights, set only when the record changes; at once the first time
    /// after a restore.
    private static void KeepLights(WorldState state)
    {
        // The same array as last time is skipped without comparing bytes.
        if (!state.Extras.TryGetValue((LightsExtra, 0UL), out var data) || data == _lights) return;
        // A new array with identical bytes is remembered but not applied again.
        var same = _lights != null && data.AsSpan().SequenceEqual(_lights);
        _lights = data;
        if (same) return;
        var map = ReplayExtras.Lights(state);
        if (map != null) WorldStates.ZoneLights(map.Modes, _lightsInstant);
        // Only the first application after a restore or Clear is instant; later changes are not.
        _lightsInstant = false;
    }

    /// Thrown items are spawned where the recording has them, follow their recorded place
    /// every frame, and are taken away when the recording no longer holds them.
    private static void KeepThrown(WorldState state)
    {
        foreach (var flying in Thrown.Values) flying.Seen = false;
        var now = ForgeCore.Frame.UnscaledTime;
        foreach (var thrown in ReplayExtras.ThrownNow(state))
        {
            if (!Thrown.TryGetValue(thrown.Key, out var flying)) Thrown[thrown.Key] = flying = new Flying();
            flying.Seen = true;
            // An item that is not made yet stays tracked and is tried again on later frames.
            if (!flying.Made && !MakeThrown(flying, thrown, now)) continue;
            if (flying.Body == null || flying.Body.WasCollected) continue;
            var spot = new Vector3(thrown.X, thrown.Y, thrown.Z);
            var place = flying.Place;
            var at = place.position;
            // Further than ThrownSnap (3 m, compared squared as 9) the item jumps to the recorded
            // spot. Nearer, it closes 1 - e^(-dt/0.06) of the gap each frame, so the glide does
            // not depend on the frame rate. At dt = 0.016 s that is about 23% of the remaining
            // gap.
            place.position = Vec.SqrLength(at - spot) > ThrownSnap * ThrownSnap
                ? spot
                : Vector3.Lerp(at, spot, 1 - Mathf.Exp(-ForgeCore.Frame.UnscaledDeltaTime / ThrownGlide));
            if (flying.Glow != null && !flying.Glow.WasCollected && flying.Glow.m_state == eFadeState.IDLE) flying.Glow.m_progression = 1;
            // A repeller follows its recorded state and range.
            if (flying.Repeller == null || flying.Repeller.WasCollected) continue;
            // The low four bits hold the state; 2 and 3 mean the repeller is on. The upper bits
            // hold the range in tenths, so 85 gives 8.5. A range of 0 leaves the range as it is.
            var code = thrown.Extra & 0xF;
            var wanted = code is 2 or 3;
            var known = flying.Repeller.CurrentState is eFogRepellerSphereState.ON or eFogRepellerSphereState.FADE_IN;
            if (wanted)
            {
                float rangeTenths = thrown.Extra >> 4;
                if (rangeTenths > 0) flying.Repeller.Range = rangeTenths / 10;
                // The recording decides when it stops, so it is kept from running out by itself.
                flying.Repeller.InfiniteDuration = true;
                if (!known) flying.Repeller.StartRepelling();
            }
            else if (known) { flying.Repeller.StopRepelling(); }
        }
        ThrownGone.Clear();
        foreach (var (key, flying) in Thrown)
            if (!flying.Seen)
            {
                // The despawn is asked for only while both the replicator and the item's object
                // still exist; the entry is dropped either way.
                if (flying.Replicator != null && !flying.Replicator.WasCollected
                    && flying.Body is { } body && body != null && !body.WasCollected)
                    Items.Despawn(flying.Replicator);
                ThrownGone.Add(key);
            }
        foreach (var key in ThrownGone) Thrown.Remove(key);
    }

    private static bool MakeThrown(Flying flying, ThrownState thrown, float now)
    {
        if (flying.Failed || now < flying.AskAt) return false;
        var block = GameData.GameDataBlockBase<GameData.ItemDataBlock>.GetBlock(thrown.ItemId);
        var spot = new Vector3(thrown.X, thrown.Y, thrown.Z);
        // A missing item block fails for good. A missing course node is retried every RetrySeconds
        // with no time limit.
        if (block == null || !LevelGeneration.Dimension.TryGetCourseNodeFromPos(spot, out var node) || node == null)
        { if (block == null) { flying.Failed = true; Skipped.Note("a replayed thrown item has no item block", thrown.ItemId.ToString()); } else flying.AskAt = now + RetrySeconds; return false; }
        var replicator = Items.Spawn(thrown.ItemId, block.inventorySlot, null, ItemMode.ForceOutline, spot, Vec.Identity, node, out var refusal);
        var item = replicator?.Item?.TryCast<Item>();
        if (item == null)
        {
            // A declined spawn is asked again on later frames, and only told when it has
            // not gone through in the same time a sentry's ask is given.
            if (refusal == ItemSpawnRefusal.Declined)
            {
                if (flying.FirstAsk < 0) flying.FirstAsk = now;
                // Declined spawns give up after GiveUpSeconds from the first try; any other
                // refusal fails at once.
                if (now - flying.FirstAsk < GiveUpSeconds) { flying.AskAt = now + RetrySeconds; return false; }
            }
            flying.Failed = true;
            Skipped.Note("a replayed thrown item could not be spawned", $"item {thrown.ItemId}: {refusal}");
            return false;
        }
        flying.Made = true;
        flying.Replicator = replicator.TryCast<SNetwork.IReplicator>();
        flying.Body = item.gameObject;
        flying.Place = item.transform;
        // Only its place is shown: no physics, no collisions, and a grenade does not run.
        foreach (var body in item.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
        foreach (var collider in item.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        if (item.TryCast<GrenadeBase>() is { } grenade) grenade.enabled = false;
        flying.Repeller = item.TryCast<FogRepellerInstance>()?.m_repellerSphere;
        flying.Glow = item.TryCast<GlowstickInstance>();
        return true;
    }

    private static Player.PlayerAgent OwnerAgentOrAny(int slot) => ForgeCore.Players.Local;

    internal static void Clear()
    {
        // This only forgets; nothing standing in the level is despawned here.
        Pieces.Clear(); Blobs.Clear(); Thrown.Clear(); _lights = null; _lightsInstant = true;
    }

    private sealed class Flying
    {
        internal bool Seen;
        internal bool Made;
        internal bool Failed;
        internal float FirstAsk = -1;
        internal float AskAt;
        internal SNetwork.IReplicator Replicator;
        internal GameObject Body;
        internal Transform Place;
        internal FogRepeller_Sphere Repeller;
        internal GlowstickInstance Glow;
    }
}
