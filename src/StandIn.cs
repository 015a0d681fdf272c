using System;
using System.Collections.Generic;
using Gear;
using GameData;
using ForgeVisual;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeReplay;

/// <summary>
/// Another player in the field, drawn as a standing body built from a player's rig. It holds
/// what they hold, for as long as they hold it. It stays in the world between taps, and its
/// animations hold until the next tap arrives.
/// </summary>
internal sealed class StandIn : IDisposable
{
    private readonly GameObject _body;
    private readonly Animator _animator;
    private readonly Action<string, string> _note;
    private float _crouchValue, _forward, _right, _aim;
    private const float WalkRate = 7.5f;
    private const float CrouchRate = 6f;
    private const int Layers = 16;
    // How long a layer may keep playing a state it was not told before it is told again.
    private const float WrongSeconds = 0.25f;
    // How fast a layer's weight follows the weight a tap asks for.
    private const float WeightRate = 10f;
    // How far apart two start times may be and still be the same playing of a state.
    private const long RestartMs = 100;
    // How far ahead along the look the IK aims.
    private const float AimMetres = 10f;
    // What each layer plays and a tap last said it played, and how long it has been
    // playing what it was not told, so a layer that will not go there is not cross-faded every
    // frame. Told is whether it has been told yet, which is not the same as its state being 0.
    private readonly Layer[] _layers = new Layer[Layers];
    private readonly HashSet<(int Layer, int State)> _gaveUpOn = new();
    private bool _visible = true;
    private int _character = -1;
    private string _outfit, _lookLine;
    // What the tap said the look was, and the look once it has been read. A line that will not
    // read keeps its reading for the look it was read from, so it is not read again every tap.
    private PlayerLook? _lookToWear;
    private ILookDress _dress;
    // When a look that would not go on may be tried again.
    private long _lookNextMs;
    private const long LookRetryMs = 1000;
    private Transform _head;
    // The transform the held item hangs from; null when the rig has none.
    private Transform _socket;
    private Player.PlayerSyncIK _sync;
    // The IK script and its parts, kept when the body's other scripts go.
    private readonly HashSet<IntPtr> _ik = new();
    private readonly List<Component> _ikParts = new();
    private readonly Quaternion _turn;
    private Quaternion _yaw = Quaternion.identity;
    private readonly bool _human;
    private const string RigEffect = "FX_";
    private static int _versions;
    // Set from a counter shared by all stand-ins each time this one changes, so a change
    // always shows as a new value.
    internal int Version { get; private set; }
    private void Changed() => Version = ++_versions;

    private StandIn(GameObject body, Animator animator, Quaternion turn, Action<string, string> note)
    {
        _body = body;
        _place = body.transform;
        _animator = animator;
        _human = animator.isHuman;
        _turn = turn;
        _note = note;
        Changed();
    }

    internal GameObject Body => _body;
    /// <summary>The stand-in's own animator.</summary>
    internal Animator Animator => _animator;

    /// <summary>True until its GameObject is destroyed or collected.</summary>
    internal bool Held => _body != null && !_body.WasCollected;

    internal bool Visible
    {
        get => _visible;
        set
        {
            if (value == _visible || !Held) return;
            _visible = value;
            _body.SetActive(value);
            // A body that comes back has every layer told again.
            if (value) Array.Clear(_layers);
        }
    }

    /// <summary>
    /// Builds a stand-in from the player's own rig. Null if the rig cannot be had, with why
    /// saying what went wrong. The outfit is not put on here: Dress puts it on.
    /// </summary>
    internal static StandIn Make(Player.PlayerAgent player, Action<string, string> note, out string why)
    {
        why = "";
        GameObject hold = null;
        try
        {
            GameObject[] models;
            Il2CppReferenceArray<GameObject> arr;
            if (!Player.PlayerAgent.USE_NEW_PLAYER_RIG)
            {
                arr = player.m_modelsForSync;
                models = arr != null && arr.Length > 0 ? new GameObject[] { arr[0] } : null;
            }
            else
                models = new GameObject[] { player.m_rigBaseForClothes };
            GameObject source = models != null && models.Length > 0 ? models[0] : null;
            if (source == null) { why = "the player has no rig to build a body from"; return null; }

            // The holder stays inactive, so the copy made under it starts inactive and its scripts
            // do not wake before Strip takes them off.
            hold = new GameObject("StandInHold");
            hold.SetActive(false);
            GameObject body = UnityEngine.Object.Instantiate(source, hold.transform);
            body.name = "StandIn";

            PlayerSyncModelData modelData = body.GetComponentInChildren<PlayerSyncModelData>(true);
            Player.PlayerSyncIK sync = body.GetComponentInChildren<Player.PlayerSyncIK>(true);
            // The IK script and its parts survive the strip, so KeepIK can set them up.
            var keep = new HashSet<IntPtr>();
            if (sync != null) keep.Add(sync.Pointer);
            var parts = new List<Component>();
            if (sync != null)
            {
                foreach (Component part in new Component[] { sync.m_aimIK, sync.m_lookIK, sync.m_leftArmIK,
                    sync.m_rightArmIK, sync.m_bipedIK, sync.m_grounderBipedIK, sync.m_grounderIK,
                    sync.m_fullbodyBipedIK, sync.m_FPSSpineIK, sync.m_FPSLookAt })
                    if (part != null && keep.Add(part.Pointer)) parts.Add(part);
            }
            Transform socket = modelData != null ? modelData.ItemAlign : null;
            Strip(body, keep);
            var animator = body.GetComponentInChildren<Animator>(true);
            // Destroying the holder takes the half-built body with it.
            if (animator == null) { UnityEngine.Object.Destroy(hold); why = "the rig has no animator"; return null; }
            // Pose alone places the body; root motion would carry it away from the position the
            // tap gives.
            animator.applyRootMotion = false;
            // It animates even when off screen, so its states stay in step and nothing jumps when
            // it comes into view.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The copy's rotation under the holder is its rest turn; Pose puts the yaw in front of
            // it.
            var standIn = new StandIn(body, animator, body.transform.localRotation, note)
            {
                _socket = socket,
            };
            standIn._head = standIn._human ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (socket == null)
                note("a stand-in has no hand to hold a weapon in", source.name);
            if (sync != null)
                standIn.KeepIK(sync, parts);
            // Unparented last: the world puts it beside its player, from the first tap.
            body.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(hold);
            body.SetActive(true);
            return standIn;
        }
        catch (Exception e)
        {
            // While the body is still under the holder, destroying the holder takes the body with
            // it.
            if (hold != null && !hold.WasCollected) UnityEngine.Object.Destroy(hold);
            why = e.ToString();
            return null;
        }
    }

    /// <summary>
    /// Leaves the body's own third-person IK running, so the weapon and the head turn where the
    /// tap says they point instead of where the body is animated to hold them. The game's
    /// first-person parts are turned off. Anything missing or failing leaves the body as animated.
    /// </summary>
    private void KeepIK(Player.PlayerSyncIK sync, List<Component> parts)
    {
        RootMotion.FinalIK.AimIK aim = sync.m_aimIK;
        RootMotion.FinalIK.LookAtIK look = sync.m_lookIK;
        RootMotion.FinalIK.LimbIK left = sync.m_leftArmIK;
        Transform origin = sync.m_aimLookOriginTransform;
        if (aim == null || look == null || left == null || origin == null)
        {
            _note("a stand-in's body lacks some of the game's third-person IK; it stays as animated",
                (aim == null ? "aim " : "") + (look == null ? "look " : "") +
                (left == null ? "left arm " : "") + (origin == null ? "origin" : ""));
            Off(parts);
            return;
        }
        try
        {
            // The game's first-person answers are built from the player's own camera and would
            // answer over the third-person ones.
            if (sync.m_FPSSpineIK != null) sync.m_FPSSpineIK.enabled = false;
            if (sync.m_FPSLookAt != null) sync.m_FPSLookAt.enabled = false;
            // An aim transform outside this body is replaced by the hand, or the head.
            Transform wasAiming = aim.solver.transform;
            // IsChildOf is true for the transform itself, so the body's own root counts as inside.
            if (wasAiming == null || !wasAiming.IsChildOf(_place))
                aim.solver.transform = _socket != null ? _socket : _head;
            // Set up and enabled with every weight at zero, so nothing aims or grips until Grip
            // finds a held item.
            sync.Setup(null);
            sync.Enable();
            sync.ZeroAllTargetWeights();
            _sync = sync;
            _ik.Add(sync.Pointer);
            foreach (Component part in parts) { _ik.Add(part.Pointer); _ikParts.Add(part); }
        }
        catch (Exception e)
        {
            _note("a stand-in's third-person IK could not be set up; it stays as animated", e.Message);
            Off(parts);
        }
    }

    /// <summary>Turns the IK parts off, leaving the body as animated.</summary>
    private static void Off(List<Component> parts)
    {
        foreach (Component part in parts)
        {
            // Only parts that are Behaviours can be switched off; any other part is left as it is.
            if (part.TryCast<Behaviour>() is { } b) b.enabled = false;
        }
    }

    /// <summary>Takes the game's scripts, joints, rigid bodies and colliders off the body, bar the
    /// scripts kept, and turns its lights off.</summary>
    private static void Strip(GameObject body, HashSet<IntPtr> keep = null)
    {
        // Two passes, because a script that another script requires cannot be destroyed while that
        // one is still there; the second pass takes what the first had to leave.
        for (int i = 0; i < 2; i++)
            foreach (var mb in body.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && (keep == null || !keep.Contains(mb.Pointer)))
                    UnityEngine.Object.DestroyImmediate(mb);
        foreach (var j in body.GetComponentsInChildren<Joint>(true))
            if (j != null) UnityEngine.Object.DestroyImmediate(j);
        foreach (var rb in body.GetComponentsInChildren<Rigidbody>(true))
            if (rb != null) UnityEngine.Object.DestroyImmediate(rb);
        foreach (var c in body.GetComponentsInChildren<Collider>(true))
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
        foreach (var l in body.GetComponentsInChildren<Light>(true))
            if (l != null) l.enabled = false;
    }

    private void Keep()
    {
        foreach (var d in _body.GetComponentsInChildren<Decay>(true))
            if (d != null) UnityEngine.Object.DestroyImmediate(d);
        Camera main = Camera.main;
        // With no main camera the mask is all ones, so no renderer is moved.
        int mask = main != null ? main.cullingMask : -1;
        foreach (var r in _body.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            // What hangs from the hand is the held item's.
            if (_socket != null && r.transform.IsChildOf(_socket)) continue;
            // Anything under a look's own objects is that look's.
            if (PlayerLooks.Worn(r.transform)) continue;
            if (r.name.StartsWith(RigEffect, StringComparison.Ordinal)) { r.enabled = false; continue; }
            // A renderer on a layer the main camera does not draw moves to layer 0 so it shows.
            // With layer 12 outside the mask, 1 << 12 masks to 0 and the move happens.
            if ((mask & (1 << r.gameObject.layer)) == 0)
                r.gameObject.layer = 0;
            // Its bounds follow the animated pose rather than the rest pose, so it is not culled
            // when it is posed away from where it rests.
            if (r.TryCast<SkinnedMeshRenderer>() is { } sm) sm.updateWhenOffscreen = true;
        }
            // Always the most detailed level, whatever the distance.
            foreach (var l in _body.GetComponentsInChildren<LODGroup>(true))
                if (l != null) l.ForceLOD(0);
    }

    /// <summary>
    /// Puts the character's outfit on when the character or the outfit line changes, and the
    /// look line's look when that changes, trying a look that would not go on again once a
    /// second. A call that finds nothing changed does nothing, so it runs on every tap.
    /// </summary>
    internal void Dress(int character, string outfit, string look)
    {
        if (!Held) return;
        // New clothes go on under any look, so the old look is taken off first and tried again at
        // once.
        if (character != _character || outfit != _outfit)
        {
            TakeOff();
            _character = character;
            _outfit = outfit;
            PutOn(character, outfit);
            _lookNextMs = 0;
            Changed();
        }
        // A changed look line is read once; a line that will not read leaves nothing to wear until
        // the line changes.
        if (look != _lookLine)
        {
            TakeOff();
            _lookLine = look;
            _lookToWear = Read(look);
            _lookNextMs = 0;
        }
        // Nothing to do once a look is on, or when there is none to wear.
        if (_dress != null || _lookToWear == null) return;
        long now = Environment.TickCount64;
        if (now < _lookNextMs) return;
        // The next try is set before this one, so a look that will not go on is tried at most once
        // a second: at 5000 ms the next try comes no sooner than 6000.
        _lookNextMs = now + LookRetryMs;
        Wear(_lookToWear.Value);
    }

    /// <summary>
    /// The look out of the line: everything before its last space, then the base64 after it.
    /// Null when the line has no such split or the end is not base64.
    /// </summary>
    private static PlayerLook? Read(string line)
    {
        int split = line.LastIndexOf(' ');
        // -1 means there is no space, and 0 means the name before it would be empty; neither gives
        // a look.
        if (split <= 0) return null;
        try
        {
            // A line such as "name QUJD" gives the name "name" and the bytes decoded from "QUJD".
            return new PlayerLook(line.Substring(0, split), Convert.FromBase64String(line.Substring(split + 1)));
        }
        catch (FormatException) { return null; }
    }

    private void Wear(PlayerLook look)
    {
        _dress = PlayerLooks.Dress(look, _animator);
        if (_dress == null) return;
        // Items already in hand are dressed too.
        foreach (var e in _items.Values)
            if (e.Item1 != null && !e.Item1.WasCollected)
                DressItem(e.Item1.GetComponent<ItemEquippable>());
        Changed();
    }

    private void TakeOff()
    {
        if (_dress == null) return;
        try
        {
            _dress.Release();
        }
        catch (Exception e)
        {
            _note("a stand-in's look could not be taken off", e.Message);
        }
        _dress = null;
        Changed();
    }

    /// <summary>
    /// What the body wears, its visible meshes, the held weapon, its IK and its hands, as one
    /// line for a log.
    /// </summary>
    internal string Describe()
    {
        var sb = new System.Text.StringBuilder("outfit [").Append(_outfit ?? "-")
            .Append("] look ").Append(_dress != null ? "worn" :
                (_lookToWear != null ? "waiting" : "none"));
        int meshes = 0;
        float largest = 0;
        string largestName = "";
        foreach (var r in _body.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null || !r.enabled || r.forceRenderingOff) continue;
            meshes++;
            float size = r.bounds.size.magnitude;
            if (size > largest) { largest = size; largestName = r.name; }
        }
        sb.Append(" meshes ").Append(meshes).Append(" largest ").Append(largestName).Append(' ')
          .Append(largest.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(" m");
        if (_items.TryGetValue(_wanted, out (GameObject, Weapon, uint, Transform) it) && it.Item1 != null)
        {
            sb.Append(" weapon ").Append(it.Item1.transform.position);
            if (it.Item4 != null) sb.Append(" grip ").Append(it.Item4.position);
        }
        if (_sync != null)
        {
            Transform aimRef = _sync.m_aimIK.solver.transform;
            sb.Append(" aims along ").Append(aimRef != null ? aimRef.name : "-")
                .Append(" ik weights aim ").Append(Two(_sync.m_aimWeight))
                .Append(" look ").Append(Two(_sync.m_lookWeight))
                .Append(" left ").Append(Two(_sync.m_leftArmWeight))
                .Append(" left rotation ").Append(Two(_sync.m_leftArmIK.solver.IKRotationWeight))
                .Append(" solving ").Append(_sync.m_aimIK.enabled);
        }
        else sb.Append(" ik none");
        if (_human)
        {
            Transform rh = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            Transform lh = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
            if (rh != null) sb.Append(" right hand ").Append(rh.position);
            if (lh != null) sb.Append(" left hand ").Append(lh.position);
        }
        return sb.ToString();
    }

    private static string Two(float value)
        => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private void PutOn(int character, string outfit)
    {
        try
        {
            // The & 3 keeps the index from 0 to 3: character 5 takes the defaults of character 1.
            DefaultCharacterLayouts.Layout defaults = DefaultCharacterLayouts.GetDefaultVanityItems(character & 3);
            Undress();
            var rig = new RuntimeRigSwitch(_body);
            if (defaults.Face != null)
                rig.Equip(ClothesType.Face, defaults.Face, false);
            // The tap's own pieces replace the defaults; a zero, or an id the game does not know,
            // keeps the default for its slot.
            string[] ids = outfit.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < OutfitTypes.Length; i++)
            {
                // Only plain digits parse, with no sign or spaces. A missing entry is 0, so "12 0
                // x" keeps 12 in the first slot and the defaults in the other two.
                uint itemId = i < ids.Length && uint.TryParse(ids[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out uint parsed) ? parsed : 0;
                if (itemId == 0 || !VanityItemsTemplateDataBlock.HasBlock(itemId)) itemId = defaults.GetItemId(OutfitTypes[i]);
                // A default that is 0 or unknown leaves its slot empty.
                if (itemId != 0 && VanityItemsTemplateDataBlock.HasBlock(itemId))
                    rig.Equip(VanityItemsTemplateDataBlock.GetBlock(itemId), false);
            }
            // Scripts the clothes brought with them go, bar the held item's and the IK's.
            foreach (var mb in _body.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null
                    && (_socket == null || !mb.transform.IsChildOf(_socket)) // the held item's
                    && !_ik.Contains(mb.Pointer)) // the IK's
                    UnityEngine.Object.DestroyImmediate(mb);
            Keep();
        }
        catch (Exception e)
        {
            _note("a stand-in could not put on its outfit", e.Message);
        }
    }

    /// <summary>Takes the clothes off: a renderer whose object also carries the skeleton, the hand
    /// or the IK loses only the renderer, any other loses its whole object.</summary>
    private void Undress()
    {
        foreach (var r in _body.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            Transform mine = r.transform;
            // The held item stays.
            if (_socket != null && mine.IsChildOf(_socket)) continue;
            if (PlayerLooks.Worn(mine)) continue;
            // IsChildOf(mine) is true when the renderer's object is an ancestor of the skeleton,
            // the hand or the IK, and destroying that object would take them with it.
            if (_animator.transform.IsChildOf(mine) || (_socket != null && _socket.IsChildOf(mine)) || HoldsIK(mine))
                UnityEngine.Object.DestroyImmediate(r);
            else
                UnityEngine.Object.DestroyImmediate(r.gameObject);
        }
    }

    private bool HoldsIK(Transform place)
    {
        if (_sync != null && _sync.transform.IsChildOf(place)) return true;
        foreach (Component part in _ikParts)
            if (part.transform.IsChildOf(place)) return true;
        return false;
    }

    private void DressItem(ItemEquippable item)
    {
        if (_dress == null || item == null) return;
        try
        {
            _dress.Hold(item);
        }
        catch (Exception e)
        {
            _note("a stand-in's look could not dress its weapon", e.Message);
        }
    }

    internal Transform Hand => _socket;
    private bool _covered;
    internal bool Covered
    {
        get => _covered;
        set
        {
            if (value == _covered) return;
            _covered = value;
            foreach (var kv in _items)
                if (kv.Value.Item1 != null && !kv.Value.Item1.WasCollected)
                    kv.Value.Item1.SetActive(!value && kv.Key == _wanted);
            // Grip zeroes the IK weights while covered and points them again when uncovered.
            Grip();
            Changed();
        }
    }

    /// <summary>
    /// The gear line for a bare item id: such items are spawned outright rather than assembled
    /// as gear.
    /// </summary>
    private const string ItemLinePrefix = "item ";
    internal static string ItemLine(uint itemId) => ItemLinePrefix + itemId.ToString(
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Holds what a slot's gear line names: the item is made once per line and hung from the hand,
    /// and only the wanted slot's item shows. A changed line drops the item made for the old one.
    /// </summary>
    internal void Hold(int slot, string gearLine)
    {
        // Without a hand nothing can be held, so nothing is made.
        if (!Held || _socket == null) return;
        if (_lineOf.TryGetValue(slot, out string had) && had != gearLine)
        {
            if (_items.Remove(slot, out var gone) && gone.Item1 != null && !gone.Item1.WasCollected)
                UnityEngine.Object.Destroy(gone.Item1);
            // Forgetting the slot lets the new line's item be made.
            _asked.Remove(slot);
            _lineOf.Remove(slot);
            // The dropped item was the one gripped, so the IK lets go of it.
            if (slot == _wanted) Grip();
            Changed();
        }
        if (slot != _wanted)
        {
            _wanted = slot;
            foreach (var kv in _items)
                kv.Value.Item1.SetActive(!_covered && kv.Key == slot);
            Grip();
            Changed();
        }
        // One item per line: a slot already made or already asked is left alone. An empty line
        // still picks the slot, but holds nothing.
        if (_items.ContainsKey(slot) || _asked.Contains(slot) || gearLine.Length == 0) return;
        if (gearLine.StartsWith(ItemLinePrefix, StringComparison.Ordinal))
        {
            _asked.Add(slot);
            _lineOf[slot] = gearLine;
            SpawnItem(slot, gearLine);
            return;
        }
        var gear = new GearIDRange(gearLine);
        ForgeCore.GearAssetReading reading = ForgeCore.Gear.Prepare(gear);
        // Nothing is marked here, so the next tap asks again once the load is done.
        if (reading.Status == ForgeCore.GearAssetStatus.Loading) return; // waits for its own load
        // Marked before the assembly, so a slow build is not asked for twice. A failed slot stays
        // marked, and is only asked again when its line changes.
        _asked.Add(slot);
        _lineOf[slot] = gearLine;
        if (reading.Status == ForgeCore.GearAssetStatus.Error) { _note("a stand-in could not take its gear", reading.Detail); return; }
        // The build may finish after the body is gone or the line has changed; Made checks both.
        GearManager.AssembleGearAsync(gear, ItemMode.ThirdPerson, (Action<ItemEquippable>)(item => Made(slot, gearLine, item)));
    }

    /// <summary>
    /// An item spawned and held in the body's own socket, rather than gear the game is asked to
    /// assemble. The item must have a third-person look, or nothing is spawned.
    /// </summary>
    private void SpawnItem(int slot, string line)
    {
        uint itemId = uint.Parse(line.AsSpan(ItemLinePrefix.Length), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture);
        if (!ItemSpawnManager.ItemHasMode(itemId, ItemMode.ThirdPerson))
        {
            _note("an item in a player's hands has no third-person look", ItemLinePrefix + itemId);
            return;
        }
        ItemDataBlock block = ItemDataBlock.GetBlock(itemId);
        // Slot 0 when the game has no block for the id.
        var pItemData = new Player.pItemData { itemID_gearCRC = itemId, slot = block == null ? 0 : (Player.InventorySlot)(byte)block.inventorySlot };
        Item spawned = ItemSpawnManager.SpawnItem(itemId, ItemMode.ThirdPerson, _socket.position, _socket.rotation,
            true, pItemData, _socket);
        ItemEquippable item = spawned != null ? spawned.TryCast<ItemEquippable>() : null;
        if (item == null)
        {
            if (spawned != null) UnityEngine.Object.Destroy(spawned.gameObject);
            _note("an item in a player's hands could not be made", ItemLinePrefix + itemId);
            return;
        }
        Made(slot, line, item);
    }

    /// <summary>A finished item landing in the body's hand, unless the body is gone or the slot's
    /// line changed while it was being made.</summary>
    private void Made(int slot, string gearLine, ItemEquippable item)
    {
        try
        {
            if (item == null) return;
            if (!Held) { UnityEngine.Object.Destroy(item.gameObject); return; }
            // Dropped, or asked for again under another line, while it was being made.
            if (!_lineOf.TryGetValue(slot, out string still) || still != gearLine)
            {
                UnityEngine.Object.Destroy(item.gameObject);
                return;
            }
            GameObject o = item.gameObject;
            // The item's own scripts are turned off, bar its muzzle flash, which MuzzleFlash plays.
            foreach (var mb in o.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.TryCast<EX_SpriteMuzzleFlash>() == null) mb.enabled = false;
            item.TryCast<Weapon>()?.m_muzzleFlash?.Stop();
            foreach (var c in o.GetComponentsInChildren<Collider>(true))
                if (c != null) c.enabled = false;
            o.transform.SetParent(_socket, false);
            o.transform.localPosition = ForgeCore.Vec.Zero;
            o.transform.localRotation = Quaternion.identity;
            o.transform.localScale = Vector3.one;
            // Worked out once the item sits at the hand's own origin, so the offset is taken from
            // the hand.
            item.CalcRightHandGripOffset(_socket);
            o.SetActive(!_covered && slot == _wanted);
            // The object, its weapon or null, its game id or 0, and its left-hand grip or null.
            _items[slot] = (o, item.TryCast<Weapon>(), item.ItemDataBlock?.persistentID ?? 0,
                item.LeftHandGripTrans);
            if (slot == _wanted) Grip();
            DressItem(item);
            Changed();
        }
        catch (Exception e)
        {
            _note("a stand-in's weapon could not be put in its hands", e.Message);
        }
    }

    private readonly Dictionary<int, (GameObject, Weapon, uint, Transform)> _items = new();
    private int _wanted = -1;

    private Light _lamp;
    private Transform _lampAt;
    private bool _lampOn;
    private static readonly Color LampColour = new(1f, 0.963f, 0.731f, 1f);
    private const float LampRange = 11f;
    private const float LampAngle = 40f;
    private const float LampIntensity = 0.35f;
    private const float LampForward = 0.2f;

    /// <summary>
    /// The body's own lamp, when its player has theirs up: a spot light at the head, pointed along
    /// the pose's look. It is built on the first lamp that comes and kept; off is the light off.
    /// </summary>
    internal void Lamp(bool on)
    {
        if (!Held) return;
        if (_lamp == null)
        {
            if (!on) return;
            // The head is read again here, since the lamp hangs from it.
            _head = _animator.isHuman ? _animator.GetBoneTransform(HumanBodyBones.Head) : null;
            var lamp = new GameObject("StandInLamp");
            lamp.transform.SetParent(_body.transform, false);
            _lampAt = lamp.transform;
            _lamp = lamp.AddComponent<Light>();
            _lamp.type = LightType.Spot;
            _lamp.range = LampRange;
            _lamp.spotAngle = LampAngle;
            _lamp.intensity = LampIntensity;
            _lamp.color = LampColour;
            _lamp.shadows = LightShadows.None;
        }
        // An existing lamp is kept and only switched, so turning it on again builds nothing.
        _lamp.enabled = _lampOn = on;
    }

    /// <summary>Places the lamp, while it is on, a little ahead of the head along the look and
    /// points it along the look.</summary>
    private void PlaceLamp(Vector3 body)
    {
        float sq = ForgeCore.Vec.SqrLength(_look);
        // A look of near zero length has no direction to point along.
        if (_lampAt == null || !_lampOn || sq < 1e-6f) return;
        // Without a head bone, the head is taken as 1.6 m above the body's position.
        Vector3 head = _head != null ? _head.position : body + new Vector3(0, 1.6f, 0);
        // The look scaled to LampForward long: a look of (0, 0, 2) gives (0, 0, 0.2).
        Vector3 ahead = _look * (LampForward / Mathf.Sqrt(sq));
        Vector3 at = head + ahead;
        _lampAt.SetPositionAndRotation(at, Quaternion.LookRotation(_look));
    }

    /// <summary>
    /// Somebody's voice, coming from where their head is, in their character's voice.
    /// </summary>
    internal void Say(int slot, uint eventId)
    {
        if (!Held) return;
        Vector3 at = _head != null ? _head.position : _place.position + ForgeCore.Vec.Up * 1.6f;
        ForgeAudio.AudioKit.PostGameEvent(eventId, at,
            AK.SWITCHES.CHARACTER.GROUP, Characters[slot & 3]);
    }

    private static readonly int Forward = Animator.StringToHash("MoveBackwardForward");
    private static readonly int Right = Animator.StringToHash("MoveLeftRight");
    private static readonly int Crouch = Animator.StringToHash("Crouch");
    private static readonly int AimPitch = Animator.StringToHash("AimDownUp");
    private static readonly ClothesType[] OutfitTypes = { ClothesType.Body, ClothesType.Feet,
        ClothesType.Gloves, ClothesType.Headgear, ClothesType.Mask };
    private static readonly uint[] Characters =
    {
        AK.SWITCHES.CHARACTER.SWITCH.CH_01, AK.SWITCHES.CHARACTER.SWITCH.CH_02,
        AK.SWITCHES.CHARACTER.SWITCH.CH_03, AK.SWITCHES.CHARACTER.SWITCH.CH_04,
    };

    /// <summary>What a layer was last told to play, since when, and at what weight.</summary>
    private struct Layer
    {
        internal int State;
        internal long StartMs;
        internal float Weight;
        // How long the layer has been playing something else, and whether the state has been
        // asked of it once more: a second failure means the layer will not stay in the
        // state, and it is let be instead of being cross-faded every frame.
        internal float Wrong;
        internal bool Told;
        internal bool Retried, GaveUp;
    }

    /// <summary>
    /// What one layer of the body's own animator should play. Applied every frame: a new state,
    /// or a new start of it, is cross-faded in at its elapsed time, and a layer found playing
    /// something else is told once more before it is let be.
    /// </summary>
    internal void Play(int layer, int state, long startMs, long nowMs, float fadeSeconds,
        float weight, bool jumped, float seconds)
    {
        // Layers outside 0 to 15 are ignored. A hidden body tracks nothing, and every layer is
        // told again when it shows.
        if (!Held || !_visible || layer < 0 || layer >= Layers) return;
        // The weight moves toward the asked weight, and a jumped frame or a first telling takes it at once.
        ref Layer lay = ref _layers[layer];
        // At WeightRate 10 a 60 fps frame moves the weight by about 0.17, so going from 0 to 1
        // takes a tenth of a second.
        lay.Weight = jumped || !lay.Told ? weight : Mathf.MoveTowards(lay.Weight, weight, WeightRate * seconds);
        _animator.SetLayerWeight(layer, lay.Weight);
        // A start ahead of now counts as 0 s. With now 5000 and start 4250 the state is 0.75 s in.
        float elapsed = Mathf.Max(0, (nowMs - startMs) / 1000f);
        // Start times within RestartMs are the same playing, so small differences between taps do
        // not restart a state.
        if (!lay.Told || jumped || lay.State != state || Math.Abs(lay.StartMs - startMs) > RestartMs)
        {
        // There is no fade on a jump or a first telling, or once elapsed is past the fade, since
        // the fade would already be over.
        float fade = jumped || !lay.Told || elapsed > fadeSeconds ? 0f : fadeSeconds;
        // A fresh telling clears the wrongness, the retry and the giving up, and keeps the eased
        // weight.
        lay = new Layer { State = state, StartMs = startMs, Weight = lay.Weight, Told = true };
        _animator.CrossFadeInFixedTime(state, fade, layer, elapsed);
        // Tells Pose that a paused animator has new states to take.
        _moved = true;
        }
        else if (!lay.GaveUp && seconds > 0)
        {
            // Playing the state, or blending into it, is right; anything else adds up wrongness.
            if (_animator.GetCurrentAnimatorStateInfo(layer).shortNameHash == state ||
                (_animator.IsInTransition(layer) && _animator.GetNextAnimatorStateInfo(layer).shortNameHash == state))
                lay.Wrong = 0;
            else if ((lay.Wrong += seconds) >= WrongSeconds)
            {
                lay.Wrong = 0;
                if (lay.Retried) { lay.GaveUp = true; if (_gaveUpOn.Add((layer, state))) _note("a stand-in's layer does not stay in the state it is told", "layer " + layer + ", state " + state); }
                else { lay.Retried = true; _animator.CrossFadeInFixedTime(state, 0f, layer, elapsed); _moved = true; }
            }
        }
    }

    private readonly HashSet<int> _asked = new();
    private readonly Dictionary<int, string> _lineOf = new();
    /// <summary>The name of the item in the wanted slot, or empty.</summary>
    internal string HeldName => _items.TryGetValue(_wanted, out var h) && h.Item1 != null ? h.Item1.name : "";
    /// <summary>The game id of the item in the wanted slot, or 0.</summary>
    internal uint HeldId => _items.TryGetValue(_wanted, out var h) ? h.Item3 : 0;
    /// <summary>The slot the body's hands currently hold, or -1 for none.</summary>
    internal int HeldSlot => _wanted;

    /// <summary>
    /// Plays the held weapon's muzzle flash. Muzzle is where the flash is, or the body's place
    /// when the weapon has no muzzle; false when there is no flash to play.
    /// </summary>
    internal bool MuzzleFlash(out Vector3 muzzle)
    {
        muzzle = _body != null ? _place.position : ForgeCore.Vec.Zero;
        if (!_items.TryGetValue(_wanted, out var h) || h.Item2 == null || h.Item2.WasCollected
            || h.Item2.m_muzzleFlash == null)
            return false;
        try
        {
            h.Item2.m_muzzleFlash.Play();
            if (h.Item2.MuzzleAlign != null) muzzle = h.Item2.MuzzleAlign.position;
            return true;
        }
        catch (Exception e)
        {
            _note("a stand-in's muzzle flash could not play", e.Message);
            return false;
        }
    }

    private readonly Transform _place;
    private bool _moved;

    // The direction the pose last looked in.
    private Vector3 _look = Vector3.forward;

    /// <summary>Sets where the body is, which way it faces, and how it moves. The movement
    /// parameters ease toward the pose's, and a jumped frame takes them at once.</summary>
    internal void Pose(Vector3 position, Vector3 look, float forward, float right, float crouch,
        float aim, float rate, float seconds, bool jumped)
    {
        if (!Held || !_visible) return;
        _look = look;
        Vector3 flat = new(look.x, 0, look.z);
        // A look straight up or down has no flat direction, so the last yaw is kept.
        if (ForgeCore.Vec.SqrLength(flat) > 1e-6f)
            _yaw = Quaternion.LookRotation(flat);
        _place.SetPositionAndRotation(position, _yaw * _turn);
        // The directions move at the walking rate and the posture and aim at the crouching rate.
        _forward = jumped ? forward : Mathf.MoveTowards(_forward, forward, WalkRate * seconds);
        _right = jumped ? right : Mathf.MoveTowards(_right, right, WalkRate * seconds);
        _crouchValue = jumped ? crouch : Mathf.MoveTowards(_crouchValue, crouch, CrouchRate * seconds);
        _aim = jumped ? aim : Mathf.MoveTowards(_aim, aim, CrouchRate * seconds);
        _animator.SetFloat(Forward, _forward);
        _animator.SetFloat(Right, _right);
        _animator.SetFloat(Crouch, _crouchValue);
        _animator.SetFloat(AimPitch, _aim);
        _animator.speed = rate;
        // A paused animator still takes the states it was just told.
        if (rate == 0 && (_moved || jumped))
        {
            _animator.speed = 1;
            _animator.Update(0);
            _animator.speed = rate = 0;
        }
        _moved = false;
        // The IK aims after the parameters are set, and the lamp is placed last so it follows the
        // head.
        Aim(seconds);
        PlaceLamp(position);
    }

    /// <summary>
    /// Turns the body's own third-person IK toward a point ahead along the pose's look, from
    /// wherever the body's aim origin is now.
    /// </summary>
    private void Aim(float seconds)
    {
        if (_sync == null || ForgeCore.Vec.SqrLength(_look) < 1e-6f) return;
        try
        {
            // The point lies AimMetres along the look from the origin: a look of (0, 0, 2) aims 10
            // m straight ahead.
            Vector3 far = _sync.GetAimLookOrigin() + _look * (AimMetres / Mathf.Sqrt(ForgeCore.Vec.SqrLength(_look)));
            _sync.SetAimTarget(far);
            _sync.SetLookTarget(far);
            _sync.UpdateIK(seconds);
        }
        catch (Exception e)
        {
            _note("a stand-in's third-person IK failed; it stays as animated", e.Message);
            // After a failure _sync is null, so neither Aim nor Grip touches the IK again.
            StopIK();
        }
    }

    /// <summary>Points the IK at the held item and puts the left hand on its grip. With nothing
    /// held, or the item covered, every IK weight is zero.</summary>
    private void Grip()
    {
        if (_sync == null) return;
        try
        {
            // An item that is gone counts as nothing held.
            if (_covered || !_items.TryGetValue(_wanted, out var h) || h.Item1 == null || h.Item1.WasCollected)
            {
                _sync.ZeroAllTargetWeights();
                return;
            }
            // The left arm follows the item's grip only when it has one.
            _sync.SetAimRef(h.Item1.transform);
            _sync.SetLeftArmTarget(h.Item4);
            _sync.SetAllWeights(1f, 1f, h.Item4 != null ? 1f : 0f);
        }
        catch (Exception e)
        {
            _note("a stand-in's third-person IK failed; it stays as animated", e.Message);
            StopIK();
        }
    }

    /// <summary>Turns the game's IK off for this stand-in for good; the body stays as
    /// animated.</summary>
    private void StopIK()
    {
        _sync = null;
        foreach (Component part in _ikParts)
            if (part != null && !part.WasCollected && part.TryCast<Behaviour>() is { } b) b.enabled = false;
    }

    /// <summary>
    /// Takes off the look and destroys the body.
    /// </summary>
    public void Dispose()
    {
        // The look is taken off before the body it was put on is destroyed.
        TakeOff();
        if (Held) UnityEngine.Object.Destroy(_body);
    }
}
