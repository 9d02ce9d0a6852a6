// Stand-in for Steam (Steamworks): one in-memory lobby with its members, their persona names, the
// local user and each member's key/value data. The host may write another member's data, as that
// member's own copy of the plugin would.
using System.Collections.Generic;

namespace Steamworks {
    public record struct CSteamID(ulong m_SteamID);
    public static class SteamLobby {
        public static CSteamID Id, LocalUser;
        public static readonly List<CSteamID> Members = new();
        public static readonly Dictionary<CSteamID, string> Names = new();
        /// <summary>How many member data values were written, by anyone.</summary>
        public static int Writes { get; private set; }
        private static readonly Dictionary<(CSteamID, string), string> data = new();
        public static void Write(CSteamID member, string key, string value) { data[(member, key)] = value; Writes++; }
        public static string Read(CSteamID member, string key) => data.TryGetValue((member, key), out var value) ? value : "";
        public static void Clear() { Id = LocalUser = default; Members.Clear(); Names.Clear(); data.Clear(); Writes = 0; }
    }
    public static class SteamMatchmaking {
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value) { if (lobby == SteamLobby.Id) SteamLobby.Write(SteamLobby.LocalUser, key, value); }
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key) => lobby == SteamLobby.Id ? SteamLobby.Read(member, key) : "";
        public static int GetNumLobbyMembers(CSteamID lobby) => lobby == SteamLobby.Id ? SteamLobby.Members.Count : 0;
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) => lobby == SteamLobby.Id && index < SteamLobby.Members.Count ? SteamLobby.Members[index] : default;
    }
    public static class SteamUser { public static CSteamID GetSteamID() => SteamLobby.LocalUser; }
    public static class SteamFriends {
        public static string GetFriendPersonaName(CSteamID friend) => SteamLobby.Names.TryGetValue(friend, out var name) ? name : "";
    }
}
