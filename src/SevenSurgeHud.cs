using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeZa
{
    /// <summary>
    /// The Power Surge meter on the HUD. It reads the hidden buffs SevenRuntime publishes, since
    /// the meter itself only runs on the server.
    /// </summary>
    internal static class SevenSurgeHud
    {
        static readonly List<Meter> meters = new List<Meter>();

        internal static void Install() => HUD.onHudTargetChangedGlobal += Attach;

        internal static void Uninstall()
        {
            HUD.onHudTargetChangedGlobal -= Attach;
            foreach (var meter in meters) if (meter) Object.Destroy(meter);
            meters.Clear();
        }

        /// <summary>
        /// One meter per HUD, however often its target changes: the meter reads whichever body the
        /// HUD watches each frame.
        /// </summary>
        static void Attach(HUD hud)
        {
            meters.RemoveAll(meter => !meter);
            if (hud && !hud.GetComponent<Meter>()) meters.Add(hud.gameObject.AddComponent<Meter>());
        }

        internal sealed class Meter : MonoBehaviour
        {
            static readonly Color Back = new Color(0.04f, 0.05f, 0.08f, 0.8f), Charging = new Color(0.35f, 0.75f, 1f),
                Surging = new Color(1f, 0.82f, 0.3f), Glow = new Color(1f, 1f, 1f, 0.3f);
            HUD hud;
            RectTransform root, fill;
            RawImage fillImage;
            GameObject glow;
            TextMeshProUGUI value;

            void Awake() => hud = GetComponent<HUD>();

            /// <summary>
            /// Root lives in the HUD's cluster, not under this object, so it is destroyed explicitly.
            /// </summary>
            void OnDestroy() { if (root) Destroy(root.gameObject); }

            void LateUpdate()
            {
                var target = hud ? hud.targetBodyObject : null;
                var body = target ? target.GetComponent<CharacterBody>() : null;
                int charge = Count(body, SevenSurgeBuffs.Charge), active = Count(body, SevenSurgeBuffs.Active),
                    recent = Count(body, SevenSurgeBuffs.RecentElectric);
                // Hidden, not destroyed, for bodies that carry none of the buffs.
                if (charge + active + recent == 0) { if (root) root.gameObject.SetActive(false); return; }
                // Build fails while the HUD has no health bar yet and is retried next frame.
                if (!root && !Build()) return;
                root.gameObject.SetActive(true);
                // Charge stacks are percent; active stacks are the seconds left of the surge.
                fill.anchorMax = new Vector2(active > 0 ? active / SevenSurgeMeter.Duration : charge / 100f, 1f);
                fillImage.color = active > 0 ? Surging : Charging;
                value.text = active > 0 ? active + "s" : charge + "%";
                glow.SetActive(recent > 0);
            }

            static int Count(CharacterBody body, BuffDef buff) => body && buff ? body.GetBuffCount(buff) : 0;

            bool Build()
            {
                if (!hud.healthBar) return false;
                // In the cluster that holds the health bar, so the meter moves with it.
                Transform host = hud.healthBar.transform;
                while (host.parent && host.name != "BottomLeftCluster") host = host.parent;
                if (host.name != "BottomLeftCluster") host = hud.healthBar.transform.parent;
                root = Rect(host, "SevenSurgeHud", new Vector2(0f, 1f), new Vector2(0f, 1f));
                // A 220 × 18 strip in the cluster's top left corner.
                root.pivot = new Vector2(0f, 1f);
                root.sizeDelta = new Vector2(220f, 18f);
                root.anchoredPosition = new Vector2(24f, -4f);
                Rect(root, "Back", Vector2.zero, Vector2.one).gameObject.AddComponent<RawImage>().color = Back;
                fill = Rect(root, "Fill", Vector2.zero, Vector2.one);
                fillImage = fill.gameObject.AddComponent<RawImage>();
                glow = Rect(root, "Glow", Vector2.zero, Vector2.one).gameObject;
                glow.AddComponent<RawImage>().color = Glow;
                value = Rect(root, "Value", Vector2.zero, Vector2.one).gameObject.AddComponent<HGTextMeshProUGUI>();
                // The bar's own number gives the HUD's font.
                var barText = hud.healthBar.GetComponentInChildren<TextMeshProUGUI>(true);
                if (barText) value.font = barText.font;
                value.fontSize = 16f;
                value.alignment = TextAlignmentOptions.Center;
                value.enableWordWrapping = false;
                // A readout only: it must not catch the cursor.
                foreach (var graphic in root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                return true;
            }

            static RectTransform Rect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax)
            {
                var r = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.GetComponent<RectTransform>();
                r.SetParent(parent, false);
                r.anchorMin = anchorMin;
                r.anchorMax = anchorMax;
                r.offsetMin = r.offsetMax = Vector2.zero;
                return r;
            }
        }
    }
}
