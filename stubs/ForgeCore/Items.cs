// Replacement for the plug-in maker's ForgeCore library, written from the plug-in's calls.
// Items and gear through the game stand-in: spawning and despawning level items (ItemReplicationManager),
// the spawn event (ItemReplicator.OnSpawn), switching off an item's pickup, preparing and equipping gear,
// and placing a sentry (asynchronously, on the next frame update, as the game does it).
using AIGraph;
using Gear;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeCore
{
    // Why Items.Spawn made nothing. None: it spawned. Declined: try again later. Asleep: the level will not take
    // it (final). NotOpen: no level is running yet. Busy: the game is changing state.
    public enum ItemSpawnRefusal { None, Declined, Asleep, NotOpen, Busy }

    public static class Items
    {
        private static Action<pItemSpawnData, ItemReplicator>? _spawned;
        private static bool _hooked;

        private static readonly Bracket<(ItemReplicator, pItemSpawnData)> SpawnBracket = new("Items.Spawned",
            [new HookTarget<(ItemReplicator, pItemSpawnData)>(typeof(ItemReplicator), nameof(ItemReplicator.OnSpawn),
                (i, a) => ((ItemReplicator)i!, (pItemSpawnData)a[0]!))]);

        // Raised after the game spawns an item, with the spawn data and the item's replicator.
        public static event Action<pItemSpawnData, ItemReplicator> Spawned
        {
            add
            {
                if (!_hooked)
                {
                    SpawnBracket.After((call, ran) => { if (ran) _spawned?.Invoke(call.Item2, call.Item1); });
                    _hooked = true;
                }
                _spawned += value;
            }
            remove => _spawned -= value;
        }

        public static ItemReplicator? Spawn(uint itemId, InventorySlot slot, PlayerAgent? owner, ItemMode mode, Vector3 position,
            Quaternion rotation, AIG_CourseNode node, out ItemSpawnRefusal refusal)
        {
            refusal = ItemSpawnRefusal.None;
            var state = GameStateManager.CurrentStateName;
            if (state is eGameStateName.Generating or eGameStateName.ReadyToStopElevatorRide or eGameStateName.StopElevatorRide
                or eGameStateName.ReadyToStartLevel)
            {
                refusal = ItemSpawnRefusal.Busy;
                return null;
            }
            if (state != eGameStateName.InLevel)
            {
                refusal = ItemSpawnRefusal.NotOpen;
                return null;
            }
            if (node == null)
            {
                refusal = ItemSpawnRefusal.Declined;
                return null;
            }
            if (node.m_area != null && !node.m_area.gameObject.activeInHierarchy)
            {
                refusal = ItemSpawnRefusal.Asleep;
                return null;
            }
            var data = new pItemData { itemID_gearCRC = itemId, slot = slot };
            var replicator = ItemReplicationManager.SpawnItem(data, null, mode, position, rotation, node, owner);
            if (replicator == null) refusal = ItemSpawnRefusal.Declined;
            return replicator;
        }

        public static void Despawn(IReplicator replicator) => replicator?.Despawn();
    }

    public static class HoldPoint
    {
        // Switches the pickup interaction off, so nobody can take the item.
        public static void Disable(Component pickup)
        {
            if (pickup is Behaviour behaviour && behaviour != null) behaviour.enabled = false;
        }
    }

    public enum GearAssetStatus { OK, Loading, Requested, Busy, Error }

    public readonly record struct GearAssetReading(GearAssetStatus Status, string Detail);

    public static class Gear
    {
        private static readonly Queue<Action> Pending = new();
        private static bool _pumping;

        // The archetype data block of a gun line.
        public static uint ArchetypeId(GearIDRange gear) => gear?.GetCompID(eGearComponent.Archetype) ?? 0u;

        // Whether the gear's assets are there (its item data block).
        public static GearAssetReading Prepare(GearIDRange gear)
        {
            if (gear == null) return new(GearAssetStatus.Error, "no gear given");
            var item = gear.GetCompID(eGearComponent.BaseItem);
            if (item == 0) return new(GearAssetStatus.Error, "the gear names no item");
            if (GameData.ItemDataBlock.GetBlock(item) == null) return new(GearAssetStatus.Error, "item " + item + " has no data block");
            return new(GearAssetStatus.OK, "");
        }

        public static GearAssetReading PrepareSentry() => new(GearAssetStatus.OK, "");

        // Whether the player's class ammunition (their backpack) can be read, so a sentry can be given ammo.
        public static bool SentryAmmoReady(PlayerAgent player) =>
            player != null && player.Owner != null && PlayerBackpackManager.TryGetBackpack(player.Owner, out _);

        // Places a sentry built from the gear; it comes on the next frame update, through the callback.
        public static void SpawnSentry(GearIDRange gear, ItemReplicationManager.delItemCallback callback, Vector3 position,
            Quaternion rotation, AIG_CourseNode node, PlayerAgent owner)
        {
            lock (Pending)
            {
                Pending.Enqueue(() =>
                {
                    var sentry = SentryGunInstance.Create(gear, owner, position, rotation);
                    sentry.pItemData.itemID_gearCRC = gear?.GetCompID(eGearComponent.BaseItem) ?? 0u;
                    var replicator = new ItemReplicator { Item = sentry };
                    sentry.Replicator = replicator;
                    replicator.OnSpawn(new pItemSpawnData { position = position, rotation = rotation, mode = ItemMode.Instance, itemData = sentry.pItemData });
                    sentry.OnSpawn();
                    callback?.Invoke(sentry, owner);
                });
                if (_pumping) return;
                _pumping = true;
            }
            Frame.OnUpdate("ForgeCore.Gear", Pump);
        }

        private static void Pump()
        {
            while (true)
            {
                Action next;
                lock (Pending)
                {
                    if (Pending.Count == 0) return;
                    next = Pending.Dequeue();
                }
                try { next(); }
                catch (Exception error) { HookDispatch.Report("Gear.SpawnSentry", error); }
            }
        }

        // Puts the gear on the local player (in the backpack slot of its category).
        public static GearAssetReading EquipLocal(GearIDRange gear)
        {
            var prepared = Prepare(gear);
            if (prepared.Status != GearAssetStatus.OK) return prepared;
            if (PlayerBackpackManager.LocalBackpack == null) return new(GearAssetStatus.Busy, "the local player has no backpack yet");
            PlayerBackpackManager.EquipLocalGear(gear);
            return new(GearAssetStatus.Requested, "");
        }
    }
}
