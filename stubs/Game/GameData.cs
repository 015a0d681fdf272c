// Stand-in for the game's GameData namespace (host program, not rebuilt here): data blocks as plain objects in
// registries. The host example adds blocks (Add/AddBlock); GetBlock(id) and GetAllBlocks() look them up.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Localization;
using Player;
using UnityEngine;

namespace GameData
{
    public class GameDataBlockBase<T> : Il2CppSystem.Object where T : GameDataBlockBase<T>
    {
        private static readonly SortedDictionary<uint, T> Blocks = new();

        public uint persistentID;
        public string name = "";

        public static T GetBlock(uint id)
        {
            lock (Blocks) return Blocks.TryGetValue(id, out var block) ? block : null;
        }

        public static bool HasBlock(uint id)
        {
            lock (Blocks) return Blocks.ContainsKey(id);
        }

        public static Il2CppReferenceArray<T> GetAllBlocks()
        {
            lock (Blocks) return new Il2CppReferenceArray<T>(Blocks.Values.ToArray());
        }

        // Puts a block in the registry under its persistentID (replacing one with the same id).
        public static T AddBlock(T block)
        {
            lock (Blocks) Blocks[block.persistentID] = block;
            return block;
        }

        public static void Clear()
        {
            lock (Blocks) Blocks.Clear();
        }
    }

    public enum eEnemyRole { Melee = 0, Ranged = 1, Scout = 2, Special = 3, Boss = 4, Hunter = 5 }

    public class EnemyDataBlock : GameDataBlockBase<EnemyDataBlock>
    {
        public uint BalancingDataId;
        public uint DetectionDataId;
        public Enemies.EnemyClassType EnemyType;
    }

    public class HealthData
    {
        public float HealthMax = 100f;
        public float WeakspotDamageMulti = 1f;
        public float ArmorDamageMulti = 1f;
    }

    public class EnemyBalancingDataBlock : GameDataBlockBase<EnemyBalancingDataBlock>
    {
        public HealthData Health = new();
        public bool AllowDamgeBonusFromBehind = true;
    }

    public class EnemyDetectionDataBlock : GameDataBlockBase<EnemyDetectionDataBlock>
    {
        public float movementDetectionDistance;
        public float weaponDetectionDistanceMax;
    }

    public class EnemyRoleData
    {
        public eEnemyRole Role;
        public uint Enemy;
    }

    public class EnemyPopulationDataBlock : GameDataBlockBase<EnemyPopulationDataBlock>
    {
        public List<EnemyRoleData> RoleDatas = new();
    }

    public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public LocalizedText PublicName;
        public eWeaponFireMode FireMode;
        public float Damage;
        public Vector2 DamageFalloff;
        public float PrecisionDamageMulti = 1f;
        public AgentModifier DamageBoosterEffect;
        public bool PiercingBullets;
        public float Sentry_LongRangeThreshold;
        public float Sentry_ShortRangeThreshold;
        public int ShotgunBulletCount;
        public float CostOfBullet = 1f;
        public int DefaultClipSize = 30;
    }

    public class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock>
    {
        public LocalizedText PublicName;
        public uint MeleeArchetype;
    }

    public class MeleeArchetypeDataBlock : GameDataBlockBase<MeleeArchetypeDataBlock>
    {
        public string PublicName = "";
        public uint MeleeAnimationSet;
        public float LightAttackDamage;
        public float ChargedAttackDamage;
        public float LightPrecisionMulti = 1f;
        public float ChargedPrecisionMulti = 1f;
        public float LightBackstabberMulti = 1f;
        public float ChargedBackstabberMulti = 1f;
        public float LightSleeperMulti = 1f;
        public float ChargedSleeperMulti = 1f;
        public float CameraDamageRayLength;
        public float AttackSphereRadius;
        public bool CanHitMultipleEnemies;
    }

    // The damage window of one melee animation.
    public class MeleeAttackData
    {
        public float DamageStartTime;
        public float DamageEndTime;
    }

    // The name of an animation state (the animator hashes it).
    public class AnimationHash
    {
        public string Name = "";
        public AnimationHash() { }
        public AnimationHash(string name) { Name = name; }
    }

    public class MeleeAnimationSetDataBlock : GameDataBlockBase<MeleeAnimationSetDataBlock>
    {
        public float MaxDamageChargeTime = 1f;
        public MeleeAttackData FPAttackMissRight = new();
        public MeleeAttackData FPAttackChargeUpReleaseRight = new();
        public AnimationHash TPAnimHashIdle = new();
        public AnimationHash TPAnimHashIdleCrouch = new();
        public AnimationHash TPAnimHashAttackLeft = new();
        public AnimationHash TPAnimHashAttackLeftCrouch = new();
        public AnimationHash TPAnimHashAttackLeftCharge = new();
        public AnimationHash TPAnimHashAttackLeftChargeCrouch = new();
        public AnimationHash TPAnimHashAttackLeftRelease = new();
        public AnimationHash TPAnimHashAttackLeftReleaseCrouch = new();
    }

    public class BoosterImplantEffectDataBlock : GameDataBlockBase<BoosterImplantEffectDataBlock>
    {
        public AgentModifier Effect;
    }

    public class PlayerDataBlock : GameDataBlockBase<PlayerDataBlock>
    {
        public float health = 25f;
        public float AmmoStandardMaxCap = 460f;
        public float AmmoSpecialMaxCap = 340f;
        public float AmmoClassMaxCap = 200f;
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public string publicName = "";
        public InventorySlot inventorySlot;
    }

    public class WeaponAudioDataBlock : GameDataBlockBase<WeaponAudioDataBlock>
    {
        public Il2CppSystem.Collections.Generic.List<string> eventOnSemiFire3D = new();
        public Il2CppSystem.Collections.Generic.List<string> eventOnSyncedAutoFirePerShot3D = new();
        public Il2CppSystem.Collections.Generic.List<string> eventOnSyncedBurstFirePerShot3D = new();
        public bool TriggerBurstAudioForEachShot;
    }

    // A piece of clothing (or a face) a player can wear.
    public class VanityItemsTemplateDataBlock : GameDataBlockBase<VanityItemsTemplateDataBlock>
    {
        public Gear.ClothesType type;
    }

    public class RundownStorytellingData
    {
        public LocalizedText _Title_k__BackingField;
    }

    public class RundownDataBlock : GameDataBlockBase<RundownDataBlock>
    {
        public RundownStorytellingData StorytellingData = new();
    }
}
