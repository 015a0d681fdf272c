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
    private static readonly (int State, int Weight)[] Last = new (int State, int Weight)[4 * 9];

    private static readonly float[] LastTime = new float[4 * 9];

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
        Last[slot * 9 + layer] = (state, weight);
        ulong key = BodyStates.Key(slot, layer);
        // startMs is when the state began, so playback can set its progress.
        Rec.Begin().U(key).S(state).S(startMs).U((ulong)fadeMs).U((ulong)weight);
        Rec.EmitState(EventKind.BodyState, key);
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
            int index = slot * 9 + i;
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
                Write(slot, i, state, now - (long)(position * 1000), fading && entry.State != state | reset ? 100 : 0, weight);
            }
        }
    }

    /// Queues the local player's records of the kinds the body reacts to, at most
    /// 64 at a time.
    internal static void Note(ushort kind, ReadOnlySpan<byte> payload)
    {
        if (_localSlot < 0 || kind is not (11 or 12 or 30 or 31 or 63)) return;

        var reader = Reader.Load(payload);
        // Only the local player's records are queued, and the queue stops at 64 so it cannot grow
        // without end.
        if ((int)reader.U() != _localSlot || Pending.Count >= 64) return;
        // Kind 11 reads no argument and queues zero. Other arguments are cut to int.
        ulong argument = kind == 11 ? 0 : reader.U();
        Pending.Add(new ValueTuple<ushort, int>(kind, (int)argument));
    }

    private static readonly PayloadReader Reader = new();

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
            var current = Last[slot * 9 + layer];
            if (current.State == state && current.Weight == weight) return;
        }

        Write(slot, layer, state, (long)now, 100, weight);
    }
}
