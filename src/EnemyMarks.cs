using System;
using System.Collections.Generic;
using System.Linq;
using Enemies;
using ForgeCore;
using ForgeUI;
using ForgeVisual;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace ForgeReplay;

// The outline every enemy the replay shows carries: one mark per entity,
// coloured by its alert and fading with distance. Selection, cap and colour
// are ForgeVisual's algorithm; this keeps the outline of each selected agent
// and drops the ones no longer selected.
internal static class EnemyMarks
{
    /// <summary>
    /// Selection runs at most five times a second.
    /// </summary>
    private const float Every = 0.2f;

    internal static bool On { get; set; }

    private static readonly EnemyOutlineStyle Style = new()
    {
        Range = 100f,
        FadeDistance = 10f,
        MaxEnemies = 128,
    };

    private static readonly EnemyOutlineTracker Tracker = new();
    private static readonly Dictionary<int, EnemyAgent> Agents = new();

    // Entity -> the agent it was drawn from, the alert behind the colour and
    // whether it is the object the camera is watching.
    private static readonly Dictionary<int, (
        IntPtr Ptr,
        EnemyAlert Alert,
        bool Viewed,
        OutlineHandle Handle)> Shown = new();

    private static readonly HashSet<int> Keep = [];
    private static readonly List<int> Drop = [];
    private static float _next;

    internal static int Count => Shown.Count;

    internal static void Tick(WorldState state, Vector3 camera, Vector3 forward)
    {
        if (!On) { Clear(); return; }

        var now = Frame.UnscaledTime;
        // Unscaled time, so a paused or slowed replay still refreshes its marks.
        if (now < _next) return;
        _next = now + Every;
        // Rebuilt every pass. Mark indexes this map, so only agents seen in this pass can be
        // marked.
        Agents.Clear();

        foreach (var (entity, agent) in Puppeteer.Visible())
        {
            if (agent == null || agent.WasCollected) continue;
            var at = agent.transform.position;
            Tracker.Set(entity, agent.GetInstanceID(), at.x, at.y, at.z,
                ForgeCore.EnemyAlerts.Settle((EnemyAlert)(state.Poses[entity].State & 3),
                    (int)state.EnemyLocomotion[entity]));
            Agents[entity] = agent;
        }

        // Tracker slots are entity ids. A slot whose entity is not visible now is released so
        // Select cannot pick it.
        for (var slot = 0; slot < Tracker.Capacity; slot++)
        {
            if (Tracker.Used(slot) && !Agents.ContainsKey(slot)) Tracker.Release(slot);
        }

        Tracker.Select(Style, camera.x, camera.y, camera.z, forward.x, forward.y, forward.z);

        Keep.Clear();
        for (var i = 0; i < Tracker.SelectedCount; i++)
        {
            var slot = Tracker.SelectedSlot(i);
            Mark(slot, Tracker.SelectedState(i));
        }

        // A cap of nearest could leave out the followed agent; it keeps its
        // highlight so the one the camera is on is known apart.
        var viewed = ReplayCamera.Enemy;
        // The Agents check matters because Mark indexes Agents and would throw for an entity not
        // seen this pass.
        if (viewed >= 0 && !Keep.Contains(viewed) && Agents.ContainsKey(viewed))
            Mark(viewed, EnemyAlert.Combat);

        Drop.Clear();
        // Gathered into Drop first, since Shown cannot be changed while it is enumerated.
        foreach (var entity in Shown.Keys)
        {
            if (!Keep.Contains(entity)) Drop.Add(entity);
        }

        foreach (var entity in Drop)
        {
            Shown[entity].Handle?.Remove();
            Shown.Remove(entity);
        }
    }

    private static void Mark(int entity, EnemyAlert alert)
    {
        var agent = Agents[entity];
        var viewed = entity == ReplayCamera.Enemy;
        Keep.Add(entity);

        // The outline stays only when the agent pointer, alert, viewed state and handle are all
        // unchanged. The pointer check catches an entity id now held by another agent.
        if (Shown.TryGetValue(entity, out var shown) && shown.Ptr == agent.Pointer &&
            shown.Alert == alert && shown.Viewed == viewed && shown.Handle is { Active: true }) return;
        // With no entry, shown is the default tuple and its handle is null.
        shown.Handle?.Remove();

        OutlineColor colour = viewed
            ? new(UIKitColors.MenuOver.r, UIKitColors.MenuOver.g, UIKitColors.MenuOver.b, 1f)
            : Colour(alert);
        Shown[entity] = (agent.Pointer, alert, viewed, Outlines.Add(Plugin.Id, agent, colour));
    }

    private static OutlineColor Colour(EnemyAlert alert)
    {
        var c = alert == EnemyAlert.Combat ? UIKitColors.Alert
            : alert == EnemyAlert.Pursuit ? UIKitColors.Warn
            : UIKitColors.GameText;
        // Hue comes from the UI kit and alpha from the style's colour for that alert.
        return new(c.r, c.g, c.b, Style.ColorOf(alert).A);
    }

    internal static void Clear()
    {
        if (Shown.Count == 0) return;
        foreach (var (_, _, _, handle) in Shown.Values) handle?.Remove();
        Shown.Clear();
        Tracker.ClearSelection();
        // Zeroed so that the first tick after the marks are turned back on runs at once.
        _next = 0f;
    }
}
