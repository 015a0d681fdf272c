// Stand-in for the game's Enemies namespace (host program, not rebuilt here): plain objects that keep their state.
// The host example spawns enemies through EnemyAllocator (or EnemyAgent.Create) and drives them by their methods.
using System.Runtime.CompilerServices;
using Agents;
using Player;
using SNetwork;
using UnityEngine;

namespace Enemies
{
    // Locomotion states. Numbers fixed by src: Hibernate 14 and the waking state 15 (Analysis.cs).
    public enum ES_StateEnum : byte
    {
        None = 0, PathMove = 1, Hitreact = 2, ScoutDetection = 3, ScoutScream = 4, Scream = 5, Attack = 6, Dead = 9,
        StuckInGlue = 12, Hibernate = 14, HibernateWakeUp = 15, HibernateSearch = 16, CustomAnimation = 17,
    }

    // Number fixed by src: MiniBoss 3 (ReplayFeed.cs).
    public enum EnemyClassType { Weakling = 0, Standard = 1, Special = 2, MiniBoss = 3, Boss = 4 }

    public class EnemyAgent : Agent
    {
        public ushort GlobalID { get; set; }
        public uint EnemyDataID { get; set; }
        public float SizeMultiplier { get; set; } = 1f;
        public int Seed { get; set; }
        public bool IsTagged { get; set; }
        public bool IsHibernationDetecting { get; set; }
        public EnemyAI AI { get; set; }
        public EnemyLocomotion Locomotion { get; set; }
        public Dam_EnemyDamageBase Damage { get; set; }
        public EnemySync Sync { get; set; }
        public EnemySound Sound { get; set; }
        public Animator Anim { get; set; }
        // Sound level of detail; the game recomputes it each frame in UpdateSfxLOD.
        public uint SfxLOD { get; set; }
        public bool Disabled { get; private set; }
        public int Propagations { get; private set; }

        private static ushort _nextId = 1;

        // Builds an enemy with its parts (mind, locomotion, damage with one normal limb, sync, sound, animator).
        public static EnemyAgent Create(uint dataId, Vector3 position, Quaternion rotation, AgentMode mode, float health = 100f)
        {
            var go = new GameObject("Enemy_" + dataId);
            var enemy = go.AddComponent<EnemyAgent>();
            enemy.GlobalID = _nextId++;
            enemy.EnemyDataID = dataId;
            go.transform.rotation = rotation;
            enemy.Position = position;
            enemy.AI = go.AddComponent<EnemyAI>();
            enemy.AI.m_enemyAgent = enemy;
            enemy.AI.Mode = mode;
            enemy.Locomotion = go.AddComponent<EnemyLocomotion>();
            enemy.Locomotion.m_enemyAgent = enemy;
            enemy.Locomotion.ChangeState(mode == AgentMode.Hibernate ? ES_StateEnum.Hibernate : ES_StateEnum.PathMove);
            enemy.Damage = go.AddComponent<Dam_EnemyDamageBase>();
            enemy.Damage.Owner = enemy;
            enemy.Damage.HealthMax = health;
            enemy.Damage.Health = health;
            enemy.Damage.AddLimb(0);
            enemy.Sync = new EnemySync { Replicator = new EnemyReplicator { Agent = enemy } };
            enemy.Sound = new EnemySound();
            enemy.Anim = go.AddComponent<Animator>();
            EnemyAllocator.Spawned.Add(enemy);
            return enemy;
        }

        // The enemy dies: it stops being alive and its locomotion goes to the dead state.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDead()
        {
            if (!Alive) return;
            Alive = false;
            Locomotion?.ChangeState(ES_StateEnum.Dead);
        }

        public void Disable()
        {
            Disabled = true;
            gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSfxLOD() => SfxLOD = 0;

        // The enemy hands its target to the enemies near it (a few, or all in its area).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PropagateTargetLimited() => Propagate(10f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PropagateTargetFull() => Propagate(float.MaxValue);

        private void Propagate(float range)
        {
            Propagations++;
            var target = AI?.Target?.m_agent;
            if (target == null) return;
            foreach (var other in EnemyAllocator.Spawned)
                if (other != null && other != this && other.Alive && other.AI != null
                    && Vector3.Distance(other.Position, Position) <= range)
                    other.AI.SetTarget(target);
        }
    }

    // The enemy's mind: what it is after. Target reuses AgentAI's mirrored m_target.
    public class EnemyAI : AgentAI
    {
        public EnemyAgent m_enemyAgent;

        // The enemy gets a target and wakes into aggression.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTarget(Agent agent)
        {
            Target ??= new AgentTarget();
            Target.m_agent = agent;
            if (Mode != AgentMode.Off) Mode = AgentMode.Agressive;
        }
    }

    // The enemy's state machine. m_currentState is mirrored raw as a pointer to the current state object.
    public class EnemyLocomotion : MonoBehaviour
    {
        private ES_Base _current;
        private readonly Dictionary<ES_StateEnum, ES_Base> _states = new();

        public EnemyAgent m_enemyAgent;

        public ES_Base m_currentState
        {
            get => _current;
            set { _current = value; GameNative.WritePointer(this, GameNative.LocomotionState, value); }
        }

        public ES_StateEnum CurrentStateEnum => m_currentState?.m_stateEnum ?? ES_StateEnum.None;

        public ES_Base Dead => State(ES_StateEnum.Dead);
        public ES_Hibernate Hibernate => (ES_Hibernate)State(ES_StateEnum.Hibernate);
        public ES_HibernateWakeUp HibernateWakeUp => (ES_HibernateWakeUp)State(ES_StateEnum.HibernateWakeUp);
        public ES_Scream Scream => (ES_Scream)State(ES_StateEnum.Scream);
        public ES_ScoutScream ScoutScream => (ES_ScoutScream)State(ES_StateEnum.ScoutScream);
        public ES_ScoutDetection ScoutDetection => (ES_ScoutDetection)State(ES_StateEnum.ScoutDetection);
        public ES_EnemyAttackBase Attack => (ES_EnemyAttackBase)State(ES_StateEnum.Attack);
        public ES_Hitreact Hitreact => (ES_Hitreact)State(ES_StateEnum.Hitreact);

        // The state object for an enum value, made on first use.
        public ES_Base State(ES_StateEnum state)
        {
            if (_states.TryGetValue(state, out var found)) return found;
            ES_Base made = state switch
            {
                ES_StateEnum.Dead => new ES_Dead(),
                ES_StateEnum.Hibernate => new ES_Hibernate(),
                ES_StateEnum.HibernateWakeUp => new ES_HibernateWakeUp(),
                ES_StateEnum.Scream => new ES_Scream(),
                ES_StateEnum.ScoutScream => new ES_ScoutScream(),
                ES_StateEnum.ScoutDetection => new ES_ScoutDetection(),
                ES_StateEnum.Attack => new ES_EnemyAttackBase(),
                ES_StateEnum.Hitreact => new ES_Hitreact(),
                _ => new ES_Base(state),
            };
            made.m_enemyAgent = m_enemyAgent;
            made.m_locomotion = this;
            return _states[state] = made;
        }

        public void ChangeState(ES_StateEnum state) => m_currentState = State(state);
    }

    // One locomotion state. m_stateEnum is mirrored raw (a byte).
    public class ES_Base : Il2CppSystem.Object
    {
        private ES_StateEnum _stateEnum;

        public EnemyAgent m_enemyAgent;
        public EnemyLocomotion m_locomotion;

        public ES_StateEnum m_stateEnum
        {
            get => _stateEnum;
            set { _stateEnum = value; GameNative.WriteByte(this, GameNative.StateEnum, (byte)value); }
        }

        public ES_Base() : this(ES_StateEnum.None) { }
        public ES_Base(ES_StateEnum state) { m_stateEnum = state; }

        protected void Enter() => m_locomotion?.ChangeState(m_stateEnum);
    }

    public class ES_Hibernate : ES_Base
    {
        public bool Detecting { get; private set; }
        public float LastHeartbeat { get; private set; }

        public ES_Hibernate() : base(ES_StateEnum.Hibernate) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartDetection()
        {
            Detecting = true;
            if (m_enemyAgent != null) m_enemyAgent.IsHibernationDetecting = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndDetection()
        {
            Detecting = false;
            if (m_enemyAgent != null) m_enemyAgent.IsHibernationDetecting = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoHeartbeat(float heartbeatStrength, Vector3 detectPos) => LastHeartbeat = heartbeatStrength;
    }

    // Waking up from hibernation.
    public class ES_HibernateWakeUp : ES_Base
    {
        public ES_HibernateWakeUp() : base(ES_StateEnum.HibernateWakeUp) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateState(float amount, float time, bool handed)
        {
            Enter();
            if (m_enemyAgent?.AI != null) m_enemyAgent.AI.Mode = AgentMode.Agressive;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartWakeUp(bool localTransition, int layer, float hold, bool pin) => Enter();
    }

    public class ES_Scream : ES_Base
    {
        public int m_lastAnimIndex;
        public int Screams { get; private set; }

        public ES_Scream() : base(ES_StateEnum.Scream) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateState() => Enter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Scream() => Screams++;
    }

    public class ES_ScoutScream : ES_Base
    {
        public ES_ScoutScream() : base(ES_StateEnum.ScoutScream) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateState() => Enter();
    }

    public class ES_ScoutDetection : ES_Base
    {
        public EnemyAgent m_owner => m_enemyAgent;
        public bool Detecting { get; private set; }

        public ES_ScoutDetection() : base(ES_StateEnum.ScoutDetection) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CommonEnter()
        {
            Enter();
            Detecting = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CommonExit() => Detecting = false;
    }

    public class ES_EnemyAttackBase : ES_Base
    {
        public float m_attackWindupDuration = 0.5f;
        public float m_attackDoneTimer = 0.5f;
        public Vector3 TargetPosition { get; private set; }

        public ES_EnemyAttackBase() : base(ES_StateEnum.Attack) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateState(Vector3 targetPosition, int animIndex)
        {
            Enter();
            TargetPosition = targetPosition;
        }
    }

    public class ES_Hitreact : ES_Base
    {
        public struct HitreactData
        {
            public ES_HitreactType ReactionType;
            public ImpactDirection ReactionDirection;
            public uint AnimationIndex;
        }

        public HitreactData m_data;

        public ES_Hitreact() : base(ES_StateEnum.Hitreact) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateState(ES_HitreactType type, ImpactDirection direction)
        {
            Enter();
            m_data.ReactionType = type;
            m_data.ReactionDirection = direction;
        }
    }

    // The hibernating behaviour: it hears noises.
    public class EB_Hibernating : Il2CppSystem.Object
    {
        public EnemyAgent m_enemyAgent;
        public int Heard { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnNoise(NM_NoiseData noiseData, float distance) => Heard++;
    }

    public class EnemyReplicator : Il2CppSystem.Object, IReplicator
    {
        public EnemyAgent Agent { get; set; }
        public bool Despawned { get; private set; }

        public void Despawn()
        {
            Despawned = true;
            if (Agent != null)
            {
                EnemyAllocator.Spawned.Remove(Agent);
                UnityEngine.Object.Destroy(Agent.gameObject);
            }
        }
    }

    public class EnemySync
    {
        public IReplicator Replicator { get; set; }
    }

    public class EnemySound
    {
        public bool Stopped { get; private set; }
        public void Stop() => Stopped = true;
    }

    // Makes enemies; every enemy made (here or by EnemyAgent.Create) is in Spawned until it despawns.
    public class EnemyAllocator
    {
        public static EnemyAllocator Current { get; set; } = new();
        public static readonly List<EnemyAgent> Spawned = new();

        public EnemyAgent SpawnEnemy(uint persistantID, AIGraph.AIG_CourseNode courseNode, AgentMode mode, Vector3 position,
            Quaternion rotation, Il2CppSystem.Object group, int placementIndex)
        {
            var block = GameData.EnemyDataBlock.GetBlock(persistantID);
            var balancing = block == null ? null : GameData.EnemyBalancingDataBlock.GetBlock(block.BalancingDataId);
            var enemy = EnemyAgent.Create(persistantID, position, rotation, mode, balancing?.Health?.HealthMax ?? 100f);
            enemy.CourseNode = courseNode;
            return enemy;
        }
    }
}
