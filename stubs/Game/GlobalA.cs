// Stand-in for the game's global-namespace types around players, enemies, items and damage (host program, not
// rebuilt here): plain objects that keep their state. src names these without a game namespace import (Puppeteer,
// PlaybackHooks, WorldStateSetter, StandIn, EventPresenter, Listening, Flights), so they live in the global namespace.
// The other global-namespace game types are H-gameB's (see /work/coord/game-split.md).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Agents;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using UnityEngine;

// Writes the fields src reads raw (Marshal.Read* at Pointer + NativeObjects.FieldOffset) into the object's native memory.
internal static class GameNative
{
    // Registers the raw-read fields when the assembly loads, so their offsets can be asked for before any game object exists.
    [ModuleInitializer]
    internal static void Register() => RuntimeHelpers.RunClassConstructor(typeof(GameNative).TypeHandle);

    internal static readonly int AgentPosition = Il2CppObjectBase.NativeField(typeof(Agent), "m_position");
    internal static readonly int AIMode = Il2CppObjectBase.NativeField(typeof(AgentAI), "m_mode");
    internal static readonly int AITarget = Il2CppObjectBase.NativeField(typeof(AgentAI), "m_target");
    internal static readonly int TargetAgent = Il2CppObjectBase.NativeField(typeof(AgentTarget), "m_agent");
    internal static readonly int Health = Il2CppObjectBase.NativeField(typeof(Dam_SyncedDamageBase), "<Health>k__BackingField");
    internal static readonly int LocomotionState = Il2CppObjectBase.NativeField(typeof(EnemyLocomotion), "m_currentState");
    internal static readonly int StateEnum = Il2CppObjectBase.NativeField(typeof(ES_Base), "m_stateEnum");

    internal static void Write(Il2CppObjectBase o, int at, float value)
    {
        if (o.Pointer != IntPtr.Zero) Marshal.WriteInt32(o.Pointer, at, BitConverter.SingleToInt32Bits(value));
    }

    internal static void Write(Il2CppObjectBase o, int at, Vector3 value)
    {
        Write(o, at, value.x);
        Write(o, at + 4, value.y);
        Write(o, at + 8, value.z);
    }

    internal static void WriteByte(Il2CppObjectBase o, int at, byte value)
    {
        if (o.Pointer != IntPtr.Zero) Marshal.WriteByte(o.Pointer, at, value);
    }

    internal static void WritePointer(Il2CppObjectBase o, int at, Il2CppObjectBase target)
    {
        if (o.Pointer != IntPtr.Zero) Marshal.WriteIntPtr(o.Pointer, at, target is null ? IntPtr.Zero : target.Pointer);
    }
}

// How an item is spawned. Numbers fixed by src: Pickup 2 (ItemSpawned.PickupMode), 3 = instance (Hooks.InstanceMode).
public enum ItemMode { FirstPerson = 0, ThirdPerson = 1, Pickup = 2, Instance = 3, ForceOutline = 4 }

// Weapon fire modes. Numbers fixed by src's Deployables.PerShot and Replayer.DamageTables: burst 1/3/12, auto 2/11,
// sentry modes 10 semi, 11 auto, 12 burst, 13 shotgun.
public enum eWeaponFireMode { Semi = 0, Burst = 1, Auto = 2, SemiBurst = 3, SemiSentry = 10, AutoSentry = 11, BurstSentry = 12, ShotgunSentry = 13 }

// Booster and archetype modifiers. Numbers fixed by src's DamageEstimate: 70, 71, 103-106, 200.
public enum AgentModifier
{
    None = 0, StandardWeaponDamage = 70, SpecialWeaponDamage = 71, SentryGun = 103, SentryLongRange = 104,
    SentryShortRange = 105, TripMineDamage = 106, MeleeDamage = 200,
}

public enum ES_HitreactType : byte { None = 0, Light = 1, Heavy = 2, Stagger = 3, Knockdown = 4 }

public enum ImpactDirection : byte { Front = 0, Back = 1, Left = 2, Right = 3 }

// The projectile kinds enemies shoot (ProjectileManager.m_projectilePrefabs is indexed by it).
public enum ProjectileType { TargetingSmall = 0, TargetingMedium = 1, TargetingLarge = 2, GlueFlying = 3 }

// An IL2CPP interface object: it can be cast to what it really is.
public interface ISyncedItem
{
    Item Item { get; }
    T? TryCast<T>() where T : class => this as T;
}

// Anything the player can hold, carry, throw or place.
public class Item : MonoBehaviour, ISyncedItem
{
    public PlayerAgent Owner { get; set; }
    public pItemData pItemData;
    public GameData.ItemDataBlock ItemDataBlock { get; set; }
    public ItemReplicator Replicator { get; set; }
    Item ISyncedItem.Item => this;
}

// The network side of a spawned item.
public class ItemReplicator : Il2CppSystem.Object, IReplicator
{
    public Item Item { get; set; }
    public pItemSpawnData SpawnData { get; private set; }
    public bool Despawned { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn(pItemSpawnData data) => SpawnData = data;

    public void Despawn()
    {
        Despawned = true;
        if (Item != null) UnityEngine.Object.Destroy(Item.gameObject);
    }
}

public struct pItemSpawnData
{
    public Vector3 position;
    public Quaternion rotation;
    public ItemMode mode;
    public pItemData itemData;
}

public static class ItemReplicationManager
{
    // An IL2CPP delegate: made from a managed one.
    public class delItemCallback : Il2CppSystem.Delegate
    {
        public delItemCallback(Action<ISyncedItem, PlayerAgent> action) { Managed = action; }
        public void Invoke(ISyncedItem item, PlayerAgent player) => ((Action<ISyncedItem, PlayerAgent>)Managed)?.Invoke(item, player);
        public static implicit operator delItemCallback(Action<ISyncedItem, PlayerAgent> action) => action == null ? null : new delItemCallback(action);
    }

    // Makes the item and its replicator, then tells the replicator it spawned; the callback gets the item.
    public static ItemReplicator SpawnItem(pItemData itemData, delItemCallback callback, ItemMode mode, Vector3 position,
        Quaternion rotation, AIGraph.AIG_CourseNode node, PlayerAgent player)
    {
        var item = ItemSpawnManager.SpawnItem(itemData.itemID_gearCRC, mode, position, rotation, false, itemData, null);
        if (item == null) return null;
        var replicator = new ItemReplicator { Item = item };
        item.Replicator = replicator;
        if (player != null) item.Owner = player;
        replicator.OnSpawn(new pItemSpawnData { position = position, rotation = rotation, mode = mode, itemData = itemData });
        callback?.Invoke(item, player);
        return replicator;
    }
}

public static class ItemSpawnManager
{
    // Which modes each item id can be spawned in (all modes for an id not listed); the host example may fill it.
    public static readonly Dictionary<uint, HashSet<ItemMode>> Modes = new();

    // What each item id spawns as (an Item component type); the host example may fill it, Item otherwise.
    public static readonly Dictionary<uint, Type> Kinds = new();

    public static bool ItemHasMode(uint itemId, ItemMode mode) => !Modes.TryGetValue(itemId, out var modes) || modes.Contains(mode);

    public static Item SpawnItem(uint itemId, ItemMode mode, Vector3 position, Quaternion rotation, bool isLocal, pItemData data, Transform parent)
    {
        var block = GameData.ItemDataBlock.GetBlock(itemId);
        var go = new GameObject(block?.name ?? "Item_" + itemId);
        var item = (Item)go.AddComponent(Kinds.TryGetValue(itemId, out var kind) ? kind : typeof(Item));
        item.pItemData = data;
        item.pItemData.itemID_gearCRC = itemId;
        item.ItemDataBlock = block;
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.SetPositionAndRotation(position, rotation);
        return item;
    }
}

// The first-person camera of a player.
public class FPSCamera : MonoBehaviour
{
    public PlayerAgent m_owner;
    public Vector2 m_lookInputMouse;
    public PE_FPSDamageFeedback m_fpsDamageFeedback;
}

// Foam from the glue gun, flying or stuck.
public class GlueGunProjectile : MonoBehaviour
{
    public uint SyncID;
    public GlueVolumeDesc m_volumeDesc;
    public bool Landed { get; private set; }

    // Whether the foam hit something this frame (it lands when it did).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CollisionCheck()
    {
        Landed = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other) => Landed = true;

    // Another blob merges into this one: it grows.
    public void SyncIncomingMerge(float volume, float expandVolume)
    {
        m_volumeDesc.volume += volume;
        m_volumeDesc.expandVolume += expandVolume;
    }
}

// What a hit sends to an enemy's damage receiver.
public struct pBulletDamageData
{
    public float damage;
    public pAgent source;
    public Vector3 position;
    public Vector3 direction;
    public int limbID;
    public bool allowDirectionalBonus;
}

public struct pFullDamageData
{
    public float damage;
    public pAgent source;
    public Vector3 position;
    public Vector3 direction;
    public int limbID;
}

public struct pExplosionDamageData
{
    public float damage;
    public Vector3 position;
}

// Health that is kept in step over the network. Health is mirrored raw ("<Health>k__BackingField").
public class Dam_SyncedDamageBase : MonoBehaviour
{
    private float _health = 100f;

    public float Health
    {
        get => _health;
        set { _health = value; GameNative.Write(this, GameNative.Health, value); }
    }

    public float HealthMax { get; set; } = 100f;

    public Dam_SyncedDamageBase() => GameNative.Write(this, GameNative.Health, _health);

    // The host's health arrives on a client.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveSetHealth(float health) => Health = health;
}

public class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public PlayerAgent Owner { get; set; }
    public float Infection { get; set; }

    // One entry for all the ways a player is hurt (kind 0-5: enemy, enemy projectile, enemy with attacker,
    // projectile with attacker, error alarm, world hazard).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveDamage(int kind, float damage, Agent source) => OnIncomingDamage(damage, damage, source);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnIncomingDamage(float damage, float originalDamage, Agent source)
    {
        Health = Mathf.Max(0f, Health - damage);
        if (Health <= 0f && Owner?.Locomotion != null) Owner.Locomotion.ChangeState(PlayerLocomotion.PLOC_State.Downed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyInfection(float amount, bool sync, bool updatePageMap) => Infection = Mathf.Clamp01(Infection + amount);
}

public class Dam_EnemyDamageBase : Dam_SyncedDamageBase
{
    public EnemyAgent Owner { get; set; }
    public Il2CppReferenceArray<Dam_EnemyDamageLimb> DamageLimbs { get; set; } = new(0);
    public float AttachedGlueRel { get; set; }

    // Every hit ends here: health goes down, and at zero the enemy dies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessReceivedDamage(float damage, Agent damageSource, Vector3 position, Vector3 direction, int limbID, uint gearCategoryId)
    {
        if (Owner != null && !Owner.Alive) return;
        Health = Mathf.Max(0f, Health - damage);
        if (Health <= 0f && Owner != null) Owner.OnDead();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveBulletDamage(pBulletDamageData data)
    {
        data.source.TryGet(out var source);
        ProcessReceivedDamage(data.damage, source, data.position, data.direction, data.limbID, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveMeleeDamage(pFullDamageData data)
    {
        data.source.TryGet(out var source);
        ProcessReceivedDamage(data.damage, source, data.position, data.direction, data.limbID, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveExplosionDamage(pExplosionDamageData data)
        => ProcessReceivedDamage(data.damage, null, data.position, Vector3.zero, -1, 0);

    // Adds a limb (type 0 normal, 1 weak spot, 2 armour) and returns it.
    public Dam_EnemyDamageLimb AddLimb(int type, float multiplier = 1f, bool custom = false)
    {
        var go = new GameObject("Limb" + DamageLimbs.Length);
        go.transform.SetParent(transform, false);
        var limb = custom ? go.AddComponent<Dam_EnemyDamageLimb_Custom>() : go.AddComponent<Dam_EnemyDamageLimb>();
        go.AddComponent<SphereCollider>();
        limb.m_base = this;
        limb.m_limbID = DamageLimbs.Length;
        limb.m_type = (eLimbDamageType)type;
        if (type == 1) limb.m_weakspotDamageMulti = multiplier;
        if (type == 2) limb.m_armorDamageMulti = multiplier;
        var limbs = new Dam_EnemyDamageLimb[DamageLimbs.Length + 1];
        for (var i = 0; i < DamageLimbs.Length; i++) limbs[i] = DamageLimbs[i];
        limbs[^1] = limb;
        DamageLimbs = limbs;
        return limb;
    }
}

public enum eLimbDamageType { Normal = 0, Weakspot = 1, Armor = 2 }

// One hittable part of an enemy; it works out its own multipliers and passes the hit to the enemy.
public class Dam_EnemyDamageLimb : MonoBehaviour
{
    public Dam_EnemyDamageBase m_base;
    public int m_limbID;
    public eLimbDamageType m_type;
    public float m_armorDamageMulti = 1f;
    public float m_weakspotDamageMulti = 1f;
    public float m_healthMax = 10f;
    public float m_health = 10f;
    public bool LimbDestroyed { get; set; }

    // The weak-spot or armour multiplier, and the precision multiplier on weak spots.
    public float TestDamageModifiers(float damage, float precisionMulti) => m_type switch
    {
        eLimbDamageType.Weakspot => damage * m_weakspotDamageMulti * precisionMulti,
        eLimbDamageType.Armor => damage * m_armorDamageMulti,
        _ => damage,
    };

    // More damage when the hit comes from behind the enemy (its back faces the shooter).
    public float ApplyDamageFromBehindBonus(float dam, Vector3 pos, Vector3 dir, float backstabberMulti = 1f)
    {
        var owner = m_base?.Owner;
        if (owner == null) return dam;
        var forward = owner.transform.forward;
        var behind = Vector3.Dot(forward, dir.normalized);
        return behind > 0.5f ? dam * Mathf.Max(1f, 2f * backstabberMulti) : dam;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal,
        bool allowDirectionalBonus, float staggerMulti, float precisionMulti, uint gearCategoryId)
    {
        var damage = TestDamageModifiers(dam, precisionMulti);
        if (allowDirectionalBonus) damage = ApplyDamageFromBehindBonus(damage, position, direction);
        Hit(damage);
        var data = new pBulletDamageData { damage = damage, position = position, direction = direction, limbID = m_limbID, allowDirectionalBonus = allowDirectionalBonus };
        data.source.Set(sourceAgent);
        m_base?.ReceiveBulletDamage(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, int staggerMulti,
        float precisionMulti, float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction,
        uint gearCategoryId)
    {
        var damage = ApplyDamageFromBehindBonus(TestDamageModifiers(dam, precisionMulti), position, direction, backstabberMulti);
        if (m_base?.Owner?.Locomotion?.CurrentStateEnum == ES_StateEnum.Hibernate) damage *= sleeperMulti;
        if (!skipLimbDestruction) Hit(damage);
        var data = new pFullDamageData { damage = damage, position = position, direction = direction, limbID = m_limbID };
        data.source.Set(sourceAgent);
        m_base?.ReceiveMeleeDamage(data);
    }

    protected virtual void Hit(float damage) => m_health = Mathf.Max(0f, m_health - damage);
}

// A limb that can be shot off (a custom limb with its own health).
public class Dam_EnemyDamageLimb_Custom : Dam_EnemyDamageLimb
{
    protected override void Hit(float damage)
    {
        base.Hit(damage);
        if (m_health <= 0f && !LimbDestroyed) DestroyLimb();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyLimb()
    {
        LimbDestroyed = true;
        gameObject.SetActive(false);
    }
}

// A tongue or tentacle an enemy shoots out at a player or a place.
public class MovingEnemyTentacleBase : MonoBehaviour
{
    public EnemyAgent m_owner;
    public PlayerAgent PlayerTarget { get; set; }
    public bool m_hasStaticTargetPos;
    public Vector3 m_staticTargetPos;
    public bool Out { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(Agent target, Il2CppSystem.Action onDone)
    {
        PlayerTarget = target?.TryCast<PlayerAgent>();
        m_hasStaticTargetPos = false;
        Out = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(Vector3 targetPos, Il2CppSystem.Action onDone)
    {
        PlayerTarget = null;
        m_hasStaticTargetPos = true;
        m_staticTargetPos = targetPos;
        Out = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackIsOut() => Out = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttackIn() => Out = false;
}

// A dead enemy's state: its body decays.
public class ES_Dead : ES_Base
{
    public Il2CppSystem.Object m_decay;
    public Coroutine m_currentDecayCoroutine;

    public ES_Dead() : base(ES_StateEnum.Dead) { }
}
