/*
 * Keeps an ordered list of shop item ids, mirrored between an in-memory list and a comma-separated
 * config entry, and buys from that list automatically. Bind loads and filters the saved list, and
 * Toggle, Remove and Clear edit it and write it back through Save. Tick runs against the player's
 * body and requests at most one purchase per 0.4 s. It stops at the first unowned item and buys it
 * only if it is affordable, then marks it pending for 1.5 s so the inventory can catch up.
 * MenuTick clones the main menu's logbook button once per menu instance so it opens the planner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.ConVar;
using RoR2.UI;
using RoR2.UI.MainMenu;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GalbeZa
{
    internal static class AutoBuy
    {
        internal const string ConVarName = "seven_auto_buy";
        private const string TokName = "SEVEN_AUTO_BUY_NAME";
        private const string TokDesc = "SEVEN_AUTO_BUY_DESC";
        private const string TokMenu = "SEVEN_MENU_CURIOSITY_SHOP";
        private const string TokMenuDesc = "SEVEN_MENU_CURIOSITY_SHOP_DESC";

        /// <summary>
        /// Holds item ids in buying order with no repeats: Bind filters duplicates, and Toggle
        /// removes an id before it would ever add it again.
        /// </summary>
        private static readonly List<string> list = new List<string>();
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<string> listEntry;
        /// <summary>
        /// Unscaled time, so the throttle keeps running while the game's time scale is changed or
        /// zero.
        /// </summary>
        private static float nextTry;
        // Buy requests whose inventory lands a moment later.
        private static string pendingId;
        /// <summary>
        /// Until this time, Tick will not re-request pendingId, because the purchase may not show
        /// in the inventory yet.
        /// </summary>
        private static float pendingUntil;
        /// <summary>
        /// The menu instance that already has the button, or whose injection threw; MenuTick leaves
        /// it alone until a new MainMenuController instance appears.
        /// </summary>
        private static MainMenuController injectedFor;
        /// <summary>
        /// Limits retries to once per second while the logbook button or its parent is missing.
        /// </summary>
        private static float nextMenuCheck;

        internal static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Curiosity Shop", "AutoBuy", true,
                "Automatically buy the items on your Auto Buy list (in order) as soon as you can afford " +
                "them. Also in Settings > Gameplay as \"Auto Buy\".");
            listEntry = config.Bind("Curiosity Shop", "AutoBuyList", "",
                "Auto Buy list, in buying order (item ids, comma-separated). Edit it from the " +
                "main menu's Curiosity Shop button.");
            // Cleared first so that a repeated Bind rebuilds the list instead of appending to it.
            list.Clear();
            // A null value counts as empty; "".Split yields one empty part, which the length check
            // drops. For example, "a, ,b,a" gives a and b, as long as DeadlockStore.Find knows
            // both.
            string[] parts = (listEntry.Value ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string id = parts[i].Trim();
                // Blank ids, ids DeadlockStore.Find cannot resolve and repeats are dropped; the
                // filtered list reaches the config only at the next Save.
                if (id.Length > 0 && DeadlockStore.Find(id) != null && !list.Contains(id))
                {
                    list.Add(id);
                }
            }
            LanguageAPI.Add(TokName, "Auto Buy");
            LanguageAPI.Add(TokDesc, "Automatically buy the items on your Curiosity Shop Auto Buy " +
                "list, in order, as soon as you have the souls. Set up the list from the main " +
                "menu's Curiosity Shop button.");
            LanguageAPI.Add(TokMenu, "Curiosity Shop");
            LanguageAPI.Add(TokMenuDesc, "Browse the Curiosity Shop's items and plan your Auto Buy list.");
        }

        internal static bool Enabled
        {
            // Reads as on before Bind has created the entry.
            get { return enabled == null || enabled.Value; }
        }

        internal static int IndexOf(DeadlockItem item)
        {
            // Zero-based buying position, or -1 for a null item or one not on the list.
            return item == null ? -1 : list.IndexOf(item.id);
        }

        internal static int Count
        {
            get { return list.Count; }
        }

        internal static IEnumerable<DeadlockItem> Items
        {
            // Ids are resolved again on each enumeration; ids that no longer resolve are skipped
            // but stay in the list.
            get { return list.Select(DeadlockStore.Find).Where(delegate (DeadlockItem i) { return i != null; }); }
        }

        internal static void Toggle(DeadlockItem item)
        {
            if (item == null)
            {
                return;
            }
            // Removes the id if present, otherwise appends it, so adding an item again later puts
            // it at the end of the order.
            if (!list.Remove(item.id))
            {
                list.Add(item.id);
            }
            Save();
        }

        internal static void Remove(DeadlockItem item)
        {
            // Saves only when something was actually removed.
            if (item != null && list.Remove(item.id))
            {
                Save();
            }
        }

        internal static void Clear()
        {
            list.Clear();
            Save();
        }

        private static void Save()
        {
            // Before Bind there is no entry, so edits stay in memory only.
            if (listEntry != null)
            {
                listEntry.Value = string.Join(",", list.ToArray());
            }
        }

        /// <summary>Buys the next affordable list item (serial: one per ~0.4 s tick) while the
        /// player has the souls, the shop exists and the hero is marked in Deadlock.</summary>
        internal static void Tick(CharacterBody body)
        {
            // These exits happen before nextTry is advanced, so a disabled feature or an empty
            // list does not delay the first attempt once they change.
            if (!Enabled || list.Count == 0 || Time.unscaledTime < nextTry)
            {
                return;
            }
            // Advanced before the body checks, so a dead or ineligible player is checked again
            // only every 0.4 s.
            nextTry = Time.unscaledTime + 0.4f;
            if (!body || !body.inventory || !body.healthComponent || !body.healthComponent.alive ||
                !DeadlockStore.Enabled(body) || !Run.instance)
            {
                return;
            }
            Inventory inv = body.inventory;
            foreach (DeadlockItem item in Items)
            {
                // Items with no def and items already owned are passed over; the first remaining
                // item is the only one considered this tick.
                if (!item.def || DeadlockStore.Owns(inv, item))
                {
                    continue;
                }
                // While the item just requested is still unowned within its window, nothing else
                // is tried.
                if (pendingId == item.id && Time.unscaledTime < pendingUntil)
                {
                    return; // last buy still in flight
                }
                // Strict order: the return below runs even when this item is unaffordable.
                // Example: with the list [A 3000, B 500] and 800 souls, nothing is bought, because
                // B waits until A is bought.
                if (DeadlockStore.SoulCount(inv) >= item.Price)
                {
                    DeadlockStore.RequestBuy(item);
                    pendingId = item.id;
                    pendingUntil = Time.unscaledTime + 1.5f;
                    // The sound key is "buy_" plus the lowercased item category name.
                    SevenAssets.Play(DeadlockStoreUI.Key("buy_" + item.category.ToString().ToLowerInvariant()),
                        body.gameObject, false, SevenPlugin.SoundVolume * 0.5f, false);
                    SevenAssets.Log.LogInfo("Auto Buy: bought " + item.name + " (" + item.Price + " souls).");
                }
                return;
            }
        }

        internal static void InjectSettingsToggle()
        {
            // Before Bind there is nothing to expose.
            if (enabled == null)
            {
                return;
            }
            // Under a neutral "Curiosity Shop" heading in Settings > Gameplay, right after Auto Sprint.
            VoiceActingSettings.InjectToggle(ConVarName, TokName, TokDesc,
                () => new SevenHealthHud.BoolConVar(ConVarName, enabled, "Curiosity Shop Auto Buy: 1 on, 0 off."),
                "seven_auto_sprint", "seven_deadlock_cards", "seven_deadlock_health_bar", "exp_and_money_effects", "cl_exp_and_money_effects");
        }

        /// <summary>Menu entry point: the Curiosity Shop button is a plain copy of the logbook
        /// button next to it (same spot, same look), with a callback that opens the store viewer
        /// and every child trimmed down to one label swapped for the Curiosity Shop name.</summary>
        internal static void MenuTick()
        {
            MainMenuController menu = MainMenuController.instance;
            // Nothing happens without a menu, once this menu has been handled, or before the next
            // one-second check.
            if (!menu || menu == injectedFor || Time.unscaledTime < nextMenuCheck)
            {
                return;
            }
            nextMenuCheck = Time.unscaledTime + 1.0f;
            try
            {
                HGButton source = menu.logbookButton;
                if (!source || !source.transform.parent)
                {
                    return;
                }
                // Created under the logbook button's own parent, and placed directly after it by
                // the sibling index below.
                GameObject go = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
                go.name = "GenericMenuButton (Curiosity Shop)";
                go.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);

                HGButton button = go.GetComponent<HGButton>();
                // A fresh event object, so none of the logbook's copied click handlers come with
                // the clone.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(DeadlockStoreUI.OpenPlanner);
                button.hoverToken = TokMenuDesc;

                // Inactive children are included, so hidden labels are found too.
                LanguageTextMeshController[] labels = go.GetComponentsInChildren<LanguageTextMeshController>(true);
                // Prefer the Logbook title; otherwise rename the widest phrase controller
                // rather than leaving the button blank.
                LanguageTextMeshController label = labels.FirstOrDefault(l => l.token == "TITLE_LOGBOOK") ??
                    labels.OrderByDescending(l => { RectTransform r = l.transform as RectTransform;
                        // Non-RectTransform controllers count as width 0; with no controllers at
                        // all, label is null and the loop below changes nothing.
                        return r ? r.rect.width : 0f; }).FirstOrDefault();
                foreach (LanguageTextMeshController l in labels)
                {
                    if (l == label)
                    {
                        l.token = TokMenu;
                    }
                    else if (l.gameObject != go)
                    {
                        // Controllers sitting on the button root itself are never deactivated,
                        // since that would hide the whole button.
                        l.gameObject.SetActive(false); // other labels and decorations
                    }
                }
                // Every copied ViewableTag component is destroyed, and the child objects that
                // carried one are hidden.
                foreach (ViewableTag t in go.GetComponentsInChildren<ViewableTag>(true))
                {
                    if (t.gameObject != go)
                    {
                        t.gameObject.SetActive(false);
                    }
                    UnityEngine.Object.Destroy(t);
                }
                injectedFor = menu;
                SevenAssets.Log.LogInfo("Curiosity Shop button added to the main menu.");
            }
            catch (Exception e)
            {
                // A failed attempt also marks this menu as handled, so it is not retried every
                // second.
                injectedFor = menu;
                SevenAssets.Log.LogWarning("Curiosity Shop main menu button: " + e.Message);
            }
        }
    }
}
