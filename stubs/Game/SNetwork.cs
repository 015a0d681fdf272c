// Stand-in for the game's SNetwork namespace (host program, not rebuilt here): the lobby, its players and slots,
// as plain objects. The host example fills SNet.LobbyPlayers / SNet.Slots and sets SNet.LocalPlayer.
using Player;

namespace SNetwork
{
    // The network side of something spawned; despawning removes it for everyone.
    public interface IReplicator
    {
        bool WasCollected { get; }
        void Despawn();
    }

    public class SNet_Player : Il2CppSystem.Object
    {
        private int _slot = -1;

        public string NickName { get; set; } = "";
        public ulong Lookup { get; set; }
        public bool IsLocal { get; set; }
        public bool IsBot { get; set; }
        public bool IsInSessionHub { get; set; }
        public PlayerAgent PlayerAgent { get; set; }

        public SNet_Player() { }

        public SNet_Player(string name, ulong lookup, bool local, bool bot = false)
        {
            NickName = name;
            Lookup = lookup;
            IsLocal = local;
            IsBot = bot;
        }

        public int PlayerSlotIndex() => _slot;
        public void SetSlot(int slot) => _slot = slot;
    }

    // The four player slots of the session.
    public class SNet_Slots
    {
        private readonly SNet_Player[] _players = new SNet_Player[4];

        public SNet_Player GetPlayerInSlot(int slot) => slot >= 0 && slot < _players.Length ? _players[slot] : null;

        public void SetPlayerInSlot(int slot, SNet_Player player)
        {
            if (slot < 0 || slot >= _players.Length) return;
            _players[slot]?.SetSlot(-1);
            _players[slot] = player;
            player?.SetSlot(slot);
        }
    }

    public class SNet_SessionHub
    {
        public int Left { get; private set; }

        public void LeaveHub(bool sendLeaveMessage)
        {
            Left++;
            SNet.IsInLobby = false;
            if (SNet.LocalPlayer != null) SNet.LocalPlayer.IsInSessionHub = false;
        }
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer { get; set; }
        public static bool IsInLobby { get; set; }
        public static bool IsInDropin { get; set; }
        public static bool IsMaster { get; set; } = true;
        public static Il2CppSystem.Collections.Generic.List<SNet_Player> LobbyPlayers { get; set; } = new();
        public static SNet_Slots Slots { get; set; } = new();
        public static SNet_SessionHub SessionHub { get; set; } = new();

        // Puts a player in the lobby and in a slot (the host example's way to add a player).
        public static void Join(SNet_Player player, int slot)
        {
            if (!LobbyPlayers.Contains(player)) LobbyPlayers.Add(player);
            Slots.SetPlayerInSlot(slot, player);
            if (player.IsLocal) LocalPlayer = player;
        }

        public static void Leave(SNet_Player player)
        {
            LobbyPlayers.Remove(player);
            var slot = player.PlayerSlotIndex();
            if (slot >= 0) Slots.SetPlayerInSlot(slot, null);
        }
    }

    public static class SNetStructs
    {
        // A network reference to a lobby player.
        public struct pPlayer
        {
            private SNet_Player _player;

            public void SetPlayer(SNet_Player player) => _player = player;

            public bool TryGetPlayer(out SNet_Player player)
            {
                player = _player;
                return player != null;
            }
        }
    }
}
