/*
 * Adds a Connect Deadlock button and status line on the right of the main menu, plus a modal where
 * a Deadlock path is entered and passed to DeadlockInstallation. Tick owns one static instance: it
 * destroys it when the main menu is gone or replaced, builds it once the logbook button exists,
 * and waits 5 seconds after a failed build. Each Tick then shows or hides the canvas and copies
 * installation state into the labels and buttons. Controls are clones of the logbook button and
 * show tokens that Install registers.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UI = UnityEngine.UI;

namespace GalbeZa
{
    // Reliable main-menu entry point for choosing and verifying Deadlock.
    public sealed class DeadlockLinkMenu : MonoBehaviour
    {
        /// <summary>
        /// The one live menu; Tick replaces it whenever MainMenuController.instance changes.
        /// </summary>
        static DeadlockLinkMenu instance;
        MainMenuController menu;
        GameObject modal;
        TMP_InputField path;
        TextMeshProUGUI status;
        TextMeshProUGUI summary;
        HGButton connect;
        HGButton disconnect;
        TMP_FontAsset font;
        /// <summary>
        /// Selection captured by Open so Close can hand focus back to it.
        /// </summary>
        GameObject previousSelection;
        /// <summary>
        /// Set by Connect and cleared by Tick once the installation check has finished.
        /// </summary>
        bool busy;
        /// <summary>
        /// Static so it outlives a destroyed instance; it starts at 0, so the first Build is tried
        /// at once, and after a failure it holds the unscaled time before which no rebuild is
        /// tried.
        /// </summary>
        static float retryAt;

        internal static void Install()
        {
            LanguageAPI.Add("SEVEN_LINK_OPEN", "Connect Deadlock");
            LanguageAPI.Add("SEVEN_LINK_OPEN_DESC", "Link your local Deadlock installation to unlock Deadlock characters.");
            LanguageAPI.Add("SEVEN_LINK_CONNECT", "Connect");
            LanguageAPI.Add("SEVEN_LINK_UNLINK", "Disconnect");
            LanguageAPI.Add("SEVEN_LINK_CLOSE", "Close");
        }

        /// <summary>
        /// Works by polling, so it has to be called repeatedly; it both maintains the menu's
        /// lifetime and refreshes its contents from DeadlockInstallation.
        /// </summary>
        internal static void Tick()
        {
            var current = MainMenuController.instance;
            // With no main menu controller the menu object is destroyed and nothing else runs.
            if (!current)
            {
                if (instance) Destroy(instance.gameObject);
                return;
            }
            // Rebuild after leaving and returning to the main menu.
            if (instance && instance.menu != current)
            {
                Destroy(instance.gameObject);
                instance = null;
            }
            if (!instance)
            {
                // Build clones the logbook button, so construction waits until it exists and any
                // retry delay has passed.
                if (!current.logbookButton || Time.unscaledTime < retryAt) return;
                try { Build(current); }
                catch (Exception e)
                {
                    // Build assigns instance before finishing, so a half-built menu may exist and
                    // is destroyed here.
                    if (instance) Destroy(instance.gameObject);
                    instance = null;
                    // Example: a failure at 12.0 s unscaled blocks rebuilding until 17.0 s.
                    retryAt = Time.unscaledTime + 5f;
                    SevenAssets.Log.LogError("Deadlock connection menu: " + e);
                    return;
                }
            }
            // Hidden during a run, while settings or the Deadlock store are open, or when the
            // logbook button is not active in the hierarchy.
            bool show = current.isActiveAndEnabled && current.logbookButton.gameObject.activeInHierarchy &&
                !Run.instance && !SettingsPanelController.settingsPanelOpen && !DeadlockStoreUI.IsOpen;
            instance.gameObject.SetActive(show);
            // Hiding also closes an open modal, so focus goes back to the previous selection.
            if (!show && instance.modal.activeSelf) instance.Close();
            if (!show) return;
            instance.summary.text = DeadlockInstallation.Checking ? "Checking installation..." :
                DeadlockInstallation.Linked ? "Connected — characters unlocked" : "Not connected — characters locked";
            instance.status.text = DeadlockInstallation.Status;
            instance.status.color = DeadlockInstallation.Linked ? new Color(.60f, .95f, .67f) : new Color(.92f, .86f, .72f);
            instance.connect.interactable = !DeadlockInstallation.Checking;
            // Disconnect stays usable while a check is in progress, not only once linked.
            instance.disconnect.interactable = DeadlockInstallation.Linked || DeadlockInstallation.Checking;
            // First Tick after a check started by Connect ends; the field is set to the saved path
            // only on success, so a rejected path stays editable.
            if (instance.busy && !DeadlockInstallation.Checking)
            {
                instance.busy = false;
                if (DeadlockInstallation.Linked) instance.path.text = DeadlockInstallation.SavedPath;
            }
            if (instance.modal.activeSelf && Input.GetKeyDown(KeyCode.Escape)) instance.Close();
        }

        static void Build(MainMenuController menu)
        {
            // The root starts inactive and is activated only after every child is built.
            var go = new GameObject("DeadlockConnectionMenu", typeof(RectTransform));
            go.SetActive(false);
            go.layer = menu.logbookButton.gameObject.layer;
            // Uses the logbook button's event system so the cloned buttons get input from the same
            // source.
            go.AddComponent<MPEventSystemProvider>().eventSystem = menu.logbookButton.eventSystem;
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 550;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Matching height only: at 2560x1440 the UI scales by 1440/1080 = 1.33 whatever the
            // width.
            scaler.matchWidthOrHeight = 1f;
            go.AddComponent<UI.GraphicRaycaster>();
            // instance is assigned before the rest of construction, which is why a failure caught
            // in Tick must destroy it.
            instance = go.AddComponent<DeadlockLinkMenu>();
            instance.menu = menu;
            // Null when the logbook has no text child; Text then keeps the TextMeshPro default
            // font.
            instance.font = menu.logbookButton.GetComponentInChildren<TextMeshProUGUI>(true)?.font;

            var entry = instance.Button(go.transform, "ConnectDeadlock", Vector2.zero, new Vector2(310, 62), "SEVEN_LINK_OPEN", instance.Open).GetComponent<RectTransform>();
            entry.pivot = new Vector2(1, .5f);
            // Pivot and anchors sit on the right middle, so the -40 offset below counts inward
            // from the screen's right edge.
            entry.anchorMin = entry.anchorMax = new Vector2(1, .5f);
            // Place it on the right side of the main menu.
            entry.anchoredPosition = new Vector2(-40, 0f);
            instance.summary = instance.Text(go.transform, "ConnectionSummary", Vector2.zero, new Vector2(330, 52), 17, "");
            instance.summary.rectTransform.pivot = new Vector2(1, .5f);
            instance.summary.rectTransform.anchorMin = instance.summary.rectTransform.anchorMax = new Vector2(1, .5f);
            // The summary's right edge is 30 units in from the screen edge and its centre 51 units
            // under the button's centre.
            instance.summary.rectTransform.anchoredPosition = new Vector2(-30, -51);

            var modal = instance.Rect(go.transform, "ConnectionModal", Vector2.zero, Vector2.zero);
            modal.anchorMin = Vector2.zero;
            // Stretches over the whole canvas; the dim raycast-targeted image blocks clicks on the
            // menu behind it.
            modal.anchorMax = Vector2.one;
            instance.modal = modal.gameObject;
            var blocker = modal.gameObject.AddComponent<Image>();
            blocker.color = new Color(0, 0, 0, .78f);
            blocker.raycastTarget = true;

            var panel = instance.Rect(modal, "Panel", Vector2.zero, new Vector2(870, 430));
            var bg = panel.gameObject.AddComponent<Image>();
            bg.color = new Color(.055f, .075f, .09f, .99f);
            instance.Text(panel, "Title", new Vector2(0, 154), new Vector2(790, 58), 35, "Deadlock Installation");
            instance.Text(panel, "Explanation", new Vector2(0, 94), new Vector2(790, 60), 21, "Link your installed copy of Deadlock to unlock Deadlock characters.\nSelect your Deadlock folder, game folder, or deadlock.exe.");
            instance.BuildInput(panel);
            instance.status = instance.Text(panel, "Status", new Vector2(0, -55), new Vector2(790, 75), 19, DeadlockInstallation.Status);
            instance.connect = instance.Button(panel, "Connect", new Vector2(-270, -148), new Vector2(208, 55), "SEVEN_LINK_CONNECT", instance.Connect);
            instance.disconnect = instance.Button(panel, "Disconnect", new Vector2(0, -148), new Vector2(208, 55), "SEVEN_LINK_UNLINK", instance.Disconnect);
            var close = instance.Button(panel, "Close", new Vector2(270, -148), new Vector2(208, 55), "SEVEN_LINK_CLOSE", instance.Close);
            // Explicit navigation for controllers: up and down move between the path field and the
            // buttons, left and right along the button row.
            instance.path.navigation = new UI.Navigation { mode = UI.Navigation.Mode.Explicit, selectOnDown = instance.connect, selectOnUp = close };
            instance.connect.navigation = new UI.Navigation { mode = UI.Navigation.Mode.Explicit, selectOnUp = instance.path, selectOnDown = instance.path, selectOnRight = instance.disconnect };
            instance.disconnect.navigation = new UI.Navigation { mode = UI.Navigation.Mode.Explicit, selectOnUp = instance.path, selectOnDown = instance.path, selectOnLeft = instance.connect, selectOnRight = close };
            close.navigation = new UI.Navigation { mode = UI.Navigation.Mode.Explicit, selectOnUp = instance.path, selectOnDown = instance.path, selectOnLeft = instance.disconnect };
            instance.modal.SetActive(false);
            go.SetActive(true);
            SevenAssets.Log.LogInfo("Connect Deadlock button added on the right of the main menu.");
        }

        /// <summary>
        /// Anchor and pivot are centred, so position is an offset from the parent's centre; the new
        /// object takes the parent's layer.
        /// </summary>
        RectTransform Rect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var rect = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }
        TextMeshProUGUI Text(Transform parent, string name, Vector2 position, Vector2 size, float textSize, string text)
        {
            var rect = Rect(parent, name, position, size);
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font) label.font = font;
            label.fontSize = textSize;
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(.94f, .94f, .91f);
            // Labels do not block raycasts, so clicks reach the controls underneath.
            label.raycastTarget = false;
            label.text = text;
            return label;
        }
        HGButton Button(Transform parent, string name, Vector2 position, Vector2 size, string token, UnityEngine.Events.UnityAction action)
        {
            // Clones the logbook button to reuse its skin and behaviour, then strips what belongs
            // to the logbook.
            var go = UnityEngine.Object.Instantiate(menu.logbookButton.gameObject, parent, false);
            go.name = name;
            foreach (var rect in go.GetComponentsInChildren<Transform>(true)) rect.gameObject.layer = parent.gameObject.layer;
            var skinController = go.GetComponent<RoR2.UI.SkinControllers.ButtonSkinController>();
            if (skinController)
            {
                // Turns off the skin's recommended size so the requested size is kept.
                skinController.useRecommendedButtonWidth = false;
                skinController.useRecommendedButtonHeight = false;
            }
            SevenMenuButtonLayout.Configure(go.GetComponent<RectTransform>(), position, size);
            var button = go.GetComponent<HGButton>();
            // A fresh click event drops the listeners copied from the logbook button.
            button.onClick = new UI.Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
            button.hoverToken = "SEVEN_LINK_OPEN_DESC";
            var labels = go.GetComponentsInChildren<LanguageTextMeshController>(true);
            // Keep one main label; hide the other localization controllers.
            var selected = labels.FirstOrDefault(l => l.token == "TITLE_LOGBOOK")
                ?? labels.OrderByDescending(l => { var r = l.transform as RectTransform; return r ? r.rect.width : 0f; }).FirstOrDefault();
            foreach (var candidate in labels)
            {
                if (candidate == selected)
                {
                    candidate.token = token;
                    var label = candidate.GetComponent<TextMeshProUGUI>();
                    if (label)
                    {
                        label.enableAutoSizing = true;
                        label.fontSizeMax = 26;
                        label.fontSizeMin = 16;
                    }
                }
                else if (candidate.gameObject != go) candidate.gameObject.SetActive(false);
            }
            // Remove the copied viewable tag; it is not part of this control.
            foreach (var viewableTag in go.GetComponentsInChildren<ViewableTag>(true))
            {
                // Tags on children hide their whole object; a tag on the root only loses the
                // component.
                if (viewableTag.gameObject != go) viewableTag.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(viewableTag);
            }
            go.SetActive(true);
            return button;
        }
        void BuildInput(Transform parent)
        {
            var row = Rect(parent, "DeadlockPath", new Vector2(0, 17), new Vector2(790, 54));
            var bg = row.gameObject.AddComponent<Image>();
            bg.color = new Color(.12f, .15f, .18f);
            // Path entry: a single-line field of up to 4096 characters, its text clipped by a
            // RectMask2D viewport.
            path = row.gameObject.AddComponent<TMP_InputField>();
            path.targetGraphic = bg;
            path.lineType = TMP_InputField.LineType.SingleLine;
            path.characterLimit = 4096;
            var clip = Rect(row, "TextArea", Vector2.zero, new Vector2(758, 50));
            clip.gameObject.AddComponent<UI.RectMask2D>();
            var text = Text(clip, "Value", Vector2.zero, new Vector2(750, 48), 21, "");
            text.alignment = TextAlignmentOptions.Left;
            text.enableWordWrapping = false;
            var placeholder = Text(clip, "Placeholder", Vector2.zero, new Vector2(750, 48), 20, "Paste your Deadlock folder or deadlock.exe path");
            placeholder.alignment = TextAlignmentOptions.Left;
            placeholder.color = new Color(.60f, .64f, .66f);
            path.textViewport = clip;
            path.textComponent = text;
            path.placeholder = placeholder;
            // Submitting the field, for example with Enter, starts a connection check.
            path.onSubmit.AddListener(_ => Connect());
        }
        void Open()
        {
            // Falls back to the current event system if the logbook button has none.
            var es = menu.logbookButton.eventSystem ? menu.logbookButton.eventSystem : EventSystem.current;
            previousSelection = es ? es.currentSelectedGameObject : null;
            path.text = DeadlockInstallation.SavedPath;
            modal.SetActive(true);
            if (es) es.SetSelectedGameObject(path.gameObject);
            path.ActivateInputField();
        }
        void Connect()
        {
            // Ignored while a check is running; otherwise busy lets Tick notice when this check
            // finishes.
            if (DeadlockInstallation.Checking) return;
            busy = true;
            DeadlockInstallation.Connect(path.text);
        }
        void Disconnect()
        {
            DeadlockInstallation.Disconnect();
            path.text = "";
            // Clearing busy keeps Tick from refilling the field after a disconnect.
            busy = false;
        }
        void Close()
        {
            modal.SetActive(false);
            // Return focus without leaving the path editor selected.
            var es = menu.logbookButton.eventSystem ? menu.logbookButton.eventSystem : EventSystem.current;
            // Falls back to the logbook button when nothing was selected or that object is gone.
            if (es) es.SetSelectedGameObject(previousSelection ? previousSelection : menu.logbookButton.gameObject);
        }
    }
}
