// Stand-in for the game's UI (HUD, buttons, labels, tooltips, settings panel, character select, main menu): only what this plug-in calls, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ConVar;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : EventSystem
    {
        [NonSerialized] public int cursorOpenerCount;
    }

    public class MPEventSystemProvider : MonoBehaviour { public MPEventSystem eventSystem; }

    public class MPButton : Button
    {
        public MPEventSystem eventSystem
        {
            get
            {
                var provider = GetComponentInParent<MPEventSystemProvider>();
                return provider && provider.eventSystem ? provider.eventSystem : LocalUserManager.GetFirstLocalUser()?.eventSystem;
            }
        }
    }

    public class HGButton : MPButton { public string hoverToken; }
    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    /// <summary>Shows the language string of its token in the text beside it.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        [SerializeField] string _token;
        public string token { get => _token; set { _token = value; Apply(); } }
        void OnEnable() => Apply();
        void Apply() { var text = GetComponent<TMP_Text>(); if (text) text.text = Language.GetString(_token); }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken, bodyToken, overrideTitleText, overrideBodyText;
        public Color titleColor = Color.white;
        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken) : overrideTitleText;
    }

    public class SelectableDescriptionUpdater : MonoBehaviour { public string selectableDescriptionToken; }
    public class ViewableTag : MonoBehaviour { }

    public class HealthBar : MonoBehaviour
    {
        [NonSerialized] public HealthComponent source;
        public TextMeshProUGUI label;
        void Update() { if (label) label.text = source ? Mathf.CeilToInt(source.health + source.shield) + " / " + Mathf.CeilToInt(source.fullCombinedHealth) : ""; }
    }

    public class MoneyText : MonoBehaviour
    {
        public TextMeshProUGUI targetText;
        public int targetValue;
        public string sound = "Play_UI_coin";
        /// <summary>
        /// This stub writes targetValue into the text at once and never plays the sound; the game's
        /// MoneyText counts its shown amount toward targetValue over time and plays the coin sound
        /// as it does.
        /// </summary>
        void Update() { if (targetText) targetText.text = targetValue.ToString(); }
    }

    public class AllyCardController : MonoBehaviour
    {
        [NonSerialized] public CharacterMaster sourceMaster;
        public bool shouldIndent;
        public TextMeshProUGUI nameLabel;
        void Update() { if (nameLabel) nameLabel.text = Util.GetBestMasterName(sourceMaster); }
    }

    /// <summary>One card per ally of the watched player: the other masters of its team.</summary>
    public class AllyCardManager : MonoBehaviour
    {
        [NonSerialized] public CharacterMaster sourceMaster;
        readonly Dictionary<CharacterMaster, AllyCardController> cards = new Dictionary<CharacterMaster, AllyCardController>();
        void Update()
        {
            var allies = sourceMaster ? FindObjectsOfType<CharacterMaster>().Where(m => m != sourceMaster && m.teamIndex == sourceMaster.teamIndex).ToList() : new List<CharacterMaster>();
            foreach (var gone in cards.Keys.Where(m => !allies.Contains(m)).ToArray()) { if (cards[gone]) Destroy(cards[gone].gameObject); cards.Remove(gone); }
            foreach (var master in allies.Where(m => !cards.ContainsKey(m)))
            {
                var go = new GameObject("AllyCard", typeof(RectTransform)) { layer = gameObject.layer };
                go.transform.SetParent(transform, false);
                go.AddComponent<LayoutElement>();
                var card = go.AddComponent<AllyCardController>();
                card.sourceMaster = master;
                card.shouldIndent = !master.playerCharacterMasterController;
                var label = new GameObject("Name", typeof(RectTransform)) { layer = gameObject.layer };
                label.transform.SetParent(go.transform, false);
                card.nameLabel = label.AddComponent<HGTextMeshProUGUI>();
                cards[master] = card;
            }
        }
    }

    public class EquipmentIcon : MonoBehaviour
    {
        [NonSerialized] public EquipmentSlot targetEquipmentSlot;
        public bool displayAlternateEquipment;
        public RawImage iconImage;
        public GameObject displayRoot, stockFlashPanelObject, reminderFlashPanelObject, isAutoCastPanelObject;
        public TextMeshProUGUI cooldownText, stockText;
        public TooltipProvider tooltipProvider;
        /// <summary>Shows the slot's equipment, its cooldown and its stock.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate()
        {
            bool has = targetEquipmentSlot && targetEquipmentSlot.equipmentIndex != EquipmentIndex.None;
            if (displayRoot) displayRoot.SetActive(has);
            if (cooldownText) { cooldownText.gameObject.SetActive(has && targetEquipmentSlot.cooldownTimer > 0f); if (has) cooldownText.text = Mathf.CeilToInt(targetEquipmentSlot.cooldownTimer).ToString(); }
            if (stockText) { stockText.gameObject.SetActive(has); if (has) stockText.text = targetEquipmentSlot.stock.ToString(); }
        }
    }

    /// <summary>The player's HUD: the health bar, money, lunar coins, ally cards and equipment icon of the watched master.</summary>
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;
        public GameObject mainContainer;
        public HealthBar healthBar;
        public MoneyText moneyText, lunarCoinText;
        public AllyCardManager allyCardManager;
        public EquipmentIcon[] equipmentIcons = new EquipmentIcon[0];
        [NonSerialized] CharacterMaster targetMasterField;
        /// <summary>Fires when a HUD gets a new master to watch.</summary>
        public static event Action<HUD> onHudTargetChangedGlobal;
        public CharacterMaster targetMaster { get => targetMasterField; set { if (targetMasterField == value) return; targetMasterField = value; onHudTargetChangedGlobal?.Invoke(this); } }
        public GameObject targetBodyObject => targetMaster ? targetMaster.GetBodyObject() : null;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void Update()
        {
            var body = targetBodyObject ? targetBodyObject.GetComponent<CharacterBody>() : null;
            if (healthBar) healthBar.source = body ? body.healthComponent : null;
            if (moneyText && targetMaster) moneyText.targetValue = (int)targetMaster.money;
            if (allyCardManager) allyCardManager.sourceMaster = targetMaster;
            foreach (var icon in equipmentIcons) if (icon) icon.targetEquipmentSlot = body ? body.equipmentSlot : null;
        }

        internal static HUD Create(CharacterMaster master)
        {
            var root = UiBuild.Canvas("HUDSimple(Clone)", 0);
            var hud = root.AddComponent<HUD>();
            hud.targetMaster = master;
            var main = UiBuild.Rect(root.transform, "MainContainer");
            hud.mainContainer = main.gameObject;
            var spring = UiBuild.Rect(UiBuild.Rect(main, "MainUIArea"), "SpringCanvas");
            var upperLeft = UiBuild.Rect(spring, "UpperLeftCluster");
            upperLeft.gameObject.AddComponent<VerticalLayoutGroup>();
            hud.moneyText = Currency(upperLeft, "MoneyRoot", "DollarSign", "$");
            hud.lunarCoinText = Currency(upperLeft, "LunarCoinRoot", "LunarCoinSign", "¤");
            var ally = UiBuild.Rect(spring, "AllyCardContainer");
            ally.anchorMin = new Vector2(0f, 0.5f); ally.anchorMax = new Vector2(0f, 0.9f);
            ally.gameObject.AddComponent<VerticalLayoutGroup>();
            hud.allyCardManager = ally.gameObject.AddComponent<AllyCardManager>();
            var bottomLeft = UiBuild.Rect(spring, "BottomLeftCluster");
            bottomLeft.anchorMin = bottomLeft.anchorMax = Vector2.zero; bottomLeft.pivot = Vector2.zero; bottomLeft.sizeDelta = new Vector2(600, 300);
            var bar = UiBuild.Rect(UiBuild.Rect(bottomLeft, "BarRoots"), "HealthbarRoot");
            hud.healthBar = bar.gameObject.AddComponent<HealthBar>();
            hud.healthBar.label = UiBuild.Text(bar, "ValueText", "");
            var bottomRight = UiBuild.Rect(spring, "BottomRightCluster");
            var slot = UiBuild.Rect(UiBuild.Rect(bottomRight, "Scaler"), "EquipmentSlot");
            var icon = slot.gameObject.AddComponent<EquipmentIcon>();
            var display = UiBuild.Rect(slot, "DisplayRoot");
            icon.displayRoot = display.gameObject;
            icon.iconImage = UiBuild.Rect(display, "IconImage").gameObject.AddComponent<RawImage>();
            icon.cooldownText = UiBuild.Text(display, "CooldownText", "");
            icon.stockText = UiBuild.Text(display, "StockText", "");
            icon.stockFlashPanelObject = UiBuild.Rect(display, "StockFlashPanel").gameObject;
            icon.reminderFlashPanelObject = UiBuild.Rect(display, "ReminderFlashPanel").gameObject;
            icon.isAutoCastPanelObject = UiBuild.Rect(display, "IsAutoCastPanel").gameObject;
            icon.tooltipProvider = slot.gameObject.AddComponent<TooltipProvider>();
            hud.equipmentIcons = new[] { icon };
            return hud;
        }
        static MoneyText Currency(Transform parent, string name, string signName, string sign)
        {
            var box = UiBuild.Rect(parent, name);
            UiBuild.Text(box, signName, sign);
            var money = box.gameObject.AddComponent<MoneyText>();
            money.targetText = UiBuild.Text(box, "ValueText", "0");
            return money;
        }
    }

    /// <summary>Builds plain UI objects for the game's own screens.</summary>
    static class UiBuild
    {
        internal static GameObject Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            var canvas = go.AddComponent<UnityEngine.Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = order;
            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();
            return go;
        }
        internal static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.sizeDelta = Vector2.zero;
            return r;
        }
        internal static HGTextMeshProUGUI Text(Transform parent, string name, string text)
        {
            var t = Rect(parent, name).gameObject.AddComponent<HGTextMeshProUGUI>();
            t.text = text;
            return t;
        }
        internal static HGButton Button(Transform parent, string name, string token, Action click)
        {
            var r = Rect(parent, name);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f); r.sizeDelta = new Vector2(320, 48);
            var button = r.gameObject.AddComponent<HGButton>();
            r.gameObject.AddComponent<SkinControllers.ButtonSkinController>();
            var label = Text(r, "Text", "");
            label.gameObject.AddComponent<LanguageTextMeshController>().token = token;
            if (click != null) button.onClick.AddListener(() => click());
            return button;
        }
    }

    public class SettingsPanelController : MonoBehaviour
    {
        static readonly List<SettingsPanelController> open = new List<SettingsPanelController>();
        public static bool settingsPanelOpen => open.Count > 0;
        static GameObject prefab;
        void OnEnable() => open.Add(this);
        void OnDisable() => open.Remove(this);

        /// <summary>Opens the settings over the current screen, as its button does: a copy of the game's settings panel with its Audio and Gameplay tabs.</summary>
        public static SettingsPanelController Open()
        {
            if (open.Count > 0) return open[0];
            if (!prefab) prefab = BuildPrefab();
            var canvas = UiBuild.Canvas("SettingsCanvas", 400);
            var panel = Instantiate(prefab, canvas.transform, false);
            return panel.GetComponent<SettingsPanelController>();
        }
        public static void Close() { foreach (var p in open.ToArray()) Destroy(p.transform.root.gameObject); open.Clear(); }

        static GameObject BuildPrefab()
        {
            Language.english["SETTING_VOLUME_MASTER"] = "Master Volume"; Language.english["SETTING_VOLUME_SFX"] = "SFX Volume"; Language.english["SETTING_VOLUME_MSX"] = "Music Volume";
            Language.english["SETTING_EXP_AND_MONEY_EFFECTS"] = "Experience and Money Effects"; Language.english["SETTING_SCREEN_SHAKE"] = "Screen Shake";
            Language.english["OPTION_ON"] = "On"; Language.english["OPTION_OFF"] = "Off";
            var panel = GameObject.Asset("SettingsPanel");
            panel.AddComponent<RectTransform>();
            panel.AddComponent<SettingsPanelController>();
            var area = UiBuild.Rect(UiBuild.Rect(panel.transform, "SafeArea"), "SubPanelArea");
            var audio = Row(area, "SettingsSubPanel, Audio");
            Slider(audio, "Master Volume", "volume_master", "SETTING_VOLUME_MASTER");
            Slider(audio, "SFX Volume", "volume_sfx", "SETTING_VOLUME_SFX");
            Slider(audio, "Music Volume", "volume_msx", "SETTING_VOLUME_MSX");
            var gameplay = Row(area, "SettingsSubPanel, Gameplay");
            Carousel(gameplay, "Experience and Money Effects", "exp_and_money_effects", "SETTING_EXP_AND_MONEY_EFFECTS");
            Slider(gameplay, "Screen Shake", "screen_shake_scale", "SETTING_SCREEN_SHAKE");
            return panel;
        }
        static Transform Row(Transform area, string name)
        {
            var tab = UiBuild.Rect(area, name);
            var row = UiBuild.Rect(UiBuild.Rect(UiBuild.Rect(tab, "Scroll View"), "Viewport"), "VerticalLayout");
            row.gameObject.AddComponent<VerticalLayoutGroup>();
            return row;
        }
        static T Control<T>(Transform row, string label, string setting, string token) where T : BaseSettingsControl
        {
            var go = UiBuild.Rect(row, "SettingsEntryButton, " + label).gameObject;
            var button = go.AddComponent<HGButton>();
            button.hoverToken = token + "_DESC";
            go.AddComponent<SelectableDescriptionUpdater>().selectableDescriptionToken = token + "_DESC";
            var control = go.AddComponent<T>();
            control.settingName = setting; control.nameToken = token;
            var name = UiBuild.Text(go.transform, "Text, Name", "");
            control.nameLabel = name.gameObject.AddComponent<LanguageTextMeshController>();
            control.nameLabel.token = token;
            control.valueText = UiBuild.Text(go.transform, "Text, Value", "");
            return control;
        }
        static void Slider(Transform row, string label, string setting, string token) { var s = Control<SettingsSlider>(row, "Slider (" + label + ")", setting, token); s.minValue = 0f; s.maxValue = setting.StartsWith("volume") ? 100f : 2f; }
        static void Carousel(Transform row, string label, string setting, string token)
        {
            var c = Control<CarouselController>(row, "Bool (" + label + ")", setting, token);
            c.choices = new[] { new CarouselController.Choice { suboptionDisplayToken = "OPTION_OFF", convarValue = "0" }, new CarouselController.Choice { suboptionDisplayToken = "OPTION_ON", convarValue = "1" } };
            c.optionalText = c.valueText;
            var image = UiBuild.Rect(c.transform, "Image");
            c.optionalImage = image.gameObject.AddComponent<Image>();
            image.gameObject.SetActive(false);
        }
    }

    /// <summary>A settings row bound to a convar: it shows the convar's value and writes the value chosen.</summary>
    public class BaseSettingsControl : MonoBehaviour
    {
        public enum SettingSource { ConVar }
        public SettingSource settingSource;
        public string settingName, nameToken;
        public LanguageTextMeshController nameLabel;
        public TextMeshProUGUI valueText;
        public bool useConfirmationDialog;
        public string GetCurrentValue() => RoR2.Console.instance?.FindConVar(settingName)?.GetString() ?? "";
        public void SubmitSetting(string newValue) { RoR2.Console.instance?.FindConVar(settingName)?.SetString(newValue); OnUpdateControls(); }
        protected virtual void OnEnable() { if (nameLabel) nameLabel.token = nameToken; OnUpdateControls(); }
        protected virtual void Update() => OnUpdateControls();
        protected virtual void OnUpdateControls() { if (valueText) valueText.text = GetCurrentValue(); }
    }

    public class SettingsSlider : BaseSettingsControl
    {
        public float minValue, maxValue = 1f;
    }

    /// <summary>A row of choices stepped through one at a time; each choice writes its convar value.</summary>
    public class CarouselController : BaseSettingsControl, IPointerClickHandler
    {
        [Serializable] public struct Choice { public string suboptionDisplayToken, convarValue; public Sprite customSprite; }
        public Choice[] choices;
        public TextMeshProUGUI optionalText;
        public Image optionalImage;
        public bool controlsSubsection, forceValidChoice;
        public MonoBehaviour subsectionHelper;
        int Current => choices == null ? -1 : Array.FindIndex(choices, c => c.convarValue == GetCurrentValue());
        public void MoveCarousel(int direction)
        {
            if (choices == null || choices.Length == 0) return;
            int i = Mathf.Max(0, Current);
            SubmitSetting(choices[((i + direction) % choices.Length + choices.Length) % choices.Length].convarValue);
        }
        /// <summary>A click on the row steps to the next choice.</summary>
        public void OnPointerClick(PointerEventData eventData) => MoveCarousel(eventData.button == PointerEventData.InputButton.Right ? -1 : 1);
        protected override void OnUpdateControls()
        {
            int i = Current;
            if (optionalText) optionalText.text = i >= 0 ? Language.GetString(choices[i].suboptionDisplayToken) : GetCurrentValue();
        }
    }

    /// <summary>One survivor's icon on the character select screen; a locked survivor can't be picked.</summary>
    public class SurvivorIconController : MonoBehaviour, IPointerClickHandler
    {
        [NonSerialized] public SurvivorDef survivorDef;
        public TooltipProvider tooltipProvider;
        public TextMeshProUGUI label;
        public bool unlocked { get; private set; }
        void OnEnable() => Rebuild();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rebuild()
        {
            if (!survivorDef) return;
            unlocked = SurvivorCatalog.SurvivorIsUnlockedOnThisClient(survivorDef.survivorIndex);
            if (label) label.text = Language.GetString(survivorDef.displayNameToken ?? survivorDef.cachedName) + (unlocked ? "" : " (locked)");
            if (tooltipProvider) { tooltipProvider.titleToken = survivorDef.displayNameToken; tooltipProvider.bodyToken = survivorDef.descriptionToken; tooltipProvider.overrideTitleText = tooltipProvider.overrideBodyText = null; }
        }
        public void OnPointerClick(PointerEventData eventData)
        {
            if (!unlocked) return;
            LocalUserManager.GetFirstLocalUser()?.currentNetworkUser?.SetSurvivorPreferenceClient(survivorDef);
        }
    }

    /// <summary>The lobby: every survivor's icon and the one the local player has picked.</summary>
    public class CharacterSelectController : MonoBehaviour
    {
        public static CharacterSelectController instance;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        public static CharacterSelectController Show()
        {
            if (instance) return instance;
            var root = UiBuild.Canvas("CharacterSelectUI", 100);
            var controller = root.AddComponent<CharacterSelectController>();
            var row = UiBuild.Rect(root.transform, "SurvivorChoiceGrid");
            foreach (var survivor in SurvivorCatalog.orderedSurvivorDefs)
            {
                var icon = UiBuild.Rect(row, "SurvivorIcon (" + survivor.cachedName + ")").gameObject;
                icon.SetActive(false);
                var c = icon.AddComponent<SurvivorIconController>();
                c.survivorDef = survivor;
                c.tooltipProvider = icon.AddComponent<TooltipProvider>();
                c.label = UiBuild.Text(icon.transform, "Name", "");
                icon.SetActive(true);
            }
            var user = LocalUserManager.GetFirstLocalUser();
            user.currentNetworkUser.SetSurvivorPreferenceClient(user.userProfile.GetSurvivorPreference());
            var mannequin = new GameObject("SurvivorMannequinSlot").AddComponent<SurvivorMannequinSlotController>();
            mannequin.transform.SetParent(root.transform, false); mannequin.networkUser = user.currentNetworkUser;
            Language.english["CHARACTER_SELECT_READY"] = "Ready";
            UiBuild.Button(root.transform, "ReadyButton", "CHARACTER_SELECT_READY", () => Run.Begin());
            return controller;
        }
        void Update() { if (Run.instance) Destroy(gameObject); }
    }
}

namespace RoR2.UI.SkinControllers
{
    public class ButtonSkinController : MonoBehaviour { public bool useRecommendedButtonWidth = true, useRecommendedButtonHeight = true; }
}

namespace RoR2.UI.MainMenu
{
    /// <summary>The title screen: Singleplayer, Settings, Logbook and Quit.</summary>
    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance;
        public HGButton logbookButton;
        static GameObject root;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }

        internal static void Show()
        {
            if (root) { root.SetActive(true); return; }
            Language.english["TITLE_SINGLEPLAYER"] = "Singleplayer"; Language.english["TITLE_SETTINGS"] = "Settings"; Language.english["TITLE_QUIT"] = "Quit";
            root = UiBuild.Canvas("MainMenu", 10);
            var controller = root.AddComponent<MainMenuController>();
            root.AddComponent<MPEventSystemProvider>().eventSystem = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            var panel = UiBuild.Rect(UiBuild.Rect(UiBuild.Rect(root.transform, "SafeZone"), "GenericMenuButtonPanel"), "JuicePanel");
            panel.gameObject.AddComponent<VerticalLayoutGroup>();
            UiBuild.Button(panel, "GenericMenuButton (Singleplayer)", "TITLE_SINGLEPLAYER", () => CharacterSelectController.Show());
            UiBuild.Button(panel, "GenericMenuButton (Settings)", "TITLE_SETTINGS", () => SettingsPanelController.Open());
            controller.logbookButton = UiBuild.Button(panel, "GenericMenuButton (Logbook)", "TITLE_LOGBOOK", null);
            var tag = UiBuild.Rect(controller.logbookButton.transform, "NewViewableTag");
            tag.gameObject.AddComponent<ViewableTag>();
            UiBuild.Button(panel, "GenericMenuButton (Quit)", "TITLE_QUIT", () => Application.Quit());
        }
        internal static void Hide() { if (root) root.SetActive(false); }
    }
}
