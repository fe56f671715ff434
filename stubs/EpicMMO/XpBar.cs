/*
 * Stand-in for the EpicMMO mod's plugin, which can't be had here: as with its setting OldXPBar on,
 * at Hud.Awake it puts a copy of its "ExpPanel" under the game's HUD root, with the texts "Lvl"
 * and "Exp" and the fill "Bar/Fil", and keeps them showing the level system.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicMMOSystem
{
    [BepInPlugin("EpicMMOSystem", "EpicMMOSystem", "1.0.0")]
    public class XpBarPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("EpicMMOSystem").PatchAll(typeof(XpBarPlugin).Assembly);

        private static GameObject Child(string name, Transform parent, float width)
        {
            var go = new GameObject(name, typeof(RectTransform));
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, 10f);
            go.transform.SetParent(parent);
            return go;
        }

        [HarmonyPatch(typeof(Hud), "Awake")]
        private static class OldXpBar
        {
            private static void Postfix()
            {
                var asset = new GameObject("ExpPanel", typeof(RectTransform));
                Child("Lvl", asset.transform, 60f).AddComponent<Text>();
                Child("Exp", asset.transform, 120f).AddComponent<Text>();
                Child("Fil", Child("Bar", asset.transform, 400f).transform, 0f).AddComponent<Image>();
                Object.Instantiate(asset, Hud.instance.m_rootObject.transform, false).AddComponent<XpBar>();
                Object.Destroy(asset);
            }
        }
    }

    public class XpBar : MonoBehaviour
    {
        private void Update()
        {
            var xp = LevelSystem.Instance;
            transform.Find("Lvl").GetComponent<Text>().text = $"Lvl {xp.getLevel()}";
            transform.Find("Exp").GetComponent<Text>().text = $"{xp.getCurrentExp()} / {xp.getNeedExp()}";
            var bar = (RectTransform)transform.Find("Bar");
            ((RectTransform)bar.Find("Fil")).sizeDelta = new Vector2(bar.sizeDelta.x * xp.getCurrentExp() / xp.getNeedExp(), 10f);
        }
    }
}
