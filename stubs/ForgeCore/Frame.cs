// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Frame callbacks: every callback registered with OnUpdate/OnLateUpdate is kept (several per owner id) and run
// each frame in registration order. The host example's frame loop calls Step (or Time.Advance, RunUpdate and
// RunLateUpdate itself). Times are UnityEngine.Time's unscaled clock, which ignores timeScale.
using UnityEngine;

namespace ForgeCore;

public static class Frame
{
    static readonly List<(string Owner, Action Run)> Updates = new(), LateUpdates = new();

    public static float UnscaledTime => Time.unscaledTime;
    public static float UnscaledDeltaTime => Time.unscaledDeltaTime;
    public static int Count => Time.frameCount;

    // Called with the owner id and the exception when a callback throws (else it is logged); the others still run.
    public static Action<string, Exception>? Failed;

    public static void OnUpdate(string ownerId, Action callback) { lock (Updates) Updates.Add((ownerId, callback)); }

    public static void OnLateUpdate(string ownerId, Action callback) { lock (LateUpdates) LateUpdates.Add((ownerId, callback)); }

    // Removes every callback of one owner (both lists); returns how many went.
    public static int Remove(string ownerId)
    {
        int removed;
        lock (Updates) removed = Updates.RemoveAll(c => c.Owner == ownerId);
        lock (LateUpdates) removed += LateUpdates.RemoveAll(c => c.Owner == ownerId);
        return removed;
    }

    public static void RunUpdate() => Run(Updates);

    public static void RunLateUpdate() => Run(LateUpdates);

    // One whole frame: advance the clock by dt real seconds, then Update and LateUpdate callbacks.
    public static void Step(float dt)
    {
        Time.Advance(dt);
        RunUpdate();
        RunLateUpdate();
    }

    static void Run(List<(string Owner, Action Run)> list)
    {
        (string Owner, Action Run)[] now;
        lock (list) now = list.ToArray();
        foreach (var (owner, run) in now)
        {
            try { run(); }
            catch (Exception e)
            {
                if (Failed != null) Failed(owner, e);
                else Log.For(owner).Error("A frame callback threw: " + e);
            }
        }
    }
}
