// Replacement for the plug-in maker's ForgeVisual library (player looks, outlines, enemy outline selection,
// ambient light), written from the plug-in's calls. Looks and outlines are plain objects kept in public lists the
// host example can print; the enemy outline tracker really selects.
using ForgeCore;
using SNetwork;
using UnityEngine;

namespace ForgeVisual;

// A player's cosmetic look: who provides it and its data.
public readonly struct PlayerLook
{
    public string ProviderId { get; }
    public byte[] Data { get; }
    public PlayerLook(string providerId, byte[] data) { ProviderId = providerId; Data = data; }
}

public interface ILookDress
{
    void Hold(Component item);
    void Release();
}

public static class PlayerLooks
{
    // Providers this install lacks; Dress gives null for their looks.
    public static readonly HashSet<string> Missing = [];
    public static readonly Dictionary<SNet_Player, PlayerLook> Looks = new();
    public static readonly List<LookDress> Dresses = [];

    public static event Action<SNet_Player>? Changed;

    // The host sets (or clears with null) a player's look.
    public static void Set(SNet_Player player, PlayerLook? look)
    {
        if (look is { } l) Looks[player] = l;
        else Looks.Remove(player);
        Changed?.Invoke(player);
    }

    public static PlayerLook? Describe(SNet_Player player)
        => player != null && Looks.TryGetValue(player, out var look) ? look : null;

    // Whether a transform belongs to a look that is worn.
    public static bool Worn(Transform t)
    {
        foreach (var d in Dresses)
            if (d.Root != null && t != null && t.IsChildOf(d.Root.transform)) return true;
        return false;
    }

    public static ILookDress? Dress(PlayerLook look, Animator rig)
    {
        if (rig == null || string.IsNullOrEmpty(look.ProviderId) || Missing.Contains(look.ProviderId)) return null;
        var dress = new LookDress(look, rig);
        Dresses.Add(dress);
        return dress;
    }

    public sealed class LookDress : ILookDress
    {
        public PlayerLook Look { get; }
        public Animator Rig { get; }
        public GameObject? Root { get; private set; }
        public readonly List<Component> Held = [];

        internal LookDress(PlayerLook look, Animator rig)
        {
            Look = look;
            Rig = rig;
            Root = new GameObject("Look " + look.ProviderId);
            Root.transform.SetParent(rig.transform, false);
        }

        public void Hold(Component item) { if (item != null) Held.Add(item); }

        public void Release()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null;
            Held.Clear();
            Dresses.Remove(this);
        }
    }
}

// ---- Outlines ----

public readonly struct OutlineColor
{
    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }
    public OutlineColor(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    public override string ToString() => $"({R:0.##}, {G:0.##}, {B:0.##}, {A:0.##})";
}

public sealed class OutlineHandle
{
    public string Owner { get; }
    public GameObject Target { get; }
    public OutlineColor Colour { get; }
    public int Priority { get; }
    public float Fade { get; }
    public bool ThroughWalls { get; }
    private bool _removed;

    internal OutlineHandle(string owner, GameObject target, OutlineColor colour, int priority, float fade, bool throughWalls)
    {
        Owner = owner;
        Target = target;
        Colour = colour;
        Priority = priority;
        Fade = fade;
        ThroughWalls = throughWalls;
    }

    public bool Active => !_removed && Target != null;

    public void Remove()
    {
        if (_removed) return;
        _removed = true;
        Outlines.Live.Remove(this);
    }
}

public static class Outlines
{
    public static readonly List<OutlineHandle> Live = [];

    public static OutlineHandle Add(string owner, Component target, OutlineColor colour)
        => Add(owner, target.gameObject, colour, 0, 0f, false);

    public static OutlineHandle Add(string owner, GameObject target, OutlineColor colour, int priority, float fade, bool throughWalls)
    {
        var h = new OutlineHandle(owner, target, colour, priority, fade, throughWalls);
        if (target != null) Live.Add(h);
        return h;
    }
}

public sealed class EnemyOutlineStyle
{
    public float Range = 60f;
    public float FadeDistance = 10f;
    public int MaxEnemies = 32;
    // Colour per alert (Idle, Moving, Tagged, Fighting).
    public OutlineColor[] Colors =
    [
        new(0.8f, 0.8f, 0.8f, 0.6f),
        new(0.9f, 0.9f, 0.6f, 0.8f),
        new(1f, 0.6f, 0.2f, 1f),
        new(1f, 0.2f, 0.2f, 1f),
    ];

    public OutlineColor ColorOf(EnemyAlert alert) => Colors[(byte)alert & 3];
}

// Enemies by slot; Select picks those that get an outline: in range, not faded out, nearest first (those in
// front of the camera before those behind), at most MaxEnemies.
public sealed class EnemyOutlineTracker
{
    private struct Entry
    {
        public bool Used;
        public int InstanceId;
        public float X, Y, Z;
        public EnemyAlert Alert;
    }

    private Entry[] _slots = new Entry[64];
    private readonly List<(int Slot, float Fade)> _selected = [];

    public int Capacity => _slots.Length;
    public int SelectedCount => _selected.Count;

    public void Set(int slot, int instanceId, float x, float y, float z, EnemyAlert alert)
    {
        if (slot < 0) return;
        if (slot >= _slots.Length) Array.Resize(ref _slots, Math.Max(slot + 1, _slots.Length * 2));
        _slots[slot] = new Entry { Used = true, InstanceId = instanceId, X = x, Y = y, Z = z, Alert = alert };
    }

    public bool Used(int slot) => slot >= 0 && slot < _slots.Length && _slots[slot].Used;

    public void Release(int slot)
    {
        if (slot >= 0 && slot < _slots.Length) _slots[slot] = default;
    }

    public void Select(EnemyOutlineStyle style, float cx, float cy, float cz, float fx, float fy, float fz)
    {
        _selected.Clear();
        var found = new List<(int Slot, bool Behind, float Distance, float Fade)>();
        for (int i = 0; i < _slots.Length; i++)
        {
            if (!_slots[i].Used) continue;
            float dx = _slots[i].X - cx, dy = _slots[i].Y - cy, dz = _slots[i].Z - cz;
            float d = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d > style.Range) continue;
            // Full inside Range - FadeDistance, then fading linearly to nothing at Range.
            float fade = style.FadeDistance <= 0 ? 1f : Math.Clamp((style.Range - d) / style.FadeDistance, 0f, 1f);
            if (fade <= 0f) continue;
            bool behind = dx * fx + dy * fy + dz * fz < 0f;
            found.Add((i, behind, d, fade));
        }
        found.Sort((a, b) => a.Behind != b.Behind ? a.Behind.CompareTo(b.Behind) : a.Distance.CompareTo(b.Distance));
        for (int k = 0; k < found.Count && k < Math.Max(0, style.MaxEnemies); k++)
            _selected.Add((found[k].Slot, found[k].Fade));
    }

    public int SelectedSlot(int i) => _selected[i].Slot;
    public EnemyAlert SelectedState(int i) => _slots[_selected[i].Slot].Alert;
    public void ClearSelection() => _selected.Clear();
}

// ---- Ambient light ----

public sealed class AmbientLease
{
    public string Owner { get; }
    public float Level { get; }
    public float Range { get; }
    public Color Colour { get; }
    public Vector3 At { get; private set; }
    public bool Active { get; private set; }

    internal AmbientLease(string owner, float level, float range, Color colour, bool active)
    {
        Owner = owner;
        Level = level;
        Range = range;
        Colour = colour;
        Active = active;
    }

    public void Follow(Vector3 at) => At = at;

    public void Release()
    {
        if (!Active) return;
        Active = false;
        Ambient.Leases.Remove(this);
    }
}

public static class Ambient
{
    // False when the local player has no ambient light to lease.
    public static bool Available { get; set; } = true;
    public static readonly List<AmbientLease> Leases = [];

    public static AmbientLease Lease(string owner, float level, float range, Color colour)
    {
        var lease = new AmbientLease(owner, level, range, colour, Available);
        if (lease.Active) Leases.Add(lease);
        return lease;
    }
}
