namespace ForgeReplay;

using Player;
using UnityEngine;

/// Records the animator layers of each player's body as state events, written
/// only when a layer's state, weight or progress changes.
internal static partial class BodyRecorder
{
    /// <summary>
    /// Four slots by nine layers, indexed slot * 9 + layer, so a layer must be below 9.
    /// </summary>
    private static readonly (int State, int Weight)[] Last = new (int State, int Weight)[4 * BodyStates.Layers];

    private static readonly float[] LastTime = new float[4 * BodyStates.Layers];

    private static readonly nint[] Agents = new nint[4];

    internal static readonly int AimParameter = Animator.StringToHash("AimDownUp");

    private static readonly Animator?[] Bodies = new Animator?[4];

    private static readonly List<(ushort Kind, int Argument)> Pending = new();

    private static nint _item;
    private static uint _itemAt;

    private static int _localSlot = -1;
    private static int _wield = -1;
    private static int _family;
    private static int _left, _right;
    private static GameData.MeleeAnimationSetDataBlock? _melee;

    private static bool _jumped;

    private static uint _downAt;
    private static uint _reviveUntil;
    private static uint _actionUntil;
    private static uint _recoilUntil;

    private static int _action;

    private static string? _idle;
    private static int _idleHash, _idleCrouchHash;
    private static int _chargeHash, _chargeCrouchHash, _swingHash, _swingCrouchHash, _releaseHash, _releaseCrouchHash;
    private static int _shoveHash, _shoveCrouchHash, _equipHash;

    internal static void Reset()
    {
        Array.Clear(Last);
        Array.Clear(LastTime);
        Array.Clear(Agents);
        Array.Clear(Bodies);
        Pending.Clear();
        _localSlot = -1;
        _item = nint.Zero;
        _itemAt = 0;
        _wield = -1;
        _family = 0;
        _left = _right = 0;
        _melee = null;
        // With _melee null, every melee hash becomes zero, and Set ignores it.
        ReadMelee();
        _jumped = false;
        _recoilUntil = _actionUntil = _reviveUntil = _downAt = 0;
        _action = 0;
    }

    private static void Write(int slot, int layer, int state, long startMs, int fadeMs, int weight)
    {
        // Last is updated here, so both Read and Set compare against what was written.
        Last[slot * BodyStates.Layers + layer] = (state, weight);
        ulong key = BodyStates.Key(slot, layer);
        // startMs is when the state began, so playback can set its progress.
        Rec.Begin().U(key).S(state).S(startMs).U((ulong)fadeMs).U((ulong)weight);
        Rec.EmitState(EventKind.BodyState, key);
    }

    /// The animator of a player's body, kept per slot while the same agent holds the slot.
    internal static Animator? BodyOf(PlayerAgent agent, int slot)
    {
        if (Agents[slot] == agent.Pointer) return Bodies[slot];
        Agents[slot] = agent.Pointer;
        return Bodies[slot] = agent.AnimatorBody;
    }

    /// Writes what the recorded layers are doing now, and only where something
    /// changed since it was last written.
    internal static void Read(PlayerAgent agent, int slot, uint now)
    {
        var animator = BodyOf(agent, slot);
        if (animator == null) return;

        foreach (int i in BodyStates.Recorded)
        {
            // While a fade is in progress, the state it fades to is the one recorded.
            bool fading = animator.IsInTransition(i);
            var info = fading ? animator.GetNextAnimatorStateInfo(i) : animator.GetCurrentAnimatorStateInfo(i);
            int state = info.shortNameHash;
            float time = info.normalizedTime;
            // Weight is kept in tenths. For example, 0.46 becomes 5, so a change smaller than a
            // tenth writes nothing.
            int weight = Mathf.RoundToInt(animator.GetLayerWeight(i) * 10);

            // A state whose time went back has started over.
            int index = slot * BodyStates.Layers + i;
            var entry = Last[index];
            // A drop of up to 0.05 in normalised time is not taken as a restart.
            bool reset = entry.State == state && time < LastTime[index] - 0.05f;
            LastTime[index] = time;
            if (entry.State != state || entry.Weight != weight || reset)
            {
                // A looping state counts only the current loop. For example, time 2.25 with length
                // 0.8 s is 0.2 s in, so the start is 200 ms before now.
                float position = (info.loop ? time - MathF.Floor(time) : time) * info.length;
                // | binds before &&. The 100 ms fade is written only while fading and the state
                // changed or restarted.
                Write(slot, i, state, now - (long)(position * 1000), fading && entry.State != state | reset ? BodyStates.FadeMs : 0, weight);
            }
        }
    }

    /// Queues the local player's records of the kinds the body reacts to, at most
    /// 64 at a time.
    internal static void Note(ushort kind, ReadOnlySpan<byte> payload)
    {
        if (_localSlot < 0 || kind is not (EventKind.Shot or EventKind.Melee or EventKind.Interact or EventKind.Throw or EventKind.MeleeCharge)) return;

        var reader = Reader.Load(payload);
        // Only the local player's records are queued, and the queue stops at 64 so it cannot grow
        // without end.
        if ((int)reader.U() != _localSlot || Pending.Count >= 64) return;
        // Kind 11 reads no argument and queues zero. Other arguments are cut to int.
        ulong argument = kind == EventKind.Shot ? 0 : reader.U();
        Pending.Add(new ValueTuple<ushort, int>(kind, (int)argument));
    }

    private static readonly PayloadReader Reader = new();

    private static readonly int Grip = Animator.StringToHash("DefaultGrip");

    /// The local player's body is not animated where it can be read, so its layers are put
    /// together from what the game says the player does: the locomotion state, the item in
    /// hand, and the shots, swings, charges, interactions and throws Note queued. Each layer
    /// goes through Set, so it is written only when it changes.
    internal static void Local(int slot, PlayerInventoryBase inventory, int locomotionState, uint now)
    {
        _localSlot = slot;
        bool crouched = locomotionState == 1, down = locomotionState == 7;
        var item = inventory.WieldedItem;
        nint pointer = item == null ? nint.Zero : item.Pointer;
        if (pointer != _item)
        {
            _item = pointer;
            _itemAt = now;
            _wield = (int)inventory.WieldedSlot;
            if (_wield == 10 && MeleeOf(item) is var melee && melee != _melee) { _melee = melee; ReadMelee(); }
            _family = FamilyOf(_wield);
            // Gear is held in both hands and a melee weapon in the right; anything else leaves the
            // hands to the upper body.
            _left = _wield is 1 or 2 or 3 ? Grip : BodyStates.Empty;
            _right = _wield is 1 or 2 or 3 or 10 ? Grip : BodyStates.Empty;
            // Taking an item plays its equip: a melee weapon its own, gear that of its slot.
            if (item != null)
                Act(slot, _wield == 10 ? _equipHash : BodyStates.EquipState(_wield), _wield == 10 ? BodyStates.EquipMeleeMs : BodyStates.EquipGunMs, _itemAt);
        }

        foreach (var (kind, argument) in Pending)
            switch (kind)
            {
                case EventKind.Shot:
                    _recoilUntil = now + BodyStates.RecoilMs;
                    Set(slot, BodyStates.Additive, BodyStates.Recoil, BodyStates.FullWeight, now, true);
                    break;
                // Swing kinds 0 light, 1 heavy (a released charge) and 2 push.
                case EventKind.Melee when argument == 0: Act(slot, crouched ? _swingCrouchHash : _swingHash, BodyStates.SwingMs, now); break;
                case EventKind.Melee when argument == 1: Act(slot, crouched ? _releaseCrouchHash : _releaseHash, BodyStates.ReleaseMs, now); break;
                case EventKind.Melee: Act(slot, crouched ? _shoveCrouchHash : _shoveHash, BodyStates.ShoveMs, now); break;
                // A charge is held until it ends; an end that finds a swing already playing leaves it.
                case EventKind.MeleeCharge when argument != 0: Act(slot, crouched ? _chargeCrouchHash : _chargeHash, -1, now); break;
                case EventKind.MeleeCharge: if (_action == _chargeHash || _action == _chargeCrouchHash) _actionUntil = now; break;
                case EventKind.Interact: Act(slot, BodyStates.InteractState(argument), BodyStates.InteractMs(argument), now); break;
                // Throw status 1 charges and is held, 2 throws, anything else puts the throw down.
                case EventKind.Throw when argument == 1: Act(slot, BodyStates.ThrowState(1), -1, now); break;
                case EventKind.Throw when argument == 2: Act(slot, BodyStates.ThrowState(2), BodyStates.ThrowMs, now); break;
                case EventKind.Throw: if (_action == BodyStates.ThrowState(1)) _actionUntil = now; break;
            }
        Pending.Clear();

        // A jump keeps its start through the air after it; a fall from a ledge is mid-air at once.
        _jumped = locomotionState == 3 || locomotionState == 4 && _jumped;
        int body;
        if (down)
        {
            // Going down plays the fall once, then lies still.
            if (_downAt == 0) _downAt = now;
            body = now - _downAt < BodyStates.DeadMs ? BodyStates.Dead : BodyStates.DeadIdle;
        }
        else
        {
            // Getting up plays the revive before moving again.
            if (_downAt != 0) { _downAt = 0; _reviveUntil = now + BodyStates.ReviveMs; }
            body = now < _reviveUntil ? BodyStates.Revive : BodyStates.FullBodyState(_family, locomotionState, _jumped);
        }
        Set(slot, BodyStates.FullBody, body, BodyStates.FullWeight, now, false);

        var (aim, aimWeight) = BodyStates.Aim(_family);
        Set(slot, BodyStates.AimOffset, aim, aimWeight, now, false);
        if (now >= _recoilUntil) Set(slot, BodyStates.Additive, BodyStates.Empty, BodyStates.FullWeight, now, false);

        bool busy = now < _actionUntil;
        if (!busy) _action = 0;
        // At rest a melee weapon is held in its idle; otherwise, or while down, the upper body is
        // left to the full body.
        int rest = down || _wield != 10 ? 0 : crouched ? _idleCrouchHash : _idleHash;
        if (!busy || down) Set(slot, BodyStates.UpperBody, rest != 0 ? rest : BodyStates.UpperRest, rest != 0 ? BodyStates.FullWeight : 0, now, false);
        // The hands let go while an action plays or the player is down.
        int hands = busy || down ? 0 : BodyStates.FullWeight;
        Set(slot, BodyStates.LeftHand, _left, hands, now, false);
        Set(slot, BodyStates.RightHand, _right, hands, now, false);
    }

    /// Starts an upper-body action lasting ms from start, or held until ended when ms is
    /// negative. A state of 0, an animation the game lacks, starts nothing.
    private static void Act(int slot, int state, int ms, uint start)
    {
        if (state == 0) return;
        _action = state;
        _actionUntil = ms < 0 ? uint.MaxValue : start + (uint)ms;
        Set(slot, BodyStates.UpperBody, state, BodyStates.FullWeight, start, true);
    }

    /// The melee animation set of a melee weapon, through its gear category and archetype.
    private static GameData.MeleeAnimationSetDataBlock? MeleeOf(Gear.ItemEquippable? item)
    {
        var category = GameData.GearCategoryDataBlock.GetBlock(item?.GearIDRange?.GetCompID(Gear.eGearComponent.Category) ?? 0);
        var archetype = category == null ? null : GameData.MeleeArchetypeDataBlock.GetBlock(category.MeleeArchetype);
        return archetype == null ? null : GameData.MeleeAnimationSetDataBlock.GetBlock(archetype.MeleeAnimationSet);
    }

    /// The movement family BodyStates numbers: gear is the rifle's, a melee weapon goes by the
    /// prefix of its idle (4 knife, 5 spear, 2 any other), and anything else is 3, the default.
    private static int FamilyOf(int wield) => wield switch
    {
        1 or 2 or 3 => BodyStates.RifleFamily,
        10 => (_idle == null ? "" : BodyStates.MeleePrefix(_idle)) switch { "Knife" => 4, "Spear" => 5, _ => 2 },
        _ => 3,
    };

    private static int Hash(string? name) => string.IsNullOrEmpty(name) ? 0 : Animator.StringToHash(name);

    private static void ReadMelee()
    {
        var melee = _melee;
        _idle = melee?.TPAnimHashIdle?.Name;
        _idleHash = Hash(_idle);
        _idleCrouchHash = Hash(melee?.TPAnimHashIdleCrouch?.Name);
        _chargeHash = Hash(melee?.TPAnimHashAttackLeftCharge?.Name);
        _chargeCrouchHash = Hash(melee?.TPAnimHashAttackLeftChargeCrouch?.Name);
        _swingHash = Hash(melee?.TPAnimHashAttackLeft?.Name);
        _swingCrouchHash = Hash(melee?.TPAnimHashAttackLeftCrouch?.Name);
        _releaseHash = Hash(melee?.TPAnimHashAttackLeftRelease?.Name);
        _releaseCrouchHash = Hash(melee?.TPAnimHashAttackLeftReleaseCrouch?.Name);
        // These names come from the idle name. Without one they stay zero, which Set skips.
        _shoveHash = _idle == null ? 0 : Hash(BodyStates.MeleeShove(_idle, false));
        _shoveCrouchHash = _idle == null ? 0 : Hash(BodyStates.MeleeShove(_idle, true));
        _equipHash = _idle == null ? 0 : Hash(BodyStates.MeleeEquip(_idle));
    }

    /// Puts a layer into a state with a short fade, unless it is already there
    /// at that weight; again writes it regardless. No state writes nothing.
    private static void Set(int slot, int layer, int state, int weight, uint now, bool again)
    {
        // Zero is what Hash gives for a missing name.
        if (state == 0) return;
        if (!again)
        {
            var current = Last[slot * BodyStates.Layers + layer];
            if (current.State == state && current.Weight == weight) return;
        }

        Write(slot, layer, state, (long)now, BodyStates.FadeMs, weight);
    }
}
