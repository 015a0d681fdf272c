// Stand-in for the game's Player namespace (host program, not rebuilt here): plain objects that keep their state.
// The host example fills PlayerManager.PlayerAgentsInLevel and PlayerBackpackManager's backpacks.
using System.Runtime.CompilerServices;
using Agents;
using Gear;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using UnityEngine;

namespace Player
{
    // Values fixed by src's own constants (see /work/coord/enum-values.md): GearStandard 1, GearSpecial 2, GearMelee 10.
    public enum InventorySlot : byte
    {
        None = 0, GearStandard = 1, GearSpecial = 2, GearClass = 3, ResourcePack = 4, Consumable = 5,
        ConsumableHeavy = 6, InLevelCarry = 7, GearMelee = 10,
    }

    public enum AmmoType { Standard, Special, Class, ResourcePackRel, CurrentConsumable }

    // Which item something is (its item id, or a gear checksum for assembled gear) and the slot it goes in.
    public struct pItemData
    {
        public uint itemID_gearCRC;
        public InventorySlot slot;
    }

    public class PlayerAgent : Agent
    {
        // Which rig src copies for stand-in bodies: false = m_modelsForSync[0], true = m_rigBaseForClothes.
        public static bool USE_NEW_PLAYER_RIG;

        public int PlayerSlotIndex { get; set; } = -1;
        public SNet_Player Owner { get; set; }
        public bool IsLocallyOwned { get; set; }
        public Vector3 TargetLookDir { get; set; } = Vector3.forward;
        public Dam_PlayerDamageBase Damage { get; set; }
        public PlayerLocomotion Locomotion { get; set; }
        public PlayerInventoryBase Inventory { get; set; }
        public FirstPersonItemHolder FPItemHolder { get; set; }
        public PlayerStamina Stamina { get; set; }
        public FPSCamera FPSCamera { get; set; }
        public PlayerSync Sync { get; set; }
        public Animator AnimatorBody { get; set; }
        public Il2CppReferenceArray<GameObject> m_modelsForSync;
        public GameObject m_rigBaseForClothes;

        // What the last pings, gifts and revives were, for the host to print.
        public Vector3 LastPing { get; private set; }

        // Builds a player with its parts on one GameObject (the host example's way to add a player).
        public static PlayerAgent Create(int slot, SNet_Player owner, bool local)
        {
            var go = new GameObject("PlayerAgent_" + slot);
            var agent = go.AddComponent<PlayerAgent>();
            agent.PlayerSlotIndex = slot;
            agent.Owner = owner;
            agent.IsLocallyOwned = local;
            agent.Damage = go.AddComponent<Dam_PlayerDamageBase>();
            agent.Damage.Owner = agent;
            agent.Locomotion = go.AddComponent<PlayerLocomotion>();
            agent.Locomotion.m_owner = agent;
            agent.Inventory = go.AddComponent<PlayerInventorySynced>();
            agent.Inventory.Owner = agent;
            agent.FPItemHolder = go.AddComponent<FirstPersonItemHolder>();
            agent.FPItemHolder.m_owner = agent;
            agent.Stamina = new PlayerStamina();
            var eyes = new GameObject("FPSCamera_" + slot);
            eyes.transform.SetParent(go.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            agent.FPSCamera = eyes.AddComponent<FPSCamera>();
            agent.FPSCamera.m_owner = agent;
            agent.FPSCamera.m_fpsDamageFeedback = eyes.AddComponent<PE_FPSDamageFeedback>();
            // The third-person body: an animated rig with the hand socket and the IK parts.
            var rig = new GameObject("Rig_" + slot);
            rig.transform.SetParent(go.transform, false);
            agent.AnimatorBody = rig.AddComponent<Animator>();
            var hand = new GameObject("ItemAlign");
            hand.transform.SetParent(rig.transform, false);
            hand.transform.localPosition = new Vector3(0.3f, 1.2f, 0.3f);
            rig.AddComponent<PlayerSyncModelData>().ItemAlign = hand.transform;
            var ik = rig.AddComponent<PlayerSyncIK>();
            ik.m_aimIK = rig.AddComponent<RootMotion.FinalIK.AimIK>();
            ik.m_lookIK = rig.AddComponent<RootMotion.FinalIK.LookAtIK>();
            ik.m_leftArmIK = rig.AddComponent<RootMotion.FinalIK.LimbIK>();
            ik.m_rightArmIK = rig.AddComponent<RootMotion.FinalIK.LimbIK>();
            ik.m_aimLookOriginTransform = eyes.transform;
            agent.m_rigBaseForClothes = rig;
            agent.m_modelsForSync = new[] { rig };
            agent.Sync = go.AddComponent<PlayerSync>();
            agent.Sync.m_agent = agent;
            if (owner != null) owner.PlayerAgent = agent;
            return agent;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveHealth(PlayerAgent giverAgent, float amountRel)
        {
            if (Damage != null) Damage.Health = Mathf.Min(Damage.HealthMax, Damage.Health + amountRel * Damage.HealthMax);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveAmmoRel(PlayerAgent giverAgent, float ammoStandardRel, float ammoSpecialRel, float ammoClassRel)
        {
            if (Owner == null || !PlayerBackpackManager.TryGetBackpack(Owner, out var backpack)) return;
            backpack.AddAmmoRel(AmmoType.Standard, ammoStandardRel);
            backpack.AddAmmoRel(AmmoType.Special, ammoSpecialRel);
            backpack.AddAmmoRel(AmmoType.Class, ammoClassRel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDisinfection(PlayerAgent giverAgent, float amountRel)
        {
            if (Damage != null) Damage.Infection = Mathf.Clamp01(Damage.Infection - amountRel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerMarkerPing(Vector3 worldPos) => LastPing = worldPos;
    }

    public static class PlayerManager
    {
        // Every player agent in the level; the host example adds and removes them.
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel = new();

        public static bool GodMode { get; private set; }

        public static void WantToSetGodMode(bool enable, bool sync) => GodMode = enable;
    }

    public class PlayerStamina
    {
        public float StaminaRelative { get; set; } = 1f;
    }

    public class PlayerLocomotion : MonoBehaviour
    {
        // Numbers fixed by src's own constants (see /work/coord/enum-values.md).
        public enum PLOC_State : byte
        {
            Stand = 0, Crouch = 1, Run = 2, Jump = 3, Fall = 4, Land = 5, Downed = 7, ClimbLadder = 8, OnTerminal = 9,
            GrabbedByTrap = 12, GrabbedByTank = 13, InsideElevatorRide = 15, GrabbedByPouncer = 16,
        }

        public PlayerAgent m_owner;
        public PLOC_State m_currentStateEnum;
        public float m_animVelFwd;
        public float m_animVelRight;
        public float m_crouch;
        public PLOC_Downed Downed { get; } = new();

        public void ChangeState(PLOC_State state)
        {
            if (m_currentStateEnum == PLOC_State.Downed && state != PLOC_State.Downed)
            {
                Downed.m_owner = m_owner;
                Downed.OnPlayerRevived();
            }
            m_currentStateEnum = state;
        }
    }

    // The downed locomotion state; leaving it is a revive.
    public class PLOC_Downed
    {
        public PlayerAgent m_owner;
        public int Revives { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerRevived() => Revives++;
    }

    public struct pGenericInteractAnimation
    {
        // Numbers fixed by src (see /work/coord/enum-values.md).
        public enum TypeEnum : byte
        {
            PlaceTripmine = 0, Pickup = 1, Point = 4, GiveResource = 5, Consume = 6,
            Revive = 7, UseFoamTool = 8, BuildWithTank = 9, MeleeShove = 10, Reload = 11, Throw = 12,
        }

        public TypeEnum type;
    }

    public struct pPlayerThrowStatus
    {
        public enum StatusEnum : byte { Idle = 0, Charging = 1, Thrown = 2, Cancelled = 3 }

        public StatusEnum status;
    }

    // What goes over the network for a player: wield requests, interaction animations, throws, spawn and despawn.
    public class PlayerSync : MonoBehaviour
    {
        public PlayerAgent m_agent;
        public InventorySlot WantedSlot { get; private set; }
        public pGenericInteractAnimation.TypeEnum LastInteract { get; private set; }
        public pPlayerThrowStatus.StatusEnum LastThrow { get; private set; }
        public bool Spawned { get; private set; }

        public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly)
        {
            WantedSlot = slot;
            if (m_agent?.Inventory == null || broadcastOnly) return;
            var owner = m_agent.Owner;
            if (owner != null && PlayerBackpackManager.TryGetBackpack(owner, out var backpack) && backpack.TryGetBackpackItem(slot, out var item))
                m_agent.Inventory.Wield(slot, item.Instance?.TryCast<ItemEquippable>());
            else
                m_agent.Inventory.Wield(slot, null);
        }

        public void SyncWieldBPItem(BackpackItem item)
        {
            if (m_agent?.Inventory == null || item == null) return;
            m_agent.Inventory.Wield(item.Slot, item.Instance?.TryCast<ItemEquippable>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendGenericInteract(pGenericInteractAnimation.TypeEnum type, bool onlyRemote) => LastInteract = type;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendThrowStatus(pPlayerThrowStatus.StatusEnum status, bool applyLocally) => LastThrow = status;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn()
        {
            Spawned = true;
            if (m_agent != null && !PlayerManager.PlayerAgentsInLevel.Contains(m_agent)) PlayerManager.PlayerAgentsInLevel.Add(m_agent);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDespawn()
        {
            Spawned = false;
            if (m_agent != null) PlayerManager.PlayerAgentsInLevel.Remove(m_agent);
        }
    }

    public class PlayerInventoryBase : MonoBehaviour
    {
        // The small item state a remote client gets for a wielded item (melee: whether it is swinging).
        public struct pSimpleItemSyncData
        {
            public bool inFireMode;
        }

        public PlayerAgent Owner { get; set; }
        public ItemEquippable WieldedItem { get; set; }
        public InventorySlot WieldedSlot { get; set; }
        public bool FlashlightEnabled { get; set; }

        public void Wield(InventorySlot slot, ItemEquippable item)
        {
            WieldedSlot = slot;
            WieldedItem = item;
            if (item != null) item.Owner = Owner;
        }

        public void SetFlashlightEnabled(bool enabled, bool sync, bool forceUpdate) => FlashlightEnabled = enabled;
    }

    // A remote player's inventory, driven by what the network says.
    public class PlayerInventorySynced : PlayerInventoryBase
    {
        public pGenericInteractAnimation.TypeEnum LastInteract { get; private set; }
        public pPlayerThrowStatus.StatusEnum LastThrow { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncGenericInteract(pGenericInteractAnimation.TypeEnum type, bool onlyRemote) => LastInteract = type;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncThrowState(pPlayerThrowStatus.StatusEnum status) => LastThrow = status;
    }

    // One thing in a backpack slot: its item id, its gear (for gear slots) and the spawned item.
    public class BackpackItem
    {
        public uint ItemID { get; set; }
        public GearIDRange GearIDRange { get; set; }
        public Item Instance { get; set; }
        public InventorySlot Slot { get; set; }
    }

    public class PocketItem
    {
        public uint itemID;
    }

    public class PlayerBackpack
    {
        private readonly Dictionary<InventorySlot, BackpackItem> _items = new();
        private readonly Dictionary<ClothesType, uint> _vanity = new();
        private readonly Dictionary<AmmoType, int> _ammo = new();

        public SNet_Player Owner { get; set; }
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<PocketItem>> PocketItemsGroups { get; set; } = new();

        public PlayerBackpack() { }
        public PlayerBackpack(SNet_Player owner) { Owner = owner; }

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) => _items.TryGetValue(slot, out item);

        public BackpackItem SetItem(InventorySlot slot, uint itemId, GearIDRange gear = null, Item instance = null)
        {
            var item = new BackpackItem { ItemID = itemId, GearIDRange = gear, Instance = instance, Slot = slot };
            _items[slot] = item;
            return item;
        }

        public void ClearSlot(InventorySlot slot) => _items.Remove(slot);

        // Spawns the item (first-person mode) and puts it in the slot.
        public BackpackItem SpawnAndEquipItem(uint itemId, InventorySlot slot, pItemData data)
        {
            var item = ItemSpawnManager.SpawnItem(itemId, ItemMode.FirstPerson, Vector3.zero, Quaternion.identity, false, data, null);
            return item == null ? null : SetItem(slot, itemId, null, item);
        }

        public uint GetBackpackVanityItem(ClothesType type) => _vanity.TryGetValue(type, out var id) ? id : 0u;

        public int Ammo(AmmoType type) => _ammo.TryGetValue(type, out var n) ? n : 0;
        public void SetAmmo(AmmoType type, int bullets) => _ammo[type] = Math.Max(0, bullets);
        public void AddAmmoRel(AmmoType type, float rel) => SetAmmo(type, Ammo(type) + (int)MathF.Round(rel * 100f));
    }

    public static class PlayerBackpackManager
    {
        // The backpacks of all players, keyed by their lobby player; the host example fills it.
        public static readonly Dictionary<SNet_Player, PlayerBackpack> Backpacks = new();

        public static PlayerBackpack LocalBackpack
        {
            get
            {
                var local = SNet.LocalPlayer;
                return local != null && Backpacks.TryGetValue(local, out var backpack) ? backpack : null;
            }
        }

        public static PlayerBackpack Register(SNet_Player player)
        {
            if (!Backpacks.TryGetValue(player, out var backpack)) Backpacks[player] = backpack = new PlayerBackpack(player);
            return backpack;
        }

        public static bool TryGetBackpack(SNet_Player player, out PlayerBackpack backpack)
        {
            backpack = null;
            return player != null && Backpacks.TryGetValue(player, out backpack);
        }

        public static int GetBulletsInPack(AmmoType type, SNet_Player player)
            => TryGetBackpack(player, out var backpack) ? backpack.Ammo(type) : 0;

        public static void ClearLocalSlot(InventorySlot slot, bool sync, bool unwield)
        {
            var backpack = LocalBackpack;
            if (backpack == null) return;
            if (backpack.TryGetBackpackItem(slot, out var item) && item.Instance != null) UnityEngine.Object.Destroy(item.Instance.gameObject);
            backpack.ClearSlot(slot);
        }

        // Puts the gear in the local backpack slot of its category (assembled in first-person mode).
        public static void EquipLocalGear(GearIDRange gear)
        {
            var backpack = LocalBackpack;
            if (backpack == null || gear == null) return;
            var slot = gear.Slot;
            if (backpack.TryGetBackpackItem(slot, out var old) && old.Instance != null) UnityEngine.Object.Destroy(old.Instance.gameObject);
            backpack.SetItem(slot, gear.GetCompID(eGearComponent.BaseItem), gear, GearManager.Assemble(gear, ItemMode.FirstPerson));
        }
    }

    // The local player's first-person item holder: aiming, sway and the movement animations of the held item.
    public class FirstPersonItemHolder : MonoBehaviour
    {
        public PlayerAgent m_owner;
        public bool ForceAimTrigger;
        public bool ItemAimTrigger;
        public float WalkInertia;
        public float RunInertia;
        public bool IsRunning;
        public string LastMove { get; private set; } = "";
        public int LateUpdates { get; private set; }

        public ItemEquippable WieldedItem => m_owner?.Inventory?.WieldedItem;

        public void OnIdleStart() => LastMove = "idle";
        public void OnWalkStart() => LastMove = "walk";
        public void OnRunStart() => LastMove = "run";
        public void PlayJumpAnimation() => LastMove = "jump";
        public void PlayLandAnimation() => LastMove = "land";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() => LateUpdates++;
    }

    public class PE_FPSDamageFeedback : MonoBehaviour { }

    public static class PlayerChatManager
    {
        // Every chat line shown, in order.
        public static readonly List<(SNet_Player From, string Message)> Posted = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PostChatMessageLocaly(SNet_Player fromPlayer, string message) => Posted.Add((fromPlayer, message));
    }

    public class PlayerVoice
    {
        public PlayerAgent m_owner;
    }

    public class PlayerVoiceManager : MonoBehaviour
    {
        public struct pSayLine
        {
            public int playerID;
            public uint eventID;
            public uint seed;
            public uint inDialogID;
            public uint startDialogID;
            public uint subtitleId;
        }

        public static PlayerVoiceManager Current { get; set; }
        public PlayerVoice[] m_playerVoices = new PlayerVoice[4];
        public readonly List<pSayLine> Said = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSayLine(pSayLine data) => Said.Add(data);
    }

    // A network reference to a player agent.
    public struct pPlayerAgent
    {
        private PlayerAgent _agent;

        public void Set(PlayerAgent agent) => _agent = agent;

        public bool TryGet(out PlayerAgent agent)
        {
            agent = _agent;
            return agent != null;
        }
    }

    // Melee hit sent to other clients: who swung, where, and the feedback to show.
    public struct pMeleeHitPacketStruct
    {
        public pPlayerAgent WielderAgent;
        public Vector3 Position;
        public Vector3 Normal;
        public bool SpawnDecal;
        public int MaterialID;
        public uint FeedbackID;
    }
}
