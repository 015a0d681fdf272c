// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Puppets: a mod takes an enemy body from the game's own mind and drives it itself (place, facing, locomotion
// state, limbs, health). The body's mind is switched off while held; Dispose gives it back.
using Agents;
using Enemies;
using UnityEngine;

namespace ForgeCore
{
    public static class Puppets
    {
        private static readonly Dictionary<nint, EnemyPuppet> Held = new();

        // A replay is pending or running.
        public static bool Playback { get; set; }

        public static IReadOnlyCollection<EnemyPuppet> All
        {
            get { lock (Held) return Held.Values.ToArray(); }
        }

        // Takes control of the body (or hands back the puppet that already holds it).
        public static EnemyPuppet Enemy(EnemyAgent agent, string owner)
        {
            lock (Held)
            {
                if (Held.TryGetValue(agent.Pointer, out var puppet) && !puppet.Disposed) return puppet;
                puppet = new EnemyPuppet(agent, owner);
                Held[agent.Pointer] = puppet;
                return puppet;
            }
        }

        public static bool Contains(nint agent)
        {
            lock (Held) return Held.TryGetValue(agent, out var puppet) && !puppet.Disposed;
        }

        public static void Clear()
        {
            foreach (var puppet in All) puppet.Dispose();
        }

        internal static void Release(EnemyPuppet puppet)
        {
            lock (Held)
                if (Held.TryGetValue(puppet.Agent.Pointer, out var held) && held == puppet) Held.Remove(puppet.Agent.Pointer);
        }
    }

    public sealed class EnemyPuppet : IDisposable
    {
        private readonly AgentMode _mode;
        private float _actionUntil;

        public EnemyAgent Agent { get; }
        public string Owner { get; }
        public bool Disposed { get; private set; }
        // Times the game had taken the body back (woken its mind) and the puppet took it again.
        public int Retaken { get; private set; }
        public float Rate { get; set; } = 1f;
        public ES_StateEnum StanceState { get; private set; }
        public int StanceLayer { get; private set; }
        public bool Pinned { get; private set; }
        public string Action { get; private set; } = "";
        public Vector3 Aim { get; private set; }
        public int Animation { get; private set; }
        public bool FeelersOut { get; private set; }
        public Vector3 Velocity { get; private set; }

        internal EnemyPuppet(EnemyAgent agent, string owner)
        {
            Agent = agent;
            Owner = owner;
            _mode = agent.AI != null ? agent.AI.Mode : AgentMode.Off;
            if (agent.AI != null) agent.AI.Mode = AgentMode.Off;
            StanceState = agent.Locomotion != null ? agent.Locomotion.CurrentStateEnum : ES_StateEnum.None;
        }

        // The puppet controls the body: not disposed, and the body is still there.
        public bool Held => !Disposed && !NativeObjects.Gone(Agent);

        private bool Busy => Time.time < _actionUntil;

        private void Keep()
        {
            if (Agent.AI != null && Agent.AI.Mode != AgentMode.Off)
            {
                Agent.AI.Mode = AgentMode.Off;
                Retaken++;
            }
        }

        private void Act(string action, ES_StateEnum state, float seconds)
        {
            if (!Held) return;
            Keep();
            Action = action;
            Agent.Locomotion?.ChangeState(state);
            _actionUntil = Time.time + seconds / Mathf.Max(0.01f, Rate);
        }

        public void Attack(ES_StateEnum state, Vector3 aim, int anim, float s)
        {
            Aim = aim;
            Animation = anim;
            Act("attack", state, s);
        }

        // Shows the limb destroyed; false when the body has no such limb.
        public bool DestroyLimb(int limb, bool feedbackOnly)
        {
            var limbs = Agent.Damage?.DamageLimbs;
            if (!Held || limbs == null || limb < 0 || limb >= limbs.Length || limbs[limb] == null) return false;
            var part = limbs[limb];
            part.LimbDestroyed = true;
            part.m_health = 0f;
            if (part is Dam_EnemyDamageLimb_Custom) part.gameObject.SetActive(false);
            return true;
        }

        public void Hitreact(ES_HitreactType type, ImpactDirection direction, int anim)
        {
            var state = Agent.Locomotion?.Hitreact;
            if (state != null)
            {
                state.m_data.ReactionType = type;
                state.m_data.ReactionDirection = direction;
                state.m_data.AnimationIndex = (uint)Math.Max(0, anim);
            }
            Animation = anim;
            Act("hitreact", ES_StateEnum.Hitreact, 0.5f);
        }

        public void Scream(int anim, float s)
        {
            if (Agent.Locomotion?.Scream is { } scream) scream.m_lastAnimIndex = anim;
            Animation = anim;
            Act("scream", ES_StateEnum.Scream, s);
        }

        public void Heartbeat(float strength, Vector3 at)
        {
            if (!Held) return;
            Keep();
            Agent.Locomotion?.Hibernate?.DoHeartbeat(strength, at);
        }

        public void Feelers(bool spread, bool immediate = false)
        {
            if (Held || immediate) FeelersOut = spread;
        }

        // Ends the current action; the body goes back to its stance.
        public void Settle()
        {
            _actionUntil = 0f;
            Action = "";
            if (Held && StanceState != ES_StateEnum.None) Agent.Locomotion?.ChangeState(StanceState);
        }

        // The body dies as shown; false when it cannot be shown (not held, or already dead).
        public bool Die()
        {
            if (!Held || !Agent.Alive) return false;
            Settle();
            Agent.Alive = false;
            if (Agent.Damage != null) Agent.Damage.Health = 0f;
            Agent.Locomotion?.ChangeState(ES_StateEnum.Dead);
            Action = "dead";
            return true;
        }

        public void Stance(ES_StateEnum state, int layer, bool pin)
        {
            if (!Held) return;
            Keep();
            StanceState = state;
            StanceLayer = layer;
            Pinned = pin;
            if (!Busy && Agent.Alive) Agent.Locomotion?.ChangeState(state);
        }

        public void Detecting(bool detecting)
        {
            if (Held) Agent.IsHibernationDetecting = detecting;
        }

        public void Drive(Vector3 pos, Quaternion facing, Vector3 vel)
        {
            if (!Held) return;
            Keep();
            Agent.Position = pos;
            Agent.transform.rotation = facing;
            Velocity = vel;
            if (Agent.Anim != null) Agent.Anim.speed = Rate;
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            FeelersOut = false;
            if (!NativeObjects.Gone(Agent) && Agent.AI != null && Agent.Alive) Agent.AI.Mode = _mode;
            Puppets.Release(this);
        }
    }
}
