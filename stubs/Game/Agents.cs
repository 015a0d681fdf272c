// Stand-in for the game's Agents namespace (host program, not rebuilt here): plain objects that keep their state.
using System.Runtime.CompilerServices;
using Player;
using UnityEngine;

namespace Agents
{
    public enum AgentMode : byte { Off = 0, Agressive = 1, Patrolling = 2, Scout = 3, Hibernate = 4 }

    // Anything that walks: players and enemies. Position is mirrored into the object's native memory (m_position),
    // which the recorder reads raw.
    public class Agent : MonoBehaviour
    {
        private Vector3 _position;

        public Vector3 m_position
        {
            get => _position;
            set { _position = value; GameNative.Write(this, GameNative.AgentPosition, value); }
        }

        // Where the agent stands; setting it also moves its transform.
        public Vector3 Position
        {
            get => m_position;
            set { m_position = value; transform.position = value; }
        }

        public bool Alive { get; set; } = true;
        public virtual AIGraph.AIG_CourseNode CourseNode { get; set; }
        public eDimensionIndex DimensionIndex { get; set; }
    }

    // The thing an AI is after: the agent, how it was detected and which noise led to it. m_agent is mirrored raw.
    public class AgentTarget : Il2CppSystem.Object
    {
        private Agent _agent;

        public Agent m_agent
        {
            get => _agent;
            set { _agent = value; GameNative.WritePointer(this, GameNative.TargetAgent, value); }
        }

        public int m_detectionType;
        public int noiseType;
    }

    // An agent's mind: its mode and target, both mirrored raw (m_mode byte, m_target pointer).
    public class AgentAI : MonoBehaviour
    {
        private AgentMode _mode;
        private AgentTarget _target;

        public AgentMode m_mode
        {
            get => _mode;
            set { _mode = value; GameNative.WriteByte(this, GameNative.AIMode, (byte)value); }
        }

        public AgentTarget m_target
        {
            get => _target;
            set { _target = value; GameNative.WritePointer(this, GameNative.AITarget, value); }
        }

        public AgentMode Mode { get => m_mode; set => m_mode = value; }
        public AgentTarget Target { get => m_target; set => m_target = value; }
    }

    // A network reference to an agent.
    public struct pAgent
    {
        private Agent _agent;

        public void Set(Agent agent) => _agent = agent;

        public bool TryGet(out Agent agent)
        {
            agent = _agent;
            return agent != null;
        }
    }

    public static class AgentReplicatedActions
    {
        public struct pPlayerReviveAction
        {
            public pPlayerAgent TargetPlayer;
            public pPlayerAgent SourcePlayer;
        }

        // A revive: the target comes back up with some health.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoPlayerRevive(pPlayerReviveAction data)
        {
            if (!data.TargetPlayer.TryGet(out PlayerAgent target)) return;
            target.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Stand);
            if (target.Damage != null && target.Damage.Health <= 0f) target.Damage.Health = target.Damage.HealthMax * 0.2f;
        }
    }
}
