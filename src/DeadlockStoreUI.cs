/*
 * Runs the in-run shop window and its main-menu planner. A static Tick, called every frame, checks
 * whether the local body may shop, opens or closes a single static window on the open key, and
 * keeps it repainted. On first open, or when the HUD changes, the window is built as its own
 * screen-overlay canvas. Card hovers and clicks become buy or sell requests, or in the planner
 * become edits to the auto-buy list. Show and Close set the open and closing flags and a start
 * time, and Update turns these into the fold animation. Nested helpers add a souls readout to the
 * HUD, voice reminders when a tier becomes affordable, and pointer click routing.
 */
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GalbeZa
{
    // The Curiosity Shop window: a book of item cards, one page per category,
    // with a detail page beside it.
    public sealed class DeadlockStoreUI : MonoBehaviour
    {
        /// <summary>
        /// Read anew on each access, so Tick always tests whatever ShopKey.Current returns at that
        /// moment.
        /// </summary>
        internal static KeyCode OpenKey => ShopKey.Current;
        /// <summary>
        /// False once Close has run, even while the closing fold is still on screen.
        /// </summary>
        internal static bool IsOpen => instance && instance.open;

        // Category tabs and the cards on the current page. Sizes are design coordinates
        // on the 1920x1080 sheet.
        private readonly System.Collections.Generic.List<(DeadlockCategory c, RectTransform rect, RawImage img)> tabs = new System.Collections.Generic.List<(DeadlockCategory, RectTransform, RawImage)>();
        /// <summary>
        /// Holds only the current category's cards; SelectCategory destroys and rebuilds them on
        /// every switch.
        /// </summary>
        private readonly System.Collections.Generic.List<StoreCard> cards = new System.Collections.Generic.List<StoreCard>();
        /// <summary>
        /// Cards are laid out at 120x172 and drawn at this scale; StoreCard.Tick eases toward it,
        /// or toward 7% more while hovered.
        /// </summary>
        internal const float CardScale = 0.78f;
        /// <summary>
        /// Starting ten seconds in the past makes the card slide read as already finished until
        /// SelectCategory restarts it.
        /// </summary>
        private float pageAnimStart = -10f;

        // Every sound the shop loads, by key.
        internal static readonly string[] Sounds = Names("open", 6)
            .Concat(Names("close", 6))
            .Concat(Names("page", 6))
            .Concat(new[] { "tab_weapon", "tab_vitality", "tab_spirit", "buy_weapon", "buy_vitality", "buy_spirit", "music_curio",
                            "vo_purchase_01" })
            .Concat(Names("hover_weapon", 11))
            .Concat(Names("hover_vitality", 10))
            .Concat(Names("hover_spirit", 10))
            .Concat(Names("sell", 4))
            .Concat(new[] {1, 2, 3, 4}.SelectMany(t => Names("vo_t" + t + "_shop_reminder", 3)))
            .Concat(Names("vo_shopkeeper", ShopkeeperLines))
            .Concat(Names("vo_shopkeeper_goodbye", 3))
            .ToArray();
        /// <summary>
        /// The number of shopkeeper lines that Sounds loads and Show picks from.
        /// </summary>
        internal const int ShopkeeperLines = 26;
        /// <summary>
        /// Chance on each Show that a shopkeeper line plays, so roughly two opens in five.
        /// </summary>
        internal const float ShopkeeperChance = 0.40f;
        /// <summary>
        /// Shared by every window, so Show can avoid playing the same line twice in a row; -1
        /// matches no real pick.
        /// </summary>
        private static int lastShopkeeper = -1;

        // The UI's own palette: card ink, the detail page's paper, light text, souls and "can't afford".
        private static readonly Color Ink = new Color(0.17f, 0.13f, 0.09f);
        /// <summary>
        /// An alpha of 0.97 lets almost nothing behind the detail page show through.
        /// </summary>
        private static readonly Color Paper = new Color(0.11f, 0.095f, 0.085f, 0.97f);
        private static readonly Color Light = new Color(0.92f, 0.88f, 0.8f);
        /// <summary>
        /// Used for affordable prices and for both souls readouts.
        /// </summary>
        private static readonly Color SoulGreen = new Color(0.55f, 0.9f, 0.52f);
        /// <summary>
        /// Price and button colour when souls fall short of an item's price.
        /// </summary>
        private static readonly Color TooPoor = new Color(0.85f, 0.3f, 0.25f);

        /// <summary>
        /// The one live window. Open and OpenPlanner replace it, Tick clears it, and OnDestroy
        /// nulls it only when this object is the one being destroyed.
        /// </summary>
        private static DeadlockStoreUI instance;

        // The menu version: same book, same cards, nothing buys; what you pick fills the
        // auto-buy list instead.
        private bool planner;
        /// <summary>
        /// Created only in planner mode, and Refresh writes to it only in that mode.
        /// </summary>
        private TextMeshProUGUI listText;

        /// <summary>
        /// Set on each Open, and Tick closes the window when the local body is no longer this one.
        /// It is null in the planner, which is why the planner paths never reach an inventory.
        /// </summary>
        private CharacterBody body;
        /// <summary>
        /// Tick destroys the window once this HUD is gone, and Open rebuilds the window when the
        /// body's HUD is a different one.
        /// </summary>
        private HUD hud;
        /// <summary>
        /// open means shown and interactive; closing covers the 0.18 s fold after Close, at the end
        /// of which Update deactivates the object.
        /// </summary>
        private bool open, closing;
        /// <summary>
        /// Unscaled time, so the open and close animations ignore Time.timeScale.
        /// </summary>
        private float animStart;
        private DeadlockCategory category;
        /// <summary>
        /// hovered stops Hover from repeating work for the same card; selected is what the detail
        /// page shows and what the Buy button acts on. SelectCategory resets both.
        /// </summary>
        private DeadlockItem hovered, selected;
        /// <summary>
        /// Resolved once in Build; when it is null, each text component keeps its default font.
        /// </summary>
        private TMP_FontAsset font;
        private RectTransform book, leftPage, rightPage, cardLayer;
        private CanvasGroup group;
        private RawImage pageBg, headerImage, detailIcon;
        private TextMeshProUGUI soulsText, detailName, detailTier, detailPrice, detailBody, buyLabel, sellLabel, hint;
        private RawImage buyButton, sellButton, detailSoul;
        /// <summary>
        /// Non-null exactly while this window holds one cursor opener, which lets SetCursor avoid
        /// counting twice or releasing twice.
        /// </summary>
        private MPEventSystem cursorSystem;

        /// <summary>
        /// Numbers from 1 to count with two-digit padding, e.g. Names("sell", 4) gives sell_01,
        /// sell_02, sell_03 and sell_04.
        /// </summary>
        private static string[] Names(string prefix, int count) => Enumerable.Range(1, count)
            .Select(i => prefix + "_" + i.ToString("00")).ToArray();
        /// <summary>
        /// Every shop sound key sits under "store/", e.g. Key("open_03") gives "store/open_03".
        /// </summary>
        internal static string Key(string name) => "store/" + name;
        /// <summary>
        /// Converts decibels to a linear gain: -6 dB gives about 0.50, -20 dB gives 0.1 and 0 dB
        /// gives 1.
        /// </summary>
        private static float Db(float db) => Mathf.Pow(10f, db / 20f);
        /// <summary>
        /// Any category that is neither Weapon nor Vitality falls through to the purple colour.
        /// </summary>
        internal static Color CategoryColor(DeadlockCategory c) => c == DeadlockCategory.Weapon ? new Color(0.91f, 0.6f, 0.17f)
            : c == DeadlockCategory.Vitality ? new Color(0.42f, 0.73f, 0.25f) : new Color(0.62f, 0.4f, 0.85f);
        /// <summary>
        /// The lowercase enum name used in asset paths, e.g. Weapon gives "weapon" for
        /// "store/tab_weapon.png".
        /// </summary>
        private static string Cat(DeadlockCategory c) => c.ToString().ToLowerInvariant();

        // Runs every frame: the HUD readout, auto-buy, the open key, and the shop's
        // reminders, prompt and music.

        internal static void Tick()
        {
            // Any exception in this frame is logged and the window is closed, which also releases
            // the cursor through Close.
            try
            {
                // Runs before every other check, so the readout can hide itself even when the shop
                // is unavailable.
                SoulsHud.Tick();
            var body = LocalBody();
            // Shopping needs a living local body with the store enabled, a HUD for that body and
            // an unpaused game. Without all of these the key does nothing and an open run window
            // closes.
            bool available = body && body.healthComponent && body.healthComponent.alive
                && DeadlockStore.Enabled(body) && HudFor(body) && Time.timeScale > 0f;
            // Both auto-buy hooks run on every frame, whether or not any window exists.
            AutoBuy.MenuTick();
            AutoBuy.Tick(body);
            if (instance && instance.planner)
            {
                // Menu version: the key or Esc closes, and going into a run ends it.
                if (instance.open && ((Input.GetKeyDown(OpenKey) && !TypingInText()) || Input.GetKeyDown(KeyCode.Escape) || Run.instance))
                    instance.Close();
                // Repainted every frame while open, so prices, marks and the list follow the
                // inventory without any events.
                if (instance.open) instance.Refresh();
                // Unlike the run window, the planner is destroyed once its fold finishes rather
                // than only deactivated.
                if (!instance.open && !instance.closing) { Destroy(instance.gameObject); instance = null; }
                // These three ticks repeat here because the return below skips the tail of Tick.
                DeadlockStoreUI.Reminders.Tick(body);
                ShopPrompt.Tick();
                ShopMusic.Tick(instance && instance.open);
                return;
            }
            // The key is ignored while a text field has focus, so typing that letter into a field
            // does not toggle the shop.
            if (Input.GetKeyDown(OpenKey) && !TypingInText())
            {
                // Closing is checked first and does not depend on availability, so the key always
                // shuts an open window.
                if (instance && instance.open) instance.Close();
                else if (available) Open(body);
            }
            // The window is its own root object rather than a child of the HUD, so it has to be
            // torn down by hand once its HUD is destroyed.
            if (instance && !instance.hud) { Destroy(instance.gameObject); instance = null; }
            if (instance && instance.open)
            {
                // Closes on death, pause or the store being disabled, or when the local body
                // differs from the one the window opened for.
                if (!available || instance.body != body) instance.Close();
                else if (instance.open) instance.Refresh();
            }
            DeadlockStoreUI.Reminders.Tick(body);
            ShopPrompt.Tick();
            // Gets the open state after every change made this frame.
            ShopMusic.Tick(instance && instance.open);
            }
            catch (Exception e) { SevenAssets.Log.LogError("Curiosity Shop UI: " + e); if (instance) instance.Close(); }
        }

        /// <summary>
        /// Null when there is no first local user or it has no cached body.
        /// </summary>
        internal static CharacterBody LocalBody() => LocalUserManager.GetFirstLocalUser()?.cachedBody;
        /// <summary>
        /// Prefers the HUD that targets this body; otherwise takes any HUD with a main container,
        /// or returns null when there is none. body must be non-null, since its gameObject is read.
        /// </summary>
        internal static HUD HudFor(CharacterBody body)
        {
            foreach (var h in HUD.readOnlyInstanceList)
                if (h && h.mainContainer && h.targetBodyObject == body.gameObject) return h;
            return HUD.readOnlyInstanceList.FirstOrDefault(h => h && h.mainContainer);
        }

        /// <summary>
        /// True when the event system's selected object carries either a TextMeshPro or a legacy
        /// input field.
        /// </summary>
        private static bool TypingInText()
        {
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            return selected && (selected.GetComponent<TMP_InputField>() || selected.GetComponent<InputField>());
        }

        /// <summary>
        /// Reuses the window when it was built for this body's HUD; otherwise destroys it and
        /// builds a new overlay. Build has to finish before Show, which writes to the objects Build
        /// creates.
        /// </summary>
        private static void Open(CharacterBody body)
        {
            var hud = HudFor(body);
            if (!instance || instance.hud != hud)
            {
                if (instance) Destroy(instance.gameObject);
                var go = new GameObject("CuriosityShop", typeof(RectTransform));   // screen overlay, not the HUD's canvas
                // Kept inactive while components are added, so Update cannot run on a half-built
                // window; Show activates it.
                go.SetActive(false);
                // Rect copies each parent's layer onto its children, so the whole window ends up
                // on the HUD's layer.
                go.layer = hud.mainContainer.layer;
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Overlay canvases with a lower sorting order draw beneath this one.
                canvas.sortingOrder = 500;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                // Scales by height alone: a 2560x1080 screen keeps scale 1 and only gains side
                // margin, while 3840x2160 doubles everything.
                scaler.matchWidthOrHeight = 1f;
                instance = go.AddComponent<DeadlockStoreUI>();
                instance.hud = hud;
                // The HUD is passed in so Build can take its font.
                instance.Build(hud);
                SevenAssets.Log.LogInfo("Curiosity Shop window built (screen overlay, layer " + LayerMask.LayerToName(go.layer) + ").");
            }
            // Assigned on every open, so Tick's body comparison uses the body that opened it this
            // time.
            instance.body = body;
            instance.Show();
        }

        /// <summary>Opens the shop from the main menu, as the auto-buy planner.</summary>
        internal static void OpenPlanner()
        {
            try
            {
                // A planner that is already open is left as it is.
                if (instance && instance.open) return;
                // Any existing window, a run window included, is destroyed, so the planner always
                // starts fresh.
                if (instance) { Destroy(instance.gameObject); instance = null; }
                var go = new GameObject("CuriosityShopPlanner", typeof(RectTransform));
                go.SetActive(false);
                // Uses the "UI" layer when it is defined, otherwise index 5.
                go.layer = LayerMask.NameToLayer("UI") >= 0 ? LayerMask.NameToLayer("UI") : 5;
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 500;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 1f;
                instance = go.AddComponent<DeadlockStoreUI>();
                // Must be set before Build, which adds the list text and moves the detail body
                // only in planner mode.
                instance.planner = true;
                instance.Build(null);
                // With no body, Refresh gets a null inventory and Show skips the animator cast.
                instance.body = null;
                instance.Show();
                SevenAssets.Log.LogInfo("Curiosity Shop planner opened from the main menu.");
            }
            catch (Exception e) { SevenAssets.Log.LogError("Curiosity Shop planner: " + e); }
        }

        /// <summary>
        /// Builds the whole window once: backdrop, souls readout, the book with its card page and
        /// detail page, the buttons, one tab per category and the close badge. It then opens the
        /// Weapon page silently. Positions are in the 1920x1080 reference space and use centre
        /// anchors unless reset.
        /// </summary>
        private void Build(HUD hud)
        {
            var root = (RectTransform)transform;
            // The raycaster lets this overlay deliver the pointer events that StoreClick and
            // StoreCard handle.
            gameObject.AddComponent<GraphicRaycaster>();
            // Animate fades the whole window through this group's alpha.
            group = gameObject.AddComponent<CanvasGroup>();

            // The run HUD's own font, or at the menu any loaded text's font.
            var hudText = hud ? hud.GetComponentInChildren<TextMeshProUGUI>(true)
                              : UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t && t.font);
            // When neither lookup finds a font, font stays null and Text keeps its default.
            font = hudText ? hudText.font : null;

            // Backdrop and logo
            var backdrop = Panel(root, "Backdrop", null, new Color(0f, 0f, 0f, 0.62f));   // a curtain, not a void
            // Stretched over the full screen, so the dimming covers everything behind the book.
            Stretch(backdrop.rectTransform);
            backdrop.raycastTarget = true;               // catches clicks outside the book
            // Raycasts are off, so the logo never blocks the clicks it overlaps.
            Raw(root, "Logo", "store/logo.png", new Vector2(0.5f, 0.5f), new Vector2(380, 121), new Vector2(0, 452)).raycastTarget = false;

            // Souls readout
            var soulRoot = Rect(root, "Souls", new Vector2(360, 60), new Vector2(600, 440));
            // Sits 150 left of the centre of the 360-wide row, to the left of the count.
            Raw(soulRoot, "Icon", "store/souls.png", new Vector2(0.5f, 0.5f), new Vector2(24, 44), new Vector2(-150, 0));
            // In the planner, Refresh puts "AUTO BUY" here in place of a number.
            soulsText = Text(soulRoot, "Count", "0", 42, SoulGreen, TextAlignmentOptions.Left, new Vector2(260, 60), new Vector2(-4, 0));
            soulsText.fontStyle = FontStyles.Bold;

            // ---- The book: left page are the goods, right page is the lectern ------
            book = Rect(root, "Book", new Vector2(1560, 880), new Vector2(0f, -40f));

            // The pivot on the right edge makes Animate's x scale grow the page leftward from the
            // spine.
            leftPage = Rect(book, "LeftPage", new Vector2(990, 878), new Vector2(-570, 0f));
            leftPage.pivot = new Vector2(1f, 0.5f);                                          // leaves from the spine
            // With its right edge at x 210, the 990-wide page spans -780 to 210 of the book. The
            // right page also sits at 210 with a left pivot and spans 210 to 780, so both meet at
            // the spine.
            leftPage.anchoredPosition = new Vector2(210, 0);
            // Raw's anchor and size are overridden by Stretch on the next line.
            pageBg = Raw(leftPage, "Page", null, Vector2.zero, new Vector2(990, 878), Vector2.zero);
            Stretch(pageBg.rectTransform);
            // Catching raycasts here stops clicks in the gaps between cards from passing to
            // whatever lies behind the page.
            pageBg.raycastTarget = true;
            // MakeCard parents cards to this layer, and Update slides it on every page change.
            cardLayer = Rect(leftPage, "Cards", new Vector2(990, 878), Vector2.zero);
            Stretch(cardLayer);

            rightPage = Rect(book, "RightPage", new Vector2(570, 878), new Vector2(210, 0f));
            rightPage.pivot = new Vector2(0f, 0.5f);
            rightPage.anchoredPosition = new Vector2(210, 0);
            var paper = Panel(rightPage, "Paper", null, Paper);
            Stretch(paper.rectTransform);
            paper.raycastTarget = true;
            // Anchored along the right page's left edge at full height, 10 wide and shifted 5 so
            // it sits just inside that edge.
            var spine = Panel(rightPage, "Spine", null, new Color(0, 0, 0, 0.5f));   // the seam the pages open from
            spine.rectTransform.anchorMin = new Vector2(0, 0);
            spine.rectTransform.anchorMax = new Vector2(0, 1);
            spine.rectTransform.sizeDelta = new Vector2(10, 0);
            spine.rectTransform.anchoredPosition = new Vector2(5, 0);
            // Anchored at the top-left corner; 540 wide and centred at x 285, it spans 15 to 555
            // of the 570-wide page.
            headerImage = Raw(rightPage, "Header", null, new Vector2(0, 1), new Vector2(540, 138), new Vector2(285, -86));
            detailName = Text(headerImage.rectTransform, "Name", "", 32, Color.white, TextAlignmentOptions.BottomLeft, new Vector2(500, 60), new Vector2(0, 18));
            detailName.fontStyle = FontStyles.Bold;
            detailTier = Text(headerImage.rectTransform, "Tier", "", 18, new Color(1, 1, 1, 0.85f), TextAlignmentOptions.TopLeft, new Vector2(500, 30), new Vector2(0, -28));

            detailIcon = Raw(rightPage, "Icon", null, new Vector2(0, 1), new Vector2(150, 150), new Vector2(105, -260));
            detailSoul = Raw(rightPage, "SoulIcon", "store/souls.png", new Vector2(0, 1), new Vector2(20, 36), new Vector2(214, -222));
            detailPrice = Text(rightPage, "Price", "", 38, SoulGreen, TextAlignmentOptions.Left, new Vector2(300, 50), new Vector2(382, -222));
            detailPrice.fontStyle = FontStyles.Bold;
            // Rect leaves anchors at the centre; resetting them to the top-left makes this
            // position count from the page's top-left corner like the header and icon.
            detailPrice.rectTransform.anchorMax = detailPrice.rectTransform.anchorMin = new Vector2(0, 1);
            detailBody = Text(rightPage, "Body", "", 21, Light, TextAlignmentOptions.TopLeft, new Vector2(510, 380), new Vector2(285, -560));
            detailBody.rectTransform.anchorMax = detailBody.rectTransform.anchorMin = new Vector2(0, 1);
            detailBody.enableWordWrapping = true;

            // TryBuy itself handles the planner case by toggling the item in the list.
            buyButton = Button(rightPage, "Buy", new Vector2(150, -780), out buyLabel, () => { if (selected != null) TryBuy(selected); });
            // In the planner this button clears the whole list; in a run it sells the selected
            // item.
            sellButton = Button(rightPage, "Sell", new Vector2(420, -780), out sellLabel, () =>
            { if (planner) { AutoBuy.Clear(); Play("page_" + R(6), -8); Refresh(); } else if (selected != null) TrySell(selected); });

            // Show overwrites this text on every open with the key's label, or with the planner's
            // own hint.
            hint = Text(rightPage, "Hint", "Left-click a card to buy  ·  Right-click to sell  ·  " + OpenKey + " to close", 15,
                        new Color(Light.r, Light.g, Light.b, 0.6f), TextAlignmentOptions.Center, new Vector2(540, 30), new Vector2(285, -846));
            hint.rectTransform.anchorMax = hint.rectTransform.anchorMin = new Vector2(0, 1);

            // ---- Tab strips: one per class, down the page's outer edge --------------
            int slot = 0;
            // One tab per enum value, each 112 lower than the last from y 250, so three tabs sit
            // at 250, 138 and 26.
            foreach (DeadlockCategory c in System.Enum.GetValues(typeof(DeadlockCategory)))
            {
                var tab = Raw(book, "Tab_" + c, "store/tab_" + Cat(c) + ".png", new Vector2(0.5f, 0.5f), new Vector2(95, 93), new Vector2(-824, 250 - slot * 112));
                var glyph = Raw(tab.rectTransform, "Icon", "store/tabicon_" + Cat(c) + ".png", new Vector2(0.5f, 0.5f), new Vector2(64, 64), Vector2.zero);
                glyph.raycastTarget = false;
                tab.raycastTarget = true;
                // The foreach variable is fresh on each pass, so every tab's handler selects its
                // own category.
                tab.gameObject.AddComponent<StoreClick>().onLeft = () => SelectCategory(c, true);
                tabs.Add((c, tab.rectTransform, tab));
                slot++;
            }

            // The close button, at the top-right corner of the book.
            var closeBadge = Panel(book, "Close", null, new Color(0.10f, 0.08f, 0.06f, 0.85f));
            closeBadge.rectTransform.sizeDelta = new Vector2(46, 46);
            // The book's top-right corner is at (780, 440), so the badge centred at (810, 415)
            // overhangs the right edge.
            closeBadge.rectTransform.anchoredPosition = new Vector2(810, 415);
            var closeX = Text(closeBadge.rectTransform, "X", "X", 28, UnityEngine.Color.white, TextAlignmentOptions.Center, new UnityEngine.Vector2(46, 46), UnityEngine.Vector2.zero);
            closeX.fontStyle = TMPro.FontStyles.Bold;
            closeBadge.gameObject.AddComponent<StoreClick>().onLeft = () => Close();

            if (planner)
            {
                // The list sits beneath the detail body, which is shrunk from 380 to 250 tall and
                // raised to make room.
                listText = Text(rightPage, "AutoBuyList", "", 17, Light, TextAlignmentOptions.TopLeft, new Vector2(510, 150), new Vector2(285, -670));
                listText.rectTransform.anchorMax = listText.rectTransform.anchorMin = new Vector2(0, 1);
                listText.enableWordWrapping = true;
                detailBody.rectTransform.sizeDelta = new Vector2(510, 250);
                detailBody.rectTransform.anchoredPosition = new Vector2(285, -490);
            }

            // Comes last because it writes pageBg, headerImage and the tabs.
            SelectCategory(DeadlockCategory.Weapon, false);
        }

        // ---- Open and close -------------------------------------------------------

        private void Show()
        {
            open = true;
            closing = false;
            // The clock restarts, and the Animate(0) at the end draws the closed pose at once so
            // the first frame is not at full size.
            animStart = Time.unscaledTime;
            if (hint) hint.text = planner ? "Left-click: add to / remove from Auto Buy  ·  Right-click: remove  ·  Esc to close"
                                  : "Left-click a card to buy  ·  Right-click to sell  ·  " + ShopKey.Label(OpenKey) + " to close";
            gameObject.SetActive(true);
            // Takes a cursor opener so the pointer shows while shopping.
            SetCursor(true);
            transform.SetAsLastSibling();    // over whatever part of the HUD it happens to be
            // Fills prices and the detail page before the window is seen.
            Refresh();
            Play("open_" + R(6), -3f);
            Play("page_" + R(6), -9f);
            // A 3600 s cast that Close ends explicitly.
            if (body) GalbeZaelAnimator.Cast(body.gameObject, "shopping_idle", 3600f);
            if (UnityEngine.Random.value < ShopkeeperChance)
            {
                // Range's upper bound is exclusive for ints, so picks run from 1 to 26.
                int pick = UnityEngine.Random.Range(1, DeadlockStoreUI.ShopkeeperLines + 1);
                // A repeat steps to the next line and wraps, e.g. 7 becomes 8 and 26 becomes 1.
                if (pick == lastShopkeeper) pick = (pick % DeadlockStoreUI.ShopkeeperLines) + 1;
                lastShopkeeper = pick;
                // Gain 0.55 makes this louder than the 0.35 purchase and reminder lines.
                DeadlockStoreUI.Reminders.Voice("vo_shopkeeper_" + pick.ToString("00"), 0.55f);
            }
            Animate(0f);
        }

        private void Close()
        {
            // A second call does nothing, so the close sound cannot replay and the cursor opener
            // cannot be released twice.
            if (!open) return;
            open = false;
            closing = true;
            // Restarts the clock for the 0.18 s fold; Update deactivates the object when the fold
            // ends.
            animStart = Time.unscaledTime;
            // The cursor is released right away rather than after the fold.
            SetCursor(false);
            Play("close_" + R(6), -4f);
            if (body) GalbeZaelAnimator.EndCast(body.gameObject, "shopping_idle");
        }

        private void SetCursor(bool on)
        {
            // Holds one cursor opener on the local user's event system while the window is open.
            if (on && !cursorSystem)
            {
                // When there is no local user this stays null, so no opener is taken and the later
                // release does nothing.
                cursorSystem = LocalUserManager.GetFirstLocalUser()?.eventSystem;
                if (cursorSystem) cursorSystem.cursorOpenerCount++;
            }
            else if (!on && cursorSystem)
            {
                // Clamped at zero so this release can never push the shared count below zero.
                cursorSystem.cursorOpenerCount = Mathf.Max(0, cursorSystem.cursorOpenerCount - 1);
                cursorSystem = null;
            }
        }

        /// <summary>
        /// Deactivation and destruction both release the opener too, so it cannot leak when the
        /// window goes away without Close.
        /// </summary>
        private void OnDisable() => SetCursor(false);
        /// <summary>
        /// Destroy is deferred to the end of the frame, so by the time this runs Open may already
        /// have stored a newer window; the check keeps that newer one.
        /// </summary>
        private void OnDestroy() { SetCursor(false); if (instance == this) instance = null; }

        private void Update()
        {
            // Only runs while active, so a closed window costs nothing per frame.
            float t = Time.unscaledTime - animStart;
            if (closing)
            {
                // k falls from 1 to 0 over 0.18 s, e.g. 0.5 at 0.09 s.
                float k = 1f - Mathf.Clamp01(t / 0.18f);
                Animate(k);
                // Deactivating here fires OnDisable, which releases any cursor opener still held.
                if (k <= 0f) { closing = false; gameObject.SetActive(false); }
                return;
            }
            // Opens over 0.38 s; after that Animate(1) runs every frame and holds the final pose.
            if (open) Animate(Mathf.Clamp01(t / 0.38f));

            // The card layer slides from -60 to 0 over 0.22 s. At 0.11 s page is 0.5, EaseOut
            // gives 0.875, and x is -7.5.
            float page = Mathf.Clamp01((Time.unscaledTime - pageAnimStart) / 0.22f);
            if (cardLayer) cardLayer.anchoredPosition = new Vector2(Mathf.Lerp(-60, 0, EaseOut(page)), 0);
            // Each card eases its own hover scale.
            foreach (var card in cards)
                if (card) card.Tick();
        }

        // Opens: both pages stand up out of the spine with the book after. Closes: the
        // whole book folds shut and the panel deactivates when it's on its side.
        private void Animate(float k)
        {
            // EaseOutBack overshoots past 1 before settling, so the pages briefly flex wider than
            // full size.
            float open = EaseOutBack(k);
            // At k = 0 the curve is exactly 0, and the 0.001 floor keeps the x scale from reaching
            // zero.
            if (leftPage) leftPage.localScale = new Vector3(Mathf.Max(0.001f, open), 1f, 1f);
            if (rightPage) rightPage.localScale = new Vector3(Mathf.Max(0.001f, open), 1f, 1f);
            // The book grows from 92% to full size as the pages open or fold.
            if (book) book.localScale = Vector3.one * Mathf.Lerp(0.92f, 1f, EaseOut(k));
            // Alpha reaches 1 halfway through, at k = 0.5, and on closing stays at 1 until k drops
            // below 0.5.
            if (group) group.alpha = Mathf.Clamp01(k * 2f);
        }

        /// <summary>
        /// Cubic ease-out, e.g. 0.5 maps to 0.875.
        /// </summary>
        private static float EaseOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);
        /// <summary>
        /// Gives 0 at t = 0 and 1 at t = 1, and rises above 1 in between, e.g. t = 0.8 gives about
        /// 1.037 with c1 = 2.4.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float c1 = 2.4f, p = t - 1f;
            return 1f + c1 * p * p * p + (c1 - 1f) * p * p;
        }

        // ---- Pages and cards -------------------------------------------------------

        private void SelectCategory(DeadlockCategory c, bool sound)
        {
            category = c;
            hovered = null;
            // The category's first item in store order is selected, so the detail page shows
            // something before any hover; it is null when the category has no items.
            selected = DeadlockStore.Items.FirstOrDefault(x => x.category == c);

            // Both textures are swapped per category, e.g. "store/bg_weapon.png".
            pageBg.texture = Tex("store/bg_" + Cat(c) + ".png");          // the class's whole left page, card area included
            headerImage.texture = Tex("store/header_" + Cat(c) + ".png");
            foreach (var tab in tabs)
            {
                bool on = tab.c == c;
                // With the strip column at -824, the active tab sits at -834 and the others at
                // -818.
                tab.rect.anchoredPosition = new Vector2(-824 + (on ? -10f : 6f), tab.rect.anchoredPosition.y);   // the open strip stands out a touch more
                // The active tab grows to 112% while the others shrink to 96%.
                tab.rect.localScale = Vector3.one * (on ? 1.12f : 0.96f);
                tab.img.color = on ? Color.white : new Color(0.75f, 0.75f, 0.75f, 0.9f);
            }

            // Destroy is deferred, but the list is cleared now, so Update and Refresh only ever
            // see the new cards.
            foreach (var old in cards) if (old) Destroy(old.gameObject);
            cards.Clear();
            var items = DeadlockStore.Items.Where(x => x.category == c).ToArray();
            // The whole class on one page, each tier in its own block.
            foreach (var byTier in items.GroupBy(x => x.tier))
            {
                // n counts within each tier, so every tier's block starts from its own origin.
                int n = 0;
                foreach (var item in byTier)
                    cards.Add(MakeCard(item, TierSlot(byTier.Key, n++)));
            }
            // Restarts the card slide for the new page.
            pageAnimStart = Time.unscaledTime;
            if (sound)
            {
                // Silent when called from Build, so building the window makes no sound.
                Play("tab_" + Cat(c), -6f);
                Play("page_" + R(6), -9f);
            }
            // Repaints the new cards and the newly selected item.
            Refresh();
        }

        /// <summary>
        /// Maps a tier and an index within that tier to a card centre in the card layer. For
        /// example, tier 3 with n 6 is column 1, row 1, giving x 187 and y 690 on the sheet, which
        /// converts to (-308, -251).
        /// </summary>
        private static Vector2 TierSlot(int tier, int n)
        {
            // These default spacings apply to every tier except tier 1, which sets its own tighter
            // spacing.
            float x0, y0, xs = 102f, ys = 142f; int cols;
            switch (tier)
            {
                case 1:                                   // four across, slightly tighter
                    x0 = 88f; y0 = 219f; xs = 100f; ys = 139f; cols = 4;
                    break;
                case 2:
                    x0 = 523f; y0 = 113f; cols = 4;       // four across
                    break;
                case 3:
                    x0 = 85f; y0 = 548f; cols = 5;        // five across
                    break;
                // Covers tier 4 and any other tier value.
                default:
                    x0 = 674f; y0 = 548f; cols = 3;       // three across
                    break;
            }
            float x = x0 + (n % cols) * xs;
            // Integer division gives the row, e.g. n 6 with 5 columns is row 1.
            float y = y0 + (n / cols) * ys;
            return new Vector2(x - 495.0f, 439.0f - y);   // page coords from top-left, sheet y-down -> anchored y-up
        }

        /// <summary>
        /// Builds one card under the card layer with its centre at position; every child graphic
        /// except the backer ignores raycasts.
        /// </summary>
        private StoreCard MakeCard(DeadlockItem item, Vector2 position)
        {
            var go = new GameObject("Card_" + item.id, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            // Passing false to SetParent keeps the local size and position set next.
            r.SetParent(cardLayer, false); go.layer = cardLayer.gameObject.layer;
            r.sizeDelta = new Vector2(120, 172);
            r.anchoredPosition = position;
            // Set here at creation, and StoreCard.Tick then eases the scale between this and the
            // hover size.
            r.localScale = Vector3.one * CardScale;
            var card = go.AddComponent<StoreCard>();
            card.ui = this;
            card.item = item;
            // The art is chosen by category and tier, e.g. "store/card_weapon_t2.png".
            card.backer = Raw(r, "Backer", "store/card_" + Cat(item.category) + "_t" + item.tier + ".png", new Vector2(0.5f, 0.5f), new Vector2(120, 172), Vector2.zero);
            // The backer is the card's only raycast target, so its area alone triggers StoreCard's
            // pointer events.
            card.backer.raycastTarget = true;
            card.icon = Raw(r, "Icon", item.Icon, new Vector2(0.5f, 0.5f), new Vector2(86, 86), new Vector2(0, 30));
            card.icon.raycastTarget = false;
            card.label = Text(r, "Name", item.name, 13, Ink, TextAlignmentOptions.Center, new Vector2(112, 34), new Vector2(0, -37));
            card.label.fontStyle = FontStyles.Bold;
            card.label.enableWordWrapping = true;
            Raw(r, "Soul", "store/souls.png", new Vector2(0.5f, 0.5f), new Vector2(10, 18), new Vector2(-30, -69)).raycastTarget = false;
            // N0 shows the price with no decimals and the current culture's group separator, e.g.
            // 1,250.
            card.price = Text(r, "Price", item.Price.ToString("N0"), 17, SoulGreen, TextAlignmentOptions.Left, new Vector2(80, 22), new Vector2(16, -69));
            card.price.fontStyle = FontStyles.Bold;
            // UpdateState shows the check only when the item is owned.
            card.check = Raw(r, "Owned", "store/check.png", new Vector2(0.5f, 0.5f), new Vector2(34, 33), new Vector2(44, 72));
            card.check.raycastTarget = false;
            // auto-buy rank badge, top-left
            var badge = Panel(r, "AutoBuyBadge", null, new Color(0.08f, 0.30f, 0.12f, 0.92f));
            badge.rectTransform.sizeDelta = new UnityEngine.Vector2(42, 30);
            badge.rectTransform.anchoredPosition = new UnityEngine.Vector2(-38, 70);
            badge.raycastTarget = false;
            card.order = Text(badge.rectTransform, "Order", "", 20, UnityEngine.Color.white, TextAlignmentOptions.Center, new UnityEngine.Vector2(42, 30), UnityEngine.Vector2.zero);
            card.order.fontStyle = TMPro.FontStyles.Bold;
            card.badge = badge;
            return card;
        }

        /// <summary>
        /// Entering a card both highlights and selects it, so the detail page follows the pointer;
        /// leaving a card does not clear it.
        /// </summary>
        internal void Hover(DeadlockItem item)
        {
            // Repeat entries on the same item are ignored, so the hover sound plays only when the
            // item changes.
            if (hovered == item) return;
            hovered = item;
            selected = item;
            // Weapon has 11 hover variants and the other categories 10, as in Sounds.
            Play("hover_" + Cat(item.category) + "_" + R(item.category == DeadlockCategory.Weapon ? 11 : 10), -14f);
            Refresh();
        }

        internal void TryBuy(DeadlockItem item)
        {
            if (planner)
            {
                // Menu version: the purchase joins the plan, in the order clicked.
                AutoBuy.Toggle(item);
                // After the toggle, IndexOf tells whether the item was added, which plays the buy
                // sound, or removed, which plays a sell sound.
                Play(AutoBuy.IndexOf(item) >= 0 ? "buy_" + Cat(item.category) : "sell_" + R(4), -8f);
                Refresh();
                return;
            }
            var inventory = body ? body.inventory : null;
            // Refused with a quiet page sound when there is no inventory, the item is already
            // owned, or souls are short, e.g. 900 souls against a 1,250 price.
            if (!inventory || DeadlockStore.Owns(inventory, item) || DeadlockStore.SoulCount(inventory) < item.Price)
            {
                Play("page_" + R(6), -12f);
                return;
            }
            // The window does not change the inventory itself; the per-frame Refresh shows the
            // result once the inventory changes.
            DeadlockStore.RequestBuy(item);
            Play("buy_" + Cat(item.category), -1f);
            // A 35% chance of a purchase voice line at gain 0.35.
            if (UnityEngine.Random.value < 0.35f)
                DeadlockStoreUI.Reminders.Voice("vo_purchase_01", 0.35f);
        }

        internal void TrySell(DeadlockItem item)
        {
            if (planner)
            {
                // Removing an item that is not in the list does nothing and stays silent.
                if (AutoBuy.IndexOf(item) >= 0)
                {
                    AutoBuy.Remove(item);
                    Play("sell_" + R(4), -10f);
                    Refresh();
                }
                return;
            }
            var inventory = body ? body.inventory : null;
            // Only owned items can be sold; anything else is ignored without a sound.
            if (!inventory || !DeadlockStore.Owns(inventory, item)) return;
            DeadlockStore.RequestSell(item);
            Play("sell_" + R(4), -12f);
        }

        // ---- Display ---------------------------------------------------------------

        private void Refresh()
        {
            // In the planner body is null, so inventory is null and the souls number is replaced
            // by a label.
            var inventory = body ? body.inventory : null;
            int souls = DeadlockStore.SoulCount(inventory);
            soulsText.text = planner ? "AUTO BUY" : souls.ToString("N0");

            // Every card is restamped with ownership, affordability and its auto-buy rank.
            foreach (var card in cards)
                if (card) card.UpdateState(inventory, souls, planner);

            if (planner)
            {
                // Lists entries from 1 with green prices, e.g. "1. Name (1,250)".
                var names = AutoBuy.Items.Select((x, i) => (i + 1) + ". " + x.name + " <color=#8FE388>(" + x.Price.ToString("N0") + ")</color>").ToList();
                // The header reports whether auto-buy is on, or points to the setting that turns
                // it on.
                listText.text = "<b>Auto Buy order</b>  (" + (AutoBuy.Enabled ? "on" : "off in Settings > Gameplay") + ")\n"
                    + (names.Count == 0 ? "Empty: left-click items to add them." : string.Join("   ", names));
                // With nothing selected, the planner's detail page keeps whatever it last showed.
                var p = selected;
                if (p != null)
                {
                    int rank = AutoBuy.IndexOf(p);
                    detailName.text = p.name;
                    detailTier.text = p.category + "  ·  Tier " + p.tier;
                    detailIcon.texture = Tex(p.Icon);
                    detailPrice.text = p.Price.ToString("N0");
                    detailPrice.color = SoulGreen;
                    detailBody.text = "<b>" + p.summary + "</b>\n\n" + p.description;
                    // Items already in the list get a reddish button that offers removal with
                    // their 1-based rank.
                    buyButton.color = rank >= 0 ? new Color(0.55f, 0.35f, 0.3f) : CategoryColor(p.category);
                    buyLabel.text = rank >= 0 ? "REMOVE #" + (rank + 1) : "ADD TO LIST";
                }
                // Greyed out while the list is empty.
                sellButton.color = AutoBuy.Count > 0 ? new Color(0.3f, 0.25f, 0.2f) : new Color(0.6f, 0.6f, 0.6f, 0.5f);
                sellLabel.text = "CLEAR LIST";
                return;
            }

            var p2 = selected;
            // With no item selected, the page shows the category name and a prompt, and the
            // buttons keep their last look.
            if (p2 == null) { detailName.text = category.ToString(); detailTier.text = ""; detailBody.text = "Hover an item to see it."; return; }
            bool owned = DeadlockStore.Owns(inventory, p2);
            detailName.text = p2.name;
            detailTier.text = p2.category + "  ·  Tier " + p2.tier;
            detailIcon.texture = Tex(p2.Icon);
            detailPrice.text = p2.Price.ToString("N0");
            // The price is light when the item is owned, green when souls cover it and red
            // otherwise.
            detailPrice.color = owned ? Light : (souls >= p2.Price ? SoulGreen : TooPoor);
            detailBody.text = "<b>" + p2.summary + "</b>\n\n" + p2.description + (owned ? "\n\n<color=#8FE388><b>Owned.</b></color> Sells for " + p2.SellValue.ToString("N0") + " souls." : "");

            buyButton.color = owned ? new Color(0.45f, 0.45f, 0.45f) : (souls >= p2.Price ? CategoryColor(p2.category) : new Color(0.55f, 0.35f, 0.3f));
            // Shows the shortfall, e.g. 900 souls for a 1,250 item reads "NEED 350".
            buyLabel.text = owned ? "OWNED" : (souls >= p2.Price ? "BUY" : "NEED " + (p2.Price - souls).ToString("N0"));
            sellButton.color = owned ? new Color(0.3f, 0.25f, 0.2f) : new Color(0.6f, 0.6f, 0.6f, 0.5f);
            // Owned items show their sell value, e.g. "SELL +" followed by SellValue.
            sellLabel.text = owned ? "SELL +" + p2.SellValue.ToString("N0") : "SELL";
        }

        /// <summary>
        /// The volume is the mod's SoundVolume times the dB gain, e.g. -12 dB scales it by about
        /// 0.25.
        /// </summary>
        private void Play(string name, float db)
            => SevenAssets.Play(DeadlockStoreUI.Key(name), gameObject, false, SevenPlugin.SoundVolume * Db(db), false);
        /// <summary>
        /// A random two-digit variant from 01 to count, e.g. R(6) gives "01" to "06".
        /// </summary>
        private static string R(int count) => UnityEngine.Random.Range(1, count + 1).ToString("00");

        /// <summary>
        /// Clamping stops texture filtering from bleeding the opposite edge into the borders of the
        /// art.
        /// </summary>
        internal static Texture2D Tex(string file)
        {
            var t = SevenAssets.Texture(file);
            if (t) t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        /// <summary>
        /// Fills the parent exactly, with zero offsets on every side.
        /// </summary>
        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Copies the parent's layer and leaves anchors and pivot at their centre defaults.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            r.sizeDelta = size;
            r.anchoredPosition = position;
            return r;
        }

        /// <summary>
        /// Raycasts are off by default and callers switch them on for clickable pieces. With a null
        /// file the image draws its colour as a flat box, which is how the Buy and Sell buttons get
        /// their fill.
        /// </summary>
        private static RawImage Raw(Transform parent, string name, string file, Vector2 anchor, Vector2 size, Vector2 position)
        {
            var r = Rect(parent, name, size, position);
            r.anchorMin = r.anchorMax = anchor;
            var img = r.gameObject.AddComponent<RawImage>();
            img.texture = file != null ? Tex(file) : null;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Unlike Raw, this takes raycasts by default; its size starts at zero, so callers either
        /// stretch it or size it.
        /// </summary>
        private static Image Panel(Transform parent, string name, Sprite sprite, Color color)
        {
            var r = Rect(parent, name, Vector2.zero, Vector2.zero);
            var img = r.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = true;
            return img;
        }

        private TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color,
            TextAlignmentOptions align, Vector2 box, Vector2 position)
        {
            // RoR2's own text component, in the HUD's font when one was found.
            var r = Rect(parent, name, box, position);
            HGTextMeshProUGUI t = r.gameObject.AddComponent<HGTextMeshProUGUI>();
            if (font) t.font = font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.raycastTarget = false;
            // Wrapping is off by default, and the card names and long texts switch it back on.
            t.enableWordWrapping = false;
            t.richText = true;
            return t;
        }

        /// <summary>
        /// A 230x58 flat box anchored at the top-left, labelled with the upper-cased name until
        /// Refresh relabels it.
        /// </summary>
        private RawImage Button(Transform parent, string name, Vector2 position, out TextMeshProUGUI label, Action click)
        {
            var img = Raw(parent, name, null, new Vector2(0f, 1f), new Vector2(230, 58), position);
            img.raycastTarget = true;
            label = Text(img.rectTransform, "Label", name.ToUpperInvariant(), 24, Color.white, TextAlignmentOptions.Center, new Vector2(230, 58), Vector2.zero);
            label.fontStyle = FontStyles.Bold;
            img.gameObject.AddComponent<StoreClick>().onLeft = click;
            return img;
        }

        /// <summary>
        /// Right clicks go to onRight, and left or any other button goes to onLeft.
        /// </summary>
        public sealed class StoreClick : MonoBehaviour, IPointerClickHandler
        {
            internal Action onLeft, onRight;
            public void OnPointerClick(PointerEventData data)
            {
                if (data.button == PointerEventData.InputButton.Right) onRight?.Invoke();
                else onLeft?.Invoke();
            }
        }

        // One card face: the colour slab art, the item's own icon, and the state marks.
        public sealed class StoreCard : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
        {
            internal DeadlockStoreUI ui;
            internal DeadlockItem item;
            internal RawImage backer, icon, check;
            internal TextMeshProUGUI label, price, order;
            internal UnityEngine.UI.Graphic badge;
            /// <summary>
            /// Only drives the hover scale in Tick.
            /// </summary>
            private bool over;

            /// <summary>
            /// Entering a card hands it to the window, which selects it and repaints the detail
            /// page.
            /// </summary>
            public void OnPointerEnter(PointerEventData data) { over = true; ui.Hover(item); }
            public void OnPointerExit(PointerEventData data) { over = false; }
            public void OnPointerClick(PointerEventData data)
            {
                // A right click sells, and any other button buys or, in the planner, toggles the
                // item in the list.
                if (data.button == PointerEventData.InputButton.Right) ui.TrySell(item);
                else ui.TryBuy(item);
            }

            internal void Tick()
            {
                // A factor of 14 times the frame time is about 0.23 per frame at 60 fps, so the
                // scale settles within a few tenths of a second.
                transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * (over ? 1.07f : 1f) * CardScale, Time.unscaledDeltaTime * 14f);
            }

            /// <summary>
            /// Restamps the card from the current inventory and souls, and is called on every
            /// Refresh.
            /// </summary>
            internal void UpdateState(Inventory inventory, int souls, bool planner = false)
            {
                int rank = AutoBuy.IndexOf(item);
                // The badge shows the 1-based rank in both modes, so run cards also show their
                // place in the auto-buy order.
                if (badge) { badge.enabled = rank >= 0; order.enabled = rank >= 0; order.text = "#" + (rank + 1); }
                if (planner)
                {
                    // The planner has no inventory, so it shows plain prices with no owned or
                    // too-poor marks.
                    check.enabled = false;
                    price.text = item.Price.ToString("N0");
                    price.color = SoulGreen;
                    icon.color = UnityEngine.Color.white;
                    return;
                }
                bool owned = DeadlockStore.Owns(inventory, item);
                check.enabled = owned;
                price.text = owned ? "OWNED" : item.Price.ToString("N0");
                // Owned items show "OWNED" in dark green in place of the price.
                price.color = owned ? new Color(0.24f, 0.48f, 0.17f) : (souls >= item.Price ? SoulGreen : TooPoor);
                // Icons of unaffordable items are dimmed to 80% grey.
                icon.color = owned || souls >= item.Price ? UnityEngine.Color.white : new Color(0.8f, 0.8f, 0.8f, 1f);
            }
        }

        // ---- Souls readout on the HUD ------------------------------------------------

        private static class SoulsHud
        {
            // The souls readout: a copy of the HUD's lunar-coin box bound to the soul count,
            // or a plain panel of our own when that copy can't be made.
            private static GameObject panel, row;
            /// <summary>
            /// The count text inside the fallback panel.
            /// </summary>
            private static TMPro.TextMeshProUGUI count;
            /// <summary>
            /// -1 forces the first write after a build.
            /// </summary>
            private static int shown = -1;
            /// <summary>
            /// The HUD the current row or panel belongs to; when it changes, both are rebuilt.
            /// </summary>
            private static HUD owner;
            // The row's coin sign is swapped for a souls icon; rowMoney binds it to our count.
            private static RoR2.UI.MoneyText rowMoney;
            /// <summary>
            /// Once a copy attempt fails, the fallback panel is used until the HUD changes.
            /// </summary>
            private static bool rowFailed;

            /// <summary>
            /// Every frame: hides the readouts when the store does not apply, else keeps either the
            /// copied row or the fallback panel showing the soul count.
            /// </summary>
            internal static void Tick()
            {
                var body = DeadlockStoreUI.LocalBody();
                bool show = body && DeadlockStore.Enabled(body);
                var hud = show ? DeadlockStoreUI.HudFor(body) : null;
                // Hides both readouts when there is no eligible body or no HUD for it.
                if (!show || !hud) { if (panel) panel.SetActive(false); if (row) row.SetActive(false); return; }
                // A new HUD, or both readouts being gone, resets everything and allows a fresh
                // attempt at copying the row.
                if (owner != hud || (!row && !panel)) { owner = hud; rowFailed = false; if (row) Destroy(row); if (panel) Destroy(panel); row = null; panel = null; }

                int souls = DeadlockStore.SoulCount(body.inventory);
                // A copy is tried at most once until the next reset.
                if (!row && !rowFailed) TryBuildRow(hud);
                if (row)
                {
                    row.SetActive(true);
                    rowMoney.targetValue = souls; // keep the currency box its own count
                    if (rowMoney.targetText) rowMoney.targetText.color = SoulGreen;
                }
                else
                {
                    if (!panel) Build(hud);
                    panel.SetActive(true);
                    // The text is written only when the count changes.
                    if (souls != shown) { shown = souls; count.text = souls.ToString("N0"); }
                }
            }

            /// <summary>
            /// Copies the lunar-coin box next to the money box and turns the copy into a souls row.
            /// Any failure sets rowFailed, so Tick falls back to the panel.
            /// </summary>
            private static void TryBuildRow(HUD hud)
            {
                try
                {
                    var coins = hud.lunarCoinText; var money = hud.moneyText;
                    // Both HUD readouts are needed to find where to place the copy.
                    if (!coins || !money) { rowFailed = true; return; }
                    // The two readouts' containers differ in depth; climb to where they
                    // become siblings, instantiate the lunar box, and put the souls row right after it.
                    Transform container = coins.transform; while (container.parent && !money.transform.IsChildOf(container.parent)) container = container.parent;
                    Transform moneyClimb = money.transform; while (moneyClimb.parent && moneyClimb.parent != container.parent) moneyClimb = moneyClimb.parent;
                    Transform parent = container.parent;
                    // Gives up when there is no shared parent or both readouts sit in the same
                    // branch.
                    if (!parent || container == moneyClimb) { rowFailed = true; return; }
                    row = UnityEngine.Object.Instantiate(container.gameObject, parent, false);
                    row.name = "SoulsRoot";
                    // The new row goes right after the coin box among the siblings.
                    row.transform.SetSiblingIndex(container.GetSiblingIndex() + 1);
                    rowMoney = row.GetComponentInChildren<RoR2.UI.MoneyText>(true);
                    // Without a MoneyText there is nothing to bind the count to, so the copy is
                    // discarded.
                    if (!rowMoney) { UnityEngine.Object.Destroy(row); row = null; rowFailed = true; return; }
                    rowMoney.sound = null; // a coin-pickup chime on every souls change would be wrong for this
                    // Without a layout group, the copy steps one box-pitch past the coin box.
                    if (!parent.GetComponent<UnityEngine.UI.LayoutGroup>() && container is UnityEngine.RectTransform a0 && moneyClimb is UnityEngine.RectTransform b0)
                        ((UnityEngine.RectTransform)row.transform).anchoredPosition = a0.anchoredPosition + (a0.anchoredPosition - b0.anchoredPosition);
                    // The coin sign's graphics switch off in this copy only; the souls icon goes
                    // on top, aligned like the sign.
                    TMPro.TextMeshProUGUI sign = null, amount = null;
                    foreach (var t in row.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                        if (t.name.IndexOf("Sign", StringComparison.OrdinalIgnoreCase) >= 0) sign = t;
                        else if (rowMoney.targetText == t) amount = t;
                    // Falls back to the component's own target when no listed text matched it.
                    if (amount == null) amount = rowMoney.targetText; // the "number" may sit deeper than the component's direct target
                    // The icon is 95% of the amount's font size but never below 14, e.g. 24 gives
                    // 22.8; with no amount text it is 20.
                    float size = amount ? Mathf.Max(14f, amount.fontSize * 0.95f) : 20f;
                    if (sign)
                    {
                        // Disables the sign's graphics, and its children's, before the icon is
                        // added, so the new icon stays enabled.
                        foreach (var g in sign.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) g.enabled = false;
                        var iconRoot = new GameObject("SoulsIcon", typeof(RectTransform)) { layer = sign.gameObject.layer };
                        var ir = (RectTransform)iconRoot.transform;
                        ir.SetParent(sign.rectTransform, false);
                        // The low byte of a TMP alignment holds its horizontal flags, so right
                        // alignment anchors the icon at 1, centre at 0.5 and anything else at 0.
                        int align = (int)sign.alignment & 0xFF;
                        float ax = (align & (int)TextAlignmentOptions.Right) != 0 ? 1 : (align & (int)TextAlignmentOptions.Center) != 0 ? 0.5f : 0;
                        ir.anchorMin = ir.anchorMax = new UnityEngine.Vector2(ax, 0.5f);
                        ir.pivot = new UnityEngine.Vector2(ax, 0.5f);
                        ir.anchoredPosition = UnityEngine.Vector2.zero; // the sign's last child, so this draws over the sign
                        // The width follows the icon art's 67:128 ratio, e.g. 22.8 tall gives
                        // about 11.9 wide.
                        ir.sizeDelta = new UnityEngine.Vector2(size * (67f / 128f), size);
                        var icon = iconRoot.AddComponent<UnityEngine.UI.RawImage>();
                        icon.texture = Tex("hud/icon_soul.png"); icon.color = SoulGreen; icon.raycastTarget = false;
                    }
                    else SevenAssets.Log.LogWarning("Souls row: no coin sign found to replace.");
                    var names = new System.Text.StringBuilder();
                    // Logs every child name of the copy, for checking what the copy contains.
                    foreach (var t in row.GetComponentsInChildren<UnityEngine.Transform>(true)) names.Append(t.name).Append(',');
                    SevenAssets.Log.LogInfo("Souls row added to the currency box (" + parent.name + ", layout=" + (parent.GetComponent<UnityEngine.UI.LayoutGroup>() != null) + "): " + names);
                }
                catch (System.Exception e)
                {
                    // On an exception, any half-made copy is destroyed and the panel is used from
                    // then on.
                    SevenAssets.Log.LogWarning("Souls row: " + e.Message);
                    if (row) Destroy(row);
                    row = null;
                    rowFailed = true;
                }
            }

            /// <summary>
            /// The fallback readout: a 220x34 panel under the HUD's main container, hung from its
            /// top-left corner at (36, -118).
            /// </summary>
            private static void Build(HUD hud)
            {
                if (panel) Destroy(panel);
                owner = hud;
                // -1 makes the next Tick write the count.
                shown = -1;

                panel = new GameObject("CuriosityShopSouls", typeof(RectTransform));
                var root = (RectTransform)panel.transform;
                root.SetParent(hud.mainContainer.transform, false);
                panel.layer = hud.mainContainer.layer;
                root.anchorMax = root.anchorMin = new Vector2(0f, 1f);
                root.pivot = new Vector2(0f, 1f);
                root.sizeDelta = new Vector2(220, 34);
                root.anchoredPosition = new Vector2(36f, -118f);
                // The soul icon.
                var iconGo = new GameObject("Icon", typeof(RectTransform));
                var ir = (RectTransform)iconGo.transform;
                ir.SetParent(root, false);
                iconGo.layer = panel.layer;
                ir.anchorMax = ir.anchorMin = new Vector2(0f, 0.5f);
                ir.sizeDelta = new Vector2(15, 28);
                // An 8-unit inset from the panel's left edge, centred vertically.
                ir.anchoredPosition = new Vector2(8, 0);
                var icon = iconGo.AddComponent<RawImage>();
                icon.texture = Tex("hud/icon_soul.png");
                icon.color = SoulGreen;
                icon.raycastTarget = false;

                // RoR2's HUD font and its own text component.
                var countGo = new GameObject("Count", typeof(RectTransform));
                var tr = (RectTransform)countGo.transform;
                tr.SetParent(root, false);
                countGo.layer = panel.layer;
                tr.anchorMax = tr.anchorMin = new Vector2(0f, 0.5f);
                tr.pivot = new Vector2(0f, 0.5f);
                tr.sizeDelta = new Vector2(190, 34);
                // The count starts 24 in from the left, just past the icon.
                tr.anchoredPosition = new Vector2(24, 0);
                count = countGo.AddComponent<HGTextMeshProUGUI>();
                // Uses the first text font found under the HUD, when there is one.
                var hudText = hud.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                if (hudText) count.font = hudText.font;
                count.fontSize = 26;
                count.color = SoulGreen;
                count.alignment = TextAlignmentOptions.Left;
                count.raycastTarget = false;                    // readout only
                count.enableWordWrapping = false;
                count.fontStyle = FontStyles.Bold;
            }
        }

        // Reminders: a voice cue when souls first cover a tier's price while that tier
        // still has items unbought.

        internal static class Reminders
        {
            /// <summary>
            /// Indexed directly by tier number from 1 to 4.
            /// </summary>
            private static readonly bool[] reminded = new bool[5];
            /// <summary>
            /// Earliest unscaled time for the next reminder, shared by all tiers.
            /// </summary>
            private static float next;

            /// <summary>
            /// Speaks at most one reminder per call, checking tiers from 1 upward, and only while
            /// the shop is shut.
            /// </summary>
            internal static void Tick(CharacterBody body)
            {
                if (!body || !DeadlockStore.Enabled(body) || !body.inventory) return;
                int souls = DeadlockStore.SoulCount(body.inventory);
                for (int tier = 1; tier <= 4; tier++)
                {
                    if (souls < DeadlockStore.TierPrice(tier)) { reminded[tier] = false; continue; }   // below again re-arms it
                    // Tiers already reminded, or any tier while the 25 s gap is running, are
                    // skipped.
                    if (reminded[tier] || Time.unscaledTime < next) continue;
                    // True when the tier still has at least one item the body does not own.
                    bool gaps = DeadlockStore.Items.Any(i => i.tier == tier && !DeadlockStore.Owns(body.inventory, i));
                    reminded[tier] = true;   // spent once you can afford it, empty gap or full: one chance only
                    if (!gaps || (DeadlockStoreUI.instance && DeadlockStoreUI.instance.open)) continue;   // a reminder is for when it is shut
                    // One of three variants for that tier, e.g. "vo_t2_shop_reminder_03".
                    Voice("vo_t" + tier + "_shop_reminder_" + DeadlockStoreUI.R(3));
                    next = Time.unscaledTime + 25f;   // one line at a time
                    // Returning after one line stops higher tiers from speaking in the same frame.
                    return;
                }
            }

            /// <summary>
            /// A lone audio source for lines played when there is no local body, such as in the
            /// menu planner.
            /// </summary>
            private static GameObject speaker;

            // A line from the benefactor at the voice-acting volume scaled by `gain`; silent
            // when the benefactor's voice is switched off, unless the caller overrides it.
            internal static void Voice(string name, float gain = 0.35f, bool ignoreBenefactorToggle = false)
            {
                // The shop's own calls leave the override off, so all of them respect the
                // benefactor voice toggle.
                if (!ignoreBenefactorToggle && !BenefactorVO.Enabled) return;
                float vol = VoiceActingSettings.EffectiveVolume * gain;
                // Nothing plays when the voice volume, or the gain, is zero.
                if (vol <= 0f) return;
                var body = DeadlockStoreUI.LocalBody();
                // Plays on the local body when there is one; otherwise on the persistent speaker.
                SevenAssets.Play(Key(name), body ? body.gameObject : Speaker(), false, vol, false);
            }

            private static GameObject Speaker()
            {
                // Created once and kept across scene loads, so every line without a body shares
                // it.
                if (!speaker) { speaker = new GameObject("SevenBenefactorVoice"); UnityEngine.Object.DontDestroyOnLoad(speaker); }
                return speaker;
            }
        }
    }
}
