// Stand-in for the game's ChainedPuzzles namespace (host program, not rebuilt here): puzzles, bioscans, scan
// clusters, holopaths and moving scans as plain components that keep the state set on them. The methods the
// plug-in's Harmony patches (and ForgeCore's brackets) target only change that state.
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;

namespace ChainedPuzzles
{
    public enum eChainedPuzzleStatus : byte { Disabled = 0, Active = 1, Solved = 2 }

    public enum eChainedPuzzleInteraction : byte { Activate = 0, Deactivate = 1, Solve = 2 }

    public struct pChainedPuzzleState
    {
        public eChainedPuzzleStatus status;
    }

    public class ChainedPuzzleInstance : MonoBehaviour
    {
        public pChainedPuzzleState m_lastState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pChainedPuzzleState oldState, pChainedPuzzleState newState, bool isRecall) => m_lastState = newState;

        // Activating starts the puzzle, deactivating stops it, solving ends it; each goes through OnStateChange.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptInteract(eChainedPuzzleInteraction interaction)
        {
            var status = interaction switch
            {
                eChainedPuzzleInteraction.Activate => eChainedPuzzleStatus.Active,
                eChainedPuzzleInteraction.Solve => eChainedPuzzleStatus.Solved,
                _ => eChainedPuzzleStatus.Disabled,
            };
            OnStateChange(m_lastState, new pChainedPuzzleState { status = status }, false);
        }
    }

    public enum eBioscanStatus : byte { Disabled = 0, Waiting = 1, Scanning = 2, Finished = 3, SplineReveal = 4, TimedOut = 5 }

    public class CP_Bioscan_Core : MonoBehaviour
    {
        public eBioscanStatus m_status;
        public float m_progress;
        public Il2CppSystem.Collections.Generic.List<PlayerAgent> m_playersInScan = new();
        public int m_playersMax = 4;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncStateChange(eBioscanStatus status, float progress, Il2CppSystem.Collections.Generic.List<PlayerAgent> playersInScan, int playersMax)
        {
            m_status = status;
            m_progress = progress;
            m_playersInScan = playersInScan;
            m_playersMax = playersMax;
        }
    }

    public enum eClusterStatus : byte { Disabled = 0, SplineReveal = 1, Waiting = 2, Scanning = 3, Finished = 4 }

    public class CP_Cluster_Core : MonoBehaviour
    {
        public eClusterStatus m_status;
        public float m_progress;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncStateChange(eClusterStatus newStatus, float progress)
        {
            m_status = newStatus;
            m_progress = progress;
        }
    }

    // The holographic path leading to a scan: laid out from one point to another, then revealed up to its tip.
    public class CP_Holopath_Spline : MonoBehaviour
    {
        public Vector3 m_from;
        public Vector3 m_to;
        public bool m_revealed;
        public Vector3 TipPos;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GeneratePath(Vector3 from, Vector3 to)
        {
            m_from = from;
            m_to = to;
            m_revealed = false;
            TipPos = from;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reveal()
        {
            m_revealed = true;
            TipPos = m_to;
        }
    }

    public struct pMovableStateSync
    {
        public float lerp;
        public bool paused;
    }

    public class CP_BasicMovable : MonoBehaviour
    {
        public pMovableStateSync m_lastState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pMovableStateSync newState) => m_lastState = newState;
    }
}
