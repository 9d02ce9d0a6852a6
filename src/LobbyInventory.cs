/*
 * Builds, on each call to Sample, the player columns that the table compares. The local column is
 * the chainloader's loaded plugins sorted by GUID, and each other column is a lobby member's list
 * read back from Steam lobby member data. The local list is encoded by InventoryWire into a head
 * value and parts, which are published under the "hc.tmv.v1" key and the part keys, and Steam is
 * only rewritten when the stored values differ. Decoded peer lists are cached per Steam ID against
 * their head value. All lobby-bound state follows one lobby ID, and Reset clears it when the lobby
 * changes, is left or the local player is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using SNetwork;
using Steamworks;

namespace TeamModVersions {
    internal sealed class LobbyInventory {
        /// <summary>
        /// Keyed by Steam ID; the head string is kept next to the decoded list so a peer is decoded
        /// again only when that string changes.
        /// </summary>
        private readonly Dictionary<ulong, (string Encoded, ModEntry[] Mods)> peers =
            new Dictionary<ulong, (string, ModEntry[])>();
        private ulong lobbyId;
        private ModEntry[] local;
        /// <summary>
        /// Null when encoding threw InvalidDataException; publishing then writes "-" instead, and
        /// Sample sets a Notice.
        /// </summary>
        private (string Encoded, string[] Parts)? outgoing;
        /// <summary>
        /// Realtime seconds before the next publish check; zero makes the next Sample publish at
        /// once.
        /// </summary>
        private float nextPublish;
        internal bool RosterConfirmed { get; private set; }
        internal string Notice { get; private set; }

        /// <summary>
        /// Leaves local and outgoing untouched, so the encoded list survives a lobby change, and
        /// zeroes nextPublish so the new lobby gets it right away.
        /// </summary>
        internal void Reset() {
            lobbyId = 0;
            peers.Clear();
            nextPublish = 0;
            RosterConfirmed = false;
        }

        /// <summary>
        /// Writes only if still inside the lobby last published to, replacing the head value with
        /// the same "-" marker Sample uses when there is nothing to send.
        /// </summary>
        internal void Withdraw() {
            if (lobbyId != 0 && SNet.IsInLobby && SNet.Lobby?.Identifier?.ID == lobbyId)
                SteamMatchmaking.SetLobbyMemberData(new CSteamID(lobbyId), "hc.tmv.v1", "-");
        }

        internal PlayerColumn[] Sample(float now) {
            // Both outputs are cleared first so every return path reports values from this call.
            RosterConfirmed = false;
            Notice = null;
            var player = SNet.LocalPlayer;
            if (player == null) {
                Reset();
                return Array.Empty<PlayerColumn>();
            }

            var mods = IL2CPPChainloader.Instance.Plugins.Values.Select(p => p.Metadata)
                .Where(m => !string.IsNullOrWhiteSpace(m.GUID))
                .Select(m => new ModEntry(m.GUID, m.Name ?? m.GUID,
                    m.Version?.ToString() ?? string.Empty))
                .OrderBy(m => m.Id, StringComparer.Ordinal).ToArray();
            // The list is re-encoded only when the sorted plugin list changes, and nextPublish is
            // zeroed so the new encoding goes out on this call.
            if (local == null || !mods.SequenceEqual(local)) {
                local = mods;
                outgoing = null;
                try { outgoing = InventoryWire.Encode(local); }
                catch (System.IO.InvalidDataException e) { Plugin.Logger.LogWarning(e.Message); }
                nextPublish = 0;
            }

            var localName = Name(player.NickName, "本机") + "（你）";
            ulong lobby = SNet.IsInLobby && SNet.Lobby?.Identifier?.ID is ulong id ? id : 0;
            if (lobby == 0) {
                Reset();
                Notice = "尚未加入 Steam 大厅，仅显示本机。";
                return new[] { new PlayerColumn(player.Lookup, localName, local) };
            }
            if (lobbyId != lobby) { Reset(); lobbyId = lobby; }

            var lobbySteam = new CSteamID(lobby);
            var mySteam = SteamUser.GetSteamID();
            // The local user's Steam ID keys the local column.
            var localSteam = mySteam.m_SteamID;
            var count = SteamMatchmaking.GetNumLobbyMembers(lobbySteam);
            var members = new Dictionary<ulong, CSteamID>();
            // At most 32 members are read, and zero IDs and duplicates are dropped, so
            // members.Count can end up below count.
            for (var i = 0; i < Math.Min(count, 32); i++) {
                var member = SteamMatchmaking.GetLobbyMemberByIndex(lobbySteam, i);
                if (member.m_SteamID != 0) members.TryAdd(member.m_SteamID, member);
            }
            // If the local user is not in the listing, it is treated as unusable and only the
            // local column is returned.
            if (localSteam == 0 || !members.ContainsKey(localSteam)) {
                peers.Clear();
                nextPublish = 0;
                Notice = "Steam 大厅名单暂不可用，仅显示本机。";
                return new[] { new PlayerColumn(player.Lookup, localName, local) };
            }

            // For example, a publish at now = 100 sets the next check at 106; the driver calls
            // Sample once a second.
            if (now >= nextPublish) {
                nextPublish = now + 6;
                if (outgoing.HasValue) {
                    var (encoded, parts) = outgoing.Value;
                    string Current(CSteamID member, string key) =>
                        SteamMatchmaking.GetLobbyMemberData(lobbySteam, member, key) ?? string.Empty;
                    // Parts are written before the head value, so a reader that sees a new head
                    // can already fetch its parts.
                    if (Current(mySteam, "hc.tmv.v1") != encoded
                        || parts.Where((part, i) => part != Current(mySteam, InventoryWire.PartKey(i))).Any()) {
                        for (var i = 0; i < parts.Length; i++)
                            SteamMatchmaking.SetLobbyMemberData(
                                lobbySteam, InventoryWire.PartKey(i), parts[i]);
                        SteamMatchmaking.SetLobbyMemberData(lobbySteam, "hc.tmv.v1", encoded);
                    }
                }
                else if (SteamMatchmaking.GetLobbyMemberData(lobbySteam, mySteam, "hc.tmv.v1") != "-")
                    SteamMatchmaking.SetLobbyMemberData(lobbySteam, "hc.tmv.v1", "-");
            }
            if (outgoing == null)
                Notice = "本机清单无法发送；队友看不到你的版本。";

            // The local player is keyed by its Steam ID rather than its Lookup; a negative slot
            // becomes int.MaxValue so it sorts last.
            var roster = new Dictionary<ulong, (int Slot, string Name)>();
            var players = SNet.LobbyPlayers;
            if (players != null)
                for (var i = 0; i < players.Count; i++) {
                    var p = players[i];
                    if (p == null || p.IsBot) continue;
                    var key = p.IsLocal ? localSteam : p.Lookup;
                    if (key == 0) continue;
                    var slot = p.PlayerSlotIndex();
                    roster[key] = (slot < 0 ? int.MaxValue : slot,
                        p.IsLocal ? localName : Name(p.NickName, $"队友 {i + 1}"));
                }
            roster.TryAdd(localSteam, (player.PlayerSlotIndex(), localName));
            // True only when the game's player list exists, every member Steam counted was read,
            // and each game player is among the Steam members.
            RosterConfirmed = players != null && count == members.Count
                && roster.Keys.All(members.ContainsKey);

            // Steam members the game does not list are added after all slotted players, named by
            // their persona name.
            foreach (var (k, m) in members)
                roster.TryAdd(k, (int.MaxValue, Name(SteamFriends.GetFriendPersonaName(m), "队友")));
            // Cache entries for members who left the lobby are dropped.
            foreach (var k in peers.Keys.Where(k => !members.ContainsKey(k)).ToArray())
                peers.Remove(k);
            var rows = new List<PlayerColumn>();
            foreach (var (k, (_, name)) in roster.OrderBy(p => p.Value.Slot).ThenBy(p => p.Key)) {
                if (k == localSteam) { rows.Add(new PlayerColumn(k, name, local)); continue; }
                // A game player missing from the Steam listing gets a null list, which the table
                // shows as missing data.
                if (!members.TryGetValue(k, out var peer)) { rows.Add(new PlayerColumn(k, name, null)); continue; }
                var encoded = SteamMatchmaking.GetLobbyMemberData(lobbySteam, peer, "hc.tmv.v1")
                    ?? string.Empty;
                if (peers.TryGetValue(k, out var cached) && cached.Encoded == encoded)
                    rows.Add(new PlayerColumn(k, name, cached.Mods));
                else if (InventoryWire.TryDecode(
                    encoded, i => SteamMatchmaking.GetLobbyMemberData(
                        lobbySteam, peer, InventoryWire.PartKey(i)) ?? string.Empty,
                    out var decoded) && decoded != null) {
                    peers[k] = (encoded, decoded); rows.Add(new PlayerColumn(k, name, decoded));
                } else { peers.Remove(k); rows.Add(new PlayerColumn(k, name, null)); }
            }
            return rows.ToArray();
        }

        private static string Name(string value, string fallback) =>
            string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
