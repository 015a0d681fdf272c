using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using ForgeCore;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;

namespace ForgeReplay;

/// <summary>
/// The observer mode: while it is on, the local player cannot be hurt or infected, the
/// expedition cannot end, alarms and survival waves do not start, and enemies spawned by the
/// game rather than by the replay are taken out of the level.
/// </summary>
internal static class Observer
{
    private static bool _on;

    internal static void Enter()
    {
        _on = true;
        // The level's own success, alarms and waves are held back while observing.
        if (!_subscribed)
        {
            _subscribed = true;
            try { GameHooks.ExpeditionSuccessCheck.Skip(_ => _on); }
            catch (Exception exception) { Plugin.Logger.Error("The replay cannot keep the expedition from ending: " + exception); }
            try { GameHooks.ChainedPuzzleInteract.Skip(_ => _on); }
            catch (Exception exception) { Plugin.Logger.Error("The replay cannot keep the level's alarms from starting: " + exception); }
            try { GameHooks.SurvivalWaveStarted.Before(wave => { if (_on) wave.Refuse(); }); }
            catch (Exception exception) { Plugin.Logger.Error("The replay cannot keep the level's waves from starting: " + exception); }
        }
        // All damage to the player becomes 0 and infection is refused; Exit clears both under the
        // same key.
        PlayerHits.Redirect("EvtaNix.ForgeReplay", (_, _, _) => 0f);
        PlayerHits.GateInfection("EvtaNix.ForgeReplay", (_, _) => false);
        try { PlayerManager.WantToSetGodMode(true, true); }
        catch (Exception exception) { Plugin.Logger.ErrorOnce("The observer could not be made untouchable: " + exception.Message); }
    }

    internal static void Exit()
    {
        // Exit without Enter does nothing, so god mode is never switched off for a player that did
        // not enter.
        if (!_on) return;
        _on = false;
        if (_warp != null && !_warp.WasCollected) _warp.enabled = true;
        _warp = null;
        PlayerHits.Redirect("EvtaNix.ForgeReplay", null);
        PlayerHits.GateInfection("EvtaNix.ForgeReplay", null);
        try { PlayerManager.WantToSetGodMode(false, false); }
        catch (Exception exception) { Plugin.Logger.ErrorOnce("The observer's protection could not be lifted: " + exception.Message); }
    }

    /// <summary>
    /// Every frame: the local damage feedback effect is switched off (and remembered, so that it
    /// can be switched back on at exit), and every live enemy that is not one of the replay's
    /// puppets is despawned, or disabled where it has no replicator.
    /// </summary>
    internal static void Sweep()
    {
        if (!_on) return;
        PE_FPSDamageFeedback? warp = Players.Local?.FPSCamera?.m_fpsDamageFeedback;
        // Remembered only when this code switched it off, so Exit re-enables nothing it did not
        // disable.
        if (warp != null && warp.enabled)
        {
            warp.enabled = false;
            _warp = warp;
        }
        // The puppet set is rebuilt each frame, so newly spawned puppets are spared.
        Puppets.Clear();
        Puppeteer.CollectEnemies(Puppets);
        ReadOnlySpan<EnemyAgent> live = ForgeCore.Enemies.Live;
        for (int i = 0; i < live.Length; i++)
        {
            EnemyAgent agent = live[i];
            if (agent == null || agent.WasCollected || !agent.Alive || Puppets.Contains(agent.Pointer)) continue;
            EnemyAI? ai = agent.AI;
            // Both the managed null and the Unity destroyed-object check are needed; enemies
            // already switched off are left alone.
            if (ai is null || ai == null || ai.Mode == AgentMode.Off) continue;
            try
            {
                IReplicator? replicator = agent.Sync?.Replicator;
                if (replicator != null) replicator.Despawn();
                else agent.Disable();
            }
            catch (Exception exception) { Plugin.Logger.ErrorOnce("A game-spawned enemy could not be taken out of the level: " + exception.Message); }
        }
    }

    private static readonly HashSet<nint> Puppets = new();
    private static PE_FPSDamageFeedback? _warp;
    private static bool _subscribed;
}
