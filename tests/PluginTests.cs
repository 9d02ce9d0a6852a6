/*
 * Integration tests of the plugin against fake Host, SNet, SteamLobby, Engine and GUI objects.
 * LobbyInventoryTests call Sample with a clock value in seconds. They check the returned columns,
 * the notice, and what gets written under the hc.tmv.v1 head key and its part keys. DriverTests
 * load the real plugin through the IL2CPP chainloader, activate the loadout page and step frames.
 * They check the lobby-bar button, the table's visibility, the drawn placeholders and the
 * withdrawal on unload. Every constructor calls Host.Setup first, so each test starts from the
 * same fake state.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;
using SNetwork;
using Steamworks;
using TeamModVersions;
using UnityEngine;
using Xunit;

public class LobbyInventoryTests {
    private readonly LobbyInventory inventory = new();
    /// <summary>
    /// xUnit creates a new instance for each test, so this reset runs before every test.
    /// </summary>
    public LobbyInventoryTests() { Host.Setup(); Plugin.Logger = new ManualLogSource("test"); }
    private string Head(CSteamID member) => SteamLobby.Read(member, "hc.tmv.v1");

    [Fact]
    public void OutsideALobbyOrOffTheSteamListingOnlyTheLocalColumn() {
        // Outside a lobby, only the local column comes back, holding the host's local list.
        SNet.IsInLobby = false;
        Assert.Equal(Host.Local, inventory.Sample(100).Single().Mods);
        Assert.Equal("尚未加入 Steam 大厅，仅显示本机。", inventory.Notice);
        // In a lobby but missing from the Steam member list, the inventory still returns one
        // column and publishes nothing for the local member.
        SNet.IsInLobby = true; SteamLobby.Members.Remove(Host.Me);
        Assert.Single(inventory.Sample(101));
        Assert.Equal("Steam 大厅名单暂不可用，仅显示本机。", inventory.Notice);
        Assert.Equal("", Head(Host.Me));
    }

    [Fact]
    public void PublishesOnlyChangedValuesAtMostEverySixSeconds() {
        inventory.Sample(100);
        // Decoding the head, with parts read through PartKey, yields the local list.
        Assert.True(InventoryWire.TryDecode(Head(Host.Me), i => SteamLobby.Read(Host.Me, InventoryWire.PartKey(i)), out var sent));
        Assert.Equal(Host.Local, sent);
        var head = Head(Host.Me); var writes = SteamLobby.Writes;
        // At six seconds nothing has changed, so the write counter stays the same.
        inventory.Sample(106);
        Assert.Equal(writes, SteamLobby.Writes);
        // An outside overwrite is left alone at 107 and restored at 112, six seconds after the 106
        // check.
        SteamLobby.Write(Host.Me, "hc.tmv.v1", "x");
        inventory.Sample(107);
        Assert.Equal("x", Head(Host.Me));
        inventory.Sample(112);
        Assert.Equal(head, Head(Host.Me));
        // A changed local plugin list is published at 113, only one second after the 112 write.
        Host.AddPlugin(new("com.ex.new", "New", "1.0"));
        inventory.Sample(113);
        Assert.NotEqual(head, Head(Host.Me));
    }

    [Fact]
    public void AListTooBigToSendWritesDash() {
        // A 20,000-char name cannot be encoded, so a dash is written as the head and a notice is
        // set.
        Host.AddPlugin(new("com.ex.big", new string('x', 20000), "1.0"));
        inventory.Sample(100);
        Assert.Equal("-", Head(Host.Me));
        Assert.Equal("本机清单无法发送；队友看不到你的版本。", inventory.Notice);
    }

    [Fact]
    public void TeammatesListsAreDecodedAndCachedByHead() {
        Host.Publish(Host.Ana, Host.AnaMods);
        var first = inventory.Sample(100);
        // The local player comes first, then the slot players. Bo has published nothing, so that
        // column holds null.
        Assert.Equal(new[] { "Me（你）", "Ana", "Bo" }, first.Select(c => c.Name));
        Assert.Equal(Host.AnaMods, first[1].Mods);
        Assert.Null(first[2].Mods);
        // With the head unchanged, a torn part still returns the same array instance, so decodes
        // are cached by head value.
        SteamLobby.Write(Host.Ana, InventoryWire.PartKey(0), "torn");
        Assert.Same(first[1].Mods, inventory.Sample(101)[1].Mods);
        // Bo's head is new and has no cache entry, so the torn part makes the decode fail.
        Host.Publish(Host.Bo, Host.Local);
        SteamLobby.Write(Host.Bo, InventoryWire.PartKey(0), "torn");
        Assert.Null(inventory.Sample(102)[2].Mods);
    }

    [Fact]
    public void RosterFollowsSlotsThenSteamOnlyMembers() {
        // Cy appears only in the Steam member list and is appended after the slot players.
        var cy = new CSteamID(76561190000000004); SteamLobby.Members.Add(cy); SteamLobby.Names[cy] = "Cy";
        Assert.Equal(new[] { "Me（你）", "Ana", "Bo", "Cy" }, inventory.Sample(100).Select(c => c.Name));
        Assert.True(inventory.RosterConfirmed);
        // Bo stays listed from the slots, but the roster is no longer confirmed.
        SteamLobby.Members.Remove(Host.Bo);
        Assert.Equal(new[] { "Me（你）", "Ana", "Bo", "Cy" }, inventory.Sample(101).Select(c => c.Name));
        Assert.False(inventory.RosterConfirmed);
    }
}

public class DriverTests : IDisposable {
    private readonly BasePlugin plugin;
    private readonly CM_PageLoadout page;
    private readonly CM_PlayerLobbyBar bar;
    /// <summary>
    /// Loads the plugin as the chainloader would, then opens the loadout page and runs one frame so
    /// the button already exists.
    /// </summary>
    public DriverTests() {
        Host.Setup();
        plugin = (BasePlugin)IL2CPPChainloader.Instance.LoadPlugin(typeof(Plugin)).Instance;
        page = Host.Page(); bar = Host.LocalBar(page);
        page.SetPageActive(true); Engine.Frame();
    }
    /// <summary>
    /// Tests that unload the plugin themselves get unloaded again here, so a second Unload must not
    /// throw.
    /// </summary>
    public void Dispose() => plugin.Unload();
    private static void Later() { Time.realtimeSinceStartup += 1; Engine.Frame(); }

    [Fact]
    public void LoadPatchesThePageAndUnloadWithdraws() {
        Assert.Equal("<#D5EDFF>模组版本对照", Host.Button(bar).Text);
        Assert.NotEqual("", SteamLobby.Read(Host.Me, "hc.tmv.v1"));
        // Unloading overwrites the head with a dash and removes the SetPageActive postfix.
        plugin.Unload();
        Assert.Equal("-", SteamLobby.Read(Host.Me, "hc.tmv.v1"));
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(CM_PageLoadout), "SetPageActive"))?.Postfixes.FirstOrDefault());
    }

    [Fact]
    public void ButtonFollowsTheLocalBar() {
        Assert.Equal(new Vector3(-35, 540, 0), Host.Button(bar).transform.localPosition);
        // A sibling mod-list button at (10, 20) moves this button to (10, 70), 50 units above it,
        // after the next timed frame.
        var sibling = new GameObject("UI_ModListButton_2"); sibling.transform.parent = bar.m_hasPlayerRoot.transform;
        sibling.transform.localPosition = new Vector3(10, 20, 0);
        Later();
        Assert.Equal(new Vector3(10, 70, 0), Host.Button(bar).transform.localPosition);
        // When the root is swapped, the button leaves the old root and appears on the new one.
        var old = bar.m_hasPlayerRoot; bar.m_hasPlayerRoot = new GameObject("Root"); bar.m_hasPlayerRoot.transform.parent = page.transform;
        Later();
        Assert.Null(Host.Button(new CM_PlayerLobbyBar { m_hasPlayerRoot = old }));
        Assert.NotNull(Host.Button(bar));
        bar.m_player = SNet.LobbyPlayers[0];
        Later();
        Assert.Null(Host.Button(bar));
    }

    [Fact]
    public void TableOpensAndCloses() {
        var button = Host.Button(bar);
        // Each press toggles the table. Escape, the close button, a popup and page deactivation
        // each hide it, and deactivation also hides the button.
        button.Press(); Assert.True(Host.Shown());
        button.Press(); Assert.False(Host.Shown());
        button.Press(); Engine.Press(KeyCode.Escape); Engine.Frame(); Assert.False(Host.Shown());
        button.Press(); Host.Shown(); Host.Click("关闭"); Engine.Frame(); Assert.False(Host.Shown());
        button.Press(); page.SetPopupVisible(true); Assert.False(Host.Shown());
        button.Press(); page.SetPageActive(false); Assert.False(Host.Shown());
        Assert.False(button.gameObject.activeSelf);
    }

    [Fact]
    public void PlaceholdersAndMatchesHeader() {
        // Both teammates report AnaMods, and the local list is made to match by dropping
        // com.ex.hud. So no differences remain, and the match header shows a count of 5.
        Host.Publish(Host.Ana, Host.AnaMods); Host.Publish(Host.Bo, Host.AnaMods);
        IL2CPPChainloader.Instance.Plugins.Remove("com.ex.hud");
        foreach (var mod in Host.AnaMods) Host.AddPlugin(mod);
        Plugin.ShowMatches.Value = true;
        Host.Button(bar).Press(); Engine.Frame();
        Assert.Contains(GUI.Drawn, d => d.Text == "已报告的清单中无待核对项。");
        Assert.Contains(GUI.Drawn, d => d.Text == "全队版本一致 · 5");
        // With no local player, the table shows the placeholder for having nothing to compare.
        SNet.LocalPlayer = null;
        Later();
        Assert.Contains(GUI.Drawn, d => d.Text == "暂无可比较的模组。");
    }
}
