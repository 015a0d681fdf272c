// Stand-in for the game's deployables, throwables and projectiles (host program, not rebuilt here), in the Player
// namespace because src's Deployables.cs names them with only `using Player;`: plain objects that keep their state.
using System.Runtime.CompilerServices;
using Agents;
using GameData;
using Gear;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Player
{
    // A placed sentry gun.
    public class SentryGunInstance : ItemEquippable, IWarpableObject
    {
        public float CostOfBullet { get; set; } = 1f;
        public float Ammo { get; set; }
        private MonoBehaviour _firing;

        public Interact_Timed m_interactPickup;
        public Vector3 AimDirection { get; private set; }

        // The gun part (a child with the muzzle), made on first use with the fire mode and sound of the sentry's gear.
        public MonoBehaviour m_firingComp
        {
            get
            {
                if (_firing != null) return _firing;
                var muzzle = new GameObject("Muzzle");
                muzzle.transform.SetParent(transform, false);
                var fire = muzzle.AddComponent<SentryGunInstance_Firing_Bullets>();
                fire.MuzzleAlign = muzzle.transform;
                var mode = GearIDRange?.GetCompID(eGearComponent.FireMode) ?? 0u;
                fire.m_fireMode = mode == 0 ? eWeaponFireMode.SemiSentry : (eWeaponFireMode)mode;
                fire.m_audioData = WeaponAudioDataBlock.GetBlock(GearIDRange?.GetCompID(eGearComponent.AudioSetting) ?? 0u);
                return _firing = fire;
            }
            set => _firing = value;
        }
        public bool Placed { get; private set; }
        public bool PickedUp { get; private set; }
        public bool Destroyed { get; private set; }
        public bool Despawned { get; private set; }

        // Builds a sentry with its firing part (the host example's way to place one).
        public static SentryGunInstance Create(GearIDRange gear, PlayerAgent owner, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject("SentryGun");
            go.transform.SetPositionAndRotation(position, rotation);
            var sentry = go.AddComponent<SentryGunInstance>();
            sentry.GearIDRange = gear;
            sentry.Owner = owner;
            sentry.m_interactPickup = go.AddComponent<Interact_Timed>();
            return sentry;
        }

        public void UpdateRotation(bool force, bool targetIsTagged, Vector3 dir)
        {
            AimDirection = dir;
            if (dir.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(dir);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn() => Placed = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncedPickup(PlayerAgent source)
        {
            PickedUp = true;
            gameObject.SetActive(false);
        }

        // The sentry is destroyed (Object.Destroy on it or its GameObject lands here).
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal override void OnDestroyed()
        {
            Destroyed = true;
            base.OnDestroyed();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDespawn()
        {
            Despawned = true;
            gameObject.SetActive(false);
        }
    }

    // The sentry's gun: one bullet per FireBullet, out of the sentry's ammunition.
    public class SentryGunInstance_Firing_Bullets : MonoBehaviour
    {
        public Transform MuzzleAlign { get; set; }
        public WeaponAudioDataBlock m_audioData;
        public eWeaponFireMode m_fireMode = eWeaponFireMode.SemiSentry;
        public int Shots { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireBullet(bool doDamage, bool targetIsTagged)
        {
            Shots++;
            var sentry = GetComponentInParent<SentryGunInstance>();
            if (sentry != null) sentry.Ammo = Mathf.Max(0f, sentry.Ammo - sentry.CostOfBullet);
        }
    }

    // A placed mine.
    public class MineDeployerInstance : ItemEquippable
    {
        private MonoBehaviour _detection;

        public bool m_detectionEnabled = true;
        public Interact_Timed m_interactPickup;

        // The laser part, made on first use.
        public MonoBehaviour m_detectionComp
        {
            get
            {
                if (_detection != null) return _detection;
                var laser = gameObject.AddComponent<MineDeployerInstance_Detect_Laser>();
                laser.m_lineRendererAlign = transform;
                return _detection = laser;
            }
            set => _detection = value;
        }
        public bool Placed { get; private set; }
        public bool Triggered { get; private set; }
        public bool PickedUp { get; private set; }

        // Builds a mine with its laser and its explosive (or glue) charge.
        public static MineDeployerInstance Create(uint itemId, PlayerAgent owner, Vector3 position, Quaternion rotation, bool glue = false)
        {
            var go = new GameObject("Mine");
            go.transform.SetPositionAndRotation(position, rotation);
            var mine = go.AddComponent<MineDeployerInstance>();
            mine.Owner = owner;
            mine.ItemDataBlock = ItemDataBlock.GetBlock(itemId);
            mine.pItemData.itemID_gearCRC = itemId;
            mine.m_interactPickup = go.AddComponent<Interact_Timed>();
            if (glue) go.AddComponent<MineDeployerInstance_Detonate_Glue>();
            else go.AddComponent<MineDeployerInstance_Detonate_Explosive>();
            return mine;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn() => Placed = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncedPickup(PlayerAgent source)
        {
            PickedUp = true;
            gameObject.SetActive(false);
        }

        // The mine goes off: its charge explodes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncedTrigger()
        {
            Triggered = true;
            var glue = GetComponent<MineDeployerInstance_Detonate_Glue>();
            if (glue != null) glue.DoExplode();
            else (GetComponent<MineDeployerInstance_Detonate_Explosive>() ?? gameObject.AddComponent<MineDeployerInstance_Detonate_Explosive>()).DoExplode();
        }
    }

    public class MineDeployerInstance_Detect_Laser : MonoBehaviour
    {
        public Transform m_lineRendererAlign;
        public float m_maxLineDistance = 15f;
        public int m_scanMask = -1;
        public float DetectionRange { get; private set; } = 15f;

        public void UpdateDetectionRange(float range) => DetectionRange = range;
    }

    // An explosive charge: every enemy within reach takes damage falling off with distance.
    public class MineDeployerInstance_Detonate_Explosive : MonoBehaviour
    {
        public float m_damageMax = 50f;
        public float m_damageMin = 5f;
        public float m_distanceMin = 3f;
        public float m_distanceMax = 10f;
        public bool Exploded { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoExplode()
        {
            Exploded = true;
            var at = transform.position;
            foreach (var enemy in UnityEngine.Object.FindObjectsOfType<Enemies.EnemyAgent>())
            {
                if (!enemy.Alive || enemy.Damage == null) continue;
                var distance = Vector3.Distance(enemy.Position, at);
                if (distance > m_distanceMax) continue;
                var share = distance <= m_distanceMin ? 1f : 1f - (distance - m_distanceMin) / Mathf.Max(0.01f, m_distanceMax - m_distanceMin);
                enemy.Damage.ReceiveExplosionDamage(new pExplosionDamageData { damage = Mathf.Lerp(m_damageMin, m_damageMax, share), position = at });
            }
        }
    }

    public class MineDeployerInstance_Detonate_Glue : MonoBehaviour
    {
        public bool Exploded { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoExplode() => Exploded = true;
    }

    // The size of a foam blob.
    public struct GlueVolumeDesc
    {
        public float volume;
        public float expandVolume;
        public float currentScale;
    }

    // A projectile an enemy shot that flies after a target.
    public class ProjectileTargeting : MonoBehaviour
    {
        public bool m_active = true;
        public ProjectileType m_type;
    }

    // All projectiles in flight: enemy shots and glue-gun foam.
    public class ProjectileManager : MonoBehaviour
    {
        public struct pFireTargeting
        {
            public Vector3 position;
            public Vector3 forward;
            public pAgent target;
            public int burstSize;
            public ProjectileType type;
        }

        public struct pFireGlue
        {
            public uint syncID;
            public Vector3 position;
            public Vector3 velocity;
            public float expandVolume;
            public float glueStrengthMultiplier;
            public bool allowSplat;
            public pPlayerAgent owner;
        }

        public struct pSpawnGlueOnStatic
        {
            public uint syncID;
            public Vector3 position;
            public GlueVolumeDesc volumeDesc;
        }

        public struct pSpawnGlueOnEnemyAgent
        {
            public uint syncID;
            public pAgent enemy;
            public Vector3 localPosition;
            public GlueVolumeDesc volumeDesc;
        }

        public struct pSpawnGlueOnStaticEnemy
        {
            public uint syncID;
            public Vector3 position;
            public GlueVolumeDesc volumeDesc;
        }

        public struct pSpawnGlueOnDoor
        {
            public uint syncID;
            public Vector3 position;
            public GlueVolumeDesc volumeDesc;
        }

        public struct pMergeGlue
        {
            public bool mergeToNothing;
            public uint mergeSourceSyncID;
            public uint mergeTargetSyncID;
        }

        public struct pDestroyGlue
        {
            public uint syncID;
        }

        private static ProjectileManager _current;

        // The one manager; made on first use.
        public static ProjectileManager Current
        {
            get => _current != null ? _current : _current = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
            set => _current = value;
        }

        public Il2CppSystem.Collections.Generic.List<ProjectileTargeting> m_projectiles = new();
        public Il2CppReferenceArray<GameObject> m_projectilePrefabs = new(0);
        public Il2CppSystem.Collections.Generic.Dictionary<uint, GlueGunProjectile> m_glueGunProjectiles = new();

        // An enemy shoots: a projectile flies from the position along forward.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoFireTargeting(pFireTargeting data)
        {
            var index = (int)data.type;
            var name = m_projectilePrefabs != null && index < m_projectilePrefabs.Length && m_projectilePrefabs[index] != null
                ? m_projectilePrefabs[index].name + "(Clone)" : "Projectile_" + data.type;
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(data.position, data.forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(data.forward) : Quaternion.identity);
            var projectile = go.AddComponent<ProjectileTargeting>();
            projectile.m_type = data.type;
            m_projectiles.Add(projectile);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoFireGlue(pFireGlue data)
            => Glue(data.syncID, data.position, new GlueVolumeDesc { volume = 0f, expandVolume = data.expandVolume, currentScale = 0f });

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSpawnGlueStatic(pSpawnGlueOnStatic data) => Glue(data.syncID, data.position, data.volumeDesc);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSpawnGlueOnEnemyAgent(pSpawnGlueOnEnemyAgent data)
        {
            var at = data.enemy.TryGet(out var enemy) && enemy != null ? enemy.Position + data.localPosition : data.localPosition;
            Glue(data.syncID, at, data.volumeDesc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSpawnGlueOnStaticEnemy(pSpawnGlueOnStaticEnemy data) => Glue(data.syncID, data.position, data.volumeDesc);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSpawnGlueOnDoor(pSpawnGlueOnDoor data) => Glue(data.syncID, data.position, data.volumeDesc);

        // One blob grows into another; the source goes away.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoMergeGlue(pMergeGlue data)
        {
            m_glueGunProjectiles.TryGetValue(data.mergeSourceSyncID, out var source);
            if (!data.mergeToNothing && m_glueGunProjectiles.TryGetValue(data.mergeTargetSyncID, out var target) && target != null && source != null)
                target.SyncIncomingMerge(source.m_volumeDesc.volume, source.m_volumeDesc.expandVolume);
            if (source != null) DoDestroyGlue(new pDestroyGlue { syncID = data.mergeSourceSyncID });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoDestroyGlue(pDestroyGlue data)
        {
            if (!m_glueGunProjectiles.TryGetValue(data.syncID, out var glue)) return;
            m_glueGunProjectiles.Remove(data.syncID);
            if (glue != null) UnityEngine.Object.Destroy(glue.gameObject);
        }

        private void Glue(uint id, Vector3 position, GlueVolumeDesc volume)
        {
            if (!m_glueGunProjectiles.TryGetValue(id, out var glue) || glue == null)
            {
                glue = new GameObject("GlueGunProjectile_" + id).AddComponent<GlueGunProjectile>();
                glue.SyncID = id;
                m_glueGunProjectiles[id] = glue;
            }
            glue.transform.position = position;
            glue.m_volumeDesc = volume;
        }
    }

    public enum eFadeState { IDLE = 0, FADE_IN = 1, ON = 2, FADE_OUT = 3 }

    // A thrown glow stick.
    public class GlowstickInstance : ItemEquippable
    {
        public int GlowStickColor;
        public eFadeState m_state;
        public float m_progression;
    }

    // The repeller's state. Numbers fixed by src: 2 and 3 mean it is on (Deployables.cs).
    public enum eFogRepellerSphereState { OFF = 0, FADE_OUT = 1, FADE_IN = 2, ON = 3 }

    // The sphere a fog repeller keeps free of fog.
    public class FogRepeller_Sphere : MonoBehaviour
    {
        public eFogRepellerSphereState CurrentState { get; set; }
        public float Range { get; set; } = 8f;
        public bool InfiniteDuration { get; set; }

        public void StartRepelling() => CurrentState = eFogRepellerSphereState.FADE_IN;
        public void StopRepelling() => CurrentState = eFogRepellerSphereState.FADE_OUT;
    }

    // A thrown fog repeller.
    public class FogRepellerInstance : ItemEquippable
    {
        public FogRepeller_Sphere m_repellerSphere;
    }

    // The player's third-person inverse kinematics: aim, look and arm targets with their weights.
    public class PlayerSyncIK : MonoBehaviour
    {
        public RootMotion.FinalIK.AimIK m_aimIK;
        public RootMotion.FinalIK.LookAtIK m_lookIK;
        public RootMotion.FinalIK.LimbIK m_leftArmIK;
        public RootMotion.FinalIK.LimbIK m_rightArmIK;
        public RootMotion.FinalIK.BipedIK m_bipedIK;
        public RootMotion.FinalIK.GrounderBipedIK m_grounderBipedIK;
        public RootMotion.FinalIK.GrounderFBBIK m_grounderIK;
        public RootMotion.FinalIK.FullBodyBipedIK m_fullbodyBipedIK;
        public RootMotion.FinalIK.AimIK m_FPSSpineIK;
        public RootMotion.FinalIK.LookAtIK m_FPSLookAt;
        public Transform m_aimLookOriginTransform;
        public float m_aimWeight;
        public float m_lookWeight;
        public float m_leftArmWeight;
        public Vector3 AimTarget { get; private set; }
        public Vector3 LookTarget { get; private set; }
        public Transform AimRef { get; private set; }
        public Transform LeftArmTarget { get; private set; }
        public bool IsSetUp { get; private set; }

        public void Setup(PlayerAgent owner) => IsSetUp = true;

        public void Enable()
        {
            enabled = true;
            if (m_aimIK != null) m_aimIK.enabled = true;
            if (m_lookIK != null) m_lookIK.enabled = true;
            if (m_leftArmIK != null) m_leftArmIK.enabled = true;
        }

        public void ZeroAllTargetWeights() => SetAllWeights(0f, 0f, 0f);

        public Vector3 GetAimLookOrigin() => m_aimLookOriginTransform != null ? m_aimLookOriginTransform.position : transform.position;

        public void SetAimTarget(Vector3 target) => AimTarget = target;
        public void SetLookTarget(Vector3 target) => LookTarget = target;
        public void UpdateIK(float deltaTime) { }
        public void SetAimRef(Transform aimRef) => AimRef = aimRef;
        public void SetLeftArmTarget(Transform target) => LeftArmTarget = target;

        public void SetAllWeights(float aim, float look, float leftArm)
        {
            m_aimWeight = aim;
            m_lookWeight = look;
            m_leftArmWeight = leftArm;
            if (m_leftArmIK != null) m_leftArmIK.solver.IKRotationWeight = leftArm;
        }
    }
}
