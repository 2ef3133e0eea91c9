using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace GalbeZa
{
    /// <summary>
    /// A short line on the HUD naming the shop's key, shown while the local body can use the shop
    /// and the window is shut.
    /// </summary>
    internal static class ShopPrompt
    {
        private static TextMeshProUGUI line;
        private static HUD owner;

        internal static void Tick()
        {
            var body = DeadlockStoreUI.LocalBody();
            // At the menu there is no body, so nothing shows there.
            bool show = body && body.healthComponent && body.healthComponent.alive
                && DeadlockStore.Enabled(body) && !DeadlockStoreUI.IsOpen;
            var hud = show ? DeadlockStoreUI.HudFor(body) : null;
            if (!hud) { if (line) line.gameObject.SetActive(false); return; }
            // The line belongs to one HUD and goes with it; a new HUD gets a new line.
            if (!line || owner != hud) Build(hud);
            // Rewritten every frame, so a key changed in the config shows at once.
            line.text = "Press <b>" + ShopKey.Label(ShopKey.Current) + "</b> to open the Curiosity Shop";
            line.gameObject.SetActive(true);
        }

        private static void Build(HUD hud)
        {
            if (line) Object.Destroy(line.gameObject);
            owner = hud;
            // The HUD's own font, looked up before our line joins the HUD.
            var hudText = hud.GetComponentInChildren<TextMeshProUGUI>(true);
            var go = new GameObject("CuriosityShopPrompt", typeof(RectTransform)) { layer = hud.mainContainer.layer };
            var r = (RectTransform)go.transform;
            r.SetParent(hud.mainContainer.transform, false);
            // Bottom centre, clear of the health bar on the left and the skills on the right.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0f);
            r.sizeDelta = new Vector2(600, 30);
            r.anchoredPosition = new Vector2(0f, 150f);
            line = go.AddComponent<HGTextMeshProUGUI>();
            if (hudText) line.font = hudText.font;
            line.fontSize = 18;
            line.color = new Color(0.92f, 0.88f, 0.8f, 0.75f);
            line.alignment = TextAlignmentOptions.Center;
            line.enableWordWrapping = false;
            line.raycastTarget = false;   // a reminder, never in the way of a click
        }
    }
}
