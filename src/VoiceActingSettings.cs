using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ConVar;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GalbeZa
{
    /// <summary>
    /// Voice-acting settings shared with every other mod that lets its characters speak. They appear in
    /// the Audio settings tab; BepInEx keeps the values and convars make them reachable from the console.
    /// </summary>
    internal static class VoiceActingSettings
    {
        /// <summary>
        /// These names must match the literal names in VolumeConVar, EnabledConVar and
        /// RequiredSettings, or the controls, lookups and completion check drift apart.
        /// </summary>
        internal const string VolumeName = "voice_acting_volume";
        internal const string EnabledName = "voice_acting_enabled";
        private const string TokVolume = "VOICE_ACTING_VOLUME_NAME";
        private const string TokVolumeDesc = "VOICE_ACTING_VOLUME_DESC";
        private const string TokEnabled = "VOICE_ACTING_ENABLED_NAME";
        private const string TokEnabledDesc = "VOICE_ACTING_ENABLED_DESC";
        private const string TokOn = "VOICE_ACTING_ON";
        private const string TokOff = "VOICE_ACTING_OFF";

        private static ConfigFile file;
        private static ConfigEntry<float> volumeEntry;
        private static ConfigEntry<bool> enabledEntry;
        private static ManualLogSource log;
        private static float nextScan;
        private static bool reportedMissingToggle;
        /// <summary>
        /// Looked up by reflection. If the method is absent this is null, and registration silently
        /// does nothing.
        /// </summary>
        private static readonly MethodInfo registerConVar = typeof(RoR2.Console).GetMethod(
            "RegisterConVarInternal", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Instance ids of panel keys already fully decorated. It is never cleared, but a newly
        /// created panel object has a new id.
        /// </summary>
        private static readonly HashSet<int> finished = new HashSet<int>();
        /// <summary>
        /// A panel is only marked finished once every one of these settings exists in it. Until
        /// then it is rescanned every 0.3 s while open.
        /// </summary>
        private static readonly string[] RequiredSettings =
        {
            "voice_acting_enabled", "seven_shop_music", "seven_deadlock_health_bar", "seven_deadlock_cards",
            "seven_auto_sprint", "seven_auto_buy", "seven_benefactor_vo"
        };

        internal static void Init(ManualLogSource logger)
        {
            // Init runs once; a later call keeps the first logger and entries.
            if (file != null) return;
            log = logger;
            // The same file name lets every mod that binds it share the values.
            file = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "VoiceActing.cfg"), true);
            volumeEntry = file.Bind("Voice Acting", "Volume", 100f,
                "Volume of modded character voice lines, from 0 to 100. Shared by every mod that uses " +
                "the Voice Acting setting; also adjustable in Settings > Audio.");
            enabledEntry = file.Bind("Voice Acting", "Enabled", true,
                "Play modded character voice lines. Shared by every mod that uses the Voice Acting setting; " +
                "also adjustable in Settings > Audio.");
            LanguageAPI.Add(TokVolume, "Voice Acting Volume");
            LanguageAPI.Add(TokVolumeDesc, "Volume of character voice lines added by mods.");
            LanguageAPI.Add(TokEnabled, "Voice Acting");
            LanguageAPI.Add(TokEnabledDesc, "Turn character voice lines added by mods on or off.");
            LanguageAPI.Add(TokOn, "On");
            LanguageAPI.Add(TokOff, "Off");
        }

        /// <summary>Whether mods may play character voice lines. If the game's convar exists the command
        /// box and the settings control own the state; the BepInEx value is only the fallback.</summary>
        internal static bool Enabled
        {
            get
            {
                var fromConVar = Find(EnabledName);
                // Any convar text other than "0" counts as on, including empty text. The convar is
                // used even if another mod registered it.
                if (fromConVar != null) return fromConVar.GetString() != "0";
                // Before Init this defaults to on.
                return enabledEntry == null || enabledEntry.Value;
            }
        }

        /// <summary>Volume the player chose, 0 to 1. Combined with the game's audio settings on playback.</summary>
        internal static float Volume
        {
            get
            {
                var fromConVar = Find(VolumeName);
                // "75" gives 0.75 and "150" clamps to 1. Unparseable text falls back to the config
                // entry, and before Init the result is 1.
                if (fromConVar != null && float.TryParse(fromConVar.GetString(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var asNumber))
                    return Mathf.Clamp01(asNumber / 100f);
                return volumeEntry != null ? Mathf.Clamp01(volumeEntry.Value / 100f) : 1f;
            }
        }

        /// <summary>Volume actually used: the player's setting scaled by the game's master volume.</summary>
        internal static float EffectiveVolume
        {
            get
            {
                // When switched off the volume is 0 whatever the slider says.
                if (!Enabled) return 0f;
                float master = 1f;
                // volume_master is read on a 0 to 100 scale; if it is missing or unparseable the
                // master factor is 1. Example: voice 80 and master 50 give 0.8 * 0.5 = 0.4.
                var masterConVar = Find("volume_master");
                if (masterConVar != null && float.TryParse(masterConVar.GetString(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float masterValue))
                    master = Mathf.Clamp01(masterValue / 100f);
                return Volume * master;
            }
        }

        internal static void Tick()
        {
            // Unscaled time keeps scanning while the game is paused. Scans run at most every 0.3 s
            // and only while a settings panel is open.
            if (file == null || !SettingsPanelController.settingsPanelOpen || Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.3f;
            // Once every open panel is finished, nothing is searched.
            if (!AnyPanelNeedsWork()) return;

            // Separate try blocks let one failing injector not stop the others. Any failure backs
            // off the next scan to 5 s.
            try { InjectAudioControls(); ShopMusic.InjectAudioToggle(); BenefactorVO.InjectSettingsToggle(); }
            catch (Exception exception) { log?.LogWarning("Voice Acting settings could not be added to the Audio tab: " + exception.Message); nextScan = Time.unscaledTime + 5f; }
            try { SevenHealthHud.InjectSettingsToggle(); }
            catch (Exception exception) { log?.LogWarning("Deadlock HUD settings toggles could not be added: " + exception); nextScan = Time.unscaledTime + 5f; }
            try { SevenAutoSprint.InjectSettingsToggle(); AutoBuy.InjectSettingsToggle(); }
            catch (Exception exception) { log?.LogWarning("Auto Sprint settings toggle could not be added: " + exception); nextScan = Time.unscaledTime + 5f; }
            // This runs even after failures; a panel is marked only when all required controls are
            // present.
            MarkFinishedPanels();
        }

        // INTERFACE. The settings controls copy an existing game toggle's presentation, labels, tooltips,
        // and convar wiring, then we swap in our own token, values, and convar. This path finds them
        // through the game's convar table, registers convars the game doesn't have, and clones prefab
        // controls. If an update renames SettingsPanelController, BaseSettingsControl, CarouselController,
        // SettingsSlider, or the convar registration, update this.

        /// <summary>Put our convars into RoR2.Console so they work from the command box, not just from
        /// this file.</summary>
        internal static void Register(BaseConVar convar)
        {
            var c = RoR2.Console.instance;
            // Skipped when there is no console yet, or when a convar of that name already exists,
            // so a name is never registered twice.
            if (c && registerConVar != null && Find(convar.name) == null)
                registerConVar.Invoke(c, new object[] { convar });
        }

        internal static BaseConVar Find(string name)
        {
            var c = RoR2.Console.instance;
            if (!c) return null;
            // A throwing lookup is treated the same as "not registered".
            try { return c.FindConVar(name); } catch { return null; }
        }

        /// <summary>Register our convars if the console lacks them; true once both exist.</summary>
        private static bool EnsureRegistered()
        {
            var c = RoR2.Console.instance;
            // Returns false until the console exists; callers retry on a later tick.
            if (!c || registerConVar == null) return false;
            if (Find(VolumeName) == null) registerConVar.Invoke(c, new object[] { new VolumeConVar() });
            if (Find(EnabledName) == null) registerConVar.Invoke(c, new object[] { new EnabledConVar() });
            return Find(VolumeName) != null && Find(EnabledName) != null;
        }

        // ---------------------------------------------------------------- controls

        /// <summary>
        /// Add the settings rows to the Audio tab by copying the game's own controls, so they look like theirs.
        /// </summary>
        private static void InjectAudioControls()
        {
            // FindObjectsOfTypeAll also returns prefabs and inactive objects, hence the scene
            // check below.
            foreach (var volume in Resources.FindObjectsOfTypeAll<SettingsSlider>())
            {
                if (!volume || volume.settingName != "volume_sfx") continue;   // a slider, and the game's own
                if (!volume.gameObject.scene.IsValid()) continue;              // a scene object, not the prefab
                var row = volume.transform.parent;                             // the row they all belong to
                if (!row) continue;
                // If either of our controls is already in the row, the whole row is skipped.
                if (row.GetComponentsInChildren<BaseSettingsControl>(true).Any(c => c && (c.settingName == VolumeName || c.settingName == EnabledName))) continue; // already done

                // Return, not continue: without the console no row can be wired this pass.
                if (!EnsureRegistered()) return;
                // Example: volume sliders at sibling indices 2, 3 and 4 give after = 5. With no
                // match, the sfx slider's index + 1 is used.
                int after = row.GetComponentsInChildren<SettingsSlider>(true)      // after the game's own volume sliders
                    .Where(s => s && s.transform.parent == row && s.settingName != null && s.settingName.StartsWith("volume_"))
                    .Select(s => s.transform.GetSiblingIndex()).DefaultIfEmpty(volume.transform.GetSiblingIndex()).Max() + 1;

                var source = FindToggleSource(row);
                if (source)
                {
                    // The toggle takes index after, and the slider then lands right behind it.
                    if (!Clone(source, row, after++, EnabledName, TokEnabled, TokEnabledDesc, c =>
                    {
                        var carousel = (CarouselController)c;
                        carousel.controlsSubsection = false;   // a sibling control, not the one that reveals a sub-menu
                        carousel.subsectionHelper = null;
                        carousel.forceValidChoice = true;
                        if (carousel.optionalImage) carousel.optionalImage.enabled = false;
                        // Off comes first. The values "0" and "1" are exactly what
                        // EnabledConVar.GetString returns, so the carousel can show the current
                        // state.
                        carousel.choices = new[]
                        {
                            new CarouselController.Choice { suboptionDisplayToken = TokOff, convarValue = "0" },
                            new CarouselController.Choice { suboptionDisplayToken = TokOn, convarValue = "1" }
                        };
                    })) after--;
                }
                else if (!reportedMissingToggle)
                {
                    // Warn only once per session, not on every scan.
                    reportedMissingToggle = true;
                    log?.LogWarning("Voice Acting: no On/Off control found to copy; only the volume slider was added.");
                }

                Clone(volume, row, after, VolumeName, TokVolume, TokVolumeDesc, c =>
                {
                    var slider = (SettingsSlider)c;
                    // Range 0 to 100 matches the convar clamp and the /100 in Volume.
                    slider.minValue = 0f;
                    slider.maxValue = 100f;
                });

                log?.LogInfo("Voice Acting settings added to the Audio tab.");
            }
        }

        /// <summary>The control to copy when we clone an On/Off toggle. The game has a bunch of those, so
        /// they are ranked by how they read and where they live, and the best one is taken.</summary>
        internal static CarouselController FindToggleSource(Transform row)
        {
            // Any two-choice carousel is treated as an On/Off toggle.
            bool IsToggle(CarouselController c) => c && c.choices != null && c.choices.Length == 2;

            // Prefer labelled text toggles without an image, near the row and alive; avoid HUD ones.
            var source = Resources.FindObjectsOfTypeAll<CarouselController>().Where(IsToggle)
                .OrderByDescending(c =>
                {
                    // A text label (8) weighs as much as all the smaller bonuses together (4 + 2 +
                    // 1 + 1). A HUD name (-20) sinks below any non-HUD control. Ties keep the
                    // order FindObjectsOfTypeAll returned.
                    int score = 0;
                    if (c.optionalText) score += 8;                                       // explains itself
                    if (c.choices.All(x => !string.IsNullOrEmpty(x.suboptionDisplayToken) && !x.customSprite)) score += 4; // reads as text, not as something pictured
                    if (!c.optionalImage || !c.optionalImage.gameObject.activeSelf) score += 2;
                    if (c.transform.parent == row) score += 1;
                    if (c.gameObject.scene.IsValid()) score += 1;                         // alive
                    if (c.name.IndexOf("HUD", StringComparison.OrdinalIgnoreCase) >= 0) score -= 20;
                    if (c.name.IndexOf("Corpse", StringComparison.OrdinalIgnoreCase) >= 0 || c.settingName == EnabledName) score += 6;
                    return score;
                })
                .FirstOrDefault();
            if (source) log?.LogInfo("Voice Acting toggle copied from " + Path(source.transform) + " (text=" +
                                     (bool)source.optionalText + ", image=" + (bool)source.optionalImage + ").");
            return source;
        }

        /// <summary>The panel a control belongs to - the key everything is remembered by.</summary>
        internal static Transform PanelKey(Transform t)
        {
            // Walks up to the first SettingsPanel* or MainSettings ancestor, otherwise uses the
            // root. A null input gives null.
            for (var p = t; p; p = p.parent)
                if (p.name.StartsWith("SettingsPanel") || p.name == "MainSettings") return p;
            return t ? t.root : null;
        }

        /// <summary>Whether any open settings panel has not yet been marked finished by its instance id.</summary>
        private static bool AnyPanelNeedsWork()
        {
            foreach (var panel in UnityEngine.Object.FindObjectsOfType<SettingsPanelController>())
            {
                var key = PanelKey(panel.transform);
                if (key && !finished.Contains(key.GetInstanceID())) return true;
            }
            return false;
        }

        private static void MarkFinishedPanels()
        {
            // Panels are keyed by their scene object, so a newly opened options page is decorated again.
            foreach (var panel in UnityEngine.Object.FindObjectsOfType<SettingsPanelController>())
            {
                var p = PanelKey(panel.transform);
                // Inactive children count too, so hidden controls still satisfy the check.
                if (!p || finished.Contains(p.GetInstanceID())) continue;
                // Done once every control it is supposed to have exists somewhere in the panel.
                var controls = p.GetComponentsInChildren<BaseSettingsControl>(true);
                bool complete = RequiredSettings.All(n => controls.Any(c => c && c.settingName == n));

                // The HUD toggle must also share its row with the game's money and experience effects setting.
                var hudToggle = controls.FirstOrDefault(c => c && c.settingName == "seven_deadlock_health_bar");
                // The game's money and experience effects setting is accepted under either name.
                bool hudDone = hudToggle && hudToggle.transform.parent &&
                               hudToggle.transform.parent
                                   .GetComponentsInChildren<BaseSettingsControl>(true)
                                   .Any(c => c && (c.settingName == "exp_and_money_effects" ||
                                                   c.settingName == "cl_exp_and_money_effects"));
                if (!complete || !hudDone) continue;
                // After this the panel is never checked again while the object lives.
                finished.Add(p.GetInstanceID());
                log?.LogInfo("Seven settings complete in " + Path(p) + ".");
            }
        }

        /// <summary>Add an On/Off toggle for a convar after the first of its anchor controls found in each
        /// settings panel. The Audio tab's sfx slider is the last resort; there the toggle goes to the end of
        /// the row. A toggle that already sits in another row is moved.</summary>
        internal static void InjectToggle(string convar, string nameToken, string descToken,
                                          Func<BaseConVar> make, params string[] anchors)
        {
            // Keyed by PanelKey, which is a Transform, so the cast to Component below succeeds.
            var rowsByPanel = new Dictionary<UnityEngine.Object, Tuple<BaseSettingsControl, int>>();
            // Per panel, keep the scene control matching the earliest anchor.
            foreach (var control in Resources.FindObjectsOfTypeAll<BaseSettingsControl>())
            {
                if (control && control.gameObject.scene.IsValid()
                    && control.settingName != null && control.transform.parent)
                {
                    // A lower rank is an earlier anchor and wins. volume_sfx is rank 1000, used
                    // only when it is not itself an anchor.
                    int rank = Array.IndexOf(anchors, control.settingName);
                    if (rank < 0 && control.settingName == "volume_sfx") rank = 1000;
                    if (rank >= 0)
                    {
                        var panel = PanelKey(control.transform);
                        if (!rowsByPanel.TryGetValue(panel, out var best) || rank < best.Item2)
                            rowsByPanel[panel] = Tuple.Create(control, rank);
                    }
                }
            }

            foreach (var kvp in rowsByPanel)
            {
                var control = kvp.Value.Item1;
                var row = control.transform.parent;
                var panel = kvp.Key as Component;
                var panelRoot = panel ? panel.transform : row;
                var exists = panelRoot.GetComponentsInChildren<BaseSettingsControl>(true)
                    .FirstOrDefault(x => x && x.settingName == convar);
                if (exists)
                {
                    // A toggle already in its target row stays put. The sfx fallback never moves
                    // an existing toggle away from a real anchor.
                    if (exists.transform.parent == row || kvp.Value.Item2 >= 1000) continue;
                    log?.LogInfo("Settings toggle " + convar + " moved from " + Path(exists.transform.parent) + " to " + Path(row));
                    // Destroyed immediately so searches later this frame don't see both the old
                    // and the new copy.
                    UnityEngine.Object.DestroyImmediate(exists.gameObject);
                }

                if (Find(convar) == null) Register(make());
                // Return, not continue: no other panel can be served without the console either.
                if (Find(convar) == null) return; // Console object isn't around yet; next pass gets it
                // Prefer our own Voice Acting toggle as the exemplar, then any live one, then the best ranked.
                var source = panelRoot.GetComponentsInChildren<CarouselController>(true)
                    .FirstOrDefault(x => x && x.settingName == EnabledName && x.choices != null && x.choices.Length == 2);
                if (!source)
                    source = Resources.FindObjectsOfTypeAll<CarouselController>().FirstOrDefault(x =>
                        x && x.gameObject.scene.IsValid() && x.settingName == EnabledName);
                if (!source)
                    source = FindToggleSource(row);
                if (!source) return;
                // Example: an anchor at index 3 gives 4. The sfx fallback appends, and Clone
                // clamps it to the last index.
                int at = kvp.Value.Item2 == 1000 ? row.childCount
                                                 : control.transform.GetSiblingIndex() + 1;
                Clone(source, row, at, convar, nameToken, descToken, c =>
                {
                    var carousel = (CarouselController)c;
                    carousel.controlsSubsection = false;   // a sibling control, not the one that reveals a sub-menu
                    carousel.subsectionHelper = null;
                    carousel.forceValidChoice = true;
                    if (carousel.optionalImage) carousel.optionalImage.enabled = false;
                    carousel.choices = new[]
                    {
                        new CarouselController.Choice { suboptionDisplayToken = TokOff, convarValue = "0" },
                        new CarouselController.Choice { suboptionDisplayToken = TokOn, convarValue = "1" }
                    };
                });
                log?.LogInfo("Settings toggle " + convar + " added after " + control.settingName + " in " + Path(row));
            }
        }

        private static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;

        /// <summary>Copy a control, point the copy at our own setting, and place it in a row at the given index.
        /// The copy is made under an inactive holder so it is configured before it wakes.</summary>
        internal static BaseSettingsControl Clone(BaseSettingsControl source, Transform row, int index,
                                                  string setting, string nameToken, string descriptionToken,
                                                  Action<BaseSettingsControl> configure)
        {
            // Under an inactive parent the copy's Awake and OnEnable wait until it is reparented,
            // so they see our setting rather than the exemplar's.
            var parking = new GameObject("VoiceActingClone");
            parking.SetActive(false);
            try
            {
                var copy = UnityEngine.Object.Instantiate(source.gameObject, parking.transform, false);
                copy.name = setting;                               // not the exemplar's name
                var control = (BaseSettingsControl)copy.GetComponent(source.GetType());

                // Read and write our convar, with our label, instead of the exemplar's.
                control.settingSource = BaseSettingsControl.SettingSource.ConVar;
                control.settingName = setting;
                control.nameToken = nameToken;                     // and not the exemplar's label
                // Only buttons that already had a hover token get ours; the others stay blank.
                control.useConfirmationDialog = false;
                if (control.nameLabel) control.nameLabel.token = nameToken;

                foreach (var button in copy.GetComponentsInChildren<HGButton>(true))
                    if (!string.IsNullOrEmpty(button.hoverToken)) button.hoverToken = descriptionToken;
                foreach (var descriptionUpdater in copy.GetComponentsInChildren<SelectableDescriptionUpdater>(true))
                    descriptionUpdater.selectableDescriptionToken = descriptionToken;
                foreach (var tooltip in copy.GetComponentsInChildren<TooltipProvider>(true))
                {
                    tooltip.titleToken = nameToken;
                    tooltip.bodyToken = descriptionToken;
                }

                configure(control);
                // false keeps the copy's local layout values instead of its world position.
                copy.transform.SetParent(row, false);
                // Clamped: a too-large index goes last and a negative one goes first.
                copy.transform.SetSiblingIndex(Mathf.Clamp(index, 0, row.childCount - 1));
                copy.SetActive(true);
                return control;
            }
            finally
            {
                // Destroy takes effect at frame end. The copy has left by then, so only the empty
                // holder goes; on an exception any partial copy goes with it.
                UnityEngine.Object.Destroy(parking);
            }
        }

        /// <summary>Our volume convar, stored in the BepInEx volume entry.</summary>
        private sealed class VolumeConVar : BaseConVar
        {
            /// <summary>
            /// Only built from EnsureRegistered, which is reached from Tick after Init, so
            /// volumeEntry is set.
            /// </summary>
            internal VolumeConVar() : base("voice_acting_volume", ConVarFlags.None,
                "100", "Volume of modded character voice lines, from 0 to 100.") { }

            public override void SetString(string newValue)
            {
                // Unparseable text is ignored. "150" stores 100 and "-5" stores 0. Invariant
                // culture means "0.5" with a dot.
                if (float.TryParse(newValue, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var asNumber))
                    volumeEntry.Value = Mathf.Clamp(asNumber, 0f, 100f);
            }

            public override string GetString() => volumeEntry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private sealed class EnabledConVar : BaseConVar
        {
            internal EnabledConVar() : base("voice_acting_enabled", ConVarFlags.None,
                "1", "Play modded character voice lines: 1 on, 0 off.") { }

            public override void SetString(string newValue)
            {
                // Null becomes empty. Anything outside the listed words leaves the value
                // unchanged.
                string lowered = (newValue ?? "").Trim().ToLowerInvariant();
                if (lowered == "1" || lowered == "true" || lowered == "on") enabledEntry.Value = true;
                else if (lowered == "0" || lowered == "false" || lowered == "off") enabledEntry.Value = false;
            }

            public override string GetString() => enabledEntry.Value ? "1" : "0";
        }
    }
}
