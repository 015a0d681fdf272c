// Stand-in for the game's Gear namespace (host program, not rebuilt here): gear descriptions, held items, guns,
// melee weapons and the player rig's clothes, as plain objects that keep their state.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Agents;
using GameData;
using Player;
using UnityEngine;

namespace Gear
{
    // The parts a gear description names, each by an id (BaseItem = the item id, Category = the gear category block...).
    public enum eGearComponent
    {
        BaseItem = 0, Category = 1, FireMode = 2, AudioSetting = 3, PublicGearIDReplacement = 4, Archetype = 5,
        MeleeArchetype = 6, InventorySlot = 7,
    }

    // A gear description: a JSON text naming its parts. The stand-in's JSON is
    // {"Name":"...","comps":{"BaseItem":12,"Category":3,...}}; unknown parts read as 0.
    public class GearIDRange : Il2CppSystem.Object
    {
        private readonly string _json;
        private readonly Dictionary<eGearComponent, uint> _comps = new();

        public string PublicGearName { get; } = "";

        public GearIDRange(string json)
        {
            _json = json ?? "";
            using var doc = JsonDocument.Parse(_json.Length == 0 ? "{}" : _json);
            var root = doc.RootElement;
            if (root.TryGetProperty("Name", out var name) && name.ValueKind == JsonValueKind.String) PublicGearName = name.GetString() ?? "";
            if (root.TryGetProperty("comps", out var comps) && comps.ValueKind == JsonValueKind.Object)
                foreach (var comp in comps.EnumerateObject())
                    if (Enum.TryParse<eGearComponent>(comp.Name, out var which) && comp.Value.TryGetUInt32(out var id))
                        _comps[which] = id;
        }

        public static GearIDRange Make(string name, params (eGearComponent Comp, uint Id)[] comps)
        {
            var text = "{\"Name\":" + JsonSerializer.Serialize(name) + ",\"comps\":{"
                       + string.Join(",", comps.Select(c => "\"" + c.Comp + "\":" + c.Id)) + "}}";
            return new GearIDRange(text);
        }

        public uint GetCompID(eGearComponent comp) => _comps.TryGetValue(comp, out var id) ? id : 0u;

        public string ToJSON() => _json;

        // A number over the description's text.
        public uint GetChecksum()
        {
            unchecked
            {
                var h = 2166136261u;
                foreach (var c in _json) h = (h ^ c) * 16777619u;
                return h;
            }
        }

        // The backpack slot this gear goes in (its InventorySlot part, else the item block's slot).
        public InventorySlot Slot
        {
            get
            {
                var slot = GetCompID(eGearComponent.InventorySlot);
                if (slot != 0) return (InventorySlot)slot;
                return ItemDataBlock.GetBlock(GetCompID(eGearComponent.BaseItem))?.inventorySlot ?? InventorySlot.None;
            }
        }
    }

    public static class GearManager
    {
        // The gear each slot can take; the host example fills it.
        public static readonly Dictionary<InventorySlot, List<GearIDRange>> Known = new();

        public static Il2CppSystem.Collections.Generic.List<GearIDRange> GetAllGearForSlot(InventorySlot slot)
            => new(Known.TryGetValue(slot, out var list) ? list : new List<GearIDRange>());

        // Builds the item the gear describes (at once here) and hands it to the callback.
        public static void AssembleGearAsync(GearIDRange gear, ItemMode mode, Il2CppSystem.Action<ItemEquippable> onDone)
            => onDone?.Invoke(Assemble(gear, mode));

        public static ItemEquippable Assemble(GearIDRange gear, ItemMode mode)
        {
            var itemId = gear.GetCompID(eGearComponent.BaseItem);
            var slot = gear.Slot;
            var kind = ItemSpawnManager.Kinds.TryGetValue(itemId, out var k) && typeof(ItemEquippable).IsAssignableFrom(k) ? k
                : slot == InventorySlot.GearMelee ? typeof(MeleeWeaponFirstPerson)
                : slot is InventorySlot.GearStandard or InventorySlot.GearSpecial ? typeof(BulletWeapon)
                : typeof(ItemEquippable);
            var go = new GameObject(gear.PublicGearName.Length > 0 ? gear.PublicGearName : "Gear_" + itemId);
            var item = (ItemEquippable)go.AddComponent(kind);
            item.GearIDRange = gear;
            item.pItemData.itemID_gearCRC = itemId;
            item.pItemData.slot = slot;
            item.ItemDataBlock = ItemDataBlock.GetBlock(itemId);
            if (item is BulletWeapon gun)
            {
                gun.SetArchetype(ArchetypeDataBlock.GetBlock(gear.GetCompID(eGearComponent.Archetype)));
                gun.AudioData = WeaponAudioDataBlock.GetBlock(gear.GetCompID(eGearComponent.AudioSetting));
            }
            return item;
        }
    }

    public enum ClothesType { Helmet, Torso, Legs, Backpack, Palette, Face, Body, Feet, Gloves, Headgear, Mask }

    // A held item: what the hand holds, with its animations.
    public class ItemEquippable : Item
    {
        public GearIDRange GearIDRange { get; set; }
        public bool AimingAllowed { get; set; } = true;
        public bool IsReloading { get; set; }
        public Transform LeftHandGripTrans { get; set; }
        public Vector3 RightHandGripOffset { get; private set; }
        public int FireAnimations { get; private set; }

        public void TriggerFireAnimationSequence() => FireAnimations++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryTriggerReloadAnimationSequence()
        {
            if (IsReloading) return false;
            IsReloading = true;
            return true;
        }

        public void CalcRightHandGripOffset(Transform hand) => RightHandGripOffset = transform.position - hand.position;
    }

    public class EX_SpriteMuzzleFlash : MonoBehaviour
    {
        public bool IsPlaying { get; private set; }
        public void Play() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
    }

    // A gun (or any item that traces rays).
    public class Weapon : ItemEquippable
    {
        // What a traced ray hit.
        public class WeaponHitData
        {
            public RaycastHit rayHit;
            public Vector3 fireDir;
            public float maxRayDist = 100f;
            public float damage;
            public float precisionMulti = 1f;
            public float staggerMulti = 1f;
            public Agent owner;
        }

        public EX_SpriteMuzzleFlash m_muzzleFlash;
        public Transform MuzzleAlign { get; set; }

        // Traces the ray from the origin along fireDir and fills rayHit with the nearest limb or player it passes
        // within their radius (0.5 m); false when it hits nothing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CastWeaponRay(Transform alignTransform, ref WeaponHitData weaponRayData, Vector3 originPos, int altRayCastMask)
        {
            var dir = weaponRayData.fireDir.sqrMagnitude > 1e-6f ? weaponRayData.fireDir.normalized
                : alignTransform != null ? alignTransform.forward : Vector3.forward;
            Collider best = null;
            var bestAlong = weaponRayData.maxRayDist;
            foreach (var collider in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled) continue;
                var owner = collider.GetComponentInParent<Agent>();
                if (owner != null && owner == weaponRayData.owner) continue;
                if (collider.GetComponent<Dam_EnemyDamageLimb>() == null && collider.GetComponentInParent<PlayerAgent>() == null) continue;
                var to = collider.transform.position - originPos;
                var along = Vector3.Dot(to, dir);
                if (along < 0f || along > bestAlong) continue;
                if ((to - dir * along).magnitude > 0.5f) continue;
                best = collider;
                bestAlong = along;
            }
            if (best == null) return false;
            weaponRayData.rayHit = new RaycastHit { collider = best, point = originPos + dir * bestAlong, distance = bestAlong, normal = -dir };
            return true;
        }
    }

    // The archetype a gun was built from.
    public class WeaponArchetype
    {
        public ArchetypeDataBlock m_archetypeData;
    }

    public class BulletWeapon : Weapon
    {
        public static float s_falloffMin = 0.1f;

        private int _clip;

        public WeaponArchetype m_archeType;
        public ArchetypeDataBlock ArchetypeData => m_archeType?.m_archetypeData;
        public WeaponAudioDataBlock AudioData { get; set; }
        public string[] m_audioFireSemi = Array.Empty<string>();
        public string[] m_audioFireBurst = Array.Empty<string>();
        public int ClipSize { get; set; } = 30;
        // What one bullet does (the archetype's damage, or what the host gives a shot).
        public float Damage { get; set; } = 10f;
        public int ShotsFired { get; private set; }
        public int LastHits { get; private set; }

        public BulletWeapon() => _clip = ClipSize;

        public void SetArchetype(ArchetypeDataBlock archetype)
        {
            m_archeType = archetype == null ? null : new WeaponArchetype { m_archetypeData = archetype };
            if (archetype == null) return;
            ClipSize = _clip = archetype.DefaultClipSize;
            Damage = archetype.Damage;
        }

        public int GetCurrentClip() => _clip;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool TryTriggerReloadAnimationSequence()
        {
            if (!base.TryTriggerReloadAnimationSequence()) return false;
            _clip = ClipSize;
            IsReloading = false;
            return true;
        }

        // One shot: a bullet leaves the clip and one ray is traced; a hit limb takes the gun's damage (no bonus from behind).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Fire(bool resetRecoilSimilarity) => Shoot(1);

        protected void Shoot(int rays)
        {
            if (_clip <= 0) return;
            _clip--;
            ShotsFired++;
            LastHits = 0;
            m_muzzleFlash?.Play();
            var origin = MuzzleAlign != null ? MuzzleAlign.position : Owner != null ? Owner.Position + Vector3.up * 1.6f : transform.position;
            var dir = Owner != null ? Owner.TargetLookDir : MuzzleAlign != null ? MuzzleAlign.forward : transform.forward;
            var archetype = ArchetypeData;
            for (var i = 0; i < rays; i++)
            {
                var data = new WeaponHitData { fireDir = dir, owner = Owner, damage = Damage, precisionMulti = archetype?.PrecisionDamageMulti ?? 1f };
                if (!CastWeaponRay(MuzzleAlign, ref data, origin, 0)) continue;
                LastHits++;
                var limb = data.rayHit.collider.GetComponent<Dam_EnemyDamageLimb>();
                var category = GearIDRange?.GetCompID(eGearComponent.Category) ?? 0u;
                limb?.BulletDamage(data.damage, Owner, data.rayHit.point, dir, data.rayHit.normal, false, data.staggerMulti, data.precisionMulti, category);
            }
        }
    }

    public class BulletWeaponSynced : BulletWeapon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity) => Shoot(1);
    }

    public class Shotgun : BulletWeapon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity) => Shoot(Math.Max(1, ArchetypeData?.ShotgunBulletCount ?? 8));
    }

    public class ShotgunSynced : Shotgun
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Fire(bool resetRecoilSimilarity) => Shoot(Math.Max(1, ArchetypeData?.ShotgunBulletCount ?? 8));
    }

    public enum eMeleeWeaponState
    {
        Idle, AttackMissLeft, AttackMissRight, AttackChargeUpLeft, AttackChargeUpRight, AttackChargeReleaseLeft,
        AttackChargeReleaseRight, AttackChargeCancelLeft, AttackChargeCancelRight, Push,
    }

    // One state of the first-person melee weapon.
    public class MWS_Base : Il2CppSystem.Object
    {
        public MeleeWeaponFirstPerson m_weapon;
        public int Entered { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Enter() => Entered++;
    }

    public class MWS_Idle : MWS_Base { }

    public class MWS_AttackLight : MWS_Base
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Enter() => base.Enter();
    }

    public class MWS_AttackHeavy : MWS_Base
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Enter() => base.Enter();
    }

    public class MWS_ChargeUp : MWS_Base
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Enter() => base.Enter();
    }

    public class MWS_Push : MWS_Base
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Enter() => base.Enter();
    }

    // The local player's melee weapon: a small state machine; a swing hits the enemy limbs in reach.
    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        private readonly Dictionary<eMeleeWeaponState, MWS_Base> _states = new();

        public MWS_Base CurrentState { get; private set; }
        public eMeleeWeaponState CurrentStateName { get; private set; }
        public float Reach { get; set; } = 2.5f;
        public int Hits { get; private set; }

        private MWS_Base StateFor(eMeleeWeaponState state)
        {
            if (_states.TryGetValue(state, out var found)) return found;
            MWS_Base made = state switch
            {
                eMeleeWeaponState.AttackMissLeft or eMeleeWeaponState.AttackMissRight => new MWS_AttackLight(),
                eMeleeWeaponState.AttackChargeReleaseLeft or eMeleeWeaponState.AttackChargeReleaseRight => new MWS_AttackHeavy(),
                eMeleeWeaponState.AttackChargeUpLeft or eMeleeWeaponState.AttackChargeUpRight => new MWS_ChargeUp(),
                eMeleeWeaponState.Push => new MWS_Push(),
                _ => new MWS_Idle(),
            };
            made.m_weapon = this;
            return _states[state] = made;
        }

        public void ChangeState(eMeleeWeaponState state)
        {
            CurrentStateName = state;
            CurrentState = StateFor(state);
            CurrentState.Enter();
            if (CurrentState is MWS_AttackLight or MWS_AttackHeavy) DoAttackDamage(false);
            else if (CurrentState is MWS_Push) DoAttackDamage(true);
        }

        // The swing lands: every enemy limb within reach in front of the owner takes the melee damage.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoAttackDamage(bool isPush)
        {
            var owner = Owner;
            if (owner == null) return;
            var heavy = CurrentState is MWS_AttackHeavy;
            var melee = MeleeArchetypeDataBlock.GetBlock(GearCategoryDataBlock.GetBlock(GearIDRange?.GetCompID(eGearComponent.Category) ?? 0)?.MeleeArchetype ?? 0);
            var damage = isPush ? 0f : heavy ? melee?.ChargedAttackDamage ?? 20f : melee?.LightAttackDamage ?? 5f;
            foreach (var limb in UnityEngine.Object.FindObjectsOfType<Dam_EnemyDamageLimb>())
            {
                var to = limb.transform.position - owner.Position;
                if (to.magnitude > Reach || Vector3.Dot(to, owner.TargetLookDir) < 0f) continue;
                Hits++;
                limb.MeleeDamage(damage, owner, limb.transform.position, to.normalized, 1,
                    heavy ? melee?.ChargedPrecisionMulti ?? 1f : melee?.LightPrecisionMulti ?? 1f, 1f,
                    heavy ? melee?.ChargedBackstabberMulti ?? 1f : melee?.LightBackstabberMulti ?? 1f,
                    heavy ? melee?.ChargedSleeperMulti ?? 1f : melee?.LightSleeperMulti ?? 1f, false,
                    GearIDRange?.GetCompID(eGearComponent.Category) ?? 0);
                if (melee is { CanHitMultipleEnemies: false }) break;
            }
        }
    }

    // Another player's melee weapon as seen here: it follows what the network says.
    public class MeleeWeaponThirdPerson : ItemEquippable
    {
        public PlayerInventoryBase.pSimpleItemSyncData m_lastSyncData;
        public bool IsCharging { get; set; }
        public List<pMeleeHitPacketStruct> Hits { get; } = new();

        // The remote item state arrives; a swing starts when fire mode comes on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveClassItemSync(PlayerInventoryBase.pSimpleItemSyncData data)
        {
            if (data.inFireMode && !m_lastSyncData.inFireMode) IsCharging = false;
            m_lastSyncData = data;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncomingMeleeHit(pMeleeHitPacketStruct data) => Hits.Add(data);
    }

    // A first-person resource pack (medi pack, ammo pack...): applying it uses it up.
    public class ResourcePackFirstPerson : ItemEquippable
    {
        public int Applied { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPack() => Applied++;
    }
}
