// Stand-in for the game's sound bank ids (the AK namespace the game generates; host program, not rebuilt here):
// each event and switch is the 32-bit FNV-1 hash of its lower-case name, the way the sound engine names ids.
// EVENTS holds the sound events the plug-in posts by name.
namespace AK
{
    internal static class Fnv
    {
        /// <summary>
        /// Each id is hashed from its name when the class is first used, whereas the sound engine's
        /// generated class stores the ids as numeric literals. The (byte)c cast keeps only the low
        /// eight bits of each character, so a computed id can match the engine's only when the name
        /// is plain ASCII, as every name below is.
        /// </summary>
        public static uint Id(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name.ToLowerInvariant())
            {
                hash *= 16777619;
                hash ^= (byte)c;
            }
            return hash;
        }
    }

    public static class EVENTS
    {
        public static readonly uint BIOSCAN_ENTER = Fnv.Id(nameof(BIOSCAN_ENTER));
        public static readonly uint BIOSCAN_EXIT = Fnv.Id(nameof(BIOSCAN_EXIT));
        public static readonly uint BIOSCAN_PROGRESS_COUNTER_COMPLETE = Fnv.Id(nameof(BIOSCAN_PROGRESS_COUNTER_COMPLETE));
        public static readonly uint BIRTHERDEATHSCREAM = Fnv.Id(nameof(BIRTHERDEATHSCREAM));
        public static readonly uint BIRTHER_BOSS_DEATHSCREAM = Fnv.Id(nameof(BIRTHER_BOSS_DEATHSCREAM));
        public static readonly uint BIRTHER_BOSS_HURT_SMALL = Fnv.Id(nameof(BIRTHER_BOSS_HURT_SMALL));
        public static readonly uint BIRTHER_HURT_SMALL = Fnv.Id(nameof(BIRTHER_HURT_SMALL));
        public static readonly uint BULLETHITCONCRETESYNC = Fnv.Id(nameof(BULLETHITCONCRETESYNC));
        public static readonly uint BULLETHITENEMYSYNC = Fnv.Id(nameof(BULLETHITENEMYSYNC));
        // The host example's main weapon fires with this (its WeaponAudioDataBlock names it).
        public static readonly uint CARBINE_FIRE_AUTO = Fnv.Id(nameof(CARBINE_FIRE_AUTO));
        public static readonly uint ENEMYDETECTIONSCREAM = Fnv.Id(nameof(ENEMYDETECTIONSCREAM));
        public static readonly uint ENEMYVOICEDEATH = Fnv.Id(nameof(ENEMYVOICEDEATH));
        public static readonly uint ENEMYVOICEHURT = Fnv.Id(nameof(ENEMYVOICEHURT));
        public static readonly uint FLYER_BIG_DIE = Fnv.Id(nameof(FLYER_BIG_DIE));
        public static readonly uint FLYER_BIG_HURT_SMALL = Fnv.Id(nameof(FLYER_BIG_HURT_SMALL));
        public static readonly uint FLYER_BIG_SCREAM = Fnv.Id(nameof(FLYER_BIG_SCREAM));
        public static readonly uint FLYER_DIE = Fnv.Id(nameof(FLYER_DIE));
        public static readonly uint FLYER_HURT_SMALL = Fnv.Id(nameof(FLYER_HURT_SMALL));
        public static readonly uint FLYER_SCREAM = Fnv.Id(nameof(FLYER_SCREAM));
        public static readonly uint GAME_MENU_CONFIRM = Fnv.Id(nameof(GAME_MENU_CONFIRM));
        public static readonly uint GAME_MENU_HOVER = Fnv.Id(nameof(GAME_MENU_HOVER));
        public static readonly uint GLUEGUNFIRE1SHOT = Fnv.Id(nameof(GLUEGUNFIRE1SHOT));
        public static readonly uint GLUEGUN_BURST_05 = Fnv.Id(nameof(GLUEGUN_BURST_05));
        public static readonly uint GLUEGUN_BURST_06 = Fnv.Id(nameof(GLUEGUN_BURST_06));
        public static readonly uint GLUEGUN_BURST_07 = Fnv.Id(nameof(GLUEGUN_BURST_07));
        public static readonly uint GLUEGUN_BURST_08 = Fnv.Id(nameof(GLUEGUN_BURST_08));
        public static readonly uint GLUEGUN_BURST_09 = Fnv.Id(nameof(GLUEGUN_BURST_09));
        public static readonly uint GLUEGUN_BURST_10 = Fnv.Id(nameof(GLUEGUN_BURST_10));
        public static readonly uint GLUEGUN_BURST_11 = Fnv.Id(nameof(GLUEGUN_BURST_11));
        public static readonly uint GLUEGUN_BURST_12 = Fnv.Id(nameof(GLUEGUN_BURST_12));
        public static readonly uint GLUE_MINE_EXPLODE = Fnv.Id(nameof(GLUE_MINE_EXPLODE));
        public static readonly uint IMMORTALHURT = Fnv.Id(nameof(IMMORTALHURT));
        public static readonly uint MELEE_SHOVE = Fnv.Id(nameof(MELEE_SHOVE));
        public static readonly uint MELEE_SWISH_HEAVY = Fnv.Id(nameof(MELEE_SWISH_HEAVY));
        public static readonly uint MELEE_SWISH_REGULAR = Fnv.Id(nameof(MELEE_SWISH_REGULAR));
        public static readonly uint PING_PLACED_GENERIC = Fnv.Id(nameof(PING_PLACED_GENERIC));
        public static readonly uint PLAYERHURTGENERIC = Fnv.Id(nameof(PLAYERHURTGENERIC));
        public static readonly uint PLAYER_DOWNED_1ST_PERSON = Fnv.Id(nameof(PLAYER_DOWNED_1ST_PERSON));
        public static readonly uint PLAY_WAVE_DISTANT_ROAR = Fnv.Id(nameof(PLAY_WAVE_DISTANT_ROAR));
        public static readonly uint POUNCER_DIE = Fnv.Id(nameof(POUNCER_DIE));
        public static readonly uint POUNCER_HURT_SML = Fnv.Id(nameof(POUNCER_HURT_SML));
        public static readonly uint REACTOR_SHUTDOWN = Fnv.Id(nameof(REACTOR_SHUTDOWN));
        public static readonly uint REACTOR_STARTUP = Fnv.Id(nameof(REACTOR_STARTUP));
        public static readonly uint REVIVEEND = Fnv.Id(nameof(REVIVEEND));
        public static readonly uint SCOUT_DEATH_SCREAM = Fnv.Id(nameof(SCOUT_DEATH_SCREAM));
        public static readonly uint SCOUT_DETECT_SCREAM = Fnv.Id(nameof(SCOUT_DETECT_SCREAM));
        public static readonly uint SCOUT_FEELERS_IN = Fnv.Id(nameof(SCOUT_FEELERS_IN));
        public static readonly uint SCOUT_FEELERS_OUT = Fnv.Id(nameof(SCOUT_FEELERS_OUT));
        public static readonly uint SENTRYGUN_DEPLOY = Fnv.Id(nameof(SENTRYGUN_DEPLOY));
        public static readonly uint SHADOW_VOICE_HURT_SMALL = Fnv.Id(nameof(SHADOW_VOICE_HURT_SMALL));
        public static readonly uint SHADOW_VOICE_SCREAM_SMALL = Fnv.Id(nameof(SHADOW_VOICE_SCREAM_SMALL));
        public static readonly uint SHOOTERDEATHSCREAM = Fnv.Id(nameof(SHOOTERDEATHSCREAM));
        public static readonly uint SHOOTERFIREMEDIUMPROJECTILE = Fnv.Id(nameof(SHOOTERFIREMEDIUMPROJECTILE));
        public static readonly uint SHOOTERHURT = Fnv.Id(nameof(SHOOTERHURT));
        public static readonly uint SHOOTER_COMBAT_SCREAM = Fnv.Id(nameof(SHOOTER_COMBAT_SCREAM));
        public static readonly uint SNATCHERTENTACLESHOOT = Fnv.Id(nameof(SNATCHERTENTACLESHOOT));
        public static readonly uint STICKYMINETRIGGER = Fnv.Id(nameof(STICKYMINETRIGGER));
        public static readonly uint STRIKERDETECTSCREAM = Fnv.Id(nameof(STRIKERDETECTSCREAM));
        public static readonly uint STRIKER_BIG_CHARGE_TENTACLE = Fnv.Id(nameof(STRIKER_BIG_CHARGE_TENTACLE));
        public static readonly uint STRIKER_BIG_DIE = Fnv.Id(nameof(STRIKER_BIG_DIE));
        public static readonly uint STRIKER_BIG_HURT_SHORT = Fnv.Id(nameof(STRIKER_BIG_HURT_SHORT));
        public static readonly uint STRIKER_BIG_TENTACLE_RETRACT = Fnv.Id(nameof(STRIKER_BIG_TENTACLE_RETRACT));
        public static readonly uint STRIKER_CHILD_DIE = Fnv.Id(nameof(STRIKER_CHILD_DIE));
        public static readonly uint STRIKER_CHILD_HURT_SHORT = Fnv.Id(nameof(STRIKER_CHILD_HURT_SHORT));
        public static readonly uint STRIKER_DIE = Fnv.Id(nameof(STRIKER_DIE));
        public static readonly uint STRIKER_HURT_SHORT = Fnv.Id(nameof(STRIKER_HURT_SHORT));
        public static readonly uint TANK_DIE = Fnv.Id(nameof(TANK_DIE));
        public static readonly uint TANK_HURT_SHORT = Fnv.Id(nameof(TANK_HURT_SHORT));
        public static readonly uint TERMINAL_INPUT_3RD_PERSON = Fnv.Id(nameof(TERMINAL_INPUT_3RD_PERSON));
    }

    public static class SWITCHES
    {
        public static class CHARACTER
        {
            public static readonly uint GROUP = Fnv.Id(nameof(CHARACTER));

            public static class SWITCH
            {
                public static readonly uint CH_01 = Fnv.Id(nameof(CH_01));
                public static readonly uint CH_02 = Fnv.Id(nameof(CH_02));
                public static readonly uint CH_03 = Fnv.Id(nameof(CH_03));
                public static readonly uint CH_04 = Fnv.Id(nameof(CH_04));
            }
        }
    }
}
