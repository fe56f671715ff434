/*
 * The Echo Shop window: a wood panel ShopScale x 760 x 440 px built with Jotunn's GUIManager, a
 * header with the Echoes, one button per registered tab in registration order, and the chosen
 * tab built into the content area. Refresh rebuilds that content from the current state, and the
 * open window follows every change of the wallet on the next frame. The player opens and closes
 * it from a button shown while the inventory is open, or closes it with Escape; closing raises
 * Closed.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI
{
    public static class EchoShop
    {
        private static readonly List<(string Name, Action<RectTransform> Build)> Tabs = new List<(string, Action<RectTransform>)>();
        private static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
        private static GameObject _window, _toggle;
        private static RectTransform _content;
        private static Text _header;
        private static int _current;
        /// <summary>Set when the wallet changes or a refresh waits; the open window is rebuilt on the next frame.</summary>
        private static bool _stale;
        private static bool _building;

        static EchoShop() => Wallet.Changed += () => _stale = true;

        public static event Action Closed;

        public static bool IsOpen => _window != null;

        public static void AddTab(string name, Action<RectTransform> build) => Tabs.Add((name, build));

        public static void Open()
        {
            if (IsOpen || GUIManager.CustomGUIFront == null) return;
            var gui = GUIManager.Instance;
            float scale = RebirthConfig.ShopScale.Value;
            _window = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, Mid, Mid, Vector2.zero, 760f * scale, 440f * scale, true);
            _window.name = "EchoShop";
            _header = gui.CreateText("", _window.transform, Mid, Mid, new Vector2(0f, 190f * scale), gui.AveriaSerifBold, 20,
                new Color(1f, 0.82f, 0.45f), true, Color.black, 700f * scale, 30f, false).GetComponent<Text>();
            _header.alignment = TextAnchor.MiddleCenter;
            _header.supportRichText = true;
            for (int i = 0; i < Tabs.Count; i++)
            {
                int idx = i;
                float width = 700f * scale / Math.Max(1, Tabs.Count);
                gui.CreateButton(Tabs[i].Name, _window.transform, Mid, Mid, new Vector2((i + 0.5f) * width - 350f * scale, 150f * scale), width - 6f, 30f)
                    .GetComponent<Button>().onClick.AddListener(() => { _current = idx; Refresh(); });
            }
            _content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
            _content.sizeDelta = new Vector2(700f * scale, 300f * scale);
            _content.anchoredPosition = new Vector2(0f, -40f * scale);
            _content.SetParent(_window.transform);
            Refresh();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            UnityEngine.Object.Destroy(_window);
            _window = null;
            Closed?.Invoke();
        }

        /// <summary>
        /// Rebuilds the header and the chosen tab from the current state. A refresh asked for while
        /// a tab builds (a grave's answer that the server gives at once) waits for the next frame.
        /// </summary>
        public static void Refresh()
        {
            if (!IsOpen) return;
            if (_building) { _stale = true; return; }
            _stale = false;
            _building = true;
            try
            {
                var st = Wallet.State;
                _header.text = $"Echo Shop   {st.Echoes:N0} Echoes" + (st.Debt > 0 ? $"   <color=#ff6060>debt {st.Debt:N0}</color>" : "");
                for (int i = _content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
                if (Tabs.Count > 0) Tabs[Math.Min(_current, Tabs.Count - 1)].Build(_content);
            }
            finally { _building = false; }
        }

        /// <summary>Per frame: the toggle button shows while the inventory is open; Escape closes the shop; a changed wallet rebuilds it.</summary>
        internal static void Update()
        {
            if (IsOpen && (Input.GetKeyDown(KeyCode.Escape) || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())) Close();
            if (_stale) Refresh();
            bool show = InventoryGui.IsVisible() && Wallet.Ready && GUIManager.CustomGUIFront != null;
            if (show && _toggle == null)
            {
                var gui = GUIManager.Instance;
                _toggle = gui.CreateButton("Echo Shop", GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 40f), 140f, 34f);
                _toggle.GetComponent<Button>().onClick.AddListener(() => { if (IsOpen) Close(); else Open(); });
            }
            else if (!show && _toggle != null)
            {
                UnityEngine.Object.Destroy(_toggle);
                _toggle = null;
            }
        }
    }
}
