// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// The game's players and enemies as the library sees them: the local player, the world camera, and the live
// enemies in stable slots (a slot keeps its agent until the agent dies or is gone; Version changes with the set).
using Agents;
using Enemies;
using Player;
using UnityEngine;

namespace ForgeCore
{
    public static class Players
    {
        public static PlayerAgent? Local
        {
            get
            {
                foreach (var player in PlayerManager.PlayerAgentsInLevel)
                    if (player != null && !player.WasCollected && player.IsLocallyOwned) return player;
                return null;
            }
        }

        // The camera the world is seen through, or null when there is none.
        public static Camera? WorldCamera() => Camera.main is { } camera && camera != null ? camera : null;
    }

    public static class Enemies
    {
        private static EnemyAgent?[] _slots = new EnemyAgent?[64];
        private static int[] _generations = new int[64];
        private static readonly Dictionary<EnemyAgent, int> SlotOf = new(ReferenceEqualityComparer.Instance);
        private static int _count;
        private static int _version;

        // The live enemies; the index is the enemy's slot, and a slot whose enemy is gone holds null.
        public static ReadOnlySpan<EnemyAgent> Live
        {
            get
            {
                Refresh();
                return new ReadOnlySpan<EnemyAgent>(_slots!, 0, _count);
            }
        }

        public static int Version
        {
            get
            {
                Refresh();
                return _version;
            }
        }

        // Changes each time the slot gets a new agent.
        public static int Generation(int slot)
        {
            Refresh();
            return slot >= 0 && slot < _count ? _generations[slot] : 0;
        }

        // What the enemy is doing, from its mind's mode and its locomotion state.
        public static EnemyAlert Alert(AgentMode mode, int locomotion)
        {
            if (mode is AgentMode.Off or AgentMode.Hibernate) return EnemyAlert.Idle;
            var state = (ES_StateEnum)locomotion;
            if (state is ES_StateEnum.Hibernate or ES_StateEnum.Dead) return EnemyAlert.Idle;
            if (state is ES_StateEnum.Attack or ES_StateEnum.Scream or ES_StateEnum.ScoutScream) return EnemyAlert.Fighting;
            return mode == AgentMode.Agressive ? EnemyAlert.Hunting : EnemyAlert.Moving;
        }

        private static void Refresh()
        {
            var found = UnityEngine.Object.FindObjectsOfType<EnemyAgent>(true);
            var present = new HashSet<EnemyAgent>(ReferenceEqualityComparer.Instance);
            foreach (var agent in found) if (agent.Alive) present.Add(agent);
            bool changed = false;
            for (int i = 0; i < _count; i++)
            {
                var agent = _slots[i];
                if (agent is null || present.Contains(agent)) continue;
                SlotOf.Remove(agent);
                _slots[i] = null;
                changed = true;
            }
            foreach (var agent in found.Where(a => a.Alive))
            {
                if (SlotOf.ContainsKey(agent)) continue;
                int slot = 0;
                while (slot < _count && _slots[slot] is not null) slot++;
                if (slot == _count)
                {
                    if (_count == _slots.Length)
                    {
                        Array.Resize(ref _slots, _slots.Length * 2);
                        Array.Resize(ref _generations, _generations.Length * 2);
                    }
                    slot = _count++;
                }
                _slots[slot] = agent;
                _generations[slot]++;
                SlotOf[agent] = slot;
                changed = true;
            }
            while (_count > 0 && _slots[_count - 1] is null) _count--;
            if (changed) _version++;
        }
    }
}
