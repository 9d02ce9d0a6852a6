// The host's part around the plugin, over the stand-ins in stubs/: the Steam lobby and the game's
// lobby, the chainloader's other plugins, a teammate's copy of the plugin publishing its list, the
// loadout page, and reading back what the table drew.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using SNetwork;
using Steamworks;
using TeamModVersions;
using UnityEngine;

internal static class Host {
    internal static readonly CSteamID Lobby = new(109775241000000001), Me = new(76561190000000001), Ana = new(76561190000000002), Bo = new(76561190000000003);

    /// <summary>A Steam lobby with the local user and two teammates; the game's lobby with them in slots 0 to 2 and a bot; four other plugins.</summary>
    internal static void Setup() {
        SteamLobby.Clear(); SteamLobby.Id = Lobby; SteamLobby.LocalUser = Me;
        foreach (var (id, name) in new[] { (Me, "Me"), (Ana, "Ana"), (Bo, "Bo") }) { SteamLobby.Members.Add(id); SteamLobby.Names[id] = name; }
        SNet.LocalPlayer = new SNet_Player { NickName = "Me", Lookup = 1, Slot = 0 };
        SNet.IsInLobby = true; SNet.Lobby = new SNet_Lobby { Identifier = new SNet_LobbyIdentifier { ID = Lobby.m_SteamID } };
        SNet.LobbyPlayers = new List<SNet_Player> {
            new() { NickName = "Bot", IsBot = true, Lookup = 9, Slot = 3 }, new() { NickName = "Bo", Lookup = Bo.m_SteamID, Slot = 2 },
            SNet.LocalPlayer, new() { NickName = "Ana", Lookup = Ana.m_SteamID, Slot = 1 } };
        IL2CPPChainloader.Instance.Plugins.Clear();
        foreach (var mod in Local) AddPlugin(mod);
        Time.realtimeSinceStartup = 100;
    }
    internal static readonly ModEntry[] Local = {
        new("com.ex.audio", "Audio", "1.0.0"), new("com.ex.guns", "Guns", "1.2.0"),
        new("com.ex.hud", "HUD", "0.9"), new("com.ex.maps", "Map Tweaks", "2.0.1") };
    /// <summary>Ana's list: Guns lower, Map Tweaks higher, HUD missing, Skins extra.</summary>
    internal static readonly ModEntry[] AnaMods = {
        new("com.ex.audio", "Audio", "1.0.0"), new("com.ex.guns", "Guns", "1.1.0"), new("com.ex.maps", "Map Tweaks", "2.1.0"),
        new("com.ex.skins", "Skins", "3.0"), new(Plugin.Id, "confilctmodlist", "1.0.0") };

    /// <summary>Lists another loaded plugin in the chainloader.</summary>
    internal static void AddPlugin(ModEntry mod) => IL2CPPChainloader.Instance.Plugins[mod.Id] = new PluginInfo { Metadata = new BepInPlugin(mod.Id, mod.Name, mod.Version) };

    /// <summary>What a member's own copy of the plugin writes: the parts, then the head.</summary>
    internal static void Publish(CSteamID member, ModEntry[] mods) {
        var (encoded, parts) = InventoryWire.Encode(mods);
        for (var i = 0; i < parts.Length; i++) SteamLobby.Write(member, InventoryWire.PartKey(i), parts[i]);
        SteamLobby.Write(member, "hc.tmv.v1", encoded);
    }

    /// <summary>An inactive loadout page with a lobby bar per game player, each with a has-player root holding an invite button.</summary>
    internal static CM_PageLoadout Page() {
        var page = new GameObject("CM_PageLoadout").AddComponent<CM_PageLoadout>(); page.gameObject.SetActive(false);
        page.m_playerLobbyBars = SNet.LobbyPlayers.Select(player => {
            var root = new GameObject("HasPlayer"); root.transform.parent = page.transform;
            var invite = new GameObject("Invite", typeof(RectTransform)).AddComponent<CM_Item>(); invite.transform.parent = root.transform;
            invite.SetText("邀请");
            return new CM_PlayerLobbyBar { m_player = player, m_hasPlayerRoot = root, m_inviteButton = invite };
        }).ToArray();
        return page;
    }
    internal static CM_Item Button(CM_PlayerLobbyBar bar) => bar.m_hasPlayerRoot.transform.Find("selrotra_confilctmodlist_Button")?.gameObject.GetComponent<CM_Item>();
    internal static CM_PlayerLobbyBar LocalBar(CM_PageLoadout page) => page.m_playerLobbyBars.First(b => b.m_player.IsLocal);

    /// <summary>Runs a repaint frame and tells whether the table was drawn.</summary>
    internal static bool Shown() { Engine.Frame(); return GUI.Drawn.Count > 0; }
    /// <summary>Queues a click on the middle of the drawn button with this text.</summary>
    internal static void Click(string text) { var r = GUI.Drawn.First(d => d.Text == text).Rect; Engine.Click(new Vector2(r.x + r.width / 2, r.y + r.height / 2)); }
    /// <summary>The drawn labels in reading order, a line per screen row, each with its colour.</summary>
    internal static string[] Table() => GUI.Drawn.GroupBy(d => d.Rect.y).OrderBy(g => g.Key)
        .Select(g => string.Join(" | ", g.OrderBy(d => d.Rect.x).Select(d => $"{d.Text}[{Tint(d.Color)}]"))).ToArray();
    private static string Tint(Color c) => c.g > c.r && c.g > c.b ? "绿" : c.r > c.g ? "红" : c.b > c.r ? "灰" : "白";
}
