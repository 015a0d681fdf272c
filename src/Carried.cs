using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Level items that the record's players carry are shown in their stand-ins' hands: while the
/// replicated state says a player holds an item, the item is moved to that player's right hand
/// every frame with its colliders switched off, and put back once the hold ends.
/// </summary>
internal static class Carried
{
    private const ulong PickedUp = 1UL;

    /// <summary>
    /// Runs every frame: binds every carried level item to the slot holding it, shows it in that
    /// slot's hands, puts back what is no longer held, and marks the stand-ins whose hands are covered.
    /// </summary>
    internal static void Frame(WorldState state)
    {
        WorldStateSetter? setter;
        // Entries not marked seen again by the end of the frame are put back.
        foreach (Shown shown in Held.Values) shown.Seen = false;
        System.Array.Clear(LevelItemHeld);
        setter = EventPresenter.Setter;
        if (setter != null)
            foreach ((StateKey key, byte[] payload) in state.Objects)
            {
                (ushort kind, ulong serial) = key;
                if (kind != EventKind.ItemState) continue;
                // The first field is skipped and the second must equal PickedUp.
                PayloadReader reader = PayloadReader.Over(payload); reader.U();
                if (reader.U() != PickedUp) continue;
                reader.U();
                reader.Pos();
                ulong carried = reader.U();
                if (carried == 0) continue;
                // The carrier is stored as slot plus one, 0 meaning not carried; e.g. 3 gives slot
                // 2, and & 3 keeps it in 0..3.
                int slot = (int)(carried - 1) & 3;
                if (!InHands(state, slot)) continue;
                LevelGeneration.LG_PickupItem_Sync? item = setter.Known(serial);
                if (item is null || !Place(slot, out var at, out var rotation)) continue;
                // One Shown per serial is kept across frames, so the colliders it turned off are
                // still known at put-back.
                if (!Held.TryGetValue(serial, out Shown? shown))
                {
                    GameObject? root = RootOf(item);
                    if (root is null) continue;
                    Held[serial] = shown = new Shown { Item = item, Root = root };
                }
                shown.Seen = true;
                LevelItemHeld[slot] = true;
                Show(shown, at, rotation);
            }
        Gone.Clear();
        foreach ((ulong serial, Shown shown) in Held)
            if (!shown.Seen)
            {
                Put(shown);
                Gone.Add(serial);
            }
        // Removed after the loop, since Held cannot change while it is enumerated.
        foreach (ulong serial in Gone) Held.Remove(serial);
        // Where an item was placed in somebody's hands above, the stand-in's hands are covered.
        for (int slot = 0; slot < 4; slot++)
        {
            var standIn = Puppeteer.StandInOf(slot);
            if (standIn != null) standIn.Covered = LevelItemHeld[slot];
        }
    }

    /// <summary>
    /// What is being carried right now: one entry per slot, and the number of level items held.
    /// </summary>
    internal static string Inspect() => $"{string.Join("; ", new[] { 0, 1, 2, 3 }.Select(s => $"{s}: covered={Puppeteer.StandInOf(s)?.Covered ?? false}"))} level items={Held.Count}";

    /// <summary>Stops showing what is carried and puts everything back.</summary>
    internal static void Clear()
    {
        foreach (Shown shown in Held.Values) Put(shown);
        Held.Clear();
    }

    /// <summary>
    /// The object that carries the level item's pickup component, on the sync itself or above it.
    /// </summary>
    private static GameObject? RootOf(LG_PickupItem_Sync item)
    {
        var fixture = item.GetComponent<CarryItemPickup_Core>();
        if (fixture == null)
        {
            Il2CppArrayBase<CarryItemPickup_Core> above = item.GetComponentsInParent<CarryItemPickup_Core>(true);
            if (above.Length > 0) fixture = above[0];
        }
        return fixture != null ? fixture.gameObject : null;
    }

    /// <summary>Whether the slot's player state says it holds something in its hands.</summary>
    private static bool InHands(WorldState state, int slot)
    {
        byte[]? status = state.PlayerStatus[slot];
        if (status == null) return false;
        PayloadReader reader = PayloadReader.Over(status);
        reader.U();
        reader.U();
        return (byte)reader.U() == 8;
    }

    /// <summary>
    /// Where the slot holds something: its stand-in's right hand, turned the way the stand-in faces.
    /// </summary>
    private static bool Place(int slot, out Vector3 at, out Quaternion rotation)
    {
        at = default;
        rotation = Vec.Identity;
        Animator animator = Puppeteer.AnimatorOf(slot);
        Transform? hand = animator != null ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
        if (animator == null || hand == null) return false;
        at = hand.position;
        rotation = Quaternion.Euler(0f, animator.transform.eulerAngles.y, 0f);
        return true;
    }

    private static void Show(Shown shown, Vector3 at, Quaternion rotation)
    {
        try
        {
            GameObject root = shown.Root;
            if (!root.activeSelf) root.SetActive(true);
            // Colliders are switched off only while none are recorded, and only enabled ones are
            // recorded, so Put re-enables exactly those.
            if (shown.Off.Count == 0)
                foreach (Collider other in root.GetComponentsInChildren<Collider>(false))
                    if (other != null && other.enabled)
                    {
                        other.enabled = false;
                        shown.Off.Add(other);
                    }
            root.transform.SetPositionAndRotation(at, rotation);
        }
        catch (Exception exception) { Skipped.Note("a carried item could not be shown in the hands", exception.Message); }
    }

    private static void Put(Shown shown)
    {
        try
        {
            if (shown.Item == null || shown.Item.WasCollected) return;
            foreach (Collider other in shown.Off)
                if (other != null && !other.WasCollected) other.enabled = true;
            shown.Off.Clear();
            // The root is hidden only while the live item still reports PickedUp; otherwise it
            // stays where it is.
            if (shown.Item.GetCurrentState().status == ePickupItemStatus.PickedUp && shown.Root != null) shown.Root.SetActive(false);
        }
        catch (Exception exception) { Plugin.Logger.ErrorOnce("A carried item could not be put back: " + exception.Message); }
    }

    private static readonly Dictionary<ulong, Shown> Held = new();
    private static readonly List<ulong> Gone = new();
    private static readonly bool[] LevelItemHeld = new bool[4];

    /// <summary>One level item being shown in a player's hands.</summary>
    private sealed class Shown
    {
        internal LG_PickupItem_Sync Item = null!;
        internal GameObject Root = null!;
        internal readonly List<Collider> Off = new();
        internal bool Seen;
    }
}
