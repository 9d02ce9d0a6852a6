/*
 * Loads the plugin by binding the ShowMatchingMods setting, adding a TeamVersionsDriver component
 * and applying this assembly's Harmony patches. Two postfixes on CM_PageLoadout tell the driver
 * when the loadout page turns on or off and when a popup opens, which closes the table. The
 * driver's Update does its work at most once a second. It samples LobbyInventory, rebuilds
 * ModSections through Matrix.Build only when the columns, the setting or roster confirmation
 * changed, and keeps a button on the local player's lobby bar. The button toggles a table drawn in
 * OnGUI, which paints only the rows visible in its scroll view.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using System.Linq;
using UnityEngine;

namespace TeamModVersions {
    [BepInPlugin(Id, "confilctmodlist", "1.0.0")]
    public sealed class Plugin : BasePlugin {
        internal const string Id = "selrotra.confilctmodlist";
        internal static ManualLogSource Logger;
        internal static ConfigEntry<bool> ShowMatches;
        internal static TeamVersionsDriver Driver;
        private Harmony patches;

        public override void Load() {
            Logger = Log;
            // The value is read on every throttled Update, so a change shows within about a
            // second.
            ShowMatches = Config.Bind("Display", "ShowMatchingMods", false, "默认隐藏全队已加载且版本一致的模组。开启后，在版本差异表末尾单独显示这些模组。此项只影响本机显示。");
            Driver = AddComponent<TeamVersionsDriver>();
            patches = new Harmony(Id);
            patches.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("confilctmodlist 已加载，通过 Steam 大厅同步模组版本。");
        }
        public override bool Unload() {
            // Patches are removed before the driver is destroyed, so the postfixes stop calling
            // into it.
            patches?.UnpatchSelf();
            if (Driver != null) { Driver.Shutdown(); UnityEngine.Object.Destroy(Driver); }
            Driver = null;
            return true;
        }
    }

    [HarmonyPatch(typeof(CM_PageLoadout), "SetPageActive")]
    internal static class PageActive {
        /// <summary>
        /// __0 is SetPageActive's first argument, the active flag passed to SetPage.
        /// </summary>
        [HarmonyPostfix] private static void After(CM_PageLoadout __instance, bool __0) => Plugin.Driver?.SetPage(__instance, __0);
    }
    [HarmonyPatch(typeof(CM_PageLoadout), "SetPopupVisible")]
    internal static class PagePopup {
        /// <summary>
        /// Any SetPopupVisible call closes the table for that page, whatever the popup state.
        /// </summary>
        [HarmonyPostfix] private static void After(CM_PageLoadout __instance) => Plugin.Driver?.CloseForPage(__instance);
    }

    public sealed class TeamVersionsDriver : MonoBehaviour {
        public TeamVersionsDriver(System.IntPtr pointer) : base(pointer) { }
        private CM_PageLoadout page; private CM_Item button; private Transform anchor;
        private readonly LobbyInventory inventory = new LobbyInventory();
        private PlayerColumn[] columns = Array.Empty<PlayerColumn>();
        private ModSections sections = new ModSections(Array.Empty<ModRow>(), Array.Empty<ModRow>());
        /// <summary>
        /// next is the realtime second when Update works again, and zero forces it;
        /// matchesShown and confirmed hold the inputs of the last Matrix.Build.
        /// </summary>
        private float next; private bool active, open, syncError, uiError, matchesShown, confirmed;
        private Vector2 scroll; private Font font;
        private GUIStyle text, heading, green, red, gray, close;

        internal void SetPage(CM_PageLoadout target, bool value) {
            // A deactivation for a page other than the tracked one is ignored; a new page discards
            // the old button before being tracked.
            if (!value && page != target) return;
            if (page != target) { RemoveButton(); page = target; }
            active = value; if (!active) open = false; if (button != null) button.gameObject.SetActive(active); next = 0;
        }
        internal void CloseForPage(CM_PageLoadout target) { if (page == target) open = false; }
        internal void Shutdown() {
            // Withdraw talks to Steam and may throw; the error is logged at debug level so the
            // rest of the cleanup still runs.
            try { inventory.Withdraw(); }
            catch (Exception e) { Plugin.Logger.LogDebug(e.Message); }
            inventory.Reset();
            RemoveButton(); if (font != null) Destroy(font); open = false;
        }
        private void RemoveButton() { if (button != null) { button.gameObject.SetActive(false); Destroy(button.gameObject); } button = null; anchor = null; }

        private void Update() {
            var now = Time.realtimeSinceStartup;
            // One-second throttle; SetPage and Toggle zero next to get an immediate refresh.
            if (now < next) return; next = now + 1;
            try {
                var rows = inventory.Sample(now);
                var showMatches = Plugin.ShowMatches.Value;
                var confirmedNow = inventory.RosterConfirmed;
                // syncError forces a rebuild on the first good sample after a failure, since the
                // failure emptied columns and sections.
                if (syncError || showMatches != matchesShown || confirmedNow != confirmed
                    || !columns.SequenceEqual(rows)) {
                    sections = Matrix.Build(rows, showMatches, confirmedNow);
                    columns = rows; matchesShown = showMatches; confirmed = confirmedNow;
                }
                syncError = false;
            }
            catch (Exception e) {
                // Only the first failure in a row is logged as a warning; until sampling succeeds,
                // the table shows nothing.
                if (!syncError) Plugin.Logger.LogWarning($"刷新大厅模组清单失败：{e}");
                syncError = true; columns = Array.Empty<PlayerColumn>();
                sections = new ModSections(Array.Empty<ModRow>(), Array.Empty<ModRow>());
            }
            // Sampling and publishing run even when the page is inactive; only button placement
            // needs the page.
            if (!active || page == null) return;
            try { PlaceButton(page); uiError = false; }
            catch (Exception e) { RemoveButton(); if (!uiError) Plugin.Logger.LogWarning($"创建大厅按钮失败：{e}"); uiError = true; }
        }

        private void PlaceButton(CM_PageLoadout current) {
            var bars = current.m_playerLobbyBars; if (bars == null) return; // Il2Cpp arrays are not .NET arrays.
            for (var i = 0; i < bars.Length; i++) {
                var bar = bars[i]; if (bar == null) continue; var player = bar.m_player;
                if (player == null || !player.IsLocal || bar.m_hasPlayerRoot == null || bar.m_inviteButton == null) continue;
                var parent = bar.m_hasPlayerRoot.transform;
                // The button, a copy of the invite button, is rebuilt only when missing or when
                // the local bar's root changed.
                if (button == null || anchor != parent) {
                    RemoveButton();
                    button = current.m_guiLayer.AddRectComp(bar.m_inviteButton.gameObject, GuiAnchor.TopLeft, Vector2.zero, parent).Cast<CM_Item>();
                    anchor = parent; button.gameObject.name = "selrotra_confilctmodlist_Button"; button.ID = 23870194;
                    button.OnBtnPressCallback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(new System.Action<int>(Toggle));
                    button.transform.localScale = new Vector3(0.75f, 0.75f, 0.75f);
                    button.SetText("<#D5EDFF>模组版本对照");
                    var rect = button.transform.TryCast<RectTransform>(); if (rect != null) rect.offsetMax = new Vector2(520, rect.offsetMax.y);
                    button.gameObject.SetActive(true);
                }
                var modListButton = parent.Find($"UI_ModListButton_{i}");
                // It sits 50 units above a sibling named UI_ModListButton_{i} when one exists,
                // otherwise at a fixed offset.
                button.transform.localPosition = modListButton == null ? new Vector3(-35, 540, 0) : modListButton.localPosition + new Vector3(0, 50, 0);
                return;
            }
            // Reached when no bar belongs to the local player, so no button is shown.
            RemoveButton();
        }

        /// <summary>
        /// The index from the button callback is unused; opening resets the scroll and forces a
        /// refresh.
        /// </summary>
        private void Toggle(int index) { open = !open; if (open) { scroll = Vector2.zero; next = 0; } }

        private void OnGUI() {
            if (!open || !active || page == null || !page.gameObject.activeInHierarchy) return;
            // Escape is consumed so it only closes the table.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { open = false; Event.current.Use(); return; }
            // Styles are built lazily here because GUI.skin can only be used inside OnGUI.
            if (text == null) {
                font = Font.CreateDynamicFontFromOSFont("Microsoft YaHei", 18);
                text = new GUIStyle(GUI.skin.label) { font = font, fontSize = 16, richText = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
                heading = new GUIStyle(text) { fontStyle = FontStyle.Bold };
                close = new GUIStyle(GUI.skin.button) { font = font, fontSize = 16 };
                green = Tint(new Color(.40f, .91f, .63f)); red = Tint(new Color(1, .48f, .47f)); gray = Tint(new Color(.64f, .69f, .74f));
            }
            // For example, a 1280x720 screen gives 1180x660; anything below 340x220 draws nothing.
            var width = Mathf.Min(1180f, Screen.width - 44f); var height = Mathf.Min(660f, Screen.height - 56f);
            if (width < 340 || height < 220) return;
            var previousDepth = GUI.depth;
            // A lower GUI.depth draws on top; the old depth is restored in the finally block.
            GUI.depth = -100;
            GUI.BeginGroup(new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height));
            try { Table(width, height); }
            finally { GUI.EndGroup(); GUI.depth = previousDepth; }
        }
        private GUIStyle Tint(Color color) => new GUIStyle(text) { normal = { textColor = color } };

        private void Table(float w, float h) {
            Paint(new Rect(0, 0, w, h), new Color(.055f, .075f, .100f, .99f));
            Paint(new Rect(0, 0, w, 2), new Color(.34f, .63f, .80f));
            GUI.Label(new Rect(20, 12, w - 110, 31), "团队模组版本差异", heading);
            if (GUI.Button(new Rect(w - 82, 13, 64, 29), "关闭", close)) open = false;
            var synced = columns.Count(c => c.Mods != null);
            GUI.Label(new Rect(20, 48, w - 40, 28), syncError ? "同步暂不可用，正在重试。" : inventory.Notice ?? $"已同步 {synced}/{columns.Length} 人 · 仅比较已加载的 BepInEx 插件", gray);
            // The name column takes 32% of the width, and the rest is split evenly among players,
            // with Max(1) guarding against no columns. For w = 1180 with 4 players, name = 377.6
            // and column = 187.1.
            var name = w * .32f; var column = (w - 54 - name) / Math.Max(1, columns.Length);
            Paint(new Rect(14, 80, w - 28, 33), new Color(.13f, .19f, .24f));
            GUI.Label(new Rect(22, 80, name - 6, 33), "模组名称", heading);
            for (var i = 0; i < columns.Length; i++) GUI.Label(new Rect(22 + name + i * column, 80, Mathf.Max(1, column - 8), 33), Clean(columns[i].Name), heading);
            var diffs = sections.Differences.Length; var matches = sections.Matches.Length;
            var body = Math.Max(1, diffs);
            // Row 0 is the differences header, then body rows (at least one, for the placeholder),
            // then, if any matches exist, a header and the matches. With 3 differences and 2
            // matches, lines = 7, row 4 is the matches header and rows 5 and 6 are matches 0 and
            // 1.
            var lines = 1 + body + (matches == 0 ? 0 : 1 + matches);
            var viewHeight = h - 150; var contentWidth = w - 50;
            scroll = GUI.BeginScrollView(new Rect(14, 113, w - 28, viewHeight), scroll, new Rect(0, 0, contentWidth, Mathf.Max(viewHeight - 1, lines * 28)));
            try {
                // Rows are 28 px tall; only the rows in view plus two extra are drawn.
                var first = Mathf.Clamp(Mathf.FloorToInt(scroll.y / 28), 0, lines - 1);
                for (var y = first; y < Math.Min(lines, first + Mathf.CeilToInt(viewHeight / 28) + 2); y++) {
                    var top = y * 28f;
                    if (y == 0 || y == body + 1) {
                        Paint(new Rect(0, top, contentWidth, 28), new Color(.12f, .17f, .22f));
                        GUI.Label(new Rect(8, top, contentWidth - 16, 28), y == 0 ? $"差异 / 待核对 · {diffs}" : $"全队版本一致 · {matches}", heading);
                        continue;
                    }
                    if (diffs == 0 && y == 1) {
                        GUI.Label(new Rect(8, top, contentWidth - 16, 28), synced == 0 ? "暂无可比较的模组。" : "已报告的清单中无待核对项。", gray);
                        continue;
                    }
                    // Rows 1 to body map to Differences[0..]; rows after the second header map to
                    // Matches starting at body + 2.
                    var row = y <= body ? sections.Differences[y - 1] : sections.Matches[y - body - 2];
                    // Even rows get a darker band.
                    if ((y & 1) == 0) Paint(new Rect(0, top, contentWidth, 28), new Color(.10f, .13f, .17f));
                    GUI.Label(new Rect(8, top, name - 6, 28), Clean(row.Name), text);
                    for (var i = 0; i < row.Cells.Length; i++) {
                        var cell = row.Cells[i];
                        // Same is drawn green, Lower red, and any other kind gray.
                        GUI.Label(new Rect(8 + name + i * column, top, Mathf.Max(1, column - 8), 28), Clean(cell.Text), cell.Kind == CellKind.Same ? green : cell.Kind == CellKind.Lower ? red : gray);
                    }
                }
            }
            finally { GUI.EndScrollView(); }
            GUI.Label(new Rect(20, h - 32, w - 40, 25), "绿：已知最高    红：低于最高    灰：缺数据    版本一致不代表兼容", gray);
        }
        /// <summary>
        /// Line breaks and tabs become spaces so each label stays on one line.
        /// </summary>
        private static string Clean(string s) => s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        private static void Paint(Rect rect, Color color) {
            var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old;
        }
    }
}
