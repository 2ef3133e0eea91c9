/*
 * Binds an on-by-default config switch for the shopkeeper voice lines, registers its settings text
 * and exposes it as a console variable through InjectSettingsToggle. ToggleConVar reads and writes
 * the config entry directly, so the settings menu, the console and Enabled always agree. Turning
 * the switch off plays one random goodbye line.
 */
using System;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.ConVar;
using UnityEngine;

namespace GalbeZa
{
    /// <summary>The Benefactor (Curiosity Shop shopkeeper) voice lines: greetings, purchases and
    /// reminders. Seven's own lines are owned by "Voice Acting".</summary>
    internal static class BenefactorVO
    {
        internal const string ConVarName = "seven_benefactor_vo";
        private const string TokName = "SEVEN_BENEFACTOR_VO_NAME";
        private const string TokDesc = "SEVEN_BENEFACTOR_VO_DESC";

        private static ConfigEntry<bool> entry;

        /// <summary>On by default.</summary>
        internal static bool Enabled
        {
            // A null entry, before Bind, counts as enabled.
            get { return entry == null || entry.Value; }
        }

        internal static void Bind(ConfigFile config)
        {
            entry = config.Bind("Curiosity Shop", "BenefactorVO", true,
                "The Benefactor (Curiosity Shop) voice lines: greetings, purchase and reminders. Also in Settings > Audio as \"The Benefactor VO\".");
            LanguageAPI.Add(TokName, "The Benefactor VO");
            LanguageAPI.Add(TokDesc, "Voice lines of The Benefactor, the Curiosity Shop's shopkeeper " +
                "(greetings, purchases, reminders). Seven's own voice lines are set with Voice Acting.");
        }

        internal static void InjectSettingsToggle()
        {
            if (entry == null)
            {
                return;
            }
            // Skipped until Bind has run, which also means ToggleConVar's entry is never null when
            // it is used.
            VoiceActingSettings.InjectToggle(ConVarName, TokName, TokDesc,
                () => new ToggleConVar(), "seven_shop_music_volume", "seven_shop_music", "voice_acting_enabled");
        }

        /// <summary>Runtime switch bound to the entry above: "1"/"true"/"on" enable, "0"/"false"/"off"
        /// disable. Switching it off plays a shopkeeper goodbye line.</summary>
        private sealed class ToggleConVar : BaseConVar
        {
            internal ToggleConVar() : base(ConVarName, ConVarFlags.None, "1",
                "The Benefactor VO: 1 on, 0 off.")
            {
            }

            public override void SetString(string newValue)
            {
                // Input is trimmed and lowercased, and null counts as empty. Unrecognized text
                // leaves the value as it was and plays nothing.
                string v = (newValue ?? "").Trim().ToLowerInvariant();
                bool was = entry.Value;
                if (v == "1" || v == "true" || v == "on")
                {
                    entry.Value = true;
                }
                else if (v == "0" || v == "false" || v == "off")
                {
                    entry.Value = false;
                }
                // The goodbye plays only on an on-to-off change; setting "off" while already off
                // is silent.
                if (was && !entry.Value)
                {
                    // Random.Range with ints excludes its upper bound, so the suffix is "01", "02"
                    // or "03".
                    DeadlockStoreUI.Reminders.Voice(
                        "vo_shopkeeper_goodbye_" + UnityEngine.Random.Range(1, 4).ToString("00"), 0.55f, true);
                }
            }

            public override string GetString()
            {
                // Reports the stored config value, not the "1" default given to the base
                // constructor.
                return entry.Value ? "1" : "0";
            }
        }
    }
}
