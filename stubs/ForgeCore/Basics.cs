// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Small shared pieces: vector helpers, checkpoint and session state, game events, and the enemy alert
// classification (two bits, so the callers' names are grouped as aliases of four values).
using UnityEngine;

namespace ForgeCore;

public static class Vec
{
    public static Vector3 Zero => new(0f, 0f, 0f);
    public static Vector3 Up => new(0f, 1f, 0f);
    public static Vector3 Forward => new(0f, 0f, 1f);
    public static Quaternion Identity => new(0f, 0f, 0f, 1f);
    public static Vector3 Of(float x, float y, float z) => new(x, y, z);
    public static float SqrLength(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
    public static float Length(Vector3 v) => MathF.Sqrt(SqrLength(v));
}

// The game's checkpoint state; the host example sets it while it reloads a checkpoint.
public static class Checkpoint
{
    // A checkpoint reload is under way.
    public static bool Recalling { get; set; }
    // The level has settled after a reload (or never reloaded).
    public static bool Settled { get; set; } = true;
}

public static class Session
{
    // This game's host (master). Net.Configure sets it for a shared game.
    public static bool IsHost { get; set; } = true;
}

public static class GameEvents
{
    public static event Action? CheckpointReached;
    public static event Action? CheckpointReloaded;
    public static event Action? MasterChanged;

    // The id of the game's master (host).
    public static ulong Master { get; private set; }

    // Sets the master; raises MasterChanged when it differs from the one before.
    public static void SetMaster(ulong id)
    {
        if (Master == id) return;
        Master = id;
        MasterChanged?.Invoke();
    }
}

// What an enemy is doing, in two bits. Aliases name the same value.
public enum EnemyAlert : byte
{
    Idle = 0,
    Moving = 1,
    Tagged = 2,
    Hunting = Tagged,
    Pursuit = Tagged,
    Fighting = 3,
    Combat = Fighting,
    Attack = Fighting,
}

public static class EnemyAlerts
{
    // The alert an enemy has settled into, given its recorded alert and locomotion state (ES_StateEnum as int):
    // a hibernating body is idle whatever was recorded; otherwise the recorded alert stands.
    public static EnemyAlert Settle(EnemyAlert recorded, int locomotion)
    {
        var alert = (EnemyAlert)((byte)recorded & 3);
        if (locomotion == (int)global::Enemies.ES_StateEnum.Hibernate) return EnemyAlert.Idle;
        return alert;
    }
}
