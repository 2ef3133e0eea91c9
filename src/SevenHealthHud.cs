/*
 * Replaces the HUD's vanilla health bar with a slanted bar, number tag and portrait card whenever
 * the HUD's target resolves to a Deadlock hero. It also drives a teammate card display through
 * SevenPartyHud for any survivor. Bind registers config entries, language tokens and a damage
 * listener, and InjectSettingsToggle adds two console-variable toggles to Settings. Every Tick
 * first turns recorded last hits into kills and per-attacker streak timers, which OnFire reads,
 * then adds one component to each HUD that lacks one. Each component's LateUpdate runs Step, which
 * builds the figure once, hides the vanilla bar, shifts its cluster and redraws segments, ticks,
 * regen, number and portrait every frame; Restore undoes the hiding and the shift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.ConVar;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeZa
{
    /// <summary>
    /// Deadlock style heads up: when you play a Deadlock hero the health bar becomes Deadlock's own slanted bar with shield, barrier, curse and lost segments, a number tag, tick lines and the hero portraits, sitting where the vanilla bar is (other survivors
    /// keep the normal UI). Configs toggle it and (`seven_*`) console values.
    /// </summary>
    internal sealed class SevenHealthHud : MonoBehaviour
    {
        /// <summary>
        /// Stays null until Bind runs; Enabled treats an unbound entry as on.
        /// </summary>
        private static ConfigEntry<bool> enabledEntry;
        // On Fire: killing `streakKills` enemies within `streakWindow` seconds shows the on fire portrait for `streakHold` seconds,
        // each further kill refreshes the hold.
        private static ConfigEntry<int> streakKills;
        /// <summary>
        /// When these entries are unbound, AddKill falls back to an 8 second window and a 10 second
        /// hold.
        /// </summary>
        private static ConfigEntry<float> streakWindow;
        private static ConfigEntry<float> streakHold;
        /// <summary>
        /// Latest non-self hit per victim, written by OnDamage and drained by UpdateKills. If the
        /// stored attacker object has been destroyed, the entry blocks new writes until UpdateKills
        /// drops it, either once the victim is gone or 5 seconds after the hit.
        /// </summary>
        private static readonly Dictionary<HealthComponent, (GameObject attacker, float time)> lastHit =
            new Dictionary<HealthComponent, (GameObject attacker, float time)>();
        /// <summary>
        /// Kill times per attacker; AddKill prunes the list to the streak window each time it
        /// appends a kill.
        /// </summary>
        private static readonly Dictionary<GameObject, List<float>> kills = new Dictionary<GameObject, List<float>>();
        /// <summary>
        /// Time.time until which an attacker counts as on fire; set by AddKill and read by OnFire.
        /// </summary>
        private static readonly Dictionary<GameObject, float> onFireUntil = new Dictionary<GameObject, float>();

        // Teammate cards for the other players.
        private static ConfigEntry<bool> partyEntry;
        // Set when drawing the allies cards fails once: stop trying (the vanilla shards keep working) instead of running the broken path every frame.
        private static bool partyDisabled;

        // The Deadlock style allies portraits, toggleable from Settings like the other Deadlock perks (seven_deadlock_cards: 1 on / 0 off).
        internal const string CardsConVar = "seven_deadlock_cards";
        /// <summary>
        /// Settings label and description tokens for the cards toggle; their English text is
        /// registered in Bind.
        /// </summary>
        private const string TokCards = "SEVEN_DEADLOCK_CARDS_NAME";
        private const string TokCardsDesc = "SEVEN_DEADLOCK_CARDS_DESC";
        /// <summary>
        /// Console variable that keeps no value of its own: it reads and writes partyEntry, so the
        /// console, Settings and config file all share one setting.
        /// </summary>
        private sealed class CardsConVarImpl : BaseConVar
        {
            internal CardsConVarImpl() : base(CardsConVar, ConVarFlags.None, "1",
                "Deadlock style multiplayer cards while playing Seven: 1 on, 0 off.") { }

            /// <summary>
            /// Accepts 1/true/on and 0/false/off, ignoring case and surrounding spaces. Null counts
            /// as empty, and any unrecognised text leaves the setting as it was.
            /// </summary>
            public override void SetString(string newValue)
            {
                string v = (newValue ?? "").Trim().ToLowerInvariant();
                if (v == "1" || v == "true" || v == "on") { partyEntry.Value = true; }
                else if (v == "0" || v == "false" || v == "off") { partyEntry.Value = false; }
            }

            /// <summary>
            /// Reports the config value itself, so a change made in the config file shows up here
            /// as well.
            /// </summary>
            public override string GetString() { return partyEntry.Value ? "1" : "0"; }
        }

        // The main health bar itself: seven_deadlock_health_bar. Playing a Deadlock hero the flat colored bar with its number tag replaces the vanilla one.
        // Off: the vanilla bar is back.
        internal const string HealthConVar = "seven_deadlock_health_bar";
        /// <summary>
        /// Settings label and description tokens for the health bar toggle.
        /// </summary>
        private const string TokHealth = "SEVEN_DEADLOCK_HEALTH_NAME";
        private const string TokHealthDesc = "SEVEN_DEADLOCK_HEALTH_DESC";

        /// <summary>
        /// Console variable names handed to VoiceActingSettings.InjectToggle with each toggle; the
        /// cards toggle gets the health bar's name put in front of these.
        /// </summary>
        private static readonly string[] GameplayAnchors = { "exp_and_money_effects", "cl_exp_and_money_effects", "screen_shake_scale", "cl_screen_shake_scale" };

        /// <summary>
        /// Same parsing as CardsConVarImpl, but bound to any ConfigEntry&lt;bool&gt; passed in; the
        /// health bar toggle uses it over enabledEntry.
        /// </summary>
        internal sealed class BoolConVar : BaseConVar
        {
            private readonly ConfigEntry<bool> target;
            internal BoolConVar(string name, ConfigEntry<bool> target, string help)
                : base(name, ConVarFlags.None, "1", help) => this.target = target;

            /// <summary>
            /// 1/true/on and 0/false/off, case and spaces ignored; anything else, including null,
            /// changes nothing.
            /// </summary>
            public override void SetString(string newValue)
            {
                string v = (newValue ?? "").Trim().ToLowerInvariant();
                if (v == "1" || v == "true" || v == "on") { target.Value = true; }
                else if (v == "0" || v == "false" || v == "off") { target.Value = false; }
            }

            public override string GetString() { return target.Value ? "1" : "0"; }
        }

        /// <summary>
        /// Must run before InjectSettingsToggle, which returns early while the entries are null.
        /// Defaults are a streak of 5 kills within 8 seconds, held for 10 seconds. From here on,
        /// client damage notifications feed OnDamage.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            enabledEntry = config.Bind("Health HUD", "Enabled", true,
                "Replace the health bar with Deadlock's health bar and Seven's portraits while you play (or spectate) Seven.");
            streakKills = config.Bind("Health HUD", "OnFireKills", 5,
                "Kills needed within OnFireWindow seconds for Seven's \"on fire\" portrait.");
            streakWindow = config.Bind("Health HUD", "OnFireWindow", 8f,
                "Seconds in which OnFireKills kills must land.");
            streakHold = config.Bind("Health HUD", "OnFireSeconds", 10f,
                "How long the \"on fire\" portrait stays after the streak; every further kill refreshes it.");
            partyEntry = config.Bind("Health HUD", "TeammatePortraits", true,
                "Show other players as Deadlock hero coins (top left, top to bottom), with any survivor. Also in Settings as \"Deadlock Style Multiplayer Cards\".");

            // English text for the four tokens used by the Settings toggles.
            LanguageAPI.Add(TokCards, "Deadlock Style Multiplayer Cards");
            LanguageAPI.Add(TokHealth, "Deadlock Health Bar");
            LanguageAPI.Add(TokHealthDesc, "When you play a Deadlock hero (Seven), replace the health bar with Deadlock's slanted health bar, number tag and hero portraits.");
            LanguageAPI.Add(TokCardsDesc, "Show the other players as Deadlock hero coins (top left, top to bottom) with a small health bar, low-health flash and portrait states, instead of the normal ally cards.");
            GlobalEventManager.onClientDamageNotified += OnDamage;
        }

        /// <summary>
        /// Defaults to on when Bind has not run.
        /// </summary>
        private static bool Enabled => enabledEntry == null || enabledEntry.Value;

        /// <summary>
        /// Registers two toggles: the health bar over enabledEntry and the cards toggle over
        /// partyEntry. Both toggles are built through factories, so the console variables are
        /// created by VoiceActingSettings rather than here.
        /// </summary>
        internal static void InjectSettingsToggle()
        {
            if (partyEntry == null || enabledEntry == null) { return; }
            VoiceActingSettings.InjectToggle(HealthConVar, TokHealth, TokHealthDesc,
                () => new BoolConVar(HealthConVar, enabledEntry,
                    "Deadlock health bar for Deadlock heroes: 1 on, 0 off."),
                GameplayAnchors);
            // The cards toggle gets the health bar's console name ahead of the shared anchors.
            VoiceActingSettings.InjectToggle(CardsConVar, TokCards, TokCardsDesc,
                () => new CardsConVarImpl(),
                (new[] { HealthConVar }).Concat(GameplayAnchors).ToArray());
        }
        /// <summary>
        /// Turns off for every HUD once Step sets partyDisabled, and nothing in this class clears
        /// that flag. Otherwise it follows partyEntry and defaults to on when unbound.
        /// </summary>
        private static bool PartyEnabled => !partyDisabled && (partyEntry == null || partyEntry.Value);

        /// <summary>
        /// Keeps only the most recent hit per victim, so a later hit by someone else replaces the
        /// earlier one and the kill goes to whoever hit last.
        /// </summary>
        private static void OnDamage(DamageDealtMessage msg)
        {
            // Drops messages that lack a victim or an attacker.
            if (msg == null || !msg.victim || !msg.attacker) { return; }
            HealthComponent victim = msg.victim.GetComponent<HealthComponent>();
            // Self damage does not count.
            if (!victim || msg.victim == msg.attacker) { return; }
            // A victim whose stored attacker has been destroyed takes no new hits until
            // UpdateKills removes that entry.
            if (lastHit.ContainsKey(victim) && lastHit[victim].attacker == null) { return; }
            // Time.time is used here, so the ages checked in UpdateKills are measured on the same
            // clock.
            lastHit[victim] = (msg.attacker, Time.time);
        }

        /// <summary>
        /// Infers kills by polling instead of reacting to a death event. Example: a victim hit at
        /// t=10 and found dead at t=11 credits its attacker, since that is within 1.5 s. Found dead
        /// at t=12, it is dropped without credit. Still alive at t=16.1, it is dropped because the
        /// hit is more than 6 s old.
        /// </summary>
        private static void UpdateKills()
        {
            if (lastHit.Count == 0) { return; }
            // Removals are gathered and applied after the loop, because removing keys from a
            // Dictionary while enumerating it throws.
            List<HealthComponent> done = null;
            foreach (KeyValuePair<HealthComponent, (GameObject attacker, float time)> pair in lastHit)
            {
                HealthComponent victim = pair.Key;
                GameObject attacker = pair.Value.attacker;
                float when = pair.Value.time;
                // Unity's null check is also true for an attacker object that has been destroyed.
                if (attacker == null)
                {
                    // attacker gone (or long ago): forget it
                    if (!victim || Time.time - when > 5f) { (done ??= new List<HealthComponent>()).Add(victim); }
                    continue;
                }
                // A destroyed victim counts as dead, the same as one whose health reports not
                // alive.
                bool dead = !victim || !victim.alive;
                if (dead && Time.time - when < 1.5f)
                {
                    AddKill(attacker);
                    (done ??= new List<HealthComponent>()).Add(victim);
                }
                else if (dead || Time.time - when > 6f) { (done ??= new List<HealthComponent>()).Add(victim); }
            }
            // Applies the collected removals now that enumeration is finished.
            if (done != null) { foreach (HealthComponent v in done) { lastHit.Remove(v); } }
        }

        /// <summary>
        /// Example with the defaults: kills at 0, 1, 2, 3 and 4 s give five times within 8 s, so
        /// the attacker is on fire until 14. A kill at 12 prunes every time more than 8 s old,
        /// leaving [4, 12], only 2 kills. Because 14 &gt; 12 the attacker is still on fire, so the
        /// hold refreshes to 22 anyway.
        /// </summary>
        private static void AddKill(GameObject attacker)
        {
            if (!kills.TryGetValue(attacker, out List<float> times)) { kills[attacker] = times = new List<float>(); }
            float now = Time.time;
            float window = streakWindow != null ? streakWindow.Value : 8f;
            times.Add(now);
            times.RemoveAll(t => now - t > window);
            // The lower bound of 1 means a zero or negative config makes every single kill start a
            // streak.
            int needed = Mathf.Max(1, streakKills != null ? streakKills.Value : 5);
            float hold = streakHold != null ? streakHold.Value : 10f;
            // Reaching the count starts the hold, and any kill made while already on fire extends
            // it.
            if (times.Count >= needed || (onFireUntil.TryGetValue(attacker, out float until) && until > now))
            {
                onFireUntil[attacker] = now + hold;
            }
        }

        /// <summary>
        /// Public entry for other classes; it behaves exactly like OnFire.
        /// </summary>
        internal static bool IsOnFire(CharacterBody body) { return OnFire(body); }
        /// <summary>
        /// A hero's own extraOnFire hook is checked first. Otherwise the timer is looked up by the
        /// body's GameObject, so it only matches when the damage messages named that same object as
        /// attacker.
        /// </summary>
        private static bool OnFire(CharacterBody body)
        {
            if (!body) { return false; }
            DeadlockHero hero = DeadlockHeroes.Get(body);
            if (hero != null && hero.extraOnFire != null && hero.extraOnFire(body)) { return true; }
            return onFireUntil.TryGetValue(body.gameObject, out float until) && until > Time.time;
        }

        /// <summary>Attaches a Deadlock health bar to every HUD that does not have one yet.</summary>
        internal static void Tick()
        {
            // Runs before the HUD loop, so streaks keep updating even when no HUD exists.
            UpdateKills();
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                // A HUD that already has the component is skipped, even if that component disabled
                // itself after an error, so it never gets a second figure.
                if (!hud || hud.GetComponent<SevenHealthHud>()) { continue; }
                // Step reads hud without a null guard, so the field is set right after
                // AddComponent.
                hud.gameObject.AddComponent<SevenHealthHud>().hud = hud;
            }
        }

        private static GameObject Target(HUD hud)
        {
            // The body object the HUD is following, which may belong to someone being spectated.
            return hud ? hud.targetBodyObject : null;
        }

        private static bool IsSevenName(string n)
        {
            // True for any name that DeadlockHeroes.HudHero recognises, not for a single hero.
            return DeadlockHeroes.HudHero(n) != null;
        }

        private HUD hud;
        /// <summary>
        /// Created by Build; while it is null Step tries to build again each frame.
        /// </summary>
        private RectTransform root;
        /// <summary>
        /// Vanilla ancestor that HideVanilla moves right by ClusterShift; clusterHome keeps its
        /// original position so Restore can put it back.
        /// </summary>
        private RectTransform cluster;
        private CanvasGroup group;
        private Vector2 clusterHome;
        private bool clusterMoved;
        /// <summary>
        /// True only when this component deactivated the vanilla bar itself. vanillaBar keeps that
        /// object so Restore can turn it back on.
        /// </summary>
        private bool vanillaHidden;
        private GameObject vanillaBar;

        /// <summary>
        /// Layout values in root's local units, whose origin is root's bottom-left corner. CardH is
        /// 96 × 19 / 14 ≈ 130.3. The frame is 81.6 × 264 and the inner bar is 79.2 × 254.4.
        /// </summary>
        private const float Margin = 22f;
        private const float CardW = 96f;
        private const float CardH = CardW * 19f / 14f;
        private const float BarScale = 1.2f;
        private const float FrameW = 68f * BarScale;
        private const float FrameH = 220f * BarScale;
        private const float BarW = 66f * BarScale;
        private const float BarH = 212f * BarScale;
        private const float BarCenterX = 238f;
        private const float BarCenterY = 148f;
        // The number tag sits between the card and the bar's base.
        private const float TagW = 112f;
        /// <summary>
        /// Works out to 251 × 112 / 251 × 0.8 = 89.6.
        /// </summary>
        private const float TagH = 251f * TagW / 251f * 0.8f;
        private const float TagCenterX = 178f;
        private const float TagCenterY = 80f;
        private const float NumberH = 30f;
        private const float MaxH = 12f;
        /// <summary>
        /// Used both as root's width and as the distance the vanilla cluster moves right, so the
        /// figure fills the space the cluster leaves behind.
        /// </summary>
        private const float ClusterShift = 323f;
        /// <summary>
        /// These are compared with frac, the fill as a share of the usable bar. At or under 0.15
        /// gives the danger pulse, under 0.30 the critical portrait, and under 0.50 the tremble and
        /// the mid colour.
        /// </summary>
        private const float LowFrac = 0.30f;
        private const float MidFrac = 0.50f;
        private const float DangerFrac = 0.15f;
        private const float GlyphBox = 86f;
        /// <summary>
        /// Glyph height in texture pixels that maps to a requested height h; Advance and Glyphs
        /// scale by h / GlyphCap. GlyphPad is texture padding taken off each glyph's position.
        /// </summary>
        private const float GlyphCap = 67f;
        private const float GlyphPad = 2f;

        private static readonly Color Cream = new Color32(0xFF, 0xEF, 0xD7, 255);
        private static readonly Color Backer = new Color32(0x33, 0x33, 0x33, 234);
        private static readonly Color Lost = new Color32(0xCC, 0x34, 0x0A, 0xFF);
        private static readonly Color ShieldCol = new Color32(0x9C, 0xD8, 0xE0, 0xFF);
        private static readonly Color BarrierCol = new Color32(0xFF, 0xD6, 0x5C, 150); // the figure's transparent gold barrier
        private static readonly Color CurseCol = new Color32(32, 24, 38, 230);
        private static readonly Color FrameCol = new Color32(0x14, 0x23, 0x04, 0xFF);
        private static readonly Color FrameLow = new Color32(0xCC, 0x34, 0x0A, 0xFF);
        private static readonly Color TagGreen = new Color32(0x43, 0x9E, 0x3A, 0xFF);
        private static readonly Color TagLow = new Color32(0x96, 0x22, 0x16, 0xFF);
        private static readonly Color OffWhite = new Color32(0xF0, 0xEA, 0xDC, 0xFF);
        private static readonly Color MidCol = new Color32(0xDD, 0xFF, 0x56, 0xFF);
        private static readonly Color LowCol = new Color32(0xFF, 0x56, 0x56, 0xFF);
        private static readonly Color Flame = new Color32(0xFF, 0x96, 0x28, 0xFF);

        /// <summary>
        /// Static caches shared by every HUD component. An entry whose texture is null or destroyed
        /// is loaded again on the next request.
        /// </summary>
        private static readonly Dictionary<char, Texture2D> glyphs = new Dictionary<char, Texture2D>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private RawImage barBack, fill, shield, barrier, lost, curse;
        private RawImage frame,tag;
        private RectTransform fillR, shieldR, barrierR, lostR, curseR;
        private RectTransform numberRoot;
        private readonly List<RawImage> numberGlyphs = new List<RawImage>();
        private readonly List<RawImage> maxGlyphs = new List<RawImage>();
        private RawImage card, cardOld, cardFlash, flame;
        private RectTransform cardR, barR, innerR, linesR, regenR;
        private RawImage regenArrow;
        private readonly List<RawImage> regenGlyphs = new List<RawImage>();
        private string shownRegen;
        private Color shownRegenColor;
        /// <summary>
        /// Cache keys for UpdateLines; -1 forces the first build.
        /// </summary>
        private float linesKeyFull = -1f, linesKeyUsable = -1f;
        /// <summary>
        /// Starting at -9 makes the swap fade, flash and shake all count as finished on the first
        /// frame. A lastFrac of -1 means there is no previous reading yet, so Step seeds it.
        /// </summary>
        private float cardSwapAt = -9f, lastFrac = -1f, lostFrac, lostHold, flashAt = -9f, shakeAt = -9f;
        private Texture2D shownCard;
        private Color flashColor;
        /// <summary>
        /// Last values drawn by SetNumber and UpdateRegen, so their glyph objects are only rebuilt
        /// when something changes.
        /// </summary>
        private string shownNumber, shownMax;
        private Color shownNumberColor;
        private float lastNumberH;
        /// <summary>
        /// Fade-in level of the figure. Restore resets it to 0, so each activation fades in again
        /// at 4 per second, which takes 0.25 s.
        /// </summary>
        private float shownAlpha;

        /// <summary>
        /// After any error, this component disables itself, hides its bar and cards and puts the
        /// vanilla ones back. Tick sees the component still present, so it is not replaced.
        /// </summary>
        private void LateUpdate()
        {
            try { Step(); }
            catch (Exception error)
            {
                // Only the message is logged, and the component stays disabled from then on.
                SevenAssets.Log.LogWarning("Seven health HUD: " + error.Message);
                enabled = false;
                Restore();
                if (root) { root.gameObject.SetActive(false); }
                // SevenPartyHud.Destroy is called here, but the reference is kept.
                party?.Destroy();
            }
        }

        /// <summary>
        /// Created on the first Step and bound to this component's HUD.
        /// </summary>
        private SevenPartyHud party;

        private void OnDestroy()
        {
            // Cards are cleared, the vanilla bar and cluster are put back, and then the built
            // figure is destroyed.
            party?.Destroy(); Restore();
            if (root) { Destroy(root.gameObject); }
        }

        /// <summary>
        /// Runs each frame. It works out whether the target is a living or dead hero, updates the
        /// party cards, and then either restores vanilla or shows and updates the figure.
        /// </summary>
        private void Step()
        {
            GameObject target = Target(hud);
            CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
            bool isSeven = body && IsSevenName(body.name);
            // A living hero body is looked up by body, anything else by the HUD's master, so a
            // dead hero's master can still supply portraits.
            DeadlockHero hero = isSeven ? DeadlockHeroes.Get(body) : DeadlockHeroes.Get(hud.targetMaster);
            CharacterMaster master = hud.targetMaster;
            // && binds tighter than ||. The first branch is a bodiless target whose master's body
            // prefab is a hero during a run; the second is a hero body whose health reports it
            // dead.
            bool deadSeven = !body && master && master.bodyPrefab && IsSevenName(master.bodyPrefab.name) && Run.instance ||
                             (isSeven && body.healthComponent && !body.healthComponent.alive);
            // Also requires the HUD's main container to be visible, so the figure hides along with
            // the HUD.
            bool active = Enabled && (isSeven || deadSeven) && hud.mainContainer && hud.mainContainer.activeInHierarchy;
            bool showParty = PartyEnabled && Run.instance && hud.mainContainer && hud.mainContainer.activeInHierarchy;

            // Party cards update whether or not the health figure is active, so they work with any
            // survivor.
            if (party == null) { party = new SevenPartyHud(hud); }
            try { party.Update(showParty); }
            catch (Exception error)
            {
                SevenAssets.Log.LogWarning("Seven party HUD: " + error.Message);
                // A party failure sets the static partyDisabled flag, which turns cards off for
                // every HUD while the health bar keeps running.
                party.Restore(); partyDisabled = true;
            }

            if (!active)
            {
                Restore();
                if (root) { root.gameObject.SetActive(false); }
                return;
            }
            // Build fails while the HUD has no vanilla health bar; root stays null, so it is tried
            // again next frame.
            if (!root && !Build()) { return; }
            root.gameObject.SetActive(true);
            HideVanilla();

            // Without a living hero body hc is null, so the total falls to 1 and every amount is
            // 0.
            HealthComponent hc = isSeven ? body.healthComponent : null;
            float total = hc ? Mathf.Max(1f, hc.fullCombinedHealth) : 1f;
            float health = hc ? Mathf.Max(0f, hc.health) : 0f;
            float shieldAmount = hc ? Mathf.Max(0f, hc.shield) : 0f;
            float barrierAmount = hc ? Mathf.Max(0f, hc.barrier) : 0f;
            // A dead figure always shows an empty bar, even if the component still reports
            // amounts.
            if (deadSeven || (hc && !hc.alive)) { health = 0f; shieldAmount = 0f; barrierAmount = 0f; }
            // Example: a cursePenalty of 2 gives curseFrac 0.5 and usable 0.5. Then 300 health out
            // of a total of 600 gives segH = 0.5 × 0.5 = 0.25 of the bar.
            float curseFrac = isSeven ? Mathf.Clamp01(1f - 1f / Mathf.Max(1f, body.cursePenalty)) : 0f; // cursePenalty is a multiplier: halved = 0.5
            float usable = 1f - curseFrac; // the curse is carved off the bar's end
            float segH = Mathf.Clamp01(health / total) * usable;
            float segS = Mathf.Clamp01(shieldAmount / total) * usable;
            float segB = Mathf.Clamp01(barrierAmount / total) * usable;
            float filled = Mathf.Clamp01(segH + segS);
            // frac rescales the fill to the usable length: filled 0.25 of 0.5 usable gives 0.5.
            // The colour and shake thresholds read frac, not filled.
            float frac = usable > 0f ? filled / usable : 0f;
            // damage: the lost segment above the health keeps the dropped amount (recent damage, a short drain) before resting at the current health length
            if (lastFrac < 0f) { lastFrac = filled; lostFrac = filled; }
            // Example: a drop from 0.8 to 0.5 pins lostFrac at 0.8 for 0.55 s, then drains it at
            // 0.6 of the bar per second, so it reaches 0.5 after another 0.5 s. A drop of more
            // than 0.08 also shakes the card.
            if (filled < lastFrac - 0.002f)
            {
                if (lostFrac < lastFrac) { lostFrac = lastFrac; }
                lostHold = Time.time + 0.55f;
                if (lastFrac - filled > 0.08f) { shakeAt = Time.time; }
                Flash(new Color(1f, 0.2f, 0.1f, 0.55f));
            }
            else if (filled > lastFrac + 0.01f) { Flash(new Color(0.55f, 1f, 0.45f, 0.35f)); }
            lastFrac = filled;
            // lostFrac never falls below the current fill, so healing simply covers the lost
            // segment.
            if (lostFrac < filled) { lostFrac = filled; }
            else if (Time.time > lostHold) { lostFrac = Mathf.MoveTowards(lostFrac, filled, Time.unscaledDeltaTime * 0.6f); }
            // Segments are bands of the inner bar from 0 to 1. Shield stacks above health, the
            // lost band sits above both, barrier overlays from the bottom, and the curse takes the
            // top end.
            SetSegment(fillR, fill, 0f, segH);
            UpdateLines(total, usable);
            UpdateRegen((isSeven && !deadSeven) ? body.regen : 0f);
            SetSegment(shieldR, shield, segH, segH + segS);
            SetSegment(lostR, lost, filled, Mathf.Max(filled, lostFrac));
            SetSegment(barrierR, barrier, 0f, segB);
            SetSegment(curseR, curse, 1f - curseFrac, 1f);

            // A dead figure never shows the low, danger or warning states.
            bool low = !deadSeven && frac <= LowFrac;
            bool danger = !deadSeven && frac <= DangerFrac;
            bool warn = !deadSeven && !danger && frac <= MidFrac;
            // In danger, pulse swings between 0 and 1 at 7 radians per second; otherwise it stays
            // 0.
            float pulse = danger ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7f) : 0f;
            frame.color = Color.Lerp(FrameCol, FrameLow, danger ? 0.6f + 0.4f * pulse : 0f);
            tag.color = Color.Lerp(TagGreen, TagLow, danger ? 0.5f + 0.3f * pulse : 0f);
            // Under 15% the bar shivers, under 50% it trembles slightly.
            float jitter = danger ? 1.4f : warn ? 0.45f : 0f;
            // Jitter moves the whole bar around its fixed centre each frame; it does not build up
            // over time.
            barR.anchoredPosition = new Vector2(BarCenterX, BarCenterY) + (jitter > 0f
                ? new Vector2(Mathf.Sin(Time.unscaledTime * 61f), Mathf.Cos(Time.unscaledTime * 47f)) * jitter : Vector2.zero);
            // Dead greys are set after the danger colours, so they win.
            if (deadSeven)
            {
                tag.color = new Color(0.22f, 0.22f, 0.22f, 1f);
                frame.color = new Color(0.10f, 0.10f, 0.10f, 1f);
            }

            // The shown number is health plus shield, rounded up and leaving barrier out: 123.2
            // shows as 124.
            int hp = Mathf.CeilToInt(health + shieldAmount);
            int full = Mathf.CeilToInt(total);
            Color numColor = danger ? Color.Lerp(LowCol, OffWhite, pulse * 0.35f) : warn ? MidCol : OffWhite;
            // In danger the number grows to 30 × 1.12 = 33.6 units tall.
            SetNumber(hp.ToString(), "/ " + full, numColor, danger ? NumberH * 1.12f : NumberH);

            // When a dead hero has no body, body is null and OnFire returns false.
            bool onFire = !deadSeven && OnFire(body);
            // Without a hero entry the bar and number still update, but the portrait, flash, flame
            // and fade-in steps below are skipped.
            if (hero == null) { return; }
            // Portrait priority is dead, then low health, then on fire, then the normal card.
            Texture2D faceTex = Tex(deadSeven ? hero.dead : low ? hero.critical : onFire ? hero.gloat : hero.card);
            if (faceTex != shownCard)
            {
                // The previous texture fades out over 0.25 s while the new one fades in. On the
                // very first assignment there is no previous texture, so both layers show the new
                // one.
                cardOld.texture = shownCard ? shownCard : faceTex; shownCard = faceTex;
                card.texture = faceTex; cardSwapAt = Time.unscaledTime;
            }
            float swap = Mathf.Clamp01((Time.unscaledTime - cardSwapAt) / 0.25f);
            card.color = new Color(1f, 1f, 1f, swap);
            cardOld.color = new Color(1f, 1f, 1f, 1f - swap);
            // The flash alpha falls off with the square of the remaining time and is gone 0.35 s
            // after Flash.
            float f = Mathf.Clamp01(1f - (Time.unscaledTime - flashAt) / 0.35f);
            cardFlash.color = new Color(flashColor.r, flashColor.g, flashColor.b, flashColor.a * f * f);
            // After a large drop the card shakes by up to 4 units, fading out over 0.3 s.
            float cardShake = Mathf.Clamp01(1f - (Time.unscaledTime - shakeAt) / 0.3f);
            cardR.anchoredPosition = new Vector2(70f, CardH / 2f + Margin) + (cardShake > 0f
                ? new Vector2(Mathf.Sin(Time.unscaledTime * 90f), Mathf.Cos(Time.unscaledTime * 77f)) * 4f * cardShake : Vector2.zero);

            flame.gameObject.SetActive(onFire);
            if (onFire)
            {
                float flick = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 9f);
                flame.color = new Color(Flame.r, Flame.g + 0.15f * flick, Flame.b, 0.85f + 0.15f * flick);
                flame.rectTransform.localScale = Vector3.one * (1f + 0.06f * flick);
            }
            // group.alpha lets the whole figure fade together without touching each image's
            // colour.
            shownAlpha = Mathf.MoveTowards(shownAlpha, 1f, Time.unscaledDeltaTime * 4f);
            group.alpha = shownAlpha;
        }

        private void Flash(Color c)
        {
            flashAt = Time.unscaledTime;
            flashColor = c;
        }

        /// <summary>
        /// a and b are fractions of the inner bar's height. The anchors stretch the image over that
        /// band and uvRect crops the same band of the texture, so the mask lines up instead of
        /// squashing; for example a=0.25, b=0.6 gives UV y 0.25 with height 0.35. Bands thinner
        /// than 0.0005 are hidden.
        /// </summary>
        private static void SetSegment(RectTransform r, RawImage img, float a, float b)
        {
            a = Mathf.Clamp01(a); b = Mathf.Clamp01(b);
            if (b - a < 0.0005f)
            {
                if (img.enabled) { img.enabled = false; }
                return;
            }
            img.enabled = true;
            r.anchorMin = new Vector2(0f, a);
            r.anchorMax = new Vector2(1f, b);
            r.offsetMin = r.offsetMax = Vector2.zero;
            img.uvRect = new Rect(0f, a, 1f, b - a);
        }

        /// <summary>
        /// The vanilla bar is only taken over if it is active at that moment. If it is already
        /// hidden, it is left alone, so Restore never turns on something this component did not
        /// turn off.
        /// </summary>
        private void HideVanilla()
        {
            if (!vanillaHidden)
            {
                vanillaBar = hud.healthBar ? hud.healthBar.gameObject : null;
                if (vanillaBar && vanillaBar.activeSelf)
                {
                    vanillaBar.SetActive(false);
                    vanillaHidden = true;
                }
                else { vanillaBar = null; } // not ours to put back
            }
            // The home position is captured once per activation, before the shift, so repeated
            // calls do not push the cluster further right.
            if (!clusterMoved && cluster)
            {
                clusterHome = cluster.anchoredPosition;
                cluster.anchoredPosition = clusterHome + new Vector2(ClusterShift, 0f);
                clusterMoved = true;
            }
        }

        /// <summary>
        /// Safe to call repeatedly: each part only acts when its flag is set, and the flags are
        /// cleared as it goes.
        /// </summary>
        private void Restore()
        {
            if (vanillaHidden)
            {
                if (vanillaBar) { vanillaBar.SetActive(true); }
                vanillaHidden = false;
                vanillaBar = null;
            }
            if (clusterMoved)
            {
                if (cluster) { cluster.anchoredPosition = clusterHome; }
                clusterMoved = false;
            }
            shownAlpha = 0f;
        }

        /// <summary>
        /// Looks for an ancestor named BottomLeftCluster first. Otherwise, among ancestors below
        /// the main container, the loop keeps overwriting its match, so the highest one anchored in
        /// the left half and at the bottom edge wins.
        /// </summary>
        private bool Build()
        {
            if (!hud.healthBar) { return false; }
            // climb to the cluster that owns the bar and shift it right to make room for the figure
            Transform t = hud.healthBar.transform;
            cluster = null;
            while (t && t.parent)
            {
                if (t.name == "BottomLeftCluster") { cluster = (RectTransform)t; break; }
                t = t.parent;
            }
            if (!cluster)
            {
                // a re-skinned cluster name: the bottom left anchored ancestor under the main container still holds the whole figure
                t = hud.healthBar.transform;
                while (t && t.parent && t != hud.mainContainer.transform)
                {
                    if (t is RectTransform rt && rt.anchorMax.x <= 0.5f && rt.anchorMin.y <= 0.01f && rt.anchorMax.y <= 0.5f) { cluster = rt; }
                    t = t.parent;
                }
            }
            SevenAssets.Log.LogInfo("Seven health HUD: built" + (cluster ? " (moved " + cluster.name + " right)" : ""));
            // The root goes beside the cluster, under the same parent, so the cluster's shift
            // opens room for it; without a cluster it goes under the main container.
            Transform host = cluster ? cluster.parent : hud.mainContainer.transform;

            root = new GameObject("SevenHealthHud", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(host, false);
            root.gameObject.layer = host.gameObject.layer;
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;
            root.anchoredPosition = Vector2.zero;
            // Anchored at the parent's bottom-left corner, ClusterShift wide and 308 tall.
            root.sizeDelta = new Vector2(ClusterShift, 308f);
            // Drawn before later siblings, so other HUD elements render on top of it.
            root.SetAsFirstSibling(); // the shards on top, like the vanilla bar
            group = root.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            // Starts invisible and ignores input; Step fades it in through shownAlpha.
            group.alpha = 0f;

            // the card: the portrait on a dark plate, with the damage flash and the on fire mark over it
            cardR = Rect(root, "Card", new Vector2(70f, CardH / 2f + Margin), new Vector2(CardW + 6f, CardH + 6f));
            Img(cardR, "Plate", null, new Color(0.06f, 0.06f, 0.06f, 0.92f), Vector2.zero, new Vector2(CardW + 6f, CardH + 6f));
            cardOld = Img(cardR, "Previous", null, Color.white, Vector2.zero, new Vector2(CardW, CardH));
            card = Img(cardR, "Current", null, Color.white, Vector2.zero, new Vector2(CardW, CardH));
            cardFlash = Img(cardR, "Flash", null, Color.clear, Vector2.zero, new Vector2(CardW, CardH));
            Img(cardR, "Shade", null, new Color(0, 0, 0, 0.35f), new Vector2(0f, -CardH / 2f + 9f), new Vector2(CardW, 18f));
            // The flame is 30 × 30 × 76 / 51 ≈ 44.7 units, placed near the card's top-right
            // corner.
            flame = Img(cardR, "OnFire", Tex("on_fire"), Flame, new Vector2(44f, CardH / 2f - 6f), new Vector2(NumberH, NumberH * 76f / 51f));
            flame.gameObject.SetActive(false);
            // the bar: slanted by 20 degrees, frame color turns red in danger
            RectTransform fig = Rect(root, "HealthBar", new Vector2(BarCenterX, BarCenterY), new Vector2(FrameW, FrameH));
            barR = fig;
            // The 20 degree rotation on the figure also tilts every segment, tick and the regen
            // readout inside it.
            fig.localEulerAngles = new Vector3(0f, 0f, 20f);
            RectTransform inner = Rect(fig, "Bar", Vector2.zero, new Vector2(BarW, BarH));
            innerR = inner;
            // dark backer, over it the recent damage, health, shield, barrier and curse segments
            barBack = Img(inner, "Backer", Tex("bar_mask"), Backer, Vector2.zero, new Vector2(BarW, BarH));
            lost = Seg(inner, "RecentDamage", Lost);
            fill = Seg(inner, "Health", Color.white);
            fill.texture = Tex("bar_fill");
            fillR = fill.rectTransform;
            shield = Seg(inner, "Shield", ShieldCol);
            shieldR = shield.rectTransform;
            barrier = Seg(inner, "Barrier", BarrierCol);
            barrierR = barrier.rectTransform;
            curse = Seg(inner, "Curse", CurseCol);
            curseR = curse.rectTransform;
            lostR = lost.rectTransform;
            // the tick lines overlay
            linesR = Rect(inner, "Lines", Vector2.zero, new Vector2(BarW, BarH));
            // A 1 × 1 anchor that UpdateRegen hangs its arrow and digits from, near the left edge
            // of the frame.
            regenR = Rect(fig, "Regen", new Vector2(-FrameW / 2f + 18f, 119.4f), new Vector2(1f, 1f));
            regenArrow = Img(regenR, "Arrows", Tex("regen_arrows"), new Color(OffWhite.r, OffWhite.g, OffWhite.b, 0.3f), Vector2.zero, new Vector2(7f * BarScale, 8f * BarScale));
            frame = Img(fig, "Frame", Tex("bar_frame"), FrameCol, Vector2.zero, new Vector2(FrameW, FrameH));

            // the number tag: sits between the card and the bar's base, slanted by 10 degrees
            numberRoot = Rect(root, "Number", new Vector2(TagCenterX, TagCenterY), new Vector2(TagW, TagH));
            numberRoot.localEulerAngles = new Vector3(0f, 0f, 10f);
            tag = Img(numberRoot, "Backer", Tex("number_backer"), TagGreen, Vector2.zero, new Vector2(TagW, TagH));
            return true;
        }

        /// <summary>
        /// Each segment starts stretched over the whole bar and hidden; SetSegment gives it its
        /// band.
        /// </summary>
        private RawImage Seg(RectTransform parent, string name, Color c)
        {
            RawImage img = Img(parent, name, Tex("bar_mask"), c, Vector2.zero, Vector2.zero);
            RectTransform r = img.rectTransform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            img.enabled = false;
            return img;
        }

        /// <summary>
        /// Glyph objects are destroyed and recreated only when the text, colour or height changes.
        /// The current value starts at x -42, and the max is right-aligned to end at x 42.
        /// </summary>
        private void SetNumber(string number, string max, Color color, float height)
        {
            if (number == shownNumber && max == shownMax && color == shownNumberColor && Mathf.Approximately(height, lastNumberH)) { return; }
            shownNumber = number;
            shownMax = max;
            shownNumberColor = color;
            lastNumberH = height;
            foreach (RawImage g in numberGlyphs) { if (g) { Destroy(g.gameObject); } }
            numberGlyphs.Clear();
            foreach (RawImage g in maxGlyphs) { if (g) { Destroy(g.gameObject); } }
            maxGlyphs.Clear();
            Glyphs(number, -42f, 6f, height, color, numberGlyphs, true);
            float maxWidth = Measure(max, MaxH);
            Glyphs(max, 42f - maxWidth, -26.8f, MaxH, new Color(OffWhite.r, OffWhite.g, OffWhite.b, 0.55f), maxGlyphs, false);
        }

        /// <summary>
        /// Rebuilt only when the total or the usable share changes. Example: a total of 600 rejects
        /// step 25 (24 ticks) and 50 (12 ticks) and takes 100, giving ticks at 100 through 500,
        /// since hp &lt; 600 - 25. Each tick sits at hp / full × usable and covers the left 30% of
        /// the bar.
        /// </summary>
        private void UpdateLines(float full, float usable)
        {
            if (Mathf.Approximately(full, linesKeyFull) && Mathf.Approximately(usable, linesKeyUsable)) { return; }
            linesKeyFull = full;
            linesKeyUsable = usable;
            for (int i = linesR.childCount - 1; i >= 0; i--) { Destroy(linesR.GetChild(i).gameObject); }
            // a round HP step (25/50/100/250/500/1000/2500/5000 ...) so the bar shows at most about eight ticks
            float step = 25f;
            foreach (float ns in new[] { 25f, 50f, 100f, 250f, 500f, 1000f, 2500f, 5000f, 10000f, 25000f })
            {
                step = ns;
                // Above 250000 no step fits the limit, so the last value, 25000, is kept.
                if (full / ns <= 8f) { break; }
            }
            Color line = new Color(0.06f, 0.06f, 0.06f, 0.70f);
            for (float hp = step; hp < full - step * 0.25f; hp += step)
            {
                float y = hp / full * usable;
                RectTransform tick = Rect(linesR, "Tick", Vector2.zero, Vector2.zero);
                tick.anchorMin = new Vector2(0f, y);
                tick.anchorMax = new Vector2(0.3f, y);
                tick.pivot = new Vector2(0f, 0.5f);
                tick.offsetMin = new Vector2(0f, -1.8f);
                tick.offsetMax = new Vector2(0f, 1.8f);
                RawImage dash = tick.gameObject.AddComponent<RawImage>();
                dash.color = line;
                dash.raycastTarget = false;
            }
        }

        private void UpdateRegen(float regen)
        {
            // Values of 100 or more are shown as whole numbers, smaller ones with one decimal:
            // 12.34 shows as 12.3. Negative regen is shown as its absolute value, in red, with the
            // arrow flipped 180 degrees.
            string text = Mathf.Abs(regen).ToString(Mathf.Abs(regen) >= 100f ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture);
            Color col = regen < 0f ? LowCol : OffWhite;
            if (text == shownRegen && col == shownRegenColor) { return; }
            shownRegen = text;
            shownRegenColor = col;
            foreach (RawImage g in regenGlyphs) { if (g) { Destroy(g.gameObject); } }
            regenGlyphs.Clear();
            float h = 6.6f * BarScale;
            regenArrow.rectTransform.localEulerAngles = new Vector3(0f, regen < 0f ? 180f : 0f, 0f);
            regenArrow.color = regen < 0f ? new Color(LowCol.r, LowCol.g, LowCol.b, 0.9f) : new Color(OffWhite.r, OffWhite.g, OffWhite.b, 0.3f);
            Glyphs(text, 5.5f * BarScale, 0f, h, new Color(col.r, col.g, col.b, 0.85f), regenGlyphs, false, regenR);
        }

        /// <summary>
        /// Width advance per glyph, trimmed by 4 texture pixels. A 40 pixel wide glyph at h = 30
        /// advances 36 × 30 / 67 ≈ 16.1; a missing glyph advances half the height.
        /// </summary>
        private static float Advance(Texture2D t, float h)
        {
            return t ? (t.width - 4f) * h / GlyphCap : h * 0.5f;
        }
        /// <summary>
        /// Gives the same total width that Glyphs uses, except for spaces, which Glyphs treats
        /// specially.
        /// </summary>
        private static float Measure(string s, float h)
        {
            float w = 0f;
            foreach (char c in s) { w += Advance(Glyph(c), h); }
            return w;
        }
        /// <summary>
        /// Lays out characters left to right from x. With an outline, five dark offset copies are
        /// added before each glyph so the glyph draws over them. A space always advances 0.3 × h,
        /// and characters without a texture draw nothing but still advance.
        /// </summary>
        private void Glyphs(string s, float x, float y, float h, Color color, List<RawImage> list, bool outline, RectTransform parent = null)
        {
            float scale = h / GlyphCap;
            foreach (char c in s)
            {
                Texture2D glyph = Glyph(c);
                if (glyph)
                {
                    Vector2 size = new Vector2(glyph.width * scale, glyph.height * scale);
                    Vector2 pos = new Vector2(x - GlyphPad * scale + size.x * 0.5f, y - GlyphPad * 1.25f * scale);
                    if (outline)
                    {
                        foreach (Vector2 o in new[] { new Vector2(1.6f, 0f), new Vector2(-1.6f, 0f), new Vector2(0f, 1.6f), new Vector2(0f, -1.6f), new Vector2(1.2f, -1.8f) })
                        {
                            list.Add(Img(parent ?? numberRoot, "S", glyph, new Color(0.05f, 0.05f, 0.05f, 0.9f), pos + o, size));
                        }
                    }
                    list.Add(Img(parent ?? numberRoot, "G", glyph, color, pos, size));
                }
                x += c == ' ' ? h * 0.3f : Advance(glyph, h);
            }
        }

        /// <summary>
        /// Loads font/glyph_ followed by the character's numeric code, so '/' uses font/glyph_47.
        /// </summary>
        private static Texture2D Glyph(char c)
        {
            if (!glyphs.TryGetValue(c, out Texture2D t) || !t) { t = Tex($"font/glyph_{(int)c}"); glyphs[c] = t; }
            return t;
        }

        /// <summary>
        /// Loads hud/&lt;name&gt;.png through DeadlockStoreUI.Tex once and gives it trilinear
        /// filtering; a failed load is cached as null and tried again next time.
        /// </summary>
        private static Texture2D Tex(string name)
        {
            if (!textures.TryGetValue(name, out Texture2D t) || !t)
            {
                t = DeadlockStoreUI.Tex("hud/" + name + ".png");
                if (t) { t.filterMode = FilterMode.Trilinear; t.anisoLevel = 2; }
                textures[name] = t;
            }
            return t;
        }

        /// <summary>
        /// Direct children of the root are anchored at its bottom-left corner, matching the layout
        /// values; deeper children are anchored at their parent's centre. This is decided by the
        /// parent's name.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.gameObject.layer = parent.gameObject.layer;
            r.anchorMin = r.anchorMax = parent.name == "SevenHealthHud" ? new Vector2(0f, 0f) : new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = position;
            r.sizeDelta = size;
            return r;
        }

        /// <summary>
        /// Every image built here ignores raycasts, so the figure never blocks clicks.
        /// </summary>
        private static RawImage Img(RectTransform parent, string name, Texture2D tex, Color color, Vector2 position, Vector2 size)
        {
            RawImage img = Rect(parent, name, position, size).gameObject.AddComponent<RawImage>();
            img.texture = tex;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }
    }
}
