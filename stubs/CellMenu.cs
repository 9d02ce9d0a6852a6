// Stand-in for the game's menu UI (CellMenu): the loadout page with a lobby bar per player, its
// buttons and the GUI layer that instantiates a prefab under a parent.
using System;
using System.Runtime.CompilerServices;
using SNetwork;
using UnityEngine;

namespace CellMenu {
    public enum GuiAnchor { TopLeft }
    public sealed class GuiLayer {
        public MonoBehaviour AddRectComp(GameObject prefab, GuiAnchor anchor, Vector2 position, Transform parent) {
            var copy = prefab.Clone(parent); copy.transform.localPosition = new Vector3(position.x, position.y, 0);
            return copy.GetComponent<MonoBehaviour>();
        }
    }
    public class CM_PageLoadout : MonoBehaviour {
        public CM_PageLoadout(IntPtr pointer) : base(pointer) { }
        public CM_PlayerLobbyBar[] m_playerLobbyBars;
        public GuiLayer m_guiLayer = new GuiLayer();
        public bool m_popupVisible;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetPageActive(bool active) => gameObject.SetActive(active);
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetPopupVisible(bool visible) => m_popupVisible = visible;
    }
    public sealed class CM_PlayerLobbyBar {
        public SNet_Player m_player;
        public GameObject m_hasPlayerRoot;
        public CM_Item m_inviteButton;
    }
    public class CM_Item : MonoBehaviour {
        public CM_Item(IntPtr pointer) : base(pointer) { }
        public int ID;
        public Il2CppSystem.Action<int> OnBtnPressCallback;
        public string Text { get; private set; }
        public void SetText(string text) => Text = text;
        /// <summary>What the game does when the player clicks the item.</summary>
        public void Press() => OnBtnPressCallback?.Invoke(ID);
    }
}
