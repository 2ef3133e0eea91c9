/*
 * Adds a Harmony postfix to EquipmentIcon.LateUpdate. Each frame, an icon whose body has Electric
 * Punch selected gets a SevenPunchHudOverlay that draws the punch image, greys it during punch
 * states or cooldown, and shows the seconds left. When the punch is not selected, the overlay puts
 * back the cooldown and stock text it hid. Exceptions in the postfix are logged as warnings
 * instead of escaping the game's UI update.
 */
using System;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeZa
{
    /// <summary>Shows the held Electric Punch in the equipment slot and ticks its cooldown there.</summary>
    internal static class SevenPunchHud
    {
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            var fn = HarmonyLib.AccessTools.Method(typeof(EquipmentIcon), "LateUpdate");
            // Without the method there is no patch, and the equipment icon works unchanged.
            if (fn == null)
            {
                SevenAssets.Log.LogWarning("Electric Punch: EquipmentIcon.LateUpdate not found; no HUD icon.");
                return;
            }
            harmony.Patch(fn, postfix: new HarmonyLib.HarmonyMethod(typeof(SevenPunchHud), nameof(Postfix)));
        }

        static void Postfix(EquipmentIcon __instance)
        {
            try
            {
                // Icons showing the alternate equipment are left alone.
                if (!__instance || __instance.displayAlternateEquipment) return;
                var slot = __instance.targetEquipmentSlot;
                // body is null when the icon has no slot, and that null goes to Selected as it is.
                var body = slot ? slot.characterBody : null;
                bool held = SevenPunch.Selected(body);
                var overlay = __instance.GetComponent<SevenPunchHudOverlay>();
                if (!held)
                {
                    if (overlay) overlay.Hide(__instance);
                    return;
                }
                // The overlay is added once per icon, the first time the punch is held.
                if (!overlay) overlay = __instance.gameObject.AddComponent<SevenPunchHudOverlay>();
                overlay.Show(__instance, body);
            }
            catch (Exception ex)
            {
                SevenAssets.Log.LogWarning("Electric Punch HUD: " + ex.Message);
            }
        }
    }

    public sealed class SevenPunchHudOverlay : MonoBehaviour
    {
        RawImage image;
        bool shown;
        /// <summary>
        /// Shared by every overlay and loaded on first use.
        /// </summary>
        static Texture2D texture;

        internal void Show(EquipmentIcon icon, CharacterBody body)
        {
            // The child image is built once and stretched over the icon's own image by full
            // anchors and zero offsets. raycastTarget is off so it does not catch pointer input.
            if (!image && icon.iconImage)
            {
                if (!texture) texture = SevenAssets.Texture("punch_hud.png");
                var go = new GameObject("SevenPunchHudIcon", typeof(RectTransform));
                var rect = (RectTransform)go.transform;
                rect.SetParent(icon.iconImage.rectTransform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                image = go.AddComponent<RawImage>();
                image.texture = texture;
                image.raycastTarget = false;
            }
            shown = true;
            // Forced active so the punch image is visible whatever the slot's own display state.
            if (icon.displayRoot) icon.displayRoot.SetActive(true);
            if (image)
            {
                image.enabled = true;
                var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
                // Any of the four punch states on the Weapon machine counts as in action.
                bool inAction = weapon && (weapon.state is SevenPunchStart || weapon.state is SevenPunchLight ||
                                           weapon.state is SevenPunchHeavy || weapon.state is SevenPunchHeavyHit);
                float remaining = body.TryGetComponent(out SevenPunchInput input) ? input.Remaining : 0f;
                // Greyed while a punch runs or the cooldown is above zero, and white when ready.
                image.color = inAction || remaining > 0f ? new Color(0.4f, 0.4f, 0.45f, 1f) : Color.white;
                if (icon.cooldownText)
                {
                    icon.cooldownText.gameObject.SetActive(remaining > 0f);
                    // Rounded up, so 0.2 s left reads 1. The number disappears only when Remaining
                    // reaches 0.
                    if (remaining > 0f) icon.cooldownText.text = Mathf.CeilToInt(remaining).ToString();
                }
            }
            else if (icon.cooldownText) icon.cooldownText.gameObject.SetActive(false);
            // Stock, flash and auto-cast elements are hidden while the punch occupies the slot.
            if (icon.stockText) icon.stockText.gameObject.SetActive(false);
            if (icon.stockFlashPanelObject) icon.stockFlashPanelObject.SetActive(false);
            if (icon.reminderFlashPanelObject) icon.reminderFlashPanelObject.SetActive(false);
            if (icon.isAutoCastPanelObject) icon.isAutoCastPanelObject.SetActive(false);
            // The tooltip shows the punch skill's name and description tokens instead of the
            // equipment's.
            if (icon.tooltipProvider && SevenPunch.PunchDef)
            {
                icon.tooltipProvider.titleToken = SevenPunch.PunchDef.skillNameToken;
                icon.tooltipProvider.bodyToken = SevenPunch.PunchDef.skillDescriptionToken;
            }
        }

        internal void Hide(EquipmentIcon icon)
        {
            // Hide is called every frame the punch is not held. The shown flag limits the restore
            // to once after each Show.
            if (!shown) return;
            shown = false;
            if (image) image.enabled = false;
            if (icon.cooldownText) icon.cooldownText.gameObject.SetActive(true);
            if (icon.stockText) icon.stockText.gameObject.SetActive(true);
        }
    }
}
