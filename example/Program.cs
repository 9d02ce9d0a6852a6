// The start: plays the host's part (BepInEx, the game and Steam, as the stand-ins in stubs/) around
// the plugin, one step at a time, and prints what it sees.
using System;
using BepInEx.Unity.IL2CPP;
using Steamworks;
using TeamModVersions;
using UnityEngine;

// Walks a scripted lobby through the plugin's life: loading it, opening the loadout page and
// pressing its button, redrawing after a teammate publishes, closing the table several ways, and
// unloading, printing what each step shows.
Console.WriteLine("1. 大厅：本机、Ana（已发布清单）、Bo（未发布）和一个机器人");
Host.Setup();
// Only Ana publishes here, so Bo's column starts with no data.
Host.Publish(Host.Ana, Host.AnaMods);

Console.WriteLine("2. 加载插件");
var plugin = (BasePlugin)IL2CPPChainloader.Instance.LoadPlugin(typeof(Plugin)).Instance;

Console.WriteLine("3. 打开配装页");
var page = Host.Page(); page.SetPageActive(true); Engine.Frame();
var button = Host.Button(Host.LocalBar(page));
Console.WriteLine($"按钮“{button.Text}”位于 {button.transform.localPosition}");
button.Press(); Engine.Frame();
foreach (var line in Host.Table()) Console.WriteLine("  " + line);

Console.WriteLine("4. Bo 发布与本机相同的清单，开启 ShowMatchingMods");
// Reads back the list the plugin published for the local user and publishes it as Bo's, so Bo's
// column equals the local one.
Host.Publish(Host.Bo, InventoryWire.TryDecode(SteamLobby.Read(Host.Me, "hc.tmv.v1"), i => SteamLobby.Read(Host.Me, InventoryWire.PartKey(i)), out var mine) ? mine : null);
Plugin.ShowMatches.Value = true; Time.realtimeSinceStartup += 1; Engine.Frame();
foreach (var line in Host.Table()) Console.WriteLine("  " + line);

Console.WriteLine("5. 关闭与隐藏");
Engine.Press(KeyCode.Escape); Engine.Frame(); Console.WriteLine($"Esc 后显示：{Host.Shown()}");
// Host.Shown steps a frame itself, so the press needs no separate frame before it.
button.Press(); Console.WriteLine($"再次打开：{Host.Shown()}");
Host.Click("关闭"); Engine.Frame(); Console.WriteLine($"点“关闭”后显示：{Host.Shown()}");
button.Press(); Console.WriteLine($"再次打开：{Host.Shown()}");
page.SetPopupVisible(true); Console.WriteLine($"弹窗后显示：{Host.Shown()}");
page.SetPageActive(false); Console.WriteLine($"离开配装页后按钮可见：{button.gameObject.activeSelf}");

Console.WriteLine("6. 本机发布的大厅数据");
Console.WriteLine($"  hc.tmv.v1 = {SteamLobby.Read(Host.Me, "hc.tmv.v1")}");
// Stops at the first part key that reads empty, which is what SteamLobby.Read gives for a key
// never written.
for (var i = 0; SteamLobby.Read(Host.Me, InventoryWire.PartKey(i)) is var part && part != ""; i++)
    Console.WriteLine($"  {InventoryWire.PartKey(i)} = {part.Replace("\n", "⏎")}");
plugin.Unload();
Console.WriteLine($"卸载后 hc.tmv.v1 = {SteamLobby.Read(Host.Me, "hc.tmv.v1")}");
