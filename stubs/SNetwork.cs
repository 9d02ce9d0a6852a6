// Stand-in for the game's network layer (SNetwork): the game's lobby and its players, as the host sets them.
using System.Collections.Generic;

namespace SNetwork {
    public static class SNet {
        public static SNet_Player LocalPlayer { get; set; }
        public static bool IsInLobby { get; set; }
        public static SNet_Lobby Lobby { get; set; }
        public static List<SNet_Player> LobbyPlayers { get; set; } = new();
    }
    public sealed class SNet_Lobby { public SNet_LobbyIdentifier Identifier { get; set; } }
    public sealed class SNet_LobbyIdentifier { public ulong ID { get; set; } }
    public sealed class SNet_Player {
        public bool IsBot { get; set; }
        public ulong Lookup { get; set; }
        public string NickName { get; set; }
        public int Slot { get; set; } = -1;
        public bool IsLocal => this == SNet.LocalPlayer;
        public int PlayerSlotIndex() => Slot;
    }
}
