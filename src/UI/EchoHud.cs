/*
 * The Echoes panel (Echoes, debt, flask charges) at HudPosition from the bottom-right corner,
 * shown always with HudAlwaysVisible, else while the inventory or the shop is open and for a few
 * seconds after the wallet changes; and, with CompactXpBar, a thin bar at XpBarPosition from the
 * top centre showing the XP system's progress to its next level, in place of EpicMMO's own bar.
 * Both are built whenever Jotunn's GUI root becomes available.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Rebirth.UI
{
    public class EchoHud : MonoBehaviour
    {
        private const float ShowFor = 5f;
        private GameObject _panel, _bar;
        private Text _text;
        private RectTransform _fill;
        private float _until;

        public static void Attach() => Plugin.Instance.gameObject.AddComponent<EchoHud>();

        private void Awake()
        {
            GUIManager.OnCustomGUIAvailable += Build;
            Wallet.Changed += () => _until = Time.time + ShowFor;
        }

        /// <summary>
        /// Builds the panel and the bar under Jotunn's GUI root, which each scene makes anew; with
        /// CompactXpBar the bar EpicMMO put under the game's HUD is hidden until a restart.
        /// </summary>
        private void Build()
        {
            var gui = GUIManager.Instance;
            var corner = new Vector2(1f, 0f);
            var pos = RebirthConfig.HudPosition.Value;
            _panel = gui.CreateText("", GUIManager.CustomGUIFront.transform, corner, corner, pos, gui.AveriaSerifBold, 18,
                Color.white, true, Color.black, 220f, 70f, false);
            _panel.name = "EchoHud";
            _text = _panel.GetComponent<Text>();
            _text.alignment = TextAnchor.LowerRight;
            _text.supportRichText = true;
            _panel.SetActive(false);

            var top = new Vector2(0.5f, 1f);
            float width = 360f * RebirthConfig.XpBarScale.Value;
            _bar = new GameObject("XpBar", typeof(RectTransform));
            var track = (RectTransform)_bar.transform;
            track.anchorMin = track.anchorMax = top;
            track.anchoredPosition = RebirthConfig.XpBarPosition.Value;
            track.sizeDelta = new Vector2(width, 6f);
            track.SetParent(GUIManager.CustomGUIFront.transform);
            _bar.AddComponent<Image>().color = new Color(0f, 0f, 0f, RebirthConfig.XpBarBackgroundAlpha.Value);
            var fill = new GameObject("XpBarFill", typeof(RectTransform));
            fill.AddComponent<Image>().color = new Color(0.62f, 0.86f, 1f);
            _fill = (RectTransform)fill.transform;
            _fill.SetParent(track);
            _bar.SetActive(false);

            if (RebirthConfig.CompactXpBar.Value && Hud.instance != null)
                Hud.instance.m_rootObject.transform.Find("ExpPanel(Clone)")?.gameObject.SetActive(false);
        }

        private void Update()
        {
            EchoShop.Update();
            if (_panel == null) return;
            var st = Wallet.State;
            bool show = Wallet.Ready && (RebirthConfig.HudAlwaysVisible.Value || InventoryGui.IsVisible() || EchoShop.IsOpen || Time.time < _until);
            if (_panel.activeSelf != show) _panel.SetActive(show);
            if (show)
                _text.text = $"<color=#ffd173>{st.Echoes:N0}</color> Echoes"
                             + (st.Debt > 0 ? $"\n<color=#ff6060>Debt {st.Debt:N0}</color>" : "")
                             + $"\nFlask {st.FlaskLeft}/{st.MaxCharges(RebirthConfig.Settings)}";

            var xp = Plugin.Xp;
            bool bar = RebirthConfig.CompactXpBar.Value && xp != null && xp.Available && Player.m_localPlayer != null;
            if (_bar.activeSelf != bar) _bar.SetActive(bar);
            if (bar)
            {
                long need = xp.NeedExp;
                float progress = need > 0 ? System.Math.Min(1f, System.Math.Max(0f, (float)xp.Exp / need)) : 0f;
                var track = (RectTransform)_bar.transform;
                _fill.sizeDelta = new Vector2(track.sizeDelta.x * progress, track.sizeDelta.y);
            }
        }
    }
}
