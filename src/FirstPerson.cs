using System;
using System.Collections.Generic;
using Agents;
using ForgeCore;
using Gear;
using Player;
using UnityEngine;

namespace ForgeReplay;

// While the view is replaced with the recorded player's [`ReplayCamera.Eyes`], the game's
// own first-person view is what you see, and it is worn by the player wearing the mod.
// This puts it on the player being watched: the item in hand, the aiming and running and
// jumping of the arms, the flashlight beam.
//
// The in-hand item is a real instance of the game's own, spawned for the replayer's local
// player in that player's slot and wielded, so the game's own first-person view shows
// it. Shots, swings, melee charges, reloads and jumps are played by the game's own
// animation machinery, fired by the recorded events.
internal static class FirstPerson
{
    private const float WalkSpeed = 0.3f;
    // How long a carried item stays in hand after the record stops showing it.
    private const float ItemLetGoSeconds = 0.5f;

    private static bool _hooked;

    private static bool _have;
    private static bool _lamp;
    private static bool _aiming;
    private static UnityEngine.Vector3 _eye;
    private static UnityEngine.Quaternion _rotation;

    private static int _swing;
    private const float GiveUpSeconds = 20;       // before a piece of gear that was asked for is given up on
    private static float _nextEquip;
    private static float _nextWield;

    private static float _speed;
    private enum Move { None, Idle, Walk, Run }

    private static Move _move;
    private const float SettleSeconds = 0.8f;
    private static float _settleUntil;

    // A turn larger than this between two frames is a cut, not mouse movement.
    private const float LookJumpDegrees = 45;
    private static bool _lookKnown;
    private static float _lastYaw;
    private static float _lastPitch;
    private static UnityEngine.Vector2 _lookInput;

    // The speed at which walking sways at its fullest.
    private const float WalkFullSpeed = 2;

    private static float _walkInertia;
    private static float _runInertia;

    private static ItemEquippable? _shotItem;
    private static Charging _charge;
    private static bool _left;
    private static bool _fireHeld;
    private static ForgeCore.InputLease? _fire;
    // How long a melee charge may drop out of the record before it is cancelled.
    private const long CancelGraceMs = 150;

    // The slots the followed player's resource pack, consumable and carried item are put in.
    private static readonly Player.InventorySlot[] ItemSlots = { Player.InventorySlot.ResourcePack, Player.InventorySlot.Consumable, Player.InventorySlot.InLevelCarry };
    private static readonly uint[] _placed = new uint[3];
    private static readonly float[] _outAt = new float[3];
    // Items that could not be put in a slot, so they are not tried again.
    private static readonly HashSet<(int Slot, uint Item)> _unplaceable = new();
    private static int _wanted = -1;
    private static int _lastWield = -1;

    // The followed player's loadout, one gear line per slot, and which of them this client wears.
    private static int _equipFor = -1;
    private static int _lastLocomotion = -1;
    private static string[] _loadout = System.Array.Empty<string>();
    private static string _keptFrom = "";
    private static bool[] _on = System.Array.Empty<bool>();
    private static float[] _asked = System.Array.Empty<float>();

    private static uint _shotMs = uint.MaxValue;
    private static long _cancelAtMs = -1;

    private enum Charging { None, Up, Done }

    internal static bool Active => Replayer.Active && ReplayCamera.Eyes;

    internal static bool Aiming => Active && _aiming;

    internal static bool Settling => Active && ForgeCore.Frame.UnscaledTime < _settleUntil;

    private static void Settle()
    {
        _settleUntil = ForgeCore.Frame.UnscaledTime + SettleSeconds;
    }

    internal static void Install()
    {
        if(_hooked) return;
        _hooked = true;

        // Force runs before the holder's update, so the game reads the recorded aim trigger. Pin
        // runs after it, so the recorded pose overrides the game's own placement.
        GameHooks.FirstPersonHolderLateUpdate.Before(Force);
        GameHooks.FirstPersonHolderLateUpdate.After((holder, _) => Pin(holder));
        // Replaying, melee hits are the recorded ones; the local swing deals nothing.
        GameHooks.MeleeAttackDamage.Skip(_ => Active);
    }

    // Before the holder's own update: the aim trigger is the recorded player's.
    private static void Force(FirstPersonItemHolder holder)
    {
        if(!Active)
            return;
        if(holder == null || holder.WasCollected)
            return;

        var owner = holder.m_owner;
        if(owner == null || !owner.IsLocallyOwned)
            return;

        holder.ForceAimTrigger = _aiming;
    }

    // Place the holder where the recorded player is looking from, and give it the recorded aiming and movement.
    private static void Pin(FirstPersonItemHolder holder)
    {
        if(!Active || !_have)
            return;
        if(holder == null || holder.WasCollected)
            return;

        var owner = holder.m_owner;
        if(owner == null || !owner.IsLocallyOwned)
            return;

        var transform = holder.transform;
        // The camera's eye pose is used when there is one. Otherwise the last recorded eye is
        // used.
        if(ReplayCamera.EyePose(out var position, out var rotation)) transform.SetPositionAndRotation(position, rotation);
        else transform.SetPositionAndRotation(_eye, _rotation);
        holder.ForceAimTrigger = _aiming;
        if(_aiming)
        {
            var item = holder.WieldedItem;
            // The item's aim trigger is set only for items that allow aiming. Otherwise only the
            // forced trigger is raised.
            if(item != null && item.AimingAllowed) holder.ItemAimTrigger = true;
        }
        else holder.ItemAimTrigger = false;

        Inertia(holder);

        // The game's own look input: the mouse direction of the recorded player, not this one's.
        var camera = owner.FPSCamera;
        // Set again after the holder's update, so the game's own mouse input does not replace it
        // for this frame.
        if(camera != null) camera.m_lookInputMouse = _lookInput;
    }

    // Whether the local player holds what the recorded player holds, in the slot they hold it in.
    internal static bool HoldsRecorded(PlayerInventoryBase inventory)
    {
        // The wielded slot is compared as a byte. _wanted is -1 before the first frame, so nothing
        // matches then.
        if((byte)inventory.WieldedSlot != _wanted) return false;

        // A gear slot counts only once its loadout line is worn. An item slot counts once its item
        // is placed.
        var line = Recorded.LineIndex(_wanted);
        if(line >= 0) return line < _on.Length && _on[line];

        var i = System.Array.IndexOf(ItemSlots, (Player.InventorySlot)(byte)_wanted);
        return i >= 0 && _placed[i] != 0;
    }

    internal static void Reset()
    {
        _settleUntil = 0;
        _have = false;
        _wanted = -1;
        _lastWield = -1;
        _lastLocomotion = -1;
        _move = Move.None;
        _speed = 0;
        _swing = 0;
        _charge = Charging.None;
        _cancelAtMs = -1;
        LetGo();
        ClearItems();
        _walkInertia = 0;
        _runInertia = 0;
        _lookKnown = false;
        _lookInput = default;
        var holder = ForgeCore.Players.Local?.FPItemHolder;
        // Zeroed inertia is pushed to the holder, so it stops walking or running sway at once.
        if(holder != null && !holder.WasCollected) Inertia(holder);

        if(_aiming)
        {
            _aiming = false;

            if(holder != null && !holder.WasCollected)
            {
                holder.ForceAimTrigger = false;
                holder.ItemAimTrigger = false;
            }
        }

        if(!_lamp) return;

        _lamp = false;

        try
        {
            ForgeCore.Players.Local?.Inventory?.SetFlashlightEnabled(false, true, false);
        }
        catch(Exception e)
        {
            Plugin.Logger.ErrorOnce($"The first-person flashlight could not be put out: {e.Message}");
        }
    }

    internal static void Forget()
    {
        // Forget goes further than Reset. It also drops the input lease, the kept loadout and the
        // memory of unplaceable items.
        Reset();
        _fire?.Dispose();
        _fire = null;
        _equipFor = -1;
        _keptFrom = "";
        _loadout = System.Array.Empty<string>();
        _on = System.Array.Empty<bool>();
        _unplaceable.Clear();
    }

    // The first-person muzzle's world position while the game's own view belongs to them. Handling values come from the real weapon in that case.
    internal static bool Muzzle(int slot, out UnityEngine.Vector3 muzzle)
    {
        muzzle = default;
        if(!Active) return false;
        // Only the followed player's muzzle is taken from the local weapon. The low two bits name
        // the player.
        if((slot & 3) != (Replayer.Follow & 3)) return false;

        var local = ForgeCore.Players.Local;
        if(local == null || local.WasCollected) return false;
        var inventory = local.Inventory;
        if(inventory == null || !HoldsRecorded(inventory)) return false;

        var weapon = inventory.WieldedItem?.TryCast<Weapon>();
        if(weapon == null || weapon.MuzzleAlign == null) return false;
        muzzle = weapon.MuzzleAlign.position;
        return true;
    }

    // Gear worn so far, and whether all of it is, for the loading screen.
    internal static int GearDone
    {
        get
        {
            // No loadout has been taken up yet, so nothing counts as done.
            if(_equipFor < 0) return 0;

            var n = 0;
            foreach(var on in _on) if(on) n++;
            return n;
        }
    }

    internal static bool GearOn
    {
        get
        {
            if(_equipFor < 0) return false;

            foreach(var on in _on) if(!on) return false;
            return true;
        }
    }

    // The recorded player's first-person view for a frame: where they are looking from, what they hold, how they move, and whether their flashlight is on.
    internal static void Frame(UnityEngine.Vector3 eye, UnityEngine.Quaternion look, WorldState state, int follow, uint nowMs, IReadOnlyList<PlayerEntry> players, float seconds)
    {
        var local = ForgeCore.Players.Local;
        if(local == null || local.WasCollected) return;

        _eye = eye;
        _rotation = look;
        _have = true;

        LookInput(local, look);

        var status = state.PlayerStatus[follow & 3];
        var locomotion = PlayerLocomotion.PLOC_State.Stand;
        var wield = -1;
        if(status != null)
        {
            var reader = PayloadReader.Over(status);
            // The status payload holds an unused first value, then the locomotion state, then the
            // wielded slot. Keep reads the same layout.
            reader.U();
            locomotion = (PlayerLocomotion.PLOC_State)(byte)reader.U();
            wield = (int)reader.U();
        }
        _wanted = wield;

        var inventory = local.Inventory;
        Items(local, inventory, state.PlayerKits[follow & 3], wield);

        // A wield the game has not taken up is asked for again, at most every tenth of a second.
        if(wield > 0 && (byte)inventory.WieldedSlot != wield && (Recorded.LineIndex(wield) >= 0 || ItemIn(wield)) && ForgeCore.Frame.UnscaledTime >= _nextWield)
        {
            _nextWield = ForgeCore.Frame.UnscaledTime + 0.1f;
            _lastWield = -1;
        }

        // An item slot is not wielded until its item is placed. PlaceItem clears _lastWield, so
        // the wield follows on the next frame.
        if(wield >= 0 && wield != _lastWield && !ItemMissing(wield))
        {
            _lastWield = wield;
            // A new wield forgets the current move and swing count, so the next Sway restarts
            // idle, walk or run on the new item.
            _move = Move.None;
            _swing = 0;
            Settle();
            try
            {
                local.Sync.WantsToWieldSlot((Player.InventorySlot)(byte)wield, false);
            }
            catch(Exception e)
            {
                Plugin.Logger.ErrorOnce($"The first-person view could not wield slot {wield}: {e.Message}");
            }
        }

        var kit = state.PlayerKits[follow & 3];
        // _lamp remembers the lamp this view turned on, so Reset can put it out. Reset does
        // nothing when the view never set it.
        if(kit.Known && inventory.FlashlightEnabled != kit.Flashlight)
        {
            try
            {
                inventory.SetFlashlightEnabled(kit.Flashlight, true, false);
                _lamp = kit.Flashlight;
            }
            catch(Exception e)
            {
                Plugin.Logger.ErrorOnce($"The first-person flashlight could not be set: {e.Message}");
            }
        }

        Sway(local, state, follow, nowMs, locomotion, seconds);

        try
        {
            Charge(inventory, state, follow, nowMs);
        }
        catch(Exception e)
        {
            Plugin.Logger.ErrorOnce($"The first-person melee charge could not be shown: {e.Message}");
        }
    }

    // The game's own look input: the turn since the last frame, in degrees. A turn too far to be mouse movement moves nothing.
    private static void LookInput(PlayerAgent local, UnityEngine.Quaternion look)
    {
        var forward = look * ForgeCore.Vec.Forward;
        // Yaw is measured around the vertical axis and pitch is positive looking down. The y delta
        // is negated, so looking up gives positive input. DeltaAngle wraps, so going from 350° to
        // 10° is +20, not -340.
        var yaw = (float)(System.Math.Atan2(forward.x, forward.z) * UnityEngine.Mathf.Rad2Deg);
        var pitch = (float)(-System.Math.Asin(UnityEngine.Mathf.Clamp(forward.y, -1, 1)) * UnityEngine.Mathf.Rad2Deg);

        var delta = !_lookKnown ? default : new UnityEngine.Vector2(UnityEngine.Mathf.DeltaAngle(_lastYaw, yaw), -(pitch - _lastPitch));

        // A turn above 45° on either axis, such as a camera cut or a seek, gives no look input at
        // all. The first frame after Reset also gives none.
        _lookInput = System.Math.Abs(delta.x) > LookJumpDegrees || System.Math.Abs(delta.y) > LookJumpDegrees ? default : delta;
        _lastYaw = yaw;
        _lastPitch = pitch;
        _lookKnown = true;

        var camera = local.FPSCamera;
        if(camera != null) camera.m_lookInputMouse = _lookInput;
    }

    // Walking and running are the holder's own inertia values, so the game's own sway and bob curves apply.
    private static void Inertia(FirstPersonItemHolder holder)
    {
        holder.WalkInertia = _walkInertia;
        holder.RunInertia = _runInertia;
        holder.IsRunning = _runInertia > 0 ? true : false;
    }

    // The recorded aiming, walking, running, jumping and landing, played on the local item holder.
    private static void Sway(PlayerAgent local, WorldState state, int follow, uint nowMs, PlayerLocomotion.PLOC_State locomotion, float seconds)
    {
        // The recorded aim extra takes precedence. Otherwise the gun record's aiming is used, and
        // false when neither exists.
        var aiming = ReplayExtras.Aim(state, follow & 3, out var aim) ? aim : ReplayExtras.Gun(state, follow & 3, out var gun) && gun.Aiming;
        if(aiming != _aiming) _aiming = aiming;

        var holder = local.FPItemHolder;
        if(holder == null || holder.WasCollected) return;

        // Smooths toward the recorded speed with a 0.12 s time constant, so the rate does not
        // depend on frame rate. At 60 fps (seconds ≈ 0.0167) each frame covers about 13% of the
        // gap.
        _speed = UnityEngine.Mathf.Lerp(_speed, ForgeCore.Vec.Length(Recorded.Velocity(state, follow & 3, nowMs)), 1 - UnityEngine.Mathf.Exp(-seconds / 0.12f));
        var move = locomotion == PlayerLocomotion.PLOC_State.Run ? Move.Run
            : _speed >= WalkSpeed ? Move.Walk
            : Move.Idle;

        // In the air, landing or at a terminal the arms idle, even when the speed would count as
        // walking.
        if(locomotion is PlayerLocomotion.PLOC_State.Jump or PlayerLocomotion.PLOC_State.Fall or PlayerLocomotion.PLOC_State.Land or PlayerLocomotion.PLOC_State.OnTerminal)
            move = Move.Idle;

        // Walking sway grows with speed up to WalkFullSpeed. A speed of 1 gives 0.5, and 2 or more
        // gives 1.
        _walkInertia = move == Move.Walk ? UnityEngine.Mathf.Clamp01(_speed / WalkFullSpeed) : 0;
        _runInertia = move == Move.Run ? 1 : 0;
        Inertia(holder);

        try
        {
            // The start calls begin a transition, so they are made only when the move changes, not
            // every frame.
            if(move != _move)
            {
                _move = move;

                if(move != Move.Walk)
                    if(move != Move.Run) holder.OnIdleStart();
                    else holder.OnRunStart();
                else holder.OnWalkStart();
            }

            // Jump and land play once per change of state. _lastLocomotion is -1 after Reset, so
            // the first state counts as a change.
            if((int)locomotion != _lastLocomotion)
            {
                if(locomotion == PlayerLocomotion.PLOC_State.Jump) holder.PlayJumpAnimation();
                else if(locomotion == PlayerLocomotion.PLOC_State.Land) holder.PlayLandAnimation();
                _lastLocomotion = (int)locomotion;
            }
        }
        catch(Exception e)
        {
            Plugin.Logger.ErrorOnce($"The first-person sway could not be driven: {e.Message}");
        }
    }

    // Puts the recorded player's pack, consumable or carried item in its local slot while it is in their hand, and takes it out again when it is not.
    private static void Items(PlayerAgent local, PlayerInventoryBase inventory, PlayerKit kit, int wield)
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        if(backpack == null) return;

        var now = ForgeCore.Frame.UnscaledTime;
        for(var i = 0; i < ItemSlots.Length; i++)
        {
            var slot = ItemSlots[i];
            // Zero means the slot should be empty. This is so whenever the followed player is not
            // holding that slot or their kit is unknown.
            var item = wield == (byte)slot && kit.Known
                ? i switch { 0 => kit.PackItem, 1 => kit.ConsumableItem, _ => kit.CarryItem }
                : 0u;

            // The right item is already in place, so any pending let-go time is cancelled.
            if(_placed[i] == item)
            {
                _outAt[i] = 0;
                continue;
            }

            if(_placed[i] != 0)
            {
                if(_outAt[i] == 0) _outAt[i] = now;
                // Still in hand: kept a moment, so a short gap in the record does not drop it.
                if(item == 0 && inventory.WieldedSlot == slot && now - _outAt[i] < ItemLetGoSeconds) continue;
                ClearItem(i);
                // A different item replaces the old one at once. Only an empty hand waits out the
                // let-go time.
                if(item == 0) continue;
            }

            // Items that failed once are never retried, so a failure costs one attempt instead of
            // one per frame.
            if(!_unplaceable.Contains((i, item))) PlaceItem(local, backpack, i, item);
        }
    }

    private static void PlaceItem(PlayerAgent local, PlayerBackpack backpack, int i, uint item)
    {
        var slot = ItemSlots[i];
        try
        {
            if(!ItemSpawnManager.ItemHasMode(item, ItemMode.FirstPerson))
            {
                _unplaceable.Add((i, item));
                Skipped.Note("an item in the viewed player's hands has no first-person form", $"item {item}");
                return;
            }

            // Whatever the backpack already holds in the slot is cleared first, so the spawned
            // item takes its place.
            if(backpack.TryGetBackpackItem(slot, out var held) && held?.Instance != null)
                PlayerBackpackManager.ClearLocalSlot(slot, false, false);

            var spawned = backpack.SpawnAndEquipItem(item, slot, new pItemData { itemID_gearCRC = item, slot = slot });
            if(spawned == null || spawned.Instance == null)
            {
                _unplaceable.Add((i, item));
                Skipped.Note("an item in the viewed player's hands could not be put in the first-person view", $"item {item}");
                return;
            }

            // A placed item is wielded at once. Clearing _lastWield makes Frame ask the game for
            // the wield again.
            local.Sync.SyncWieldBPItem(spawned);
            _placed[i] = item;
            _lastWield = -1;
            Settle();
        }
        catch(Exception e)
        {
            _unplaceable.Add((i, item));
            Plugin.Logger.ErrorOnce($"The first-person view could not hold item {item}: {e.Message}");
        }
    }

    // A slot this view fills itself that is still empty.
    private static bool ItemMissing(int wield)
    {
        var i = System.Array.IndexOf(ItemSlots, (Player.InventorySlot)(byte)wield);
        return i >= 0 && _placed[i] == 0;
    }

    private static bool ItemIn(int wield)
    {
        var i = System.Array.IndexOf(ItemSlots, (Player.InventorySlot)(byte)wield);
        return i >= 0 && _placed[i] != 0;
    }

    private static void ClearItem(int i)
    {
        _placed[i] = 0;
        _outAt[i] = 0;
        try
        {
            PlayerBackpackManager.ClearLocalSlot(ItemSlots[i], false, false);
        }
        catch(Exception e)
        {
            Plugin.Logger.ErrorOnce($"The first-person view could not let go of its item: {e.Message}");
        }
    }

    private static void ClearItems()
    {
        for(var i = 0; i < _placed.Length; i++)
            if(_placed[i] != 0) ClearItem(i);
    }

    // Wears the followed player's recorded loadout on the local player, the held line first, one request at a time.
    internal static void Keep(WorldState state, int follow, IReadOnlyList<PlayerEntry> players)
    {
        var loadout = Recorded.LoadoutOf(follow);
        if(loadout.Length == 0)
        {
            // When nothing was recorded for this player, the loadout comes from the player list.
            // If several entries share the slot, the last one wins.
            foreach(var player in players)
                if((player.Slot & 3) == (follow & 3)) loadout = player.Loadout;
        }

        // Following someone else resets all four lines. A changed loadout for the same player
        // resets only the lines that differ, so worn gear is not asked for twice.
        if(_equipFor != follow || _keptFrom != loadout)
        {
            var same = _equipFor == follow;
            if(!same)
            {
                _lastWield = -1;
                _asked = new float[4];
                _on = new bool[4];
                _loadout = new string[4];
            }

            _equipFor = follow;
            _keptFrom = loadout;
            var lines = loadout.Split('\n');
            // Only the first four lines are used. A missing or unreadable line is empty and counts
            // as worn at once.
            for(var i = 0; i < 4; i++)
            {
                var line = i < lines.Length ? Canonical(lines[i]) : "";
                if(same && line == _loadout[i]) continue;

                _loadout[i] = line;
                _on[i] = line.Length == 0;
                _asked[i] = 0;
            }
        }

        var now = ForgeCore.Frame.UnscaledTime;
        for(var i = 0; i < 4; i++)
        {
            if(_on[i]) continue;

            var worn = Worn(i);
            // Gear asked for but not worn after 20 s is given up and counted as worn, so GearOn
            // can still become true.
            if(!worn && _asked[i] > 0 && now - _asked[i] > GiveUpSeconds)
            {
                Skipped.Note($"the first-person view's gear did not arrive in {GiveUpSeconds} s", $"slot {Recorded.GearSlots[i]}");
                worn = true;
            }

            if(!worn) continue;

            _on[i] = true;
            // Newly worn gear in the slot last wielded is wielded again, so the hand picks up the
            // new instance.
            if(_lastWield == (byte)Recorded.GearSlots[i]) _lastWield = -1;
        }

        if(now < _nextEquip) return;

        var held = -1;
        var status = state.PlayerStatus[follow & 3];
        if(status != null)
        {
            var reader = PayloadReader.Over(status);
            reader.U();
            reader.U();
            held = Recorded.LineIndex((int)reader.U());
        }

        // Pass -1 handles the held line first, then the lines go in order. Lines already worn or
        // already asked for are skipped.
        for(var o = -1; o < 4; o++)
        {
            var line = o < 0 ? held : o;
            if(line < 0 || _on[line] || _asked[line] > 0) continue;

            _nextEquip = now + 0.1f;
            try
            {
                var reading = ForgeCore.Gear.EquipLocal(new GearIDRange(_loadout[line]));
                // Requested means the gear is wait-listed and watched by Worn. Busy leaves the
                // line to be tried later. Any other status gives the line up.
                if(reading.Status == ForgeCore.GearAssetStatus.Requested)
                {
                    _asked[line] = now;
                }
                else if(reading.Status != ForgeCore.GearAssetStatus.Busy)
                {
                    Skipped.Note("the first-person view could not equip gear", $"slot {Recorded.GearSlots[line]} of player {follow}: {reading.Detail}");
                    _on[line] = true;
                }
            }
            catch(Exception e)
            {
                Plugin.Logger.ErrorOnce($"The first-person view could not read a loadout line: {e.Message}");
                _on[line] = true;
            }
        }
    }

    // A loadout line in the form the worn gear is compared by; empty when there is none or it cannot be read.
    private static string Canonical(string line)
    {
        line = line.Trim();
        if(line.Length == 0) return "";

        try
        {
            // Worn gear and loadout lines are compared through this same JSON form, with newlines
            // flattened, so formatting differences do not matter.
            return new GearIDRange(line).ToJSON().Replace("\n", " ");
        }
        catch(Exception e)
        {
            Plugin.Logger.ErrorOnce($"A loadout line could not be read: {e.Message}");
            return "";
        }
    }

    private static bool Worn(int line)
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        if(backpack == null || !backpack.TryGetBackpackItem(Recorded.GearSlots[line], out var item) || item == null || item.Instance == null)
            return false;

        var gear = item.GearIDRange;
        return gear != null && gear.ToJSON().Replace("\n", " ") == _loadout[line];
    }

    // The followed player's shots, melee swings, reloads and interaction animations, played on the item in the local hand.
    internal static void Event(Record record, int follow)
    {
        if(!Active) return;

        var type = record.EventType;
        // Only shot (11), swing (12), interaction (30) and reload (52) events animate the hand.
        if(type is not (EventKind.Shot or EventKind.Melee or EventKind.Interact or EventKind.Reload)) return;

        var reader = new PayloadReader(record.Payload);
        // The first payload value names the player. Its low two bits are matched against the
        // followed slot.
        if(((int)reader.U() & 3) != (follow & 3)) return;

        try
        {
            var inventory = ForgeCore.Players.Local?.Inventory;
            var item = inventory != null ? inventory.WieldedItem : null;
            // Nothing plays unless the local hand holds the recorded item in the recorded slot.
            if(item == null || !HoldsRecorded(inventory!)) return;

            switch(record.EventType)
            {
                case EventKind.Shot:
                    // One shot, however many records report it.
                    if(record.TimeMs != _shotMs || item != _shotItem)
                    {
                        _shotMs = record.TimeMs;
                        _shotItem = item;
                        item.TriggerFireAnimationSequence();
                        item.TryCast<Weapon>()?.m_muzzleFlash?.Play();
                    }
                    break;
                case EventKind.Melee:
                    Swing(item, (int)reader.U());
                    break;
                case EventKind.Reload:
                    Reload(item);
                    break;
                case EventKind.Interact:
                    var animation = (pGenericInteractAnimation.TypeEnum)(byte)reader.U();
                    if(animation == pGenericInteractAnimation.TypeEnum.MeleeShove) Swing(item, 2);
                    else if(animation == pGenericInteractAnimation.TypeEnum.Consume) item.TriggerFireAnimationSequence();
                    else if(animation == pGenericInteractAnimation.TypeEnum.Reload) Reload(item);
                    break;
            }
        }
        catch(Exception e)
        {
            Plugin.Logger.ErrorOnce($"A first-person animation could not play: {e.Message}");
        }
    }

    private static void Reload(ItemEquippable item)
    {
        // A reload already running is not restarted by a second report.
        if(!item.IsReloading) item.TryTriggerReloadAnimationSequence();
    }

    // A light swing (0), a charged release (1) or a shove (2); light swings alternate sides.
    private static void Swing(ItemEquippable item, int kind)
    {
        var melee = item.TryCast<MeleeWeaponFirstPerson>();
        if(melee == null) return;

        // Even counts go left, so the first light swing is a left one. Charges share the same
        // counter.
        if(kind == 0) _left = (_swing++ & 1) == 0;

        if(kind == 1)
        {
            _charge = Charging.Done;
            LetGo();
            // A heavy attack already under way is left to finish. The release then only lets go of
            // fire.
            if(melee.CurrentState?.TryCast<MWS_AttackHeavy>() != null) return;
        }

        var next = kind == 1 ? (_left ? eMeleeWeaponState.AttackChargeReleaseLeft : eMeleeWeaponState.AttackChargeReleaseRight)
            : kind == 2 ? eMeleeWeaponState.Push
            : _left ? eMeleeWeaponState.AttackMissLeft : eMeleeWeaponState.AttackMissRight;
        melee.ChangeState(next);
    }

    // The recorded melee charge: held fire while it builds, cancelled when it stops without a release.
    private static void Charge(PlayerInventoryBase inventory, WorldState state, int follow, uint nowMs)
    {
        var charging = ReplayExtras.MeleeCharging(state, follow & 3);
        var melee = HoldsRecorded(inventory) ? inventory.WieldedItem?.TryCast<MeleeWeaponFirstPerson>() : null;
        if(melee == null)
        {
            _charge = Charging.None;
            _cancelAtMs = -1;
            LetGo();
            return;
        }

        if(charging && _charge == Charging.None)
        {
            _charge = Charging.Up;
            _cancelAtMs = -1;
            _left = (_swing++ & 1) == 0;
            (_fire ??= ForgeCore.InputLease.Take("EvtaNix.ForgeReplay")).Press(InputAction.Fire);
            _fireHeld = true;
            melee.ChangeState(_left ? eMeleeWeaponState.AttackChargeUpLeft : eMeleeWeaponState.AttackChargeUpRight);
            return;
        }

        // The release already played the attack. This waits until the record stops charging before
        // a new charge can start.
        if(!charging && _charge == Charging.Done)
        {
            _charge = Charging.None;
            return;
        }

        if(!charging && _charge == Charging.Up)
        {
            if(_cancelAtMs < 0)
            {
                // The first frame without a recorded charge only schedules the cancel, so a short
                // dropout in the record does not break the charge.
                _cancelAtMs = nowMs + CancelGraceMs;
                return;
            }

            // After the grace, or at once when the replay went back in time.
            if(nowMs >= _cancelAtMs || nowMs + CancelGraceMs < _cancelAtMs)
            {
                _charge = Charging.None;
                _cancelAtMs = -1;
                LetGo();
                melee.ChangeState(_left ? eMeleeWeaponState.AttackChargeCancelLeft : eMeleeWeaponState.AttackChargeCancelRight);
            }
        }
    }

    private static void LetGo()
    {
        if(!_fireHeld) return;

        _fireHeld = false;
        _fire?.Release(InputAction.Fire, false);
    }
}
