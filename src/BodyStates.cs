using ForgeCore;

namespace ForgeReplay;

// The Animator state numbers the recorder writes and the playback plays, each
// paired with the state's name so either can be looked up from the other.
internal static class BodyStates
{
    // Animator layer numbers.
    internal const int FullBody = 1, AimOffset = 4, UpperBody = 5, Additive = 6, LeftHand = 7, RightHand = 8, Layers = 9;

    // The value Aim gives a family that has aim clips of its own.
    internal const int FullWeight = 10;

    // The layers that get recorded.
    internal static readonly int[] Recorded = { FullBody, AimOffset, UpperBody, Additive, LeftHand, RightHand };

    // How long a transition between states eases, in milliseconds.
    internal const int FadeMs = 100;

    // State names by number, and numbers by name.
    static readonly Dictionary<int, string> Names = new();
    /// <summary>
    /// These map names to numbers. Together with Names, every row can be looked up either way.
    /// </summary>
    static readonly Dictionary<string, int> Hashes = new();

    // The states seen in play.
    static readonly (int Number, string Name)[] Seen =
    {
        (-1822188247, "AmmoPack_idle"), (-920457963, "ClimbLadder"),
        (-1503198266, "ClimbLadderEnterBottom"), (-789000283, "ClimbLadderExitBottom"),
        (-352530914, "ClimbLadderExitTop"), (-1674048173, "ConsumablePack_Give"),
        (803981446, "ConsumablePack_Take"), (1035492301, "Consumable_Throw"),
        (1115759447, "Consumable_Throw_Charge"), (993993995, "Consumable_Throw_Charge_Idle"),
        (1293411866, "Dead"), (83611764, "Dead_idle"), (1901610868, "DefaultGrip"),
        (483441810, "Default_Movement"), (-1013317996, "DefoggerBig"),
        (-654811613, "Delivery_Bio_Tracker_1"), (700449694, "Delivery_Mine_Deployer_Direct_1"),
        (1594429564, "DisinfectionPack_idle"), (1032512850, "ElevatorHangIdle"),
        (1691821118, "EquipGeneric"), (819898422, "EquipKnife"), (-438472853, "EquipPrimary"),
        (1834056835, "EquipSecondary"), (-145735571, "EquipSledgehammer"),
        (352370365, "EquipSpear"), (-620049206, "EquipTool"), (1330988760, "FogRepeller"),
        (1741028529, "Fogrepeller_Throw"), (-928877594, "Fogrepeller_Throw_Charge"),
        (653427573, "Fogrepeller_Throw_Charge_Idle"), (-218021073, "Front_AutoShotgun_3_idle"),
        (-741382112, "Front_AutoShotgun_3_reload"), (1848035194, "Front_Machinegun_2_Animation_idle"),
        (-19522769, "Front_Machinegun_2_Animation_reload"), (534356912, "Front_Precision_2"),
        (1760124887, "Front_Precision_2_reload"), (397869626, "Front_Precision_3_Player_Idle"),
        (-442426492, "Front_Precision_3_Player_Reload"), (-1916873227, "Front_Revolver_2_Idle"),
        (-1317794437, "Front_Revolver_2_Reload"), (703862305, "Front_Rifle_1"),
        (-1325578341, "Front_Rifle_2"), (164621234, "Front_Rifle_2_reload"),
        (-1282331115, "Front_Rifle_3_idle"), (736282458, "Front_Rifle_3_reload_animation"),
        (-939384965, "Front_Shotgun_3"), (-1906472768, "Front_Shotgun_3_reload"),
        (1558948067, "Generator_Cell"), (1159820392, "GlueGrenade"),
        (-1213043458, "Knife_Charge_Left_Idle"), (1919317008, "Knife_Charge_Left_Release"),
        (-1463093082, "Knife_Charge_Left_Start"), (-2010534627, "Knife_Charge_Left_Start_Crouch"),
        (-1986326628, "Knife_Idle"), (-1761847882, "Knife_Idle_crouch"), (-564965284, "Knife_JumpLand"),
        (-1667255307, "Knife_JumpMidAir"), (1977237811, "Knife_JumpStart"), (-736558964, "Knife_Movement"),
        (-1322186900, "Knife_Stand_Shove"), (-1298775011, "Knife_SwingLeft"),
        (1436456992, "LockMelter"), (2038832366, "MediPack_idle"), (-1072057000, "Melee_JumpLand"),
        (680754764, "Melee_JumpMidAir"), (1923731407, "Melee_JumpStart"), (-900471416, "Melee_Movement"),
        (-1444512546, "Pickup_High"), (425517724, "Pickup_Low"), (-897945869, "Pickup_Mid"),
        (1342985417, "PistolAimOffset"), (-1670623806, "Pistol_JumpLand"), (1647296621, "Pistol_JumpStart"),
        (-1775887086, "Pistol_Movement"), (638613553, "Pistol_TurnL"), (-601930414, "Pistol_TurnR"),
        (726268102, "Player_Reviving_End_Crouch_A"), (1252081396, "Player_Reviving_Loop_Crouch_A"),
        (1717050679, "Player_Reviving_Start_Crouch_A"), (747021347, "Point_Forward"),
        (-323374038, "Revive"), (1044074034, "Rifle1_Reload"), (933186518, "RifleAimOffset"),
        (-67153187, "Rifle_JumpLand"), (1342791295, "Rifle_JumpMidAir"), (-280994169, "Rifle_JumpStart"),
        (-239795699, "Rifle_Movement"), (562291691, "Rifle_Recoil"), (-1461739520, "Rifle_TurnL"),
        (1389403491, "Rifle_TurnR"), (1685361460, "SMG_Front_3_Idle"), (-64297445, "SMG_Front_3_Reload"),
        (2037490572, "SMG_Front_4_Idle"), (-152047870, "SMG_Front_4_Reload"),
        (-881856248, "Short_Shotgun_2_Player_Idle"), (744829067, "Short_Shotgun_2_Player_Reload"),
        (-1346223135, "Shotgun_front_2_idle"), (-1479046558, "Shotgun_front_2_reloadPump"),
        (902343739, "SledgeHammer_fp_arms"), (-716001131, "Sledgehammer_Charge_Left_Idle"),
        (-1151125288, "Sledgehammer_Charge_Left_Release"), (1925750954, "Sledgehammer_Charge_Left_Start"),
        (1494636819, "Sledgehammer_Crouch_Shove"), (591244724, "Sledgehammer_Idle"),
        (-473234945, "Sledgehammer_Idle_crouch"), (-1006218459, "Sledgehammer_Stand_Shove"),
        (760775911, "Sledgehammer_SwingLeft"), (1772682815, "Spear_Charge_Left_Idle"),
        (1545509211, "Spear_Charge_Left_Release"), (995717778, "Spear_Charge_Left_Release_Crouch"),
        (1148653586, "Spear_Charge_Left_Start"), (-755339932, "Spear_Charge_Left_Start_Crouch"),
        (1429950081, "Spear_Idle"), (1213524166, "Spear_Idle_crouch"), (739908351, "Spear_JumpLand"),
        (989329963, "Spear_JumpStart"), (642796079, "Spear_Movement"), (-38011131, "Spear_SwingLeft"),
        (-593336433, "Spear_SwingLeft_crouch"), (1662624979, "Stock_Pistol_1"),
        (122605288, "Stock_Pistol_1_reload"), (-1959085039, "Stock_Precision_2"),
        (-634392596, "TerminalConsole_Idle"), (611019729, "Tool_Grip_2"), (85000065, "Tools_Grip_1"),
        (2022056779, "Turret_Base_1"), (1757887940, "empty"), (1592261978, "fps_hands_idle"),
        (-2073717886, "fps_shoulder_pose"), (564600263, "hackingtool_idle"),
    };

    // States the game has that no recording has reached yet.
    static readonly (int Number, string Name)[] NotSeen =
    {
        (937380992, "Consumable_Mine_Use"), (379251778, "Default_JumpLand"), (-1979073724, "Default_JumpMidAir"),
        (-1893878292, "Default_JumpStart"), (274414215, "Pistol_JumpMidAir"), (-1883503080, "Spear_JumpMidAir"),
    };

    static BodyStates()
    {
        // Seen loads first, then NotSeen, so a number or name in both keeps the NotSeen row. A
        // repeated name keeps the number from its last row.
        foreach (var group in new[] { Seen, NotSeen })
            foreach ((int number, string name) in group)
            {
                Names[number] = name;
                Hashes[name] = number;
            }
    }

    /// <summary>
    /// Rows lists Seen, then NotSeen, in table order with any repeats included.
    /// </summary>
    internal static IEnumerable<(int Number, string Name)> Rows =>
        Seen.Concat(NotSeen).Select(r => (r.Number, r.Name));

    /// <summary>
    /// An unknown number gives null rather than throwing.
    /// </summary>
    internal static string? Name(int hash) => Names.TryGetValue(hash, out string? name) ? name : null;

    /// <summary>
    /// This throws KeyNotFoundException for a name in neither table, so every name built below must
    /// exist. "Default_JumpStart", "Pistol_JumpMidAir", "Spear_JumpMidAir" and
    /// "Consumable_Mine_Use" exist only in NotSeen. Without that table, FullBodyState and
    /// InteractState throw.
    /// </summary>
    static int Of(string name) => Hashes[name];

    // The family an unknown one falls back to.
    internal const int RifleFamily = 0;

    // The prefixes of each family's movement and jump states, by family number.
    static readonly string[] Families = { "Rifle", "Pistol", "Melee", "Default", "Knife", "Spear" };

    /// <summary>
    /// The unsigned cast folds negative and too-large family numbers into one check. For example,
    /// -1 becomes 4,294,967,295 and falls back to "Rifle".
    /// </summary>
    static string Family(int family) => Families[(uint)family < (uint)Families.Length ? family : RifleFamily];

    /// <summary>
    /// Locomotion 3 and 5 start and land a jump. Locomotion 4 is airborne and stays on JumpStart
    /// while jumped is set. 7, 8, 9 and 15 use fixed states, and any other code, negatives
    /// included, gets the family's Movement state. Family 1 at 5 gives "Pistol_JumpLand", and
    /// family 2 at 4 without jumped gives "Melee_JumpMidAir".
    /// </summary>
    internal static int FullBodyState(int family, int locomotion, bool jumped = false) => locomotion switch
    {
        3 => Of(Family(family) + "_JumpStart"),
        4 => Of(Family(family) + (jumped ? "_JumpStart" : "_JumpMidAir")),
        5 => Of(Family(family) + "_JumpLand"),
        7 => Of("Dead"),
        8 => Of("ClimbLadder"),
        9 => Of("TerminalConsole_Idle"),
        15 => Of("ElevatorHangIdle"),
        _ => Of(Family(family) + "_Movement"),
    };

    // The aim-offset state of a family. Families without aim clips of their own get
    // the rifle's with nothing behind it.
    internal static (int State, int Layer) Aim(int family) => family switch
    {
        RifleFamily => (Of("RifleAimOffset"), FullWeight),
        1 => (Of("PistolAimOffset"), FullWeight),
        _ => (Of("RifleAimOffset"), 0),
    };

    internal const int DeadMs = 2500, ReviveMs = 2300;
    internal const int EquipGunMs = 950, EquipMeleeMs = 720;

    /// <summary>
    /// Each of these goes through the name table on every read, and every name used here is in
    /// Seen.
    /// </summary>
    internal static int Dead => Of("Dead");
    internal static int DeadIdle => Of("Dead_idle");
    internal static int Revive => Of("Revive");
    internal static int UpperRest => Of("Spear_Idle");
    internal static int Empty => Of("empty");
    internal static int Recoil => Of("Rifle_Recoil");

    // One key per slot and layer.
    internal static ulong Key(int slot, int layer) => (ulong)(slot * 16 + layer);

    // The equip state of a wielded slot. Slot 10 has none, and a slot with no state
    // of its own gets the generic one.
    internal static int EquipState(int slot) => slot switch
    {
        1 => Of("EquipPrimary"),
        2 => Of("EquipSecondary"),
        3 => Of("EquipTool"),
        10 => 0,
        _ => Of("EquipGeneric"),
    };

    // A melee weapon's state prefix, from the name of its idle state.
    internal static string MeleePrefix(string idleName) =>
        idleName.EndsWith("_Idle", StringComparison.Ordinal) ? idleName[..^"_Idle".Length] : idleName;

    // The equip state of a melee weapon, by the name of its idle state.
    internal static string MeleeEquip(string idleName) => "Equip" + MeleePrefix(idleName);

    // The shove state of a melee weapon, standing or crouched.
    internal static string MeleeShove(string idleName, bool crouched) =>
        MeleePrefix(idleName) + (crouched ? "_Crouch_Shove" : "_Stand_Shove");

    // The state an interaction type plays.
    internal static int InteractState(int type) => type switch
    {
        0 => Of("Consumable_Mine_Use"),
        1 => Of("Pickup_Low"),
        2 => Of("Pickup_Mid"),
        3 => Of("Pickup_High"),
        4 => Of("Point_Forward"),
        5 => Of("ConsumablePack_Give"),
        6 => Of("ConsumablePack_Take"),
        _ => 0,
    };

    // How long an interaction type plays, in milliseconds.
    internal static int InteractMs(int type) => type switch
    {
        1 => 1200,
        2 or 3 => 750,
        4 => 1650,
        _ => 1500,
    };

    internal const int ReleaseMs = 600, ShoveMs = 600, RecoilMs = 320;
    internal const int SwingMs = 650;

    internal const int ThrowMs = 520;

    // The state a throw status plays: charging, then releasing.
    internal static int ThrowState(int status) => status switch
    {
        1 => Of("Consumable_Throw_Charge"),
        2 => Of("Consumable_Throw"),
        _ => 0,
    };
}
