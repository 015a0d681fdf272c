/*
 * Turns game activity into recording rows. Harmony patch classes and subscriptions on the game's
 * hook brackets catch damage, shots, melee, enemy behaviour, world objects, terminals, projectiles
 * and player actions. Most handlers return at once unless Rec.On is set; otherwise they build a
 * row after Rec.Begin() and pass it to Rec.Emit, or to Rec.EmitState for state keyed by an object,
 * and send caught exceptions to Rec.Fail. Facts that need two hooks in one frame travel through
 * static fields: a receive prefix notes a pending enemy hit that the settle bracket consumes,
 * PlayerReceived stores a hurt kind that PlayerHit reads, and a fire bracket sets the shooter that
 * the ray exit uses. The Poll methods and several hooks compare against the last value written and
 * write only on change, so ResetRecordingState and ResetWorldState clear that memory between
 * recordings.
 */
using System;
using System.Collections.Generic;
using ChainedPuzzles;
using Enemies;
using ForgeCore;
using HarmonyLib;
using LevelGeneration;
using Gear;
using GameData;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeReplay
{
    // Recorded gameplay facts. Player damage is recorded at the receive point; the local player's own hits on enemies are read from BulletDamage/MeleeDamage on the limb, which carry gear id and distance.
    internal static partial class Hooks
    {
        /// <summary>
        /// Fallback player-hurt kind. PlayerHit writes it when no receive hook ran in the same
        /// frame, and PlayerReceived maps any receive kind it does not list to it as well.
        /// </summary>
        private const ulong OtherHurt = 6;
        /// <summary>
        /// Player whose weapon is firing right now. A fire bracket sets it on entry and clears it
        /// on both exits, so RayExit writes a shot row only for rays cast inside a fire call.
        /// </summary>
        private static PlayerAgent Shooter;
        // The gun key of the weapon Shooter is firing.
        private static ulong ShooterGun;
        /// <summary>
        /// Native pointer of the enemy damage base named by the latest receive prefix. SettleLeave
        /// writes a row only when the receiver it is settling has this same pointer.
        /// </summary>
        private static nint _pendingOn;
        /// <summary>
        /// Hit kind of the noted hit: 0 for bullet, 1 for melee and 2 for explosion, as the three
        /// receive prefixes pass them.
        /// </summary>
        private static ulong _pendingKind;
        /// <summary>
        /// Player slot credited with the noted hit. It is 255 when the source is not a live player
        /// or, for explosions, when no mine went off in the last 500 ms.
        /// </summary>
        private static ulong _pendingAttacker;
        /// <summary>
        /// Whether the noted hit may earn the from-behind bonus. SettleLeave probes the limb for
        /// that bonus only when this is set.
        /// </summary>
        private static bool _pendingDirectional;
        /// <summary>
        /// Frame in which the pending note was taken, with -1 meaning none. SettleLeave sets it
        /// back to -1, so one note settles at most one hit.
        /// </summary>
        private static int _pendingFrame = -1;
        // The same event again within this many milliseconds is not written twice.
        private const uint RepeatMs = 100;
        /// <summary>
        /// Text and time of the last game-log row written, used to drop the same line when it
        /// repeats within RepeatMs.
        /// </summary>
        private static string _lastLog;
        private static uint _lastLogMs;
        /// <summary>
        /// Last warden intel text written. Only kind-0 intel is compared against it, and
        /// ResetWorldState clears it.
        /// </summary>
        private static string _lastIntel;
        /// <summary>
        /// Last reactor text tuple written by any reactor. It is null until the first message, so
        /// that first message is written.
        /// </summary>
        private static (bool Visible, string Message, string Prefix, string Suffix)? _lastReactorText;
        /// <summary>
        /// Bytes of the last zone-lights row emitted. ZoneLights compares each freshly built row
        /// with them, and PollLights stops polling once they are set.
        /// </summary>
        private static byte[] _lastLights;
        /// <summary>
        /// Last objective-timer state written. Its default is hidden with empty fields, so a timer
        /// that starts out hidden writes nothing.
        /// </summary>
        private static (bool Shown, int Seconds, bool Blinking, string Title) _lastTimer;
        /// <summary>
        /// Movement in world units between written positions of a thrown item before it counts as
        /// moving. The 0.05 is compared squared, against 0.0025.
        /// </summary>
        private const float ThrownStep = 0.05f;
        /// <summary>
        /// Item mode value that NoteSpawned requires before it follows a spawned item as thrown.
        /// </summary>
        private const int InstanceMode = 3;
        /// <summary>
        /// Cached objective-timer UI and its game object. PollTimer looks them up again whenever
        /// either one has been destroyed.
        /// </summary>
        private static PUI_ObjectiveTimer _timer;
        private static GameObject _timerObject;
        /// <summary>
        /// Player-hurt kind set by PlayerReceived, together with the frame it was set in. PlayerHit
        /// uses the kind only in that same frame and then sets the frame to -1.
        /// </summary>
        private static ulong _hurtKind = OtherHurt;
        private static int _hurtKindFrame = -1;

        /// <summary>
        /// Harmony patch classes that Install puts on one at a time, so a class whose patch throws
        /// loses only its own hooks. Classes without the HarmonyPatch attribute, such as Sentry,
        /// Scream and EnemyAct, are reached through bracket subscriptions instead.
        /// </summary>
        private static readonly Type[] Features =
        {
            typeof(ShotHeavy), typeof(Melee), typeof(SecurityDoor), typeof(Scan), typeof(WaveStart),
            typeof(ChatMessage), typeof(Interact), typeof(Throw), typeof(Mine), typeof(Tongue),
            typeof(Projectiles),
            typeof(Scout), typeof(Noise), typeof(Ping), typeof(Wake), typeof(Environment), typeof(Presence),
            typeof(OwnDamage), typeof(ReviveBy), typeof(Supply), typeof(Disinfection),
            typeof(Say), typeof(TerminalOutput), typeof(TerminalUse), typeof(LockHook), typeof(BulkheadHook),
            typeof(HsuHook), typeof(PortalHook), typeof(ClusterHook), typeof(TurbineHook), typeof(PuzzleClusterHook),
            typeof(LaidHook), typeof(ScanMovedHook), typeof(HeldHook),
            typeof(RemoteChargeHook), typeof(HeartbeatHook), typeof(MeleeHitHook),
        };

        /// <summary>
        /// Puts every recording hook on: first the Harmony classes, then the bracket subscriptions
        /// in three groups, then the game-event handlers for checkpoints, host changes and item
        /// spawns.
        /// </summary>
        internal static void Install()
        {
            var harmony = new Harmony("EvtaNix.ForgeReplay.recorder");
            // A failure in one class is logged with the class name, and the loop goes on to the
            // next class.
            foreach (var feature in Features)
                try { harmony.CreateClassProcessor(feature).Patch(); }
                catch (Exception error) { Plugin.Logger.Error("The " + feature.Name + " recording hook could not be put on, so that part is not recorded: " + error.Message); }
            InstallBrackets();
            InstallMoreBrackets();
            InstallWorldBrackets();
            // Checkpoint rows carry 0 when a checkpoint is reached and 1 when one is reloaded,
            // both under EventKind.Checkpoint.
            GameEvents.CheckpointReached += () =>
            {
                if (!Rec.On) return;
                Rec.Begin().U(0);
                Rec.Emit(EventKind.Checkpoint);
            };
            GameEvents.MasterChanged += HostChanged;
            // Live item spawns. The row holds the gear CRC, the position, the mode, the pickup's
            // key when the item spawned as a pickup with a sync component (0 otherwise), and a
            // trailing 0 that sets it apart from census rows.
            Items.Spawned += (data, replicator) =>
            {
                if (!Rec.On) return;
                try
                {
                    var position = data.position;
                    var pickup = data.mode == ItemMode.Pickup ? replicator?.Item?.GetComponentInChildren<LG_PickupItem_Sync>() : null;
                    Rec.Begin().U(data.itemData.itemID_gearCRC).Pos(position.x, position.y, position.z).U((ulong)data.mode).U(pickup == null ? 0 : Rec.Key(pickup)).U(0);
                    Rec.Emit(EventKind.ItemSpawn);
                    // Thrown items start being followed here, right after their spawn row, so
                    // PollThrown can keep writing their positions.
                    NoteSpawned(data, replicator);
                }
                catch (Exception error) { Rec.Fail("item-spawn", error); }
            };
            GameEvents.CheckpointReloaded += () =>
            {
                if (!Rec.On) return;
                Rec.Begin().U(1);
                Rec.Emit(EventKind.Checkpoint);
                // After a checkpoint reload, PlayerRecorder is also told that the players are
                // unsettled.
                PlayerRecorder.Unsettled();
            };
        }

        /// <summary>
        /// Writes one ItemSpawn row for each pickup lying in the level when it runs. Each row ends
        /// with 1, so census rows can be told apart from live spawns, which end with 0.
        /// </summary>
        internal static void ItemCensus()
        {
            if (!Rec.On) return;
            try
            {
                foreach (var pickup in LevelFind.All<LG_PickupItem_Sync>())
                {
                    var item = pickup.item;
                    // Pickups with no item, a collected item, or a status other than PlacedInLevel
                    // are skipped.
                    if (item == null || item.WasCollected || pickup.GetCurrentState().status != ePickupItemStatus.PlacedInLevel) continue;
                    var position = pickup.transform.position;
                    // Same layout as the live spawn row in Install, with the mode fixed to Pickup
                    // and the pickup's own key.
                    Rec.Begin().U(item.pItemData.itemID_gearCRC).Pos(position.x, position.y, position.z).U((ulong)ItemMode.Pickup).U(Rec.Key(pickup)).U(1);
                    Rec.Emit(EventKind.ItemSpawn);
                }
            }
            catch (Exception error) { Rec.Fail("item-census", error); }
        }

        // A patch that will not go on loses its own class, not every recording hook queued behind it: each feature goes on separately.
        private static void Subscribe(string feature, Action subscribe)
        {
            // Only errors thrown while subscribing are caught here; exceptions raised later by a
            // hooked handler are handled inside that handler.
            try { subscribe(); }
            catch (Exception error) { Plugin.Logger.Error("The " + feature + " recording hook could not be put on, so that part is not recorded: " + error.Message); }
        }

        // Each feature goes on separately: one that cannot be found here would otherwise lose every hook queued behind it.

        private static void InstallBrackets()
        {
            // Each subscription goes through Subscribe, so one that throws while subscribing loses
            // only itself.
            Subscribe("Pack", () => GameHooks.ResourcePackApplied.Before(PackUsed));
            Subscribe("EnemyDeath", () => GameHooks.EnemyDead.Before(EnemyRecorder.NoteDead));
            // The receive hook only stores a kind. PlayerHit, watched next, writes the row and
            // uses that kind when both run in the same frame.
            Subscribe("PlayerHurt.Kind", () => GameHooks.PlayerReceived.Before(PlayerReceived));
            Subscribe("PlayerHurt", () => PlayerHits.Watch("EvtaNix.ForgeReplay", PlayerHit));
            // The bracket reads the receiver's health on entry with SettleEnter and compares it on
            // exit with SettleLeave. The float carried between them is the health before the hit.
            Subscribe("EnemyHurt.Settled", () => GameHooks.EnemyDamageReceived.Around<float>(SettleEnter, SettleLeave, null));
            // The entry lambda captures the health before the sync (0 while not recording), and
            // HealthSynced writes before and after.
            Subscribe("HealthSync", () => GameHooks.HealthSetReceived.Around<float>(receiver => Rec.On ? receiver.Health : 0f, HealthSynced, null));
            Subscribe("EnemyLimb", () => GameHooks.EnemyCustomLimbDestroyed.After(EnemyLimbDestroyed));
            // Bullet hits note kind 0 and carry the packet's own directional-bonus flag.
            // SettleLeave consumes the note in the same frame.
            Subscribe("EnemyHurt.Bullet", () => GameHooks.EnemyBulletReceived.Before((call) =>
            {
                Pending(call.Item1, 0, Attacker(call.Item2.source), call.Item2.allowDirectionalBonus);
            }));
            // Melee hits note kind 1 and pass true for the directional bonus.
            Subscribe("EnemyHurt.Melee", () => GameHooks.EnemyMeleeReceived.Before((call) =>
            {
                Pending(call.Item1, 1, Attacker(call.Item2.source), true);
            }));
            // Explosions note kind 2, credit the owner of a mine that went off in the last 500 ms
            // (255 otherwise), and pass false for the directional bonus.
            Subscribe("EnemyHurt.Explosion", () => GameHooks.EnemyExplosionReceived.Before((call) =>
            {
                if (!Rec.On) return;
                Pending(call.Item1, 2, Mine.LastExploder(), false);
            }));
            // The four fire brackets share WatchShooter. Each lambda returns the weapon itself,
            // typed as BulletWeapon.
            Subscribe("Shots", () =>
            {
                WatchShooter(GameHooks.Fire.BulletWeapon, weapon => weapon);
                WatchShooter(GameHooks.Fire.Shotgun, weapon => weapon);
                WatchShooter(GameHooks.Fire.BulletWeaponSynced, weapon => weapon);
                WatchShooter(GameHooks.Fire.ShotgunSynced, weapon => weapon);
            });
            // Shot rays: the entry side records nothing, and RayExit writes the row once the ray's
            // result is known.
            Subscribe("ShotLight", () => GameHooks.AlignedRay.Around<bool>(RayEnter, RayExit, null));
            // A push writes a melee row of kind 2 for the weapon's owner. Heavy attacks use 1 and
            // light swings use 0.
            Subscribe("ShotPush", () => GameHooks.PushEntered.After((push, _) => Melee.Swing(push.m_weapon.Owner, 2)));
            // The revive row holds only the slot of the downed player's owner.
            Subscribe("Revived", () => GameHooks.PlayerRevived.Before((downed) =>
            {
                if (!Rec.On) return;
                try
                {
                    Rec.Begin().U((ulong)downed.m_owner.PlayerSlotIndex);
                    Rec.Emit(EventKind.Revive);
                }
                catch (Exception error) { Rec.Fail("revive", error); }
            }));
            // Weak doors pass their maximum health; security doors, in SecurityDoor, pass 0.
            Subscribe("WeakDoor", () => GameHooks.WeakDoorState.After((call, _) =>
            {
                try { DoorState(call.Item1, Rec.Key(call.Item1), call.Item2, call.Item1.m_healthMax); }
                catch (Exception error) { Rec.Fail("door", error); }
            }));
            // Puzzle state rows go through World with the puzzle's status and no extra value.
            Subscribe("Puzzle", () => GameHooks.PuzzleState.After((call, _) =>
            {
                try { World(EventKind.Puzzle, call.Item1, Rec.Key(call.Item1), (ulong)call.Item3.status, 0); }
                catch (Exception error) { Rec.Fail("puzzle", error); }
            }));
            Subscribe("Wake", () => GameHooks.HibernateWakeActivated.After(Wake.Activated));
            // Wave-stop rows start with 0 and wave-start rows with 1. Both follow with WaveId, so
            // the two rows for one wave can be paired.
            Subscribe("WaveStop", () => GameHooks.WaveStopped.After((wave, _) =>
            {
                if (!Rec.On) return;
                try
                {
                    Rec.Begin().U(0).U(WaveId(wave));
                    Rec.Emit(EventKind.Wave);
                }
                catch (Exception error) { Rec.Fail("wave", error); }
            }));
            // Terminal command row: key, position, the command text, the call's second value, and
            // the player last recorded as using this terminal (slot + 1, or 0).
            Subscribe("TerminalCommand", () => GameHooks.TerminalCommand.After((call, _) =>
            {
                if (!Rec.On) return;
                try
                {
                    var terminal = call.Item1.m_terminal;
                    // A command interpreter without a terminal writes nothing.
                    if (terminal == null) return;
                    var position = terminal.transform.position;
                    var key = Rec.Key(terminal);
                    Rec.Begin().U(key).Pos(position.x, position.y, position.z).Text(call.Item3, 200).U((ulong)call.Item2).U(TerminalUserOf(key));
                    Rec.Emit(EventKind.Terminal);
                }
                catch (Exception error) { Rec.Fail("terminal", error); }
            }));
            // Generator rows put the player who changed the state, as slot + 1 or 0, in World's
            // extra field.
            Subscribe("GeneratorState", () => GameHooks.GeneratorState.After((call, _) =>
            {
                try { World(EventKind.Generator, call.Item1, Rec.Key(call.Item1), (ulong)call.Item2.status, PlayerOf(call.Item2.playerThatChangedTheState)); }
                catch (Exception error) { Rec.Fail("generator", error); }
            }));
            // Pickup state changes go through ItemState, which also keeps the first position seen
            // for each item.
            Subscribe("ItemPicked", () => GameHooks.PickupItemState.After((call, _) =>
            {
                try { ItemState(call.Item1, Rec.Key(call.Item1), call.Item3); }
                catch (Exception error) { Rec.Fail("item-state", error); }
            }));
        }

        /// <summary>
        /// The native pointer of the wave object serves as its id, so start and stop rows for one
        /// live wave carry the same number.
        /// </summary>
        private static ulong WaveId(SurvivalWave wave) => (ulong)wave.Pointer.ToInt64();

        /// <summary>
        /// Stores the kind together with the current frame; PlayerHit trusts it only within that
        /// frame.
        /// </summary>
        private static void HurtKind(ulong kind)
        {
            _hurtKind = kind;
            _hurtKindFrame = Time.frameCount;
        }

        /// <summary>
        /// Prefers the archetype's persistent ID, then the item data block's ID, then 0. Example: a
        /// gun with no archetype data and a block ID of 40 gives 40.
        /// </summary>
        private static uint GunKey(BulletWeapon gun) =>
            gun.m_archeType?.m_archetypeData?.persistentID ?? gun.ItemDataBlock?.persistentID ?? 0U;

        /// <summary>
        /// The entry callback sets Shooter to the gun's owner and, while recording, stores the gun
        /// key and notes the weapon sound once per key; it then returns true. Both exit callbacks
        /// clear Shooter. Shooter is set even when not recording, but RayExit checks Rec.On itself.
        /// </summary>
        private static void WatchShooter<TWeapon>(Bracket<TWeapon> fire, Func<TWeapon, BulletWeapon> asWeapon)
        {
            fire.Around((TWeapon weapon) => { var gun = asWeapon(weapon); Shooter = gun.Owner; try { if (Rec.On) { var item = GunKey(gun); ShooterGun = item; NoteWeaponSound(item, gun); } } catch (Exception error) { Rec.Fail("weapon-sound", error); } return true; }, (_, _, _) => Shooter = null, (_, _, _) => Shooter = null);
        }

        // What the ray struck: 1 terrain (or nothing), 2 an enemy limb, 3 a player.
        private static ulong HitKind(Weapon.WeaponHitData data)
        {
            var collider = data.rayHit.collider;
            if (collider == null) return 1;
            // The limb component is looked for on the collider itself; a player is looked for
            // anywhere up the collider's parent chain.
            if (collider.GetComponent<Dam_EnemyDamageLimb>() != null) return 2;
            if (collider.GetComponentInParent<PlayerAgent>() != null) return 3;
            return 1;
        }

        /// <summary>
        /// The entry side has nothing to record; all of the work happens in RayExit.
        /// </summary>
        private static bool RayEnter(Transform muzzle, ref Weapon.WeaponHitData data, Vector3 origin) => true;

        /// <summary>
        /// Writes one shot row: slot, gun key, origin, hit point, whether the ray reported a hit,
        /// and what it struck. Shooter is read once into a local, so the whole row uses one value.
        /// </summary>
        private static void RayExit(bool state, Transform muzzle, ref Weapon.WeaponHitData data, Vector3 originPos, ref bool result, bool ran)
        {
            var shooter = Shooter;
            if (shooter == null || !Rec.On) return;
            try
            {
                var point = data.rayHit.point;
                // kind stays 0 for a miss, so 0 means no hit and the values 1 to 3 come from
                // HitKind.
                var kind = result ? HitKind(data) : 0;
                var slot = shooter.PlayerSlotIndex;
                Rec.Begin().U((ulong)slot).U(ShooterGun).Pos(originPos.x, originPos.y, originPos.z).Pos(point.x, point.y, point.z).U(result ? 1 : 0UL).U(kind);
                Rec.Emit(EventKind.Shot);
                // Only the local player's own rays go to HostSync, flagged true when they struck
                // an enemy limb.
                if (HostSync.Sending && shooter.IsLocallyOwned) HostSync.Ray(slot, kind == 2);
            }
            catch (Exception error) { Rec.Fail("shot", error); }
        }

        /// <summary>
        /// Time of each enemy entity's last plain scream row. Scream.Emit uses it to drop the
        /// second report of one scream.
        /// </summary>
        private static readonly Dictionary<int, uint> LastScream = new();

        /// <summary>
        /// Returns entity + 1, so 0 can stand for an enemy that EnemyRecorder does not track.
        /// Example: entity 4 becomes 5.
        /// </summary>
        private static ulong EnemyAttacker(EnemyAgent enemy)
        {
            var entity = EnemyRecorder.Entity(enemy);
            return entity < 0 ? 0 : (ulong)entity + 1;
        }

        /// <summary>
        /// Returns 255 when the source is not a player, has been collected, or has no owning
        /// network player; otherwise it returns the player's slot.
        /// </summary>
        internal static ulong SlotOf(Agents.Agent source)
        {
            var player = source?.TryCast<PlayerAgent>();
            if (player == null || player.WasCollected || player.Owner == null) return 255;
            return (ulong)player.PlayerSlotIndex;
        }

        /// <summary>
        /// Resolves the networked agent reference first; an unresolved reference gives 255.
        /// </summary>
        private static ulong Attacker(Agents.pAgent source) =>
            source.TryGet(out Agents.Agent agent) ? SlotOf(agent) : 255;

        /// <summary>
        /// Notes the kind, the credited slot and the bonus flag for this receiver and frame. A
        /// later note in the same frame replaces an earlier one, so only the last receive before
        /// the settle counts.
        /// </summary>
        private static void Pending(Dam_EnemyDamageBase receiver, ulong kind, ulong attacker, bool directional)
        {
            if (!Rec.On) return;
            _pendingOn = receiver.Pointer;
            _pendingKind = kind;
            _pendingAttacker = attacker;
            _pendingDirectional = directional;
            _pendingFrame = Time.frameCount;
        }

        /// <summary>
        /// Health before the hit, or 0 when not recording; SettleLeave returns early in that case
        /// anyway.
        /// </summary>
        private static float SettleEnter(EnemyDamageCall call) => Rec.On ? call.Receiver.Health : 0f;

        /// <summary>
        /// The settled side of a hit: the health the receiver lost while processing it is what
        /// was taken. Only the hit Pending noted on this receiver in this frame is written, since
        /// only it names the kind and attacker, and the note is used up so it cannot match twice.
        /// </summary>
        private static void SettleLeave(EnemyDamageCall call, float before, bool ran)
        {
            // Nothing is written when the hooked method did not run, when the note is from another
            // frame, or when the note names another receiver.
            if (!Rec.On || !ran || _pendingFrame != Time.frameCount || _pendingOn != call.Receiver.Pointer) return;
            _pendingFrame = -1;
            try
            {
                var receiver = call.Receiver;
                // taken is the health actually lost, which can differ from the damage that was
                // passed in.
                var taken = before - receiver.Health;
                // Lethal is the hit that took the last health; its overkill is the damage beyond
                // what was left.
                var lethal = before > 0f && receiver.Health <= 0f;
                // The limb is probed for the from-behind bonus only when the noted hit allowed
                // that bonus.
                var behind = _pendingDirectional && Behind(receiver, call.LimbId, call.Position, call.Direction);
                // As for own hits, the distance runs from the source's transform to the hit point;
                // 0 without a source.
                var distance = call.Source != null ? Vector3.Distance(call.Source.transform.position, call.Position) : 0f;
                // Settled is true here. Example: 20 health before and 0 after, with a call damage
                // of 35, gives taken 20, lethal true and overkill 15.
                EnemyDamage(receiver, _pendingKind, call.Damage, _pendingAttacker, call.LimbId, true, taken, lethal,
                    lethal ? call.Damage - taken : 0f, behind, call.GearCategoryId, distance);
            }
            catch (Exception error) { Rec.Fail("enemy-hurt", error); }
        }

        /// <summary>
        /// Maps the receive kind to 0–5, and anything else to OtherHurt (6). The result is stored
        /// for PlayerHit in the same frame.
        /// </summary>
        private static void PlayerReceived(PlayerReceive call)
        {
            if (!Rec.On) return;
            ulong kind = call.Kind switch
            {
                PlayerReceiveKind.Enemy => 0UL,
                PlayerReceiveKind.EnemyProjectile => 1,
                PlayerReceiveKind.EnemyWithAttacker => 2,
                PlayerReceiveKind.EnemyProjectileWithAttacker => 3,
                PlayerReceiveKind.ErrorAlarm => 4,
                PlayerReceiveKind.WorldHazard => 5,
                _ => OtherHurt,
            };
            HurtKind(kind);
        }

        /// <summary>
        /// Writes a player-hurt row for damage above 0. The kind comes from PlayerReceived only
        /// when that ran this frame, and the frame is then cleared, so a second hit in the same
        /// frame falls back to OtherHurt.
        /// </summary>
        private static void PlayerHit(Dam_PlayerDamageBase receiver, float damage, Agents.Agent source)
        {
            if (!Rec.On || damage <= 0f) return;
            try
            {
                var kind = _hurtKindFrame == Time.frameCount ? _hurtKind : OtherHurt;
                _hurtKindFrame = -1;
                var player = source?.TryCast<PlayerAgent>();
                // The enemy value is 0 when the source is a player or is missing; otherwise it is
                // the enemy's entity + 1, which is 0 for an untracked enemy.
                var attacker = player != null || source == null ? 0UL : EnemyAttacker(source.TryCast<EnemyAgent>());
                // The last value is the hitting player's slot + 1, or 0 when no player caused the
                // damage.
                PlayerDamage(receiver, kind, damage, attacker, (ulong)(player == null ? 0 : player.PlayerSlotIndex + 1));
                // HostSync receives the victim slot, kind, damage, the hitting player's slot (-1
                // for none) and the enemy's GlobalID (0 for none). This happens only for a victim
                // that has not been collected.
                if (HostSync.Sending && receiver.Owner is { WasCollected: false } victim)
                    HostSync.Hurt(victim.PlayerSlotIndex, (int)kind, damage, player is null ? -1 : player.PlayerSlotIndex, source?.TryCast<EnemyAgent>()?.GlobalID ?? 0);
            }
            catch (Exception error) { Rec.Fail("player-hurt", error); }
        }

        /// <summary>
        /// Probes the limb with a base of 1 and a multiplier of 1, so any result above 1.001 means
        /// a from-behind bonus applied. Example: a probe result of 1.5 marks the hit as behind.
        /// </summary>
        private static bool Behind(Dam_EnemyDamageBase receiver, int limbId, Vector3 position, Vector3 direction)
        {
            var limb = Limb(receiver, limbId);
            return limb != null && limb.ApplyDamageFromBehindBonus(1f, position, direction, 1f) > 1.001f;
        }

        /// <summary>
        /// Bounds-checked lookup: null when the limb array is null or the id lies outside it,
        /// negative ids included.
        /// </summary>
        private static Dam_EnemyDamageLimb Limb(Dam_EnemyDamageBase receiver, int limbId)
        {
            var limbs = receiver.DamageLimbs;
            return limbs is not null && limbId >= 0 && limbId < limbs.Length ? limbs[limbId] : null;
        }

        /// <summary>
        /// Shared writer for every enemy-hurt row, both settled ones from SettleLeave and unsettled
        /// ones from OwnDamage. Untracked enemies are skipped, and tracked ones are marked hot
        /// before the row is built.
        /// </summary>
        private static void EnemyDamage(Dam_EnemyDamageBase damage, ulong kind, float amount, ulong attacker, int limbId, bool settled, float taken, bool lethal, float overkill, bool behind, uint gear, float distance)
        {
            var enemy = damage.Owner;
            var entity = EnemyRecorder.Entity(enemy);
            if (entity < 0) return;
            EnemyRecorder.Hot(entity);
            var limb = Limb(damage, limbId);
            // The limb type is 0 when there is no limb. Type 2 takes the armour multiplier, type 1
            // the weakspot multiplier, and any other type takes 1.
            var type = limb == null ? 0 : (int)limb.m_type;
            var multiplier = limb == null ? 1f : type == 2 ? limb.m_armorDamageMulti : type == 1 ? limb.m_weakspotDamageMulti : 1f;
            // Amounts are packed ×10, and the multiplier and distance ×100. A negative limb id
            // becomes 0 and the type is clamped to 0..2. Example: a weakspot multiplier of 3 is
            // stored as 300.
            Rec.Begin().U((ulong)entity).U(kind).U(Pack(amount, 10f)).U(attacker).U((ulong)Mathf.Max(0, limbId)).U(settled ? 1UL : 0)
                .U(Pack(taken, 10f)).U(lethal ? 1UL : 0).U(Pack(overkill, 10f)).U((ulong)Mathf.Clamp(type, 0, 2)).U(Pack(multiplier, 100f))
                .U(behind ? 1UL : 0).U(gear).U(Pack(distance, 100f));
            Rec.Emit(EventKind.EnemyHurt);
            // Only settled hits credited to slots 0 to 3 go to HostSync; the value 255 and
            // anything else is filtered out by the test below 4.
            if (settled && attacker < 4 && HostSync.Sending && enemy is not null)
                HostSync.Hit(enemy, (int)kind, (int)attacker, Mathf.Clamp(type, 0, 2), lethal, behind, taken, gear, distance);
        }

        /// <summary>
        /// Writes the health before and after a synced health set: enemy rows keyed by entity and
        /// player rows keyed by slot, both ×10. Example: 12.34 is stored as 123. A receiver that is
        /// neither kind writes nothing.
        /// </summary>
        private static void HealthSynced(Dam_SyncedDamageBase receiver, float before, bool ran)
        {
            if (!Rec.On) return;
            try
            {
                var enemy = receiver.TryCast<Dam_EnemyDamageBase>();
                if (enemy is not null)
                {
                    var entity = EnemyRecorder.Entity(enemy.Owner);
                    if (entity < 0) return;
                    Rec.Begin().U((ulong)entity).U(Pack(before, 10)).U(Pack(enemy.Health, 10));
                    Rec.Emit(EventKind.EnemyHealth);
                    return;
                }
                var player = receiver.TryCast<Dam_PlayerDamageBase>();
                if (player is not null)
                {
                    var id = player.Owner?.PlayerSlotIndex ?? -1;
                    if (id < 0) return;
                    Rec.Begin().U((ulong)id).U(Pack(before, 10)).U(Pack(player.Health, 10));
                    Rec.Emit(EventKind.PlayerHealth);
                }
            }
            catch (Exception error) { Rec.Fail("health-sync", error); }
        }

        /// <summary>
        /// Player-hurt row: slot, kind, damage ×10, enemy source (entity + 1 or 0) and player
        /// source (slot + 1 or 0). A damage base without an owner slot writes nothing.
        /// </summary>
        private static void PlayerDamage(Dam_PlayerDamageBase damage, ulong kind, float amount, ulong attacker, ulong fromPlayer)
        {
            var slot = damage.Owner?.PlayerSlotIndex ?? -1;
            if (slot < 0) return;
            Rec.Begin().U((ulong)slot).U(kind).U(Pack(amount, 10f)).U(attacker).U(fromPlayer);
            Rec.Emit(EventKind.PlayerHurt);
        }

        /// <summary>
        /// Custom limb destruction row: entity and limb id. Limbs without a base, or whose enemy is
        /// untracked, write nothing.
        /// </summary>
        private static void EnemyLimbDestroyed(Dam_EnemyDamageLimb_Custom limb, bool ran)
        {
            if (!Rec.On) return;
            try
            {
                var enemy = EnemyRecorder.Entity(limb.m_base?.Owner);
                if (enemy < 0) return;
                Rec.Begin().U((ulong)enemy).U((ulong)limb.m_limbID);
                Rec.Emit(EventKind.EnemyLimb);
            }
            catch (Exception error) { Rec.Fail("enemy-limb", error); }
        }

        /// <summary>
        /// Resource pack row: the owner's slot and the pack's persistent ID (0 without a data
        /// block). Packs used by a local owner are also sent to HostSync.
        /// </summary>
        private static void PackUsed(ResourcePackFirstPerson pack)
        {
            if (!Rec.On) return;
            try
            {
                var owner = pack.Owner;
                if (owner == null) return;
                Rec.Begin().U((ulong)owner.PlayerSlotIndex).U(pack.ItemDataBlock?.persistentID ?? 0);
                Rec.Emit(EventKind.Pack);
                if (HostSync.Sending && owner.IsLocallyOwned) HostSync.Pack(owner.PlayerSlotIndex);
            }
            catch (Exception error) { Rec.Fail("pack", error); }
        }

        /// <summary>
        /// Shared state row for world objects: key, state, extra value and position, emitted
        /// through EmitState under the same key. A null component writes nothing.
        /// </summary>
        private static void World(ushort kind, Component thing, ulong key, ulong state, ulong extra = 0)
        {
            if (thing == null || !Rec.On) return;
            var position = thing.transform.position;
            Rec.Begin().U(key).U(state).U(extra).Pos(position.x, position.y, position.z);
            Rec.EmitState(kind, key, 0, 0);
        }

        /// <summary>
        /// The door row adds the instigator (slot + 1 or 0), damage taken and health ×10, and the
        /// glue share clamped to 0..1 and ×100. Example: a glueRel of 0.42 is stored as 42, and 1.3
        /// as 100.
        /// </summary>
        private static void DoorState(Component door, ulong key, pDoorState state, float health)
        {
            if (door == null || !Rec.On) return;
            var position = door.transform.position;
            Rec.Begin().U(key).U((ulong)state.status).U(0).Pos(position.x, position.y, position.z).U(PlayerOf(state.instigator))
                .U(Pack(state.damageTaken, 10f)).U(Pack(health, 10f)).U(Pack(Mathf.Clamp01(state.glueRel), 100f));
            Rec.EmitState(EventKind.Door, key, 0, 0);
        }

        /// <summary>
        /// Pickup state row. After the position and the player (slot + 1 or 0) come ammo ×100, the
        /// dropped-on-floor and linked-to-machine flags, and the home position.
        /// </summary>
        private static void ItemState(Component item, ulong key, pPickupItemState state)
        {
            if (item == null || !Rec.On) return;
            var position = item.transform.position;
            // The first position seen for a key becomes its home and stays until ResetWorldState
            // clears the map, so an item that has moved still reports where it was first seen.
            if (!ItemHome.TryGetValue(key, out var home)) ItemHome[key] = home = position;
            Rec.Begin().U(key).U((ulong)state.status).U(0).Pos(position.x, position.y, position.z).U(PlayerOf(state.pPlayer))
                .U(Pack(state.custom.ammo, 100f)).U(state.placement.droppedOnFloor ? 1UL : 0).U(state.placement.linkedToMachine ? 1UL : 0)
                .Pos(home.x, home.y, home.z);
            Rec.EmitState(EventKind.ItemState, key, 0, 0);
        }

        /// <summary>
        /// Second group of bracket subscriptions: sentries, mines, screams, enemy actions, wake and
        /// noise, world objects and the game log.
        /// </summary>
        private static void InstallMoreBrackets()
        {
            // SentryLifecycle is subscribed twice, once for each step group, so Placed and Removed
            // each go on even if the other subscription throws.
            Subscribe("Sentry.Placed", () => GameHooks.SentryLifecycle.After((call, _) =>
            {
                if (call.Step == SentryStep.Placed) Sentry.Placed(call.Sentry);
            }));
            Subscribe("Sentry.Shot", () => GameHooks.SentryFired.Before(Sentry.Fired));
            Subscribe("Sentry.Removed", () => GameHooks.SentryLifecycle.After((call, _) =>
            {
                // Picked up, destroyed and despawned all write the same removed state.
                if (call.Step is SentryStep.PickedUp or SentryStep.Destroyed or SentryStep.Despawned) Sentry.Removed(call.Sentry);
            }));
            Subscribe("Mine.Placed", () => GameHooks.MineSpawned.After((mine, _) => Mine.Placed(mine)));
            Subscribe("Mine.PickedUp", () => GameHooks.MinePickedUp.After((call, _) => Mine.PickedUp(call.Item1)));
            Subscribe("Scream.Scouted", () => GameHooks.ScoutScreamActivated.After((scream, _) => Scream.Scouted(scream)));
            Subscribe("Reload", () => GameHooks.ReloadTriggered.After((item, _) => Reloaded(item)));
            // Both scream hooks can fire for one scream; Scream.Emit drops the duplicate.
            Subscribe("Scream", () =>
            {
                GameHooks.EnemyScreamStarted.After((scream, _) => Scream.Screamed(scream));
                GameHooks.EnemyScreamed.After((scream, _) => Scream.Screamed(scream));
            });
            Subscribe("EnemyAttack", () => GameHooks.EnemyAttackStarted.After((call, _) => EnemyAct.Attack(call.Item1, call.Item2, call.Item3)));
            Subscribe("EnemyHitreact", () => GameHooks.EnemyHitreacted.After((state, _) => EnemyAct.Hitreact(state)));
            Subscribe("Scout.On", () => GameHooks.ScoutDetectionEntered.After((scout, _) => Scout.On(scout)));
            Subscribe("Wake.Handed", () => GameHooks.EnemyTargetInjected.After(Wake.Handed));
            // The noise bracket raises Wake's hearing flag on entry and lowers it on either exit,
            // so wake rows written inside it are marked as heard.
            Subscribe("Wake.Noise", () => GameHooks.HibernatingNoiseHeard.Around<bool>(Wake.Hearing, (_, _, _) => Wake.Heard(), (_, _, _) => Wake.Heard()));
            Subscribe("WakeUp", () => GameHooks.HibernateWakeupStarted.After(WakeUp));
            // Detection start and detection end both hand the enemy to EnemyRecorder.Mind.
            Subscribe("SleepSense", () =>
            {
                GameHooks.HibernateDetectionStarted.After(SleepSensed);
                GameHooks.HibernateDetectionEnded.After(SleepSensed);
            });
            Subscribe("Noise.Made", () => GameHooks.NoiseMade.Before(Noise.Made));
            // Resource container rows go through World with no extra value.
            Subscribe("ResourceBox", () => GameHooks.ResourceContainerState.After((call, _) =>
            {
                try { World(EventKind.ResourceBox, call.Item1, Rec.Key(call.Item1), (ulong)call.Item2.status, 0); }
                catch (Exception error) { Rec.Fail("resource-box", error); }
            }));
            Subscribe("Reactor", () => GameHooks.ReactorState.After((call, _) =>
            {
                try { ReactorState(call.Item1, call.Item3); }
                catch (Exception error) { Rec.Fail("reactor", error); }
            }));
            // Reactor text rows are written only when the tuple of visibility, message, prefix and
            // suffix differs from the last one written by any reactor.
            Subscribe("ReactorText", () => GameHooks.ReactorMessage.After((call, _) =>
            {
                if (!Rec.On) return;
                try
                {
                    var text = (call.Visible, call.Message, call.TimerPrefix, call.TimerSuffix);
                    // The tuple comparison is field by field, so a change in any one of the four
                    // strings or the flag writes a row.
                    if (_lastReactorText is { } last && last == text) return;
                    _lastReactorText = text;
                    var key = Rec.Key(call.Reactor);
                    Rec.Begin().U(key).U(call.Visible ? 1UL : 0).Text(call.Message, 500).Text(call.TimerPrefix, 200).Text(call.TimerSuffix, 200);
                    Rec.EmitState(EventKind.ReactorText, key, 0, 0);
                }
                catch (Exception error) { Rec.Fail("reactor-text", error); }
            }));
            // The game log drops a line that is identical to the last written one within RepeatMs.
            Subscribe("GameLog", () => GameHooks.GameLogAdded.After((call, _) =>
            {
                if (!Rec.On) return;
                try
                {
                    var now = PlayerRecorder.Now;
                    // The time moves on only when a row is written. Example: a line at 1000 ms,
                    // again at 1080 ms (dropped), and again at 1160 ms, which is 160 ms after the
                    // last write, so it is written.
                    if (call.Item1 == _lastLog && now - _lastLogMs <= RepeatMs) return;
                    _lastLog = call.Item1;
                    _lastLogMs = now;
                    Rec.Begin().U((ulong)call.Item2).Text(call.Item1, 200);
                    Rec.Emit(EventKind.GameLog);
                }
                catch (Exception error) { Rec.Fail("game-log", error); }
            }));
        }

        /// <summary>
        /// Reactor row: key, status, progress 0..100, position, state count (negatives stored as
        /// 0), verify-failed flag and override code text. Example: a progress of 0.456 is stored as
        /// 46.
        /// </summary>
        private static void ReactorState(LG_WardenObjective_Reactor reactor, pReactorState state)
        {
            if (!Rec.On) return;
            var key = Rec.Key(reactor);
            var position = reactor.transform.position;
            Rec.Begin().U(key).U((ulong)state.status).U((ulong)Mathf.RoundToInt(Mathf.Clamp01(state.stateProgress) * 100f))
                .Pos(position.x, position.y, position.z).U((ulong)Math.Max(0, state.stateCount)).U(state.verifyFailed ? 1UL : 0)
                .Text(reactor.CurrentStateOverrideCode, 200);
            Rec.EmitState(EventKind.Reactor, key, 0, 0);
        }

        /// <summary>
        /// Per-slot repeat filter for interact and throw rows. Slots above 3 are not filtered and
        /// do not touch the array. A zero time marks a slot with no earlier call.
        /// </summary>
        private static bool Repeated((ulong Type, uint Ms)[] last, ulong slot, ulong type)
        {
            if (slot > 3) return false;
            var now = PlayerRecorder.Now;
            var (lastType, lastMs) = last[slot];
            last[slot] = (type, now);
            // The entry is overwritten on every call, so the window runs from the previous call
            // rather than the last write. Example: type 3 at 1000 ms and again at 1080 ms counts
            // as a repeat.
            return lastType == type && lastMs != 0 && now - lastMs <= RepeatMs;
        }

        /// <summary>
        /// Clears every per-recording memory, so a new recording writes each state afresh instead
        /// of matching values left from the last one.
        /// </summary>
        internal static void ResetRecordingState()
        {
            SoundNoted.Clear();
            LastScream.Clear();
            Array.Clear(LastInteract);
            Array.Clear(LastThrow);
            _lastLog = null;
            Array.Clear(LastObjective);
            Mine.Reset();
            Sentry.Reset();
            Melee.Reset();
            Projectiles.Reset();
            Wake.Reset();
            PlayerRecorder.ForgetLoadouts();
            // With -1 stored, the first poll after a reset writes the current music state.
            _lastMusic = -1;
            ResetWorldState();
        }

        /// <summary>
        /// Picks the fire sound name. It tries the auto, burst or semi per-shot event list by fire
        /// mode (Semi when there is no archetype data), then the semi list, then the weapon's semi
        /// name array, then its burst array, and returns "" when all of them are empty.
        /// </summary>
        private static string ShotSound(BulletWeapon weapon)
        {
            var audio = weapon.AudioData;
            var mode = weapon.ArchetypeData?.FireMode ?? eWeaponFireMode.Semi;
            if (audio is not null)
            {
                var events = mode is eWeaponFireMode.Auto or eWeaponFireMode.AutoSentry
                    ? audio.eventOnSyncedAutoFirePerShot3D
                    : mode is eWeaponFireMode.Burst or eWeaponFireMode.SemiBurst or eWeaponFireMode.BurstSentry
                        ? audio.eventOnSyncedBurstFirePerShot3D
                        : audio.eventOnSemiFire3D;
                var sound = First(events);
                if (sound != null) return sound;
                sound = First(audio.eventOnSemiFire3D);
                if (sound != null) return sound;
            }
            var names = weapon.m_audioFireSemi;
            // The burst array is used only when the semi array is null or empty.
            if (names is null || names.Length == 0) names = weapon.m_audioFireBurst;
            return names is null || names.Length <= 0 ? "" : names[0];
        }

        /// <summary>
        /// Returns the first entry that is neither null nor empty, or null for a null list or one
        /// with no such entry.
        /// </summary>
        private static string First(Il2CppSystem.Collections.Generic.List<string> events)
        {
            if (events is null) return null;
            for (var i = 0; i < events.Count; i++)
                if (!string.IsNullOrEmpty(events[i])) return events[i];
            return null;
        }

        /// <summary>
        /// Returns 2 for shotguns, synced ones included, 1 for weapons whose data block sits in the
        /// GearSpecial slot, and 0 otherwise.
        /// </summary>
        private static ulong FlashClass(BulletWeapon weapon)
        {
            if (weapon.TryCast<Shotgun>() != null || weapon.TryCast<ShotgunSynced>() != null) return 2;
            var data = weapon.ItemDataBlock;
            return data is not null && data.inventorySlot == InventorySlot.GearSpecial ? 1UL : 0;
        }

        /// <summary>
        /// Scales, rounds to the nearest integer and clamps negatives to 0. Example: Pack(12.34f,
        /// 10f) gives 123, and Pack(-2f, 10f) gives 0.
        /// </summary>
        private static ulong Pack(float value, float scale) => (ulong)Mathf.Max(0, Mathf.RoundToInt(value * scale));

        /// <summary>
        /// Writes one WeaponSound row per item id for each recording, since SoundNoted is cleared
        /// only by ResetRecordingState. A null weapon, or an id already noted, writes nothing.
        /// </summary>
        private static void NoteWeaponSound(uint itemId, BulletWeapon weapon)
        {
            if (weapon == null || !SoundNoted.Add(itemId)) return;
            var sound = ShotSound(weapon);
            var writer = Rec.Begin().U(itemId).Text(sound, 200).U(FlashClass(weapon));
            var archetype = weapon.m_archeType?.m_archetypeData;
            // Archetype damage, both falloff distances and the shared falloff minimum are added
            // only when archetype data exists, so these rows vary in length.
            if (archetype is not null)
                writer.U(Pack(archetype.Damage, 100f)).U(Pack(archetype.DamageFalloff.x, 10f)).U(Pack(archetype.DamageFalloff.y, 10f)).U(Pack(BulletWeapon.s_falloffMin, 100f));
            Rec.EmitState(EventKind.WeaponSound, itemId, 0, 0);
        }

        /// <summary>
        /// The reload row holds only the owner's slot, 255 when there is none.
        /// </summary>
        private static void Reloaded(ItemEquippable item)
        {
            if (!Rec.On) return;
            try
            {
                Rec.Begin().U(Slot(item.Owner));
                Rec.Emit(EventKind.Reload);
            }
            catch (Exception error) { Rec.Fail("reload", error); }
        }

        /// <summary>
        /// Same test as SlotOf for a PlayerAgent already in hand: 255 when it is null, collected or
        /// has no owner.
        /// </summary>
        private static ulong Slot(PlayerAgent player)
        {
            if (player == null || player.WasCollected || player.Owner == null) return 255;
            return (ulong)player.PlayerSlotIndex;
        }

        /// <summary>
        /// Returns slot + 1, or 0 for an item without a live owner; the +1 keeps slot 0 apart from
        /// no owner. Example: slot 0 becomes 1.
        /// </summary>
        private static ulong OwnerExtra(Item item)
        {
            var owner = item.Owner;
            if (owner == null || owner.WasCollected || owner.Owner == null) return 0;
            return (ulong)owner.PlayerSlotIndex + 1;
        }

        /// <summary>
        /// State row for deployed items: key, state, owner (slot + 1 or 0), position, Euler angles
        /// and item id.
        /// </summary>
        private static void Deployed(ushort kind, Item item, ulong key, ulong state, ulong itemId, GearIDRange gear = null)
        {
            if (!Rec.On) return;
            var transform = item.transform;
            var position = transform.position;
            var angles = transform.eulerAngles;
            var writer = Rec.Begin().U(key).U(state).U(OwnerExtra(item)).Pos(position.x, position.y, position.z).Pos(angles.x, angles.y, angles.z).U(itemId);
            // Sentries also carry their gear as JSON with newlines replaced by spaces, or an empty
            // string when the gear is null.
            if (kind == EventKind.Sentry) writer.Text(gear is null ? "" : gear.ToJSON().Replace("\n", " "), 8192);
            Rec.EmitState(kind, key, 0, 0);
        }

        /// <summary>
        /// Wake-up row for a tracked enemy, which is marked hot: two flags around a count clamped
        /// at 0 and a float ×1000, in the order of the hooked call's values.
        /// </summary>
        private static void WakeUp((ES_HibernateWakeUp State, bool, int, float, bool) call, bool ran)
        {
            if (!Rec.On) return;
            try
            {
                var entity = EnemyRecorder.Entity(call.State.m_enemyAgent);
                if (entity < 0) return;
                EnemyRecorder.Hot(entity);
                Rec.Begin().U((ulong)entity).U(call.Item2 ? 1UL : 0).U((ulong)Math.Max(0, call.Item3)).U(Pack(call.Item4, 1000f)).U(call.Item5 ? 1UL : 0);
                Rec.Emit(EventKind.WakeUp);
            }
            catch (Exception error) { Rec.Fail("wake-up", error); }
        }

        /// <summary>
        /// While recording, the hibernating enemy is passed to EnemyRecorder.Mind.
        /// </summary>
        private static void SleepSensed(ES_Hibernate hibernate, bool ran)
        {
            if (Rec.On) EnemyRecorder.Mind(hibernate.m_enemyAgent);
        }

        /// <summary>
        /// A gear change writes a joined presence row for the slot, with the player's nickname and
        /// loadout.
        /// </summary>
        internal static void GearChanged(SNet_Player owner, int slot, string loadout)
        {
            try { Presence.Write((ulong)slot, 1, owner.NickName, loadout); }
            catch (Exception error) { Rec.Fail("presence", error); }
        }

        /// <summary>
        /// Writes the music state machine's state only when it differs from the last value written.
        /// Nothing is written when there is no machine.
        /// </summary>
        internal static void PollMusic()
        {
            if (!Rec.On) return;
            var machine = MusicManager.Machine;
            if (machine is null) return;
            try
            {
                var state = (int)machine.CurrentState;
                if (state == _lastMusic) return;
                _lastMusic = state;
                // The row uses the World layout of key, state, extra and position, with key 0 and
                // a zero position.
                Rec.Begin().U(0).U((ulong)state).U(0).Pos(0f, 0f, 0f);
                Rec.EmitState(EventKind.Music, 0, 0, 0);
            }
            catch (Exception error) { Rec.Fail("music", error); }
        }

        /// <summary>
        /// Checks the main, second and third objective layers in that order; each layer writes only
        /// when it changes.
        /// </summary>
        internal static void PollObjective()
        {
            if (!Rec.On) return;
            try
            {
                var state = WardenObjectiveManager.CurrentState;
                Objective(0, (int)state.main_status, (int)state.main_subObj, state.main_chainIndex, state);
                Objective(1, (int)state.second_status, (int)state.second_subObj, state.second_chainIndex, state);
                Objective(2, (int)state.third_status, (int)state.third_subObj, state.third_chainIndex, state);
            }
            catch (Exception error) { Rec.Fail("objective", error); }
        }

        /// <summary>
        /// Packs sub-objective and chain index as sub * 256 + chain (example: sub 2 and chain 3
        /// give 515), and folds the start times, extra time, text ids and flags into one signature.
        /// </summary>
        private static void Objective(int layer, int status, int sub, int chain, pWardenObjectiveState state)
        {
            var progress = sub * 256 + chain;
            // Bit 0 is force win on death and bit 1 is exit wave triggered. Example: both set
            // gives 3.
            var flags = (state.forceWinOnDeath ? 1 : 0) | (state.exitWaveTriggered ? 2 : 0);
            var mainStart = state.main_startTime;
            var secondStart = state.second_startTime;
            var thirdStart = state.third_startTime;
            var extra = state.extraTime;
            var header = state.customSubObjectiveHeaderID;
            var text = state.customSubObjectiveTextID;
            // Start times and text ids feed only the signature, so a change to one of them alone
            // still writes a row.
            var signature = HashCode.Combine(mainStart, secondStart, thirdStart, extra, header, text, flags);
            var last = LastObjective[layer];
            // Seen is false until a layer's first write, so the first poll after a reset writes
            // each layer even when its status and progress are 0.
            if (last.Status == status && last.Progress == progress && last.Seen && last.Signature == signature) return;
            LastObjective[layer] = (status, progress, true, signature);
            Rec.Begin().U((ulong)layer).U((ulong)status).U((ulong)progress).Pos(0f, 0f, 0f).U(Pack(mainStart, 10f)).U(Pack(secondStart, 10f))
                .U(Pack(thirdStart, 10f)).U(Pack(extra, 10f)).U(header).U(text).U((ulong)flags);
            Rec.EmitState(EventKind.Objective, (ulong)layer, 0, 0);
        }

        /// <summary>
        /// Host row: the master value from GameEvents, and whether this session is the host.
        /// </summary>
        internal static void HostChanged()
        {
            if (!Rec.On) return;
            try
            {
                Rec.Begin().U(GameEvents.Master).U(ForgeCore.Session.IsHost ? 1UL : 0);
                Rec.Emit(EventKind.HostChanged);
            }
            catch (Exception error) { Rec.Fail("host-changed", error); }
        }

        /// <summary>
        /// Third group of subscriptions: world events and the three intel sources.
        /// </summary>
        private static void InstallWorldBrackets()
        {
            Subscribe("WorldEvent", () => GameHooks.WorldEventExecuted.After((call, _) => WorldEventRan(call.Data, call.Result)));
            Subscribe("Intel.Sub", () => GameHooks.SubObjectiveShown.After((call, _) => Intel(1, call.NewText, call.Duration)));
            Subscribe("Intel.Priority", () => GameHooks.PrioritySubObjectiveShown.After((call, _) => Intel(2, call.NewText, call.Duration)));
            Subscribe("Intel.Warden", () => ForgeUI.UIKit.Intel.Changed += () =>
            {
                // Warden intel changes are written only while the UI intel is not showing a
                // sub-objective; sub-objective text comes through the two hooks above.
                if (!ForgeUI.UIKit.Intel.IsSubObjective) Intel(0, ForgeUI.UIKit.Intel.Text, ForgeUI.UIKit.Intel.Duration);
            });
        }

        /// <summary>
        /// Clears world-object memory: terminal users, charge flags, last intel, reactor text,
        /// lights, thrown items, spitter states, item homes and the timer.
        /// </summary>
        private static void ResetWorldState()
        {
            TerminalUser.Clear();
            Array.Clear(Charging);
            _lastIntel = null;
            _lastReactorText = null;
            _lastLights = null;
            ThrownItems.Clear();
            SpitterStates.Clear();
            ItemHome.Clear();
            _lastTimer = default;
        }

        /// <summary>
        /// Returns slot + 1 for a player that resolves and has a slot, and 0 otherwise.
        /// </summary>
        private static ulong PlayerOf(SNetStructs.pPlayer player)
        {
            if (!player.TryGetPlayer(out var owner) || owner == null || owner.PlayerSlotIndex() < 0) return 0;
            return (ulong)owner.PlayerSlotIndex() + 1;
        }

        /// <summary>
        /// Writes the warden event's settings in full, whether the game accepted the event or not;
        /// the second value records which. Null data writes nothing.
        /// </summary>
        private static void WorldEventRan(WardenObjectiveEventData data, bool accepted)
        {
            if (!Rec.On || data is null) return;
            try
            {
                var position = data.Position;
                Rec.Begin().U((ulong)data.Type).U(accepted ? 1UL : 0).U((ulong)data.Trigger).U((ulong)data.Layer).U((ulong)data.DimensionIndex)
                    .U((ulong)data.LocalIndex).U(Pack(data.Delay, 100f)).U(Pack(data.Duration, 100f)).U(data.Enabled ? 1UL : 0)
                    .U(data.SoundID).U(data.DialogueID).U(data.FogSetting).U(Pack(data.FogTransitionDuration, 100f))
                    .U((ulong)Math.Max(0, data.Count)).U(data.EnemyID).Pos(position.x, position.y, position.z)
                    .Text(data.WardenIntel?.ToString(), 200).Text(data.CustomSubObjectiveHeader?.ToString(), 200)
                    .Text(data.CustomSubObjective?.ToString(), 200).Text(data.SoundSubtitle?.ToString(), 200)
                    .Text(data.WorldEventObjectFilter, 200);
                Rec.Emit(EventKind.WorldEvent);
            }
            catch (Exception error) { Rec.Fail("world-event", error); }
        }

        /// <summary>
        /// Writes intel text. Empty text is skipped, and only warden intel (kind 0) is filtered
        /// against the last warden text, so sub-objective kinds 1 and 2 are written on every call.
        /// </summary>
        private static void Intel(ulong kind, string text, float duration)
        {
            // && binds tighter than ||, so the repeat test applies to kind 0 only.
            if (!Rec.On || string.IsNullOrEmpty(text) || text == _lastIntel && kind == 0) return;
            try
            {
                if (kind == 0) _lastIntel = text;
                Rec.Begin().U(kind).U(Pack(duration, 10f)).Text(text, 1000);
                Rec.Emit(EventKind.Intel);
            }
            catch (Exception error) { Rec.Fail("intel", error); }
        }

        /// <summary>
        /// Builds the nested light state row and emits it only when its bytes differ from the last
        /// row emitted.
        /// </summary>
        internal static void ZoneLights(pEnvironmentState state)
        {
            var dimensions = state.DimensionLightState;
            if (!Rec.On || dimensions is null) return;
            // Layout: 0, the dimension count, then for each dimension its layer count, and for
            // each layer its zone count followed by its zone values. Example: one dimension with
            // two layers of three and zero zones gives 0, 1, 2, 3, z0, z1, z2, 0.
            var writer = Rec.Begin().U(0).U((ulong)dimensions.Length);
            for (var d = 0; d < dimensions.Length; d++)
            {
                var layers = dimensions[d].LayerLightState;
                var layerCount = layers is null ? 0 : layers.Length;
                writer.U((ulong)layerCount);
                for (var l = 0; l < layerCount; l++)
                {
                    var zones = layers[l].ZoneLightsState;
                    var zoneCount = zones is null ? 0 : zones.Length;
                    writer.U((ulong)zoneCount);
                    for (var z = 0; z < zoneCount; z++) writer.U(zones[z]);
                }
            }
            var sequence = state.LatestLightSequenceInteraction;
            // The light sequence follows: section count (negatives stored as 0), delay ×1000, and
            // position.
            writer.U((ulong)Math.Max(0, sequence.SectionCount)).U(Pack(sequence.SectionDelay, 1000f)).Pos(sequence.Position.x, sequence.Position.y, sequence.Position.z);
            var built = Rec.Built;
            // Rec.Built is compared byte for byte; on a match the method returns without emitting
            // and without updating _lastLights.
            if (_lastLights != null && built.SequenceEqual(new ReadOnlySpan<byte>(_lastLights))) return;
            _lastLights = built.ToArray();
            Rec.EmitState(EventKind.ZoneLights, 0, 0, 0);
        }

        /// <summary>
        /// Polls only until the first lights row exists; after that, changes come through the
        /// environment hook. ResetWorldState clears the bytes, so a new recording polls again.
        /// </summary>
        internal static void PollLights()
        {
            if (_lastLights != null || !Rec.On || !InPlay) return;
            try
            {
                var manager = EnvironmentStateManager.Current;
                if (manager == null) return;
                var replicator = manager.m_stateReplicator;
                if (replicator is not null) ZoneLights(replicator.State);
            }
            catch (Exception error) { Rec.Fail("zone-lights", error); }
        }

        /// <summary>
        /// True only in the InLevel game state.
        /// </summary>
        private static bool InPlay => GameStateManager.CurrentStateName == eGameStateName.InLevel;

        /// <summary>
        /// Terminal output row: terminal key, line type, wait ×1000 and the text. Empty lines,
        /// lines outside the level and interpreters without a terminal write nothing.
        /// </summary>
        private static void TerminalPrinted(LG_ComputerTerminalCommandInterpreter interpreter, ulong type, float wait, string line)
        {
            if (!Rec.On || string.IsNullOrEmpty(line) || !InPlay) return;
            try
            {
                var terminal = interpreter.m_terminal;
                if (terminal == null) return;
                Rec.Begin().U(Rec.Key(terminal)).U(type).U(Pack(wait, 1000f)).Text(line, 2000);
                Rec.Emit(EventKind.TerminalLine);
            }
            catch (Exception error) { Rec.Fail("terminal-line", error); }
        }

        /// <summary>
        /// Returns 0 when no user has been recorded for the terminal.
        /// </summary>
        private static ulong TerminalUserOf(ulong key) => TerminalUser.TryGetValue(key, out var user) ? user : 0;

        /// <summary>
        /// Writes a charge row for slots 0 to 3, and only when the flag changes. Writing is not
        /// gated on Rec.On here.
        /// </summary>
        internal static void NoteCharge(PlayerAgent owner, bool charging)
        {
            if (owner == null) return;
            var slot = owner.PlayerSlotIndex;
            if (slot < 0 || slot > 3 || Charging[slot] == charging) return;
            Charging[slot] = charging;
            Rec.Begin().U((ulong)slot).U(charging ? 1UL : 0);
            Rec.EmitState(EventKind.MeleeCharge, (ulong)slot, 0, 0);
        }

        /// <summary>
        /// Follows items spawned in InstanceMode, leaving out mines and sentries, which have their
        /// own rows. The first poll runs at once, so the first Thrown row comes with the spawn.
        /// </summary>
        internal static void NoteSpawned(pItemSpawnData data, ItemReplicator replicator)
        {
            if (data.mode != (ItemMode)InstanceMode || replicator is null) return;
            var item = replicator.Item;
            if (item == null || item.TryCast<MineDeployerInstance>() != null || item.TryCast<SentryGunInstance>() != null) return;
            ThrownItems.Add(new ThrownItem { Item = item, Key = Rec.Key(item), ItemId = data.itemData.itemID_gearCRC, Owner = OwnerExtra(item) });
            ThrownPoll(ThrownItems[ThrownItems.Count - 1]);
        }

        internal static void PollThrown()
        {
            // Walks backwards, so RemoveAt does not skip the entry after a removed one.
            for (var i = ThrownItems.Count - 1; i >= 0; i--)
                if (!ThrownPoll(ThrownItems[i])) ThrownItems.RemoveAt(i);
        }

        /// <summary>
        /// Returns false once the item is gone, after writing a final phase-2 row at its last
        /// written position and extra value.
        /// </summary>
        private static bool ThrownPoll(ThrownItem thrown)
        {
            try
            {
                var item = thrown.Item;
                if (item == null || item.WasCollected || !item.gameObject.activeInHierarchy)
                {
                    ThrownWrite(thrown, 2, thrown.Last, thrown.Extra);
                    return false;
                }
                var position = item.transform.position;
                // Distance is measured from the last written position, not the last polled one, so
                // slow drift adds up until it passes 5 cm.
                var moved = Vec.SqrLength(position - thrown.Last) > ThrownStep * ThrownStep;
                var extra = ThrownExtra(item);
                // Phase 0 is moving and phase 1 is still.
                var phase = moved ? 0UL : 1UL;
                // A row is written on movement, on a change of phase, or on a change of the extra
                // value. The initial Phase of ulong.MaxValue forces a row on the first poll.
                if (moved || phase != thrown.Phase || extra != thrown.Extra) ThrownWrite(thrown, phase, position, extra);
                return true;
            }
            catch (Exception error)
            {
                // On any error the item is written as gone (phase 2) and dropped from the list; a
                // second error while writing that row is only logged.
                Rec.Fail("thrown", error);
                try { ThrownWrite(thrown, 2, thrown.Last, thrown.Extra); }
                catch (Exception again) { Rec.Fail("thrown", again); }
                return false;
            }
        }

        /// <summary>
        /// Glowsticks give their colour, and fog repellers give their sphere state in the low 4
        /// bits with the range ×10 above it; anything else gives 0.
        /// </summary>
        private static ulong ThrownExtra(Item item)
        {
            var glowstick = item.TryCast<GlowstickInstance>();
            if (glowstick != null) return (ulong)glowstick.GlowStickColor;
            var sphere = item.TryCast<FogRepellerInstance>()?.m_repellerSphere;
            // Example: state 2 and range 3.5 give 35 << 4 = 560, and 560 | 2 = 562.
            if (sphere is not null) return (ulong)sphere.CurrentState | Pack(sphere.Range, 10f) << 4;
            return 0;
        }

        /// <summary>
        /// Updates the followed state before checking Rec.On, so comparisons move on even while not
        /// recording.
        /// </summary>
        private static void ThrownWrite(ThrownItem thrown, ulong phase, Vector3 p, ulong extra)
        {
            thrown.Phase = phase;
            thrown.Last = p;
            thrown.Extra = extra;
            if (!Rec.On) return;
            Rec.Begin().U(thrown.Key).U(phase).U(extra).Pos(p.x, p.y, p.z).U(thrown.ItemId).U(thrown.Owner);
            Rec.EmitState(EventKind.Thrown, thrown.Key, 0, 0);
        }

        /// <summary>
        /// Writes each spitter's state when it changes: 1 for exploding (which wins when both flags
        /// are set), 2 for glued, and 0 for neither.
        /// </summary>
        internal static void PollSpitters()
        {
            if (!Rec.On) return;
            try
            {
                var spitters = InfectionSpitter.s_allSpitters;
                if (spitters is null) return;
                for (var i = 0; i < spitters.Count; i++)
                {
                    var spitter = spitters[i];
                    if (spitter == null) continue;
                    var state = (Exploding: spitter.m_isExploding, Glued: spitter.m_isGlued);
                    var index = spitter.m_spitterIndex;
                    // A spitter not seen before compares against the default of both flags false,
                    // so one first seen in neither state writes nothing.
                    SpitterStates.TryGetValue(index, out var last);
                    if (last == state) continue;
                    SpitterStates[index] = state;
                    var position = spitter.m_position;
                    Rec.Begin().U(index).U(state.Exploding ? 1UL : state.Glued ? 2UL : 0).U(0).Pos(position.x, position.y, position.z);
                    Rec.EmitState(EventKind.Spitter, index, 0, 0);
                }
            }
            catch (Exception error) { Rec.Fail("spitter", error); }
        }

        /// <summary>
        /// Polls the objective timer and writes on change. A hidden state zeroes every field, so
        /// hiding is written once and later hidden polls match it.
        /// </summary>
        internal static void PollTimer()
        {
            if (!Rec.On) return;
            try
            {
                // Looks the timer up again when the cached one or its object has been destroyed;
                // with no timer, the poll ends.
                if (_timer == null || _timerObject == null)
                {
                    _timer = GuiManager.PlayerLayer?.m_objectiveTimer;
                    if (_timer == null) return;
                    _timerObject = _timer.gameObject;
                }
                var timer = _timer;
                var shown = _timerObject.activeInHierarchy;
                // Seconds round up and negative timer values become 0. Example: 12.2 is shown as
                // 13.
                var current = (Shown: shown,
                    Seconds: shown ? Mathf.CeilToInt(Mathf.Max(0f, timer.m_lastSetTimer)) : 0,
                    Blinking: shown && timer.IsBlinking,
                    Title: shown ? timer.CurrentTimerTitle ?? "" : "");
                // Skips an unchanged state, and any hidden state that follows another hidden
                // state.
                if (current == _lastTimer || !current.Shown && !_lastTimer.Shown) return;
                _lastTimer = current;
                Rec.Begin().U(0).U(current.Shown ? 1UL : 0).U((ulong)current.Seconds).U(current.Blinking ? 1UL : 0).Text(current.Title, 200);
                Rec.EmitState(EventKind.ObjectiveTimer, 0, 0, 0);
            }
            catch (Exception error) { Rec.Fail("objective-timer", error); }
        }

        /// <summary>
        /// Home position of each pickup, by key, filled by ItemState.
        /// </summary>
        private static readonly Dictionary<ulong, Vector3> ItemHome = new();
        /// <summary>
        /// Last interact type and call time for each player slot 0 to 3, used by Repeated.
        /// </summary>
        private static readonly (ulong Type, uint Ms)[] LastInteract = new (ulong, uint)[4];
        /// <summary>
        /// Last throw status and call time for each player slot 0 to 3.
        /// </summary>
        private static readonly (ulong Type, uint Ms)[] LastThrow = new (ulong, uint)[4];
        /// <summary>
        /// Item ids whose WeaponSound row has been written in this recording.
        /// </summary>
        private static readonly HashSet<uint> SoundNoted = new();
        /// <summary>
        /// Last written state of each objective layer; Seen false means the layer has not been
        /// written yet.
        /// </summary>
        private static readonly (int Status, int Progress, bool Seen, int Signature)[] LastObjective = new (int, int, bool, int)[3];
        private static int _lastMusic = -1;
        /// <summary>
        /// Last player (slot + 1) seen in a terminal state change, by terminal key; TerminalCommand
        /// rows read it.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> TerminalUser = new();
        /// <summary>
        /// Last written charge flag for each slot 0 to 3.
        /// </summary>
        private static readonly bool[] Charging = new bool[4];
        /// <summary>
        /// Thrown items that PollThrown still follows.
        /// </summary>
        private static readonly List<ThrownItem> ThrownItems = new();
        /// <summary>
        /// Last exploding and glued flags for each spitter index.
        /// </summary>
        private static readonly Dictionary<ushort, (bool Exploding, bool Glued)> SpitterStates = new();

        /// <summary>
        /// Writes unsettled enemy-hurt rows for the local player's own bullet and melee hits. The
        /// damage is worked out from the limb's own modifiers in a prefix, before the game applies
        /// the hit. Nothing is written while this session is the host.
        /// </summary>
        [HarmonyPatch]
        private static class OwnDamage
        {
            [HarmonyPatch(typeof(Dam_EnemyDamageLimb), "BulletDamage")]
            [HarmonyPrefix]
            private static void Bullet(Dam_EnemyDamageLimb __instance, float dam, Agents.Agent sourceAgent, Vector3 position, Vector3 direction, bool allowDirectionalBonus, float precisionMulti, uint gearCategoryId)
            {
                // Bullets pass kind 0, the packet's own directional flag, and backstab and sleeper
                // multipliers of 1.
                Own(__instance, 0, dam, sourceAgent, precisionMulti, position, direction, allowDirectionalBonus, gearCategoryId, 1f, 1f);
            }

            [HarmonyPatch(typeof(Dam_EnemyDamageLimb), "MeleeDamage")]
            [HarmonyPrefix]
            private static void Melee(Dam_EnemyDamageLimb __instance, float dam, Agents.Agent sourceAgent, Vector3 position, Vector3 direction, float precisionMulti, float backstabberMulti, float sleeperMulti, uint gearCategoryId)
            {
                // Melee hits pass kind 1, directional true, and their own backstab and sleeper
                // multipliers.
                Own(__instance, 1, dam, sourceAgent, precisionMulti, position, direction, true, gearCategoryId, backstabberMulti, sleeperMulti);
            }

            /// <summary>
            /// Only hits by the locally owned player on a limb with a body are written.
            /// </summary>
            private static void Own(Dam_EnemyDamageLimb limb, ulong kind, float amount, Agents.Agent source, float precision, Vector3 position, Vector3 direction, bool directional, uint gear, float backstabber, float sleeper)
            {
                if (!Rec.On || ForgeCore.Session.IsHost) return;
                try
                {
                    var player = source?.TryCast<PlayerAgent>();
                    var body = limb.m_base;
                    if (player == null || !player.IsLocallyOwned || body == null) return;
                    // Probes with a base of 1, as Behind does; the bonus is 1 when the hit is not
                    // directional.
                    var bonus = directional ? limb.ApplyDamageFromBehindBonus(1f, position, direction, 1f) : 1f;
                    var behind = bonus > 1.001f;
                    // Applies the limb's damage modifiers to the amount, with the precision
                    // multiplier.
                    var dealt = limb.TestDamageModifiers(amount, precision);
                    // With a backstab multiplier of 1, the probe's bonus is reused (example: 10 ×
                    // 1.5 = 15); otherwise the limb recomputes the bonus with the backstab value.
                    if (directional)
                        dealt = backstabber == 1f ? dealt * bonus : limb.ApplyDamageFromBehindBonus(dealt, position, direction, backstabber);
                    // The sleeper multiplier applies only when the enemy's locomotion is in the
                    // Hibernate state.
                    if (sleeper != 1f && body.Owner?.Locomotion?.CurrentStateEnum == ES_StateEnum.Hibernate)
                        dealt *= sleeper;
                    // Settled false, taken 0, lethal false and overkill 0: these rows carry only
                    // the computed damage. Distance runs from the player's transform to the hit
                    // point.
                    EnemyDamage(body, kind, dealt, (ulong)player.PlayerSlotIndex, limb.m_limbID, false, 0f, false, 0f, behind, gear, Vector3.Distance(player.transform.position, position));
                }
                catch (Exception error) { Rec.Fail("enemy-hurt", error); }
            }
        }

        /// <summary>
        /// Entering a heavy attack writes a melee row of kind 1 for the weapon's owner.
        /// </summary>
        [HarmonyPatch]
        private static class ShotHeavy
        {
            [HarmonyPatch(typeof(MWS_AttackHeavy), "Enter")]
            [HarmonyPostfix]
            private static void Heavy(MWS_AttackHeavy __instance)
            {
                Melee.Swing(__instance.m_weapon.Owner, 1);
            }
        }

        /// <summary>
        /// Light attacks wait in _pressed until Settle reads the weapon's state and decides whether
        /// they became a charge, a heavy attack or a plain light swing.
        /// </summary>
        [HarmonyPatch]
        internal static class Melee
        {
            private static PlayerAgent _pressed;

            [HarmonyPatch(typeof(MWS_AttackLight), "Enter")]
            [HarmonyPostfix]
            private static void Light(MWS_AttackLight __instance)
            {
                // Set only while recording; Settle resolves it later.
                if (Rec.On) _pressed = __instance.m_weapon.Owner;
            }

            /// <summary>
            /// Clears _pressed when the player, the wielded melee weapon or its state is gone, and
            /// when the attack has become a charge-up (which writes charge on) or a heavy attack
            /// (which ShotHeavy writes). Otherwise it writes a light swing of kind 0, unless the
            /// light attack is still running with Fire held.
            /// </summary>
            internal static void Settle()
            {
                var player = _pressed;
                if (player == null) return;
                try
                {
                    var state = player.WasCollected ? null : player.Inventory?.WieldedItem?.TryCast<MeleeWeaponFirstPerson>()?.CurrentState;
                    if (state is null)
                    {
                        _pressed = null;
                        return;
                    }
                    // A charge-up writes only the charge flag, not a swing.
                    if (state.TryCast<MWS_ChargeUp>() is not null)
                    {
                        _pressed = null;
                        NoteCharge(player, true);
                        return;
                    }
                    if (state.TryCast<MWS_AttackHeavy>() is not null)
                    {
                        _pressed = null;
                        return;
                    }
                    // Still in the light attack with Fire held: _pressed stays set, so a later
                    // call can find a charge-up instead.
                    if (state.TryCast<MWS_AttackLight>() is not null && InputLease.Held(InputAction.Fire)) return;
                    _pressed = null;
                    Swing(player, 0);
                }
                catch (Exception error)
                {
                    _pressed = null;
                    Rec.Fail("melee", error);
                }
            }

            internal static void Reset()
            {
                _pressed = null;
            }

            /// <summary>
            /// Melee row: slot, kind (0 light, 1 heavy, 2 push, as the callers pass it) and a
            /// trailing 1.
            /// </summary>
            internal static void Swing(PlayerAgent owner, ulong kind)
            {
                if (owner == null || !Rec.On) return;
                try
                {
                    Rec.Begin().U((ulong)owner.PlayerSlotIndex).U(kind).U(1);
                    Rec.Emit(EventKind.Melee);
                }
                catch (Exception error) { Rec.Fail("melee", error); }
            }
        }

        [HarmonyPatch]
        private static class SecurityDoor
        {
            [HarmonyPatch(typeof(LG_SecurityDoor), "OnSyncDoorStatusChange")]
            [HarmonyPostfix]
            private static void Changed(LG_SecurityDoor __instance, pDoorState state)
            {
                // Security doors pass 0 for health, unlike weak doors, which pass their maximum.
                try { DoorState(__instance, Rec.Key(__instance), state, 0f); }
                catch (Exception error) { Rec.Fail("door", error); }
            }
        }

        [HarmonyPatch]
        private static class Scan
        {
            [HarmonyPatch(typeof(CP_Bioscan_Core), "OnSyncStateChange")]
            [HarmonyPostfix]
            private static void Changed(CP_Bioscan_Core __instance, eBioscanStatus status, float progress, Il2CppSystem.Collections.Generic.List<PlayerAgent> playersInScan, int playersMax)
            {
                try
                {
                    // One bit per player slot, with the slot taken through & 3 so it stays within
                    // four bits.
                    ulong players = 0;
                    if (playersInScan is not null)
                        foreach (var player in playersInScan)
                            if (player != null) players |= 1UL << (player.PlayerSlotIndex & 3);
                    // Packs progress 0..100 in the low bits, the player bits from bit 8, and the
                    // maximum players clamped to 0..15 from bit 12. Example: progress 0.5, slots 0
                    // and 2, and a maximum of 4 give 50 | 5 << 8 | 4 << 12 = 17714.
                    var extra = (ulong)Mathf.RoundToInt(Mathf.Clamp01(progress) * 100f) | players << 8 | (ulong)Math.Clamp(playersMax, 0, 15) << 12;
                    World(EventKind.Scan, __instance, Rec.Key(__instance), (ulong)status, extra);
                }
                catch (Exception error) { Rec.Fail("scan", error); }
            }
        }

        [HarmonyPatch]
        private static class WaveStart
        {
            [HarmonyPatch(typeof(SurvivalWave), "StartWave")]
            [HarmonyPostfix]
            private static void Started(SurvivalWave __instance)
            {
                if (!Rec.On) return;
                try
                {
                    // Wave start row: 1, the wave id, the settings' persistent ID (0 without
                    // settings), the population data id and the spawn type.
                    Rec.Begin().U(1).U(WaveId(__instance)).U(__instance.m_settings is null ? 0UL : __instance.m_settings.persistentID)
                        .U(__instance.m_populationDataID).U((ulong)__instance.m_spawnType);
                    Rec.Emit(EventKind.Wave);
                }
                catch (Exception error) { Rec.Fail("wave", error); }
            }
        }

        [HarmonyPatch]
        private static class ChatMessage
        {
            [HarmonyPatch(typeof(PlayerChatManager), "PostChatMessageLocaly")]
            [HarmonyPostfix]
            private static void Posted(SNet_Player fromPlayer, string message)
            {
                if (!Rec.On) return;
                try
                {
                    // A message without a player is written with slot 255.
                    Rec.Begin().U((ulong)(fromPlayer == null ? 255 : fromPlayer.PlayerSlotIndex())).Text(message, 200);
                    Rec.Emit(EventKind.Chat);
                }
                catch (Exception error) { Rec.Fail("chat", error); }
            }
        }

        [HarmonyPatch]
        private static class Interact
        {
            [HarmonyPatch(typeof(PlayerSync), "SendGenericInteract")]
            [HarmonyPrefix]
            private static void Local(PlayerSync __instance, pGenericInteractAnimation.TypeEnum type)
            {
                if (!Rec.On) return;
                // Local interacts are read as they are sent and remote ones as they arrive; both
                // go through Write, which applies the repeat filter.
                try { Write(Slot(__instance.m_agent), (ulong)type); }
                catch (Exception error) { Rec.Fail("interact", error); }
            }

            [HarmonyPatch(typeof(PlayerInventorySynced), "SyncGenericInteract")]
            [HarmonyPrefix]
            private static void Remote(PlayerInventorySynced __instance, pGenericInteractAnimation.TypeEnum type)
            {
                if (!Rec.On) return;
                try { Write(Slot(__instance.Owner), (ulong)type); }
                catch (Exception error) { Rec.Fail("interact", error); }
            }

            private static void Write(ulong slot, ulong type)
            {
                // The same slot and type within 100 ms of the previous call writes nothing.
                if (Repeated(LastInteract, slot, type)) return;
                Rec.Begin().U(slot).U(type);
                Rec.Emit(EventKind.Interact);
            }
        }

        [HarmonyPatch]
        private static class Throw
        {
            [HarmonyPatch(typeof(PlayerSync), "SendThrowStatus")]
            [HarmonyPrefix]
            private static void Local(PlayerSync __instance, pPlayerThrowStatus.StatusEnum status)
            {
                if (!Rec.On) return;
                try { Write(Slot(__instance.m_agent), (ulong)status); }
                catch (Exception error) { Rec.Fail("throw", error); }
            }

            [HarmonyPatch(typeof(PlayerInventorySynced), "SyncThrowState")]
            [HarmonyPrefix]
            private static void Remote(PlayerInventorySynced __instance, pPlayerThrowStatus.StatusEnum status)
            {
                if (!Rec.On) return;
                try { Write(Slot(__instance.Owner), (ulong)status); }
                catch (Exception error) { Rec.Fail("throw", error); }
            }

            private static void Write(ulong slot, ulong status)
            {
                // The same slot and status within 100 ms of the previous call writes nothing.
                if (Repeated(LastThrow, slot, status)) return;
                Rec.Begin().U(slot).U(status);
                Rec.Emit(EventKind.Throw);
            }
        }

        private static class Sentry
        {
            /// <summary>
            /// Last shots-left value written for each sentry key; a row is written only when it
            /// changes.
            /// </summary>
            private static readonly Dictionary<ulong, ulong> Shown = new();

            internal static void Placed(SentryGunInstance __instance)
            {
                try
                {
                    // Placement writes state 0 with the gear JSON, then the current ammo.
                    Deployed(EventKind.Sentry, __instance, Rec.Key(__instance), 0, 0, __instance.GearIDRange);
                    Ammo(__instance);
                }
                catch (Exception error) { Rec.Fail("sentry", error); }
            }

            private static void Ammo(SentryGunInstance sentry)
            {
                var cost = sentry.CostOfBullet;
                // Shots left is the ammo divided by the cost per bullet, rounded, or 0 when the
                // cost is 0 or less. Example: 90 ammo at 1.5 per bullet gives 60.
                var shots = cost > 0f ? Pack(sentry.Ammo / cost, 1f) : 0UL;
                var key = Rec.Key(sentry);
                if (Shown.TryGetValue(key, out var last) && last == shots) return;
                Shown[key] = shots;
                Rec.Begin().U(key).U(shots);
                Rec.EmitState(EventKind.SentryAmmo, key, 0, 0);
            }

            internal static void Reset()
            {
                Shown.Clear();
            }

            internal static void Removed(SentryGunInstance __instance)
            {
                // Removal writes the same layout with state 1.
                try { Deployed(EventKind.Sentry, __instance, Rec.Key(__instance), 1, 0, __instance.GearIDRange); }
                catch (Exception error) { Rec.Fail("sentry", error); }
            }

            /// <summary>
            /// Shot row: the firing object's key and position, the parent sentry's key (0 if there
            /// is none), the muzzle's forward direction (the object's own forward when there is no
            /// muzzle), the audio data ID and the fire mode.
            /// </summary>
            internal static void Fired(SentryGunInstance_Firing_Bullets __instance)
            {
                if (!Rec.On) return;
                try
                {
                    var gameObject = __instance.gameObject;
                    var transform = gameObject.transform;
                    var position = transform.position;
                    var sentry = __instance.GetComponentInParent<SentryGunInstance>();
                    var muzzle = __instance.MuzzleAlign;
                    var forward = muzzle != null ? muzzle.forward : transform.forward;
                    var audio = __instance.m_audioData;
                    Rec.Begin().U(Rec.Key(gameObject)).Pos(position.x, position.y, position.z).U(sentry == null ? 0 : Rec.Key(sentry))
                        .Pos(forward.x, forward.y, forward.z).U(audio is null ? 0UL : audio.persistentID).U((ulong)__instance.m_fireMode);
                    Rec.Emit(EventKind.SentryShot);
                    // The ammo row is checked after every shot and written only when the shot
                    // count has changed.
                    if (sentry != null) Ammo(sentry);
                }
                catch (Exception error) { Rec.Fail("sentry-shot", error); }
            }
        }

        [HarmonyPatch]
        private static class Mine
        {
            /// <summary>
            /// Window in which enemy explosion damage is credited to the owner of the last mine
            /// that went off.
            /// </summary>
            private const uint ExplosionHurtMs = 500;
            private static uint _explodedAt;
            /// <summary>
            /// 255 stands for no player.
            /// </summary>
            private static ulong _exploder = 255;

            internal static void Reset()
            {
                _exploder = 255;
                _explodedAt = 0;
            }

            /// <summary>
            /// Example: a mine owned by slot 1 goes off at 1000 ms; a hit at 1400 ms credits slot
            /// 1, and one at 1600 ms gets 255.
            /// </summary>
            internal static ulong LastExploder() => PlayerRecorder.Now - _explodedAt > ExplosionHurtMs ? 255 : _exploder;

            internal static void Placed(MineDeployerInstance __instance)
            {
                // Mine states: 0 placed, 1 triggered, 2 picked up.
                State(__instance, 0);
            }

            [HarmonyPatch(typeof(MineDeployerInstance), "SyncedTrigger")]
            [HarmonyPostfix]
            private static void Triggered(MineDeployerInstance __instance)
            {
                State(__instance, 1);
            }

            internal static void PickedUp(MineDeployerInstance __instance)
            {
                State(__instance, 2);
            }

            private static void State(MineDeployerInstance mine, ulong state)
            {
                try { Deployed(EventKind.Mine, mine, Rec.Key(mine), state, mine.ItemDataBlock is null ? 0UL : mine.ItemDataBlock.persistentID); }
                catch (Exception error) { Rec.Fail("mine", error); }
            }

            [HarmonyPatch(typeof(MineDeployerInstance_Detonate_Explosive), "DoExplode")]
            [HarmonyPrefix]
            private static void Exploded(MineDeployerInstance_Detonate_Explosive __instance)
            {
                if (Rec.On)
                {
                    try
                    {
                        var mine = __instance.GetComponentInParent<MineDeployerInstance>();
                        var owner = mine == null ? 0 : OwnerExtra(mine);
                        // The owner is noted first, so explosion damage within 500 ms can be
                        // credited; an owner value of 0 (no owner) becomes 255, and slot + 1
                        // becomes the slot.
                        _exploder = owner == 0 ? 255 : owner - 1;
                        _explodedAt = PlayerRecorder.Now;
                    }
                    catch (Exception error) { Rec.Fail("explosion", error); }
                }
                // The explosion row needs the detonator's transform, so a null instance writes
                // nothing.
                if (__instance == null || !Rec.On) return;
                try
                {
                    var position = __instance.transform.position;
                    // Explosive row: kind 0, position, maximum then minimum damage, and minimum
                    // then maximum distance, all ×10.
                    Rec.Begin().U(0).Pos(position.x, position.y, position.z).U(Pack(__instance.m_damageMax, 10f)).U(Pack(__instance.m_damageMin, 10f))
                        .U(Pack(__instance.m_distanceMin, 10f)).U(Pack(__instance.m_distanceMax, 10f));
                    Rec.Emit(EventKind.Explosion);
                }
                catch (Exception error) { Rec.Fail("explosion", error); }
            }

            [HarmonyPatch(typeof(MineDeployerInstance_Detonate_Glue), "DoExplode")]
            [HarmonyPrefix]
            private static void Foamed(MineDeployerInstance_Detonate_Glue __instance)
            {
                // Glue mines write kind 1 with their position only.
                Boom(__instance.gameObject, 1);
            }

            private static void Boom(GameObject thing, ulong kind)
            {
                if (thing == null || !Rec.On) return;
                try
                {
                    var position = thing.transform.position;
                    Rec.Begin().U(kind).Pos(position.x, position.y, position.z);
                    Rec.Emit(EventKind.Explosion);
                }
                catch (Exception error) { Rec.Fail("explosion", error); }
            }
        }

        [HarmonyPatch]
        private static class Tongue
        {
            [HarmonyPatch(typeof(MovingEnemyTentacleBase), "Attack", new Type[] { typeof(Agents.Agent), typeof(Il2CppSystem.Action) })]
            [HarmonyPostfix]
            private static void AtAgent(MovingEnemyTentacleBase __instance)
            {
                Launched(__instance);
            }

            [HarmonyPatch(typeof(MovingEnemyTentacleBase), "Attack", new Type[] { typeof(Vector3), typeof(Il2CppSystem.Action) })]
            [HarmonyPostfix]
            private static void AtPlace(MovingEnemyTentacleBase __instance)
            {
                Launched(__instance);
            }

            private static void Launched(MovingEnemyTentacleBase tentacle)
            {
                if (!Rec.On) return;
                try
                {
                    var enemy = tentacle.m_owner;
                    var entity = EnemyRecorder.Entity(enemy);
                    if (entity < 0) return;
                    // Index among every tentacle under the enemy, inactive ones included. It stays
                    // 0 when no pointer matches, which is the same value as the first tentacle.
                    var tentacles = enemy.GetComponentsInChildren<MovingEnemyTentacleBase>(true);
                    var index = 0;
                    for (var i = 0; i < tentacles.Length; i++)
                    {
                        if (tentacles[i].Pointer == tentacle.Pointer)
                        {
                            index = i;
                            break;
                        }
                    }
                    var target = tentacle.PlayerTarget;
                    var reach = Reach(tentacle, target);
                    // Launch rows use phase 2, while OnAttackIsOut writes 0 and AttackIn writes 1.
                    // The target is written as slot + 1, or 0.
                    Rec.Begin().U((ulong)entity).U(2).Pos(reach.x, reach.y, reach.z).U((ulong)(target == null ? 0 : target.PlayerSlotIndex + 1)).U((ulong)index);
                    Rec.Emit(EventKind.Tongue);
                }
                catch (Exception error) { Rec.Fail("tongue", error); }
            }

            [HarmonyPatch(typeof(MovingEnemyTentacleBase), "OnAttackIsOut")]
            [HarmonyPostfix]
            private static void Out(MovingEnemyTentacleBase __instance)
            {
                Phase(__instance, 0);
            }

            [HarmonyPatch(typeof(MovingEnemyTentacleBase), "AttackIn")]
            [HarmonyPostfix]
            private static void In(MovingEnemyTentacleBase __instance)
            {
                Phase(__instance, 1);
            }

            private static void Phase(MovingEnemyTentacleBase tentacle, ulong phase)
            {
                if (!Rec.On) return;
                try
                {
                    var entity = EnemyRecorder.Entity(tentacle.m_owner);
                    if (entity < 0) return;
                    var target = tentacle.PlayerTarget;
                    var reach = Reach(tentacle, target);
                    Rec.Begin().U((ulong)entity).U(phase).Pos(reach.x, reach.y, reach.z).U((ulong)(target == null ? 0 : target.PlayerSlotIndex + 1));
                    Rec.Emit(EventKind.Tongue);
                }
                catch (Exception error) { Rec.Fail("tongue", error); }
            }

            private static Vector3 Reach(MovingEnemyTentacleBase tentacle, PlayerAgent target)
            {
                // A static target position wins; otherwise the target player's position is used,
                // or the tentacle's own position when there is no target.
                if (tentacle.m_hasStaticTargetPos) return tentacle.m_staticTargetPos;
                return target != null ? target.Position : tentacle.transform.position;
            }
        }

        [HarmonyPatch]
        internal static class Projectiles
        {
            /// <summary>
            /// Movement below 1 cm between samples counts as stopped; it is compared squared,
            /// against 0.0001.
            /// </summary>
            private const float StillMetres = 0.01f;
            /// <summary>
            /// Last position and type of each projectile still in flight, by instance id.
            /// </summary>
            private static readonly Dictionary<int, (Vector3 Position, ulong Type)> Flying = new();
            /// <summary>
            /// Ids that have ended but are still listed by the manager, so they end only once.
            /// </summary>
            private static readonly HashSet<int> Stopped = new();
            /// <summary>
            /// Ids seen in the current sample.
            /// </summary>
            private static readonly HashSet<int> Now = new();
            /// <summary>
            /// Scratch list of tracked ids that have left the manager's list.
            /// </summary>
            private static readonly List<int> Ended = new();

            internal static void Reset()
            {
                Flying.Clear();
                Stopped.Clear();
                Now.Clear();
                Ended.Clear();
            }

            /// <summary>
            /// Samples every managed projectile. New or moving ones write a flight row (3), and
            /// ones that stopped moving, went inactive or left the list write an end row (4).
            /// </summary>
            internal static void Sample()
            {
                if (!Rec.On) return;
                try
                {
                    var manager = ProjectileManager.Current;
                    var projectiles = manager == null ? null : manager.m_projectiles;
                    // Returns early when there are no projectiles and nothing is tracked.
                    if ((projectiles is null || projectiles.Count == 0) && Flying.Count == 0 && Stopped.Count == 0) return;
                    Now.Clear();
                    if (projectiles is not null)
                    {
                        for (var i = 0; i < projectiles.Count; i++)
                        {
                            var projectile = projectiles[i];
                            if (projectile == null) continue;
                            var id = projectile.GetInstanceID();
                            Now.Add(id);
                            // A stopped projectile that is still listed is skipped until it leaves
                            // the list.
                            if (Stopped.Contains(id)) continue;
                            var transform = projectile.transform;
                            var position = transform.position;
                            var forward = transform.forward;
                            var known = Flying.TryGetValue(id, out var last);
                            // Only a known projectile can be judged stopped, since its first
                            // sample has no earlier position to compare.
                            if (known && (!projectile.m_active || Vec.SqrLength(position - last.Position) < StillMetres * StillMetres))
                            {
                                Stopped.Add(id);
                                End(id, position);
                                continue;
                            }
                            // The type is worked out once, from the prefab name, and kept in
                            // Flying.
                            if (!known) last = (position, TypeOf(manager, projectile));
                            Flying[id] = (position, last.Type);
                            Rec.Begin().U(3).U(Rec.Key(id)).Pos(position.x, position.y, position.z).U(last.Type).Pos(forward.x, forward.y, forward.z);
                            Rec.Emit(EventKind.Projectile);
                        }
                    }
                    // Ids are collected into Ended first, because End removes from Flying, which
                    // the loop is walking. Each one ends at its last recorded position.
                    Ended.Clear();
                    foreach (var id in Flying.Keys)
                        if (!Now.Contains(id)) Ended.Add(id);
                    foreach (var id in Ended) End(id, Flying[id].Position);
                    // Stopped ids that have left the manager's list are forgotten.
                    Stopped.RemoveWhere(id => !Now.Contains(id));
                }
                catch (Exception error) { Rec.Fail("projectile-flight", error); }
            }

            private static void End(int id, Vector3 p)
            {
                Flying.Remove(id);
                Rec.Begin().U(4).U(Rec.Key(id)).Pos(p.x, p.y, p.z);
                Rec.Emit(EventKind.Projectile);
            }

            /// <summary>
            /// Unity names an instance "Name(Clone)", so an instance matches a prefab when its name
            /// starts with that prefab's name and "(". Returns index + 1, or 0 for no match.
            /// Example: prefab "Ab" does not match "Abc(Clone)".
            /// </summary>
            private static ulong TypeOf(ProjectileManager manager, ProjectileTargeting projectile)
            {
                var prefabs = manager.m_projectilePrefabs;
                var name = projectile.gameObject.name;
                if (prefabs is null) return 0;
                for (var i = 0; i < prefabs.Length; i++)
                    if (prefabs[i] != null && name.StartsWith(prefabs[i].name + "(", StringComparison.Ordinal))
                        return (ulong)i + 1;
                return 0;
            }

            [HarmonyPatch(typeof(ProjectileManager), "DoFireTargeting")]
            [HarmonyPostfix]
            private static void Targeting(ProjectileManager.pFireTargeting data)
            {
                if (!Rec.On) return;
                try
                {
                    var position = data.position;
                    var forward = data.forward;
                    var target = data.target.TryGet(out Agents.Agent agent) ? agent?.TryCast<PlayerAgent>() : null;
                    // Targeting fire row: 0, 0, position, burst size (negatives stored as 0),
                    // type, forward direction, and target slot + 1 or 0.
                    Rec.Begin().U(0).U(0).Pos(position.x, position.y, position.z).U((ulong)Math.Max(0, data.burstSize)).U((ulong)data.type)
                        .Pos(forward.x, forward.y, forward.z).U((ulong)(target == null ? 0 : target.PlayerSlotIndex + 1));
                    Rec.Emit(EventKind.Projectile);
                }
                catch (Exception error) { Rec.Fail("projectile", error); }
            }

            [HarmonyPatch(typeof(ProjectileManager), "DoFireGlue")]
            [HarmonyPostfix]
            private static void Glue(ProjectileManager.pFireGlue data)
            {
                // Glue fire writes a projectile row of kind 1 and then a foam row of phase 0.
                Emit(1, data.syncID, data.position);
                if (!Rec.On) return;
                try
                {
                    // The owner is written as slot + 1, or 0 when the player does not resolve.
                    var owner = data.owner.TryGet(out PlayerAgent player) && player != null ? (ulong)player.PlayerSlotIndex + 1 : 0;
                    Foam(data.syncID, 0, data.position, default, data.velocity, data.expandVolume, data.glueStrengthMultiplier, data.allowSplat, owner);
                }
                catch (Exception error) { Rec.Fail("foam", error); }
            }

            [HarmonyPatch(typeof(ProjectileManager), "DoSpawnGlueStatic")]
            [HarmonyPostfix]
            private static void LandedStatic(ProjectileManager.pSpawnGlueOnStatic data)
            {
                // All four landing hooks go through Landed with the sync id and the volume.
                Landed(data.syncID, data.volumeDesc);
            }

            [HarmonyPatch(typeof(ProjectileManager), "DoSpawnGlueOnEnemyAgent")]
            [HarmonyPostfix]
            private static void LandedEnemy(ProjectileManager.pSpawnGlueOnEnemyAgent data)
            {
                Landed(data.syncID, data.volumeDesc);
            }

            [HarmonyPatch(typeof(ProjectileManager), "DoSpawnGlueOnStaticEnemy")]
            [HarmonyPostfix]
            private static void LandedStaticEnemy(ProjectileManager.pSpawnGlueOnStaticEnemy data)
            {
                Landed(data.syncID, data.volumeDesc);
            }

            [HarmonyPatch(typeof(ProjectileManager), "DoSpawnGlueOnDoor")]
            [HarmonyPostfix]
            private static void LandedDoor(ProjectileManager.pSpawnGlueOnDoor data)
            {
                Landed(data.syncID, data.volumeDesc);
            }

            [HarmonyPatch(typeof(ProjectileManager), "DoMergeGlue")]
            [HarmonyPostfix]
            private static void Merged(ProjectileManager.pMergeGlue data)
            {
                // A merge into nothing writes nothing; otherwise the merge target is written as
                // landed, with its own volume.
                if (data.mergeToNothing) return;
                if (!Rec.On || !Live(data.mergeTargetSyncID, out var glue)) return;
                try { Foam(data.mergeTargetSyncID, 1, glue.transform.position, glue.m_volumeDesc, Vec.Zero, 0f, 0f, false, 0); }
                catch (Exception error) { Rec.Fail("foam", error); }
            }

            /// <summary>
            /// Landed foam row: phase 1 at the glue's current position with the given volume.
            /// Nothing is written when the sync id has no live glue.
            /// </summary>
            private static void Landed(uint id, GlueVolumeDesc volume)
            {
                if (!Rec.On || !Live(id, out var glue)) return;
                try { Foam(id, 1, glue.transform.position, volume, Vec.Zero, 0f, 0f, false, 0); }
                catch (Exception error) { Rec.Fail("foam", error); }
            }

            /// <summary>
            /// Looks the glue up by sync id in the manager's dictionary; returns false when the id
            /// is absent or the glue is destroyed.
            /// </summary>
            private static bool Live(uint id, out GlueGunProjectile glue)
            {
                glue = null;
                var glues = ProjectileManager.Current?.m_glueGunProjectiles;
                if (glues is null || !glues.ContainsKey(id)) return false;
                glue = glues[id];
                return glue != null;
            }

            /// <summary>
            /// Foam state row keyed by sync id. Volumes, scale and strength are stored ×1000.
            /// </summary>
            private static void Foam(uint id, ulong phase, Vector3 p, GlueVolumeDesc volume, Vector3 velocity, float expand, float strength, bool splat, ulong owner)
            {
                // On phase 0 the expand value comes from the fire call (clamped at 0); on other
                // phases it comes from the volume description.
                var fired = phase == 0;
                Rec.Begin().U(id).U(phase).U(Pack(volume.volume, 1000f)).Pos(p.x, p.y, p.z).Pos(velocity.x, velocity.y, velocity.z)
                    .U(Pack(fired ? Mathf.Max(0f, expand) : volume.expandVolume, 1000f)).U(Pack(volume.currentScale, 1000f))
                    .U(Pack(strength, 1000f)).U(splat ? 1UL : 0).U(owner);
                Rec.EmitState(EventKind.Foam, id, 0, 0);
            }

            [HarmonyPatch(typeof(ProjectileManager), "DoDestroyGlue")]
            [HarmonyPostfix]
            private static void GlueGone(ProjectileManager.pDestroyGlue data)
            {
                // Destruction writes projectile kind 2 and foam phase 2 with zeroed fields.
                Emit(2, data.syncID, Vec.Zero);
                if (!Rec.On) return;
                try { Foam(data.syncID, 2, Vec.Zero, default, Vec.Zero, 0f, 0f, false, 0); }
                catch (Exception error) { Rec.Fail("foam", error); }
            }

            /// <summary>
            /// Plain projectile row: kind, id and position.
            /// </summary>
            private static void Emit(ulong kind, ulong id, Vector3 p)
            {
                if (!Rec.On) return;
                try
                {
                    Rec.Begin().U(kind).U(id).Pos(p.x, p.y, p.z);
                    Rec.Emit(EventKind.Projectile);
                }
                catch (Exception error) { Rec.Fail("projectile", error); }
            }
        }

        private static class Scream
        {
            internal static void Screamed(ES_Scream state)
            {
                // The animation index is clamped at 0.
                Emit(state.m_enemyAgent, 0, (ulong)Math.Max(0, state.m_lastAnimIndex));
            }

            internal static void Scouted(ES_ScoutScream state)
            {
                // Scout screams write kind 1 with animation 0.
                Emit(state.m_enemyAgent, 1, 0);
            }

            private static void Emit(EnemyAgent enemy, ulong kind, ulong animation)
            {
                if (!Rec.On) return;
                try
                {
                    var entity = EnemyRecorder.Entity(enemy);
                    if (entity < 0) return;
                    var now = PlayerRecorder.Now;
                    // Both scream hooks can report the same scream, so a second kind-0 row
                    // for one entity within RepeatMs is dropped. Scout screams are never
                    // deduplicated.
                    if (kind == 0 && LastScream.TryGetValue(entity, out var last) && now - last <= RepeatMs) return;
                    // The time is stored only when a kind-0 row is written.
                    if (kind == 0) LastScream[entity] = now;
                    Rec.Begin().U((ulong)entity).U(kind).U(animation);
                    Rec.Emit(EventKind.Scream);
                }
                catch (Exception error) { Rec.Fail("scream", error); }
            }
        }

        private static class EnemyAct
        {
            /// <summary>
            /// Attack row: entity, state enum, animation (negatives stored as 0), aim point, and
            /// windup plus done time clamped to 0..20 s and stored in ms.
            /// </summary>
            internal static void Attack(ES_EnemyAttackBase state, Vector3 aim, int animation)
            {
                if (!Rec.On) return;
                try
                {
                    var entity = EnemyRecorder.Entity(state.m_enemyAgent);
                    if (entity < 0) return;
                    // Example: a windup of 0.8 s and a done time of 1.2 s give 2.0 s, stored as
                    // 2000.
                    var duration = Mathf.Max(0f, state.m_attackWindupDuration) + Mathf.Max(0f, state.m_attackDoneTimer);
                    Rec.Begin().U((ulong)entity).U((ulong)state.m_stateEnum).U((ulong)Mathf.Max(0, animation)).Pos(aim.x, aim.y, aim.z)
                        .U((ulong)Mathf.RoundToInt(Mathf.Clamp(duration, 0f, 20f) * 1000f));
                    Rec.Emit(EventKind.EnemyAttack);
                }
                catch (Exception error) { Rec.Fail("enemy-attack", error); }
            }

            internal static void Hitreact(ES_Hitreact state)
            {
                if (!Rec.On) return;
                try
                {
                    var entity = EnemyRecorder.Entity(state.m_enemyAgent);
                    if (entity < 0) return;
                    var data = state.m_data;
                    // Hit reaction row: entity, reaction type, reaction direction and animation
                    // index.
                    Rec.Begin().U((ulong)entity).U((ulong)data.ReactionType).U((ulong)data.ReactionDirection).U(data.AnimationIndex);
                    Rec.Emit(EventKind.EnemyHit);
                }
                catch (Exception error) { Rec.Fail("enemy-hit", error); }
            }
        }

        /// <summary>
        /// Credits wake-ups. The propagation prefixes note which enemy is passing its target on,
        /// Handed maps each receiving enemy to that one, and the noise bracket notes the player
        /// whose noise is being heard; Activated reads all of it.
        /// </summary>
        [HarmonyPatch]
        private static class Wake
        {
            /// <summary>
            /// True only while the noise bracket is running.
            /// </summary>
            private static bool _hearing;
            /// <summary>
            /// Entity that is propagating its target right now, or -1 outside a propagation call.
            /// </summary>
            private static int _propagating = -1;
            /// <summary>
            /// Entity that handed its target to each enemy, by enemy pointer. An entry is removed
            /// when that enemy wakes.
            /// </summary>
            private static readonly Dictionary<nint, int> HandedBy = new();
            /// <summary>
            /// Slot of the player whose noise is being heard, or -1.
            /// </summary>
            private static int _noiseMaker = -1;

            internal static void Reset()
            {
                _propagating = -1;
                HandedBy.Clear();
                _hearing = false;
                _noiseMaker = -1;
            }

            [HarmonyPatch(typeof(EnemyAgent), "PropagateTargetLimited")]
            [HarmonyPrefix]
            private static void PropagatingLimited(EnemyAgent __instance)
            {
                // Set only while recording; the finalizer clears it whatever happens.
                if (Rec.On) _propagating = EnemyRecorder.Entity(__instance);
            }

            [HarmonyPatch(typeof(EnemyAgent), "PropagateTargetLimited")]
            [HarmonyFinalizer]
            private static Exception PropagatedLimited(Exception __exception)
            {
                // The finalizer runs even when the patched method throws, and returning the
                // exception passes it on unchanged.
                _propagating = -1;
                return __exception;
            }

            [HarmonyPatch(typeof(EnemyAgent), "PropagateTargetFull")]
            [HarmonyPrefix]
            private static void PropagatingFull(EnemyAgent __instance)
            {
                if (Rec.On) _propagating = EnemyRecorder.Entity(__instance);
            }

            [HarmonyPatch(typeof(EnemyAgent), "PropagateTargetFull")]
            [HarmonyFinalizer]
            private static Exception PropagatedFull(Exception __exception)
            {
                _propagating = -1;
                return __exception;
            }

            internal static void Handed(EnemyAI ai, bool ran)
            {
                // Only targets injected during a propagation call are credited to another enemy.
                if (!Rec.On || _propagating < 0) return;
                try
                {
                    var enemy = ai.m_enemyAgent;
                    // A later propagation to the same enemy replaces the earlier entry.
                    if (enemy is not null) HandedBy[enemy.Pointer] = _propagating;
                }
                catch (Exception error) { Rec.Fail("wake-pass", error); }
            }

            /// <summary>
            /// Entry of the noise bracket. It marks hearing and notes the noise maker's slot when
            /// the maker is a player. It returns false without marking when not recording.
            /// </summary>
            internal static bool Hearing((EB_Hibernating, NM_NoiseData Noise, float) call)
            {
                if (!Rec.On) return false;
                _hearing = true;
                _noiseMaker = -1;
                try
                {
                    var player = call.Noise.noiseMaker?.TryCast<PlayerAgent>();
                    _noiseMaker = player is not null ? player.PlayerSlotIndex : -1;
                }
                catch (Exception error) { Rec.Fail("wake-noise", error); }
                return true;
            }

            /// <summary>
            /// Both exits of the noise bracket call this, so the flag holds only while the noise
            /// call runs.
            /// </summary>
            internal static void Heard()
            {
                _hearing = false;
            }

            /// <summary>
            /// Wake row for a tracked enemy, which is marked hot. Nothing is written when the
            /// hooked method did not run or the enemy is untracked.
            /// </summary>
            internal static void Activated((ES_HibernateWakeUp, float, float, bool) call, bool ran)
            {
                if (!ran || !Rec.On) return;
                var (state, amount, time, handed) = call;
                try
                {
                    var enemy = state.m_enemyAgent;
                    var entity = EnemyRecorder.Entity(enemy);
                    if (entity < 0) return;
                    EnemyRecorder.Hot(entity);
                    // Remove uses up the entry, so it cannot credit a later wake.
                    var handedBy = HandedBy.Remove(enemy.Pointer, out var by) ? by : -1;
                    var target = enemy.AI?.Target;
                    int maker;
                    // While hearing, the maker is the noise maker; otherwise it is the AI target,
                    // when that target is a player.
                    if (_hearing)
                        maker = _noiseMaker;
                    else
                    {
                        var player = target?.m_agent?.TryCast<PlayerAgent>();
                        maker = player is not null ? player.PlayerSlotIndex : -1;
                    }
                    // The handed-by entity is written as entity + 1 only for a handed wake. The
                    // detection type is 255 without a target, and the maker is written as slot + 1
                    // or 0.
                    Rec.Begin().U((ulong)entity).U(handed ? 1UL : 0).U(Pack(amount, 10f)).U(Pack(time, 1000f))
                        .U(handed && handedBy >= 0 ? (ulong)handedBy + 1 : 0).U(target is null ? 255UL : (ulong)target.m_detectionType)
                        .U(_hearing ? 1UL : 0).U(maker < 0 ? 0 : (ulong)maker + 1).U(target is null ? 0UL : (ulong)target.noiseType);
                    Rec.Emit(EventKind.Wake);
                    // HostSync receives the same facts, with 7 for no target and -1 for no
                    // handed-by entity.
                    if (HostSync.Sending)
                        HostSync.Wake(enemy, handed, _hearing, target is null ? 7 : (int)target.m_detectionType, maker < 0 ? 0 : maker + 1, target is null ? 0 : (int)target.noiseType, handed ? handedBy : -1);
                }
                catch (Exception error) { Rec.Fail("wake", error); }
            }
        }

        [HarmonyPatch]
        private static class Scout
        {
            internal static void On(ES_ScoutDetection __instance)
            {
                // Detection entry writes 1 and CommonExit writes 0, both keyed by entity.
                Emit(__instance.m_owner, 1);
            }

            [HarmonyPatch(typeof(ES_ScoutDetection), "CommonExit")]
            [HarmonyPostfix]
            private static void Off(ES_ScoutDetection __instance)
            {
                Emit(__instance.m_owner, 0);
            }

            private static void Emit(EnemyAgent enemy, ulong on)
            {
                if (!Rec.On) return;
                try
                {
                    var entity = EnemyRecorder.Entity(enemy);
                    if (entity < 0) return;
                    Rec.Begin().U((ulong)entity).U(on);
                    Rec.Emit(EventKind.Scout);
                }
                catch (Exception error) { Rec.Fail("scout", error); }
            }
        }

        [HarmonyPatch]
        private static class Noise
        {
            internal static void Made(NM_NoiseData noiseData)
            {
                if (!Rec.On) return;
                // Locally made noises come through the NoiseMade bracket and networked ones
                // through ReceiveNoise; both write the same row.
                try { Write(Slot(noiseData.noiseMaker?.TryCast<PlayerAgent>()), (ulong)noiseData.type, noiseData.position, noiseData.radiusMax); }
                catch (Exception error) { Rec.Fail("noise", error); }
            }

            [HarmonyPatch(typeof(NoiseManager), "ReceiveNoise")]
            [HarmonyPrefix]
            private static void Received(pNM_NoiseData data)
            {
                if (!Rec.On) return;
                try
                {
                    var maker = data.noiseMaker.TryGet(out Agents.Agent agent) ? agent?.TryCast<PlayerAgent>() : null;
                    Write(Slot(maker), (ulong)data.type, data.position, data.radiusMax);
                }
                catch (Exception error) { Rec.Fail("noise", error); }
            }

            /// <summary>
            /// Noise row: player slot (255 for none), noise type, position and maximum radius ×10.
            /// </summary>
            private static void Write(ulong slot, ulong type, Vector3 p, float radius)
            {
                Rec.Begin().U(slot).U(type).Pos(p.x, p.y, p.z).U(Pack(radius, 10f));
                Rec.Emit(EventKind.Noise);
            }
        }

        [HarmonyPatch]
        private static class Ping
        {
            [HarmonyPatch(typeof(PlayerAgent), "TriggerMarkerPing")]
            [HarmonyPostfix]
            private static void Pinged(PlayerAgent __instance, Vector3 worldPos)
            {
                if (!Rec.On) return;
                try
                {
                    // Ping row: the slot and the world position.
                    Rec.Begin().U(Slot(__instance)).Pos(worldPos.x, worldPos.y, worldPos.z);
                    Rec.Emit(EventKind.Ping);
                }
                catch (Exception error) { Rec.Fail("ping", error); }
            }
        }

        [HarmonyPatch]
        private static class Environment
        {
            [HarmonyPatch(typeof(EnvironmentStateManager), "OnStateChange")]
            [HarmonyPostfix]
            private static void Changed(pEnvironmentState newState)
            {
                if (!Rec.On) return;
                try
                {
                    // Only the Reality dimension's fog id is written; the full light state then
                    // goes to ZoneLights.
                    var fog = EnvironmentStateManager.GetCurrentFogID(eDimensionIndex.Reality);
                    var sequence = newState.LatestLightSequenceInteraction;
                    Rec.Begin().U(0).U(fog).U((ulong)Mathf.Max(0, sequence.SectionCount)).Pos(sequence.Position.x, sequence.Position.y, sequence.Position.z);
                    Rec.EmitState(EventKind.Environment, 0, 0, 0);
                    // ZoneLights writes its own row only when the light bytes have changed.
                    ZoneLights(newState);
                }
                catch (Exception error) { Rec.Fail("environment", error); }
            }
        }

        [HarmonyPatch]
        private static class Presence
        {
            [HarmonyPatch(typeof(PlayerSync), "OnSpawn")]
            [HarmonyPostfix]
            private static void Joined(PlayerSync __instance)
            {
                // Spawning writes joined 1.
                Emit(__instance, 1);
            }

            [HarmonyPatch(typeof(PlayerSync), "OnDespawn")]
            [HarmonyPrefix]
            private static void Left(PlayerSync __instance)
            {
                // Despawning writes 0 in a prefix, so the agent is read before the despawn runs.
                Emit(__instance, 0);
            }

            private static void Emit(PlayerSync sync, ulong joined)
            {
                if (!Rec.On) return;
                try
                {
                    var agent = sync.m_agent;
                    var owner = agent == null ? null : agent.Owner;
                    // Name and loadout are empty strings when there is no owner.
                    Write(Slot(agent), joined, owner == null ? "" : owner.NickName, owner == null ? "" : Session.Loadout(owner));
                }
                catch (Exception error) { Rec.Fail("presence", error); }
            }

            internal static void Write(ulong slot, ulong joined, string name, string loadout)
            {
                Rec.Begin().U(slot).U(joined).Text(name, 200).Text(loadout, 8192);
                Rec.Emit(EventKind.Presence);
                // Join rows for slots 0 to 3 also store the loadout with PlayerRecorder.
                if (joined == 1 && slot <= 3) PlayerRecorder.NoteLoadout((int)slot, loadout);
            }
        }

        [HarmonyPatch]
        private static class ReviveBy
        {
            [HarmonyPatch(typeof(Agents.AgentReplicatedActions), "DoPlayerRevive")]
            [HarmonyPrefix]
            private static void Revive(Agents.AgentReplicatedActions.pPlayerReviveAction data)
            {
                if (!Rec.On) return;
                try
                {
                    // Both players must resolve, or nothing is written.
                    if (!data.TargetPlayer.TryGet(out PlayerAgent target) || !data.SourcePlayer.TryGet(out PlayerAgent source)) return;
                    Rec.Begin().U(Slot(target)).U(Slot(source));
                    Rec.Emit(EventKind.ReviveBy);
                }
                catch (Exception error) { Rec.Fail("revive-by", error); }
            }
        }

        [HarmonyPatch]
        private static class Supply
        {
            [HarmonyPatch(typeof(PlayerAgent), "GiveHealth")]
            [HarmonyPrefix]
            private static void Health(PlayerAgent __instance, PlayerAgent giverAgent)
            {
                // Supply kinds: 0 health, 1 ammo, 2 disinfection.
                Write(giverAgent, __instance, 0);
            }

            [HarmonyPatch(typeof(PlayerAgent), "GiveAmmoRel")]
            [HarmonyPrefix]
            private static void Ammo(PlayerAgent __instance, PlayerAgent giverAgent)
            {
                Write(giverAgent, __instance, 1);
            }

            [HarmonyPatch(typeof(PlayerAgent), "GiveDisinfection")]
            [HarmonyPrefix]
            private static void Disinfect(PlayerAgent __instance, PlayerAgent giverAgent)
            {
                Write(giverAgent, __instance, 2);
            }

            private static void Write(PlayerAgent giver, PlayerAgent receiver, ulong kind)
            {
                // Nothing is written without a giver.
                if (giver == null || !Rec.On) return;
                try
                {
                    var from = Slot(giver);
                    var to = Slot(receiver);
                    Rec.Begin().U(from).U(to).U(kind);
                    Rec.Emit(EventKind.Supply);
                    // Only supplies from the local giver, with both slots in 0 to 3, go to
                    // HostSync.
                    if (HostSync.Sending && giver.IsLocallyOwned && from <= 3 && to <= 3)
                        HostSync.Supply((int)from, (int)to, (int)kind);
                }
                catch (Exception error) { Rec.Fail("supply", error); }
            }
        }

        [HarmonyPatch]
        private static class Disinfection
        {
            [HarmonyPatch(typeof(LG_DisinfectionStation), "SyncStatusChanged")]
            [HarmonyPostfix]
            private static void Changed(LG_DisinfectionStation __instance, eDisinfectionStationStatus newStatus)
            {
                // The station's new status goes through World with no extra value.
                try { World(EventKind.Disinfection, __instance, Rec.Key(__instance), (ulong)newStatus, 0); }
                catch (Exception error) { Rec.Fail("disinfection", error); }
            }
        }

        [HarmonyPatch]
        private static class Say
        {
            [HarmonyPatch(typeof(PlayerVoiceManager), "DoSayLine")]
            [HarmonyPostfix]
            private static void Said(PlayerVoiceManager __instance, PlayerVoiceManager.pSayLine data)
            {
                if (!Rec.On) return;
                try
                {
                    var voices = __instance.m_playerVoices;
                    // Bounds-checked voice lookup; an out-of-range player id gives no owner.
                    var voice = voices is not null && data.playerID >= 0 && data.playerID < voices.Length ? voices[data.playerID] : null;
                    var owner = voice == null ? null : voice.m_owner;
                    // Player id clamped at 0, then event, seed, the two dialog ids and the
                    // subtitle, and the owner's slot + 1 or 0.
                    Rec.Begin().U((ulong)Math.Max(0, data.playerID)).U(data.eventID).U(data.seed).U(data.inDialogID).U(data.startDialogID)
                        .U(data.subtitleId).U((ulong)(owner == null ? 0 : owner.PlayerSlotIndex + 1));
                    Rec.Emit(EventKind.Say);
                }
                catch (Exception error) { Rec.Fail("say", error); }
            }
        }

        [HarmonyPatch]
        private static class TerminalOutput
        {
            /// <summary>
            /// Depth of AddOutput calls in progress.
            /// </summary>
            private static int _depth;

            /// <summary>
            /// True only for the outermost call. Reading it raises the depth, so each prefix reads
            /// it exactly once and first, to match its finalizer's decrement. Example: an AddOutput
            /// running inside another sees depth 1 and writes nothing.
            /// </summary>
            private static bool Outer => _depth++ == 0;

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutput", new Type[] { typeof(TerminalLineType), typeof(string), typeof(float), typeof(TerminalSoundType), typeof(TerminalSoundType) })]
            [HarmonyPrefix]
            private static void Typed(LG_ComputerTerminalCommandInterpreter __instance, TerminalLineType type, string line, float time)
            {
                // The type is the line type; plain overloads use 255, and the prefixed one uses
                // 254 or 253.
                if (Outer) TerminalPrinted(__instance, (ulong)type, time, line);
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutput", new Type[] { typeof(TerminalLineType), typeof(string), typeof(float), typeof(TerminalSoundType), typeof(TerminalSoundType) })]
            [HarmonyFinalizer]
            private static void TypedDone()
            {
                // Each finalizer lowers the depth once, even when the call throws.
                _depth--;
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutput", new Type[] { typeof(string), typeof(bool) })]
            [HarmonyPrefix]
            private static void Plain(LG_ComputerTerminalCommandInterpreter __instance, string originalLine)
            {
                if (Outer) TerminalPrinted(__instance, 255, 0f, originalLine);
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutput", new Type[] { typeof(string), typeof(bool) })]
            [HarmonyFinalizer]
            private static void PlainDone()
            {
                _depth--;
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutput", new Type[] { typeof(Il2CppSystem.Collections.Generic.List<string>) })]
            [HarmonyPrefix]
            private static void Lines(LG_ComputerTerminalCommandInterpreter __instance, Il2CppSystem.Collections.Generic.List<string> lines)
            {
                // Outer is read before the null test, so the depth still rises for a null list.
                if (!Outer || lines is null) return;
                for (var i = 0; i < lines.Count; i++) TerminalPrinted(__instance, 255, 0f, lines[i]);
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutput", new Type[] { typeof(Il2CppSystem.Collections.Generic.List<string>) })]
            [HarmonyFinalizer]
            private static void LinesDone()
            {
                _depth--;
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutput", new Type[] { typeof(uint), typeof(bool) })]
            [HarmonyPrefix]
            private static void Numbered(LG_ComputerTerminalCommandInterpreter __instance, uint originalLine)
            {
                // Numbered lines are read through GameText only when recording in the level; Outer
                // is read first, so the depth stays balanced.
                if (Outer && Rec.On && InPlay) TerminalPrinted(__instance, 255, 0f, ForgeUI.GameText.Read(originalLine));
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutput", new Type[] { typeof(uint), typeof(bool) })]
            [HarmonyFinalizer]
            private static void NumberedDone()
            {
                _depth--;
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutputWithPrefixAndTabbedIndentation")]
            [HarmonyPrefix]
            private static void Prefixed(LG_ComputerTerminalCommandInterpreter __instance, string prefix, string textToIndent, bool spacing)
            {
                // Prefix and text are joined with a tab, using 254 with spacing and 253 without.
                if (Outer) TerminalPrinted(__instance, spacing ? 254UL : 253UL, 0f, prefix + "\t" + textToIndent);
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalCommandInterpreter), "AddOutputWithPrefixAndTabbedIndentation")]
            [HarmonyFinalizer]
            private static void PrefixedDone()
            {
                _depth--;
            }
        }

        [HarmonyPatch]
        private static class TerminalUse
        {
            [HarmonyPatch(typeof(LG_ComputerTerminalManager), "DoChangeTerminalState")]
            [HarmonyPostfix]
            private static void State(LG_ComputerTerminalManager.pTerminalState data)
            {
                if (!Rec.On) return;
                try
                {
                    var terminal = LG_ComputerTerminalManager.GetTerminal(data.ID);
                    if (terminal == null) return;
                    var key = Rec.Key(terminal);
                    // A state change without a resolvable player keeps the previous user for this
                    // terminal.
                    var user = PlayerOf(data.interactingPlayer);
                    if (user != 0) TerminalUser[key] = user;
                    // The state is clamped at 0, and the user (slot + 1 or 0) is World's extra
                    // value.
                    World(EventKind.TerminalState, terminal, key, (ulong)Math.Max(0, data.state), user);
                }
                catch (Exception error) { Rec.Fail("terminal-state", error); }
            }

            [HarmonyPatch(typeof(LG_ComputerTerminalManager), "DoSendTerminalString")]
            [HarmonyPostfix]
            private static void Typed(LG_ComputerTerminalManager.pTerminalString data)
            {
                if (!Rec.On) return;
                try
                {
                    var terminal = LG_ComputerTerminalManager.GetTerminal(data.ID);
                    if (terminal == null) return;
                    // Typed input row: the terminal key and the input string.
                    Rec.Begin().U(Rec.Key(terminal)).Text(data.inputString.data, 200);
                    Rec.Emit(EventKind.TerminalInput);
                }
                catch (Exception error) { Rec.Fail("terminal-input", error); }
            }
        }

        [HarmonyPatch]
        private static class LockHook
        {
            [HarmonyPatch(typeof(LG_WeakLock), "OnSyncStatusChanged")]
            [HarmonyPostfix]
            private static void Lock(LG_WeakLock __instance, eWeakLockStatus status, bool open)
            {
                // Weak lock row: status, with the open flag as the extra value.
                try { World(EventKind.WeakLock, __instance, Rec.Key(__instance), (ulong)status, open ? 1UL : 0); }
                catch (Exception error) { Rec.Fail("weak-lock", error); }
            }
        }

        [HarmonyPatch]
        private static class BulkheadHook
        {
            [HarmonyPatch(typeof(LG_BulkheadDoorController_Core), "OnStateChange")]
            [HarmonyPostfix]
            private static void Bulkhead(LG_BulkheadDoorController_Core __instance, pBulkheadDCState newState)
            {
                // Bulkhead row: the status, and the player who changed it as slot + 1 or 0.
                try { World(EventKind.Bulkhead, __instance, Rec.Key(__instance), (ulong)newState.status, PlayerOf(newState.playerThatChangedTheState)); }
                catch (Exception error) { Rec.Fail("bulkhead", error); }
            }
        }

        [HarmonyPatch]
        private static class HsuHook
        {
            [HarmonyPatch(typeof(LG_HSUActivator_Core), "OnStateChange")]
            [HarmonyPostfix]
            private static void Hsu(LG_HSUActivator_Core __instance, pHSUActivatorState newState)
            {
                // HSU row: the status, with the incomplete-sequence flag as the extra value.
                try { World(EventKind.HsuActivator, __instance, Rec.Key(__instance), (ulong)newState.status, newState.isSequenceIncomplete ? 1UL : 0); }
                catch (Exception error) { Rec.Fail("hsu", error); }
            }
        }

        [HarmonyPatch]
        private static class PortalHook
        {
            [HarmonyPatch(typeof(LG_DimensionPortal), "OnStateChange")]
            [HarmonyPostfix]
            private static void Portal(LG_DimensionPortal __instance, pDimensionPortalState newState)
            {
                try
                {
                    // Bit 0 is closed and bit 1 is sequence incomplete. Example: both set gives 3.
                    var flags = (newState.isClosed ? 1UL : 0) | (newState.isSequenceIncomplete ? 2UL : 0);
                    World(EventKind.Portal, __instance, Rec.Key(__instance), (ulong)newState.status, flags);
                }
                catch (Exception error) { Rec.Fail("portal", error); }
            }
        }

        [HarmonyPatch]
        private static class ClusterHook
        {
            [HarmonyPatch(typeof(LG_PowerGeneratorCluster), "SetFogIndex")]
            [HarmonyPostfix]
            private static void Cluster(LG_PowerGeneratorCluster __instance, int index)
            {
                // The fog index, clamped at 0, is written as the state.
                try { World(EventKind.GeneratorCluster, __instance, Rec.Key(__instance), (ulong)Math.Max(0, index), 0); }
                catch (Exception error) { Rec.Fail("generator-cluster", error); }
            }
        }

        [HarmonyPatch]
        private static class TurbineHook
        {
            [HarmonyPatch(typeof(HeavyFogRepellerGlobalState), "OnStateChange")]
            [HarmonyPostfix]
            private static void Turbine(HeavyFogRepellerGlobalState __instance, pCarryItemWithGlobalState_State newState)
            {
                if (!Rec.On) return;
                try
                {
                    var key = Rec.Key(__instance);
                    // An owner of Static uses the state's static position; any other owner uses
                    // the object's transform.
                    var position = newState.owner == eCarryItemWithGlobalStateOwner.Static ? newState.staticPosition : __instance.transform.position;
                    // Turbine row: key, status, owner kind, position, and the player as slot + 1
                    // or 0.
                    Rec.Begin().U(key).U(newState.status).U((ulong)newState.owner).Pos(position.x, position.y, position.z).U(PlayerOf(newState.player));
                    Rec.EmitState(EventKind.FogTurbine, key, 0, 0);
                }
                catch (Exception error) { Rec.Fail("fog-turbine", error); }
            }
        }

        [HarmonyPatch]
        private static class PuzzleClusterHook
        {
            [HarmonyPatch(typeof(CP_Cluster_Core), "OnSyncStateChange")]
            [HarmonyPostfix]
            private static void PuzzleCluster(CP_Cluster_Core __instance, eClusterStatus newStatus, float progress)
            {
                // The cluster's progress, clamped to 0..1 and ×100, goes in the extra value.
                try { World(EventKind.Cluster, __instance, Rec.Key(__instance), (ulong)newStatus, Pack(Mathf.Clamp01(progress), 100f)); }
                catch (Exception error) { Rec.Fail("cluster", error); }
            }
        }

        [HarmonyPatch]
        private static class LaidHook
        {
            [HarmonyPatch(typeof(CP_Holopath_Spline), "GeneratePath")]
            [HarmonyPostfix]
            private static void Laid(CP_Holopath_Spline __instance, Vector3 from, Vector3 to)
            {
                // Path generation writes phase 0 with both endpoints; Reveal writes phase 1 with a
                // zero start and the tip position.
                Path(__instance, 0, from, to);
            }

            [HarmonyPatch(typeof(CP_Holopath_Spline), "Reveal")]
            [HarmonyPostfix]
            private static void Revealed(CP_Holopath_Spline __instance)
            {
                Path(__instance, 1, Vec.Zero, __instance.TipPos);
            }

            private static void Path(CP_Holopath_Spline spline, ulong phase, Vector3 from, Vector3 to)
            {
                if (!Rec.On) return;
                try
                {
                    var key = Rec.Key(spline);
                    var position = spline.transform.position;
                    Rec.Begin().U(key).U(phase).U(0).Pos(position.x, position.y, position.z).Pos(from.x, from.y, from.z).Pos(to.x, to.y, to.z);
                    Rec.EmitState(EventKind.Holopath, key, 0, 0);
                }
                catch (Exception error) { Rec.Fail("holopath", error); }
            }
        }

        [HarmonyPatch]
        private static class ScanMovedHook
        {
            [HarmonyPatch(typeof(CP_BasicMovable), "OnStateChange")]
            [HarmonyPostfix]
            private static void ScanMoved(CP_BasicMovable __instance, pMovableStateSync newState)
            {
                if (!Rec.On) return;
                try
                {
                    var scan = __instance.GetComponent<CP_Bioscan_Core>();
                    // Keyed by the bioscan on the same object when there is one, so movement rows
                    // share that scan's key.
                    var key = scan != null ? Rec.Key(scan) : Rec.Key(__instance);
                    var position = __instance.transform.position;
                    // Lerp ×1000, the paused flag, then the position.
                    Rec.Begin().U(key).U(Pack(newState.lerp, 1000f)).U(newState.paused ? 1UL : 0).Pos(position.x, position.y, position.z);
                    Rec.EmitState(EventKind.ScanMove, key, 0, 0);
                }
                catch (Exception error) { Rec.Fail("scan-move", error); }
            }
        }

        [HarmonyPatch]
        private static class HeldHook
        {
            [HarmonyPatch(typeof(Interact_Timed), "OnInteractorStateChanged")]
            [HarmonyPostfix]
            private static void Held(Interact_Timed __instance, PlayerAgent sourceAgent, bool state)
            {
                // Nothing is written for null or collected players and interactions.
                if (!Rec.On || sourceAgent == null || sourceAgent.WasCollected || __instance == null || __instance.WasCollected) return;
                try
                {
                    var position = __instance.transform.position;
                    Rec.Begin().U(Slot(sourceAgent)).U(state ? 1UL : 0).Pos(position.x, position.y, position.z);
                    // Keyed by player slot, so each player has one hold state.
                    Rec.EmitState(EventKind.InteractHold, Slot(sourceAgent), 0, 0);
                }
                catch (Exception error) { Rec.Fail("interact-hold", error); }
            }
        }

        [HarmonyPatch]
        private static class RemoteChargeHook
        {
            [HarmonyPatch(typeof(MeleeWeaponThirdPerson), "ReceiveClassItemSync")]
            [HarmonyPrefix]
            private static void Before(MeleeWeaponThirdPerson __instance, out (bool Charging, bool InFire) __state)
            {
                // Default state is returned when not recording or when the read fails.
                __state = default;
                if (!Rec.On) return;
                // Captures the charging flag and the fire mode from before this sync is applied.
                try { __state = (__instance.IsCharging, __instance.m_lastSyncData.inFireMode); }
                catch (Exception error) { Rec.Fail("melee-charge", error); }
            }

            [HarmonyPatch(typeof(MeleeWeaponThirdPerson), "ReceiveClassItemSync")]
            [HarmonyPostfix]
            private static void RemoteCharge(MeleeWeaponThirdPerson __instance, PlayerInventoryBase.pSimpleItemSyncData __0, (bool Charging, bool InFire) __state)
            {
                if (!Rec.On) return;
                try
                {
                    var owner = __instance.Owner;
                    // A remote player's fire mode switching on writes a swing: kind 1 if the
                    // weapon was charging before, else 0. The local player is left to the
                    // first-person hooks.
                    if (__0.inFireMode && !__state.InFire && owner != null && owner != Players.Local)
                        Melee.Swing(owner, __state.Charging ? 1UL : 0);
                    // The charge state after the sync; NoteCharge ignores unchanged flags and null
                    // owners.
                    NoteCharge(owner, __instance.IsCharging);
                }
                catch (Exception error) { Rec.Fail("melee-charge", error); }
            }
        }

        [HarmonyPatch]
        private static class MeleeHitHook
        {
            [HarmonyPatch(typeof(MeleeWeaponThirdPerson), "IncomingMeleeHit")]
            [HarmonyPrefix]
            private static void Incoming(pMeleeHitPacketStruct data)
            {
                if (!Rec.On) return;
                try
                {
                    // The wielder is written as slot + 1, or 0 when the player does not resolve.
                    var wielder = data.WielderAgent.TryGet(out PlayerAgent player) && player != null ? (ulong)player.PlayerSlotIndex + 1 : 0;
                    // Hit position and normal, then the decal flag, material ID (negatives stored
                    // as 0) and feedback ID.
                    Rec.Begin().U(wielder).Pos(data.Position.x, data.Position.y, data.Position.z).Pos(data.Normal.x, data.Normal.y, data.Normal.z)
                        .U(data.SpawnDecal ? 1UL : 0).U((ulong)Mathf.Max(0, data.MaterialID)).U(data.FeedbackID);
                    Rec.Emit(EventKind.MeleeHit);
                }
                catch (Exception error) { Rec.Fail("melee-hit", error); }
            }
        }

        [HarmonyPatch]
        private static class HeartbeatHook
        {
            [HarmonyPatch(typeof(ES_Hibernate), "DoHeartbeat")]
            [HarmonyPostfix]
            private static void Heartbeat(ES_Hibernate __instance, float heartbeatStrength, Vector3 detectPos)
            {
                if (!Rec.On) return;
                try
                {
                    var entity = EnemyRecorder.Entity(__instance.m_enemyAgent);
                    if (entity < 0) return;
                    // Heartbeat row: entity, strength ×100 and detection position.
                    Rec.Begin().U((ulong)entity).U(Pack(heartbeatStrength, 100f)).Pos(detectPos.x, detectPos.y, detectPos.z);
                    Rec.Emit(EventKind.EnemyBeat);
                }
                catch (Exception error) { Rec.Fail("enemy-beat", error); }
            }
        }

        /// <summary>
        /// State of one followed thrown item; Last, Phase and Extra hold the values of its last
        /// written row.
        /// </summary>
        private sealed class ThrownItem
        {
            internal Item Item;
            internal ulong Key;
            internal ulong ItemId;
            internal ulong Owner;
            internal ulong Extra;
            internal Vector3 Last;
            /// <summary>
            /// MaxValue matches no phase that ThrownPoll writes, so the first poll writes a row.
            /// </summary>
            internal ulong Phase = ulong.MaxValue;
        }
    }
}
