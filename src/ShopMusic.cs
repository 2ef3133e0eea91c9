using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.ConVar;
using RoR2.UI;
using UnityEngine;

namespace GalbeZa
{
    /// <summary>
    /// The shop's music, looped while the window is open, in a run or in the main-menu planner.
    /// Its on/off row and volume slider sit in Settings > Audio after Voice Acting.
    /// </summary>
    internal static class ShopMusic
    {
        internal const string ConVarName = "seven_shop_music";
        internal const string VolumeConVarName = "seven_shop_music_volume";
        private const string TokName = "SEVEN_SHOP_MUSIC_NAME";
        private const string TokDesc = "SEVEN_SHOP_MUSIC_DESC";
        private const string TokVolume = "SEVEN_SHOP_MUSIC_VOLUME_NAME";
        private const string TokVolumeDesc = "SEVEN_SHOP_MUSIC_VOLUME_DESC";

        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> volume;
        private static SevenAudioPlayback playing;
        private static GameObject speaker;

        /// <summary>On before Bind.</summary>
        private static bool Enabled => enabled == null || enabled.Value;
        private static float Volume => volume != null ? Mathf.Clamp01(volume.Value / 100f) : 1f;

        internal static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Curiosity Shop", "ShopMusic", true,
                "Play the Curiosity Shop's music while its window is open. Also in Settings > Audio as \"Curiosity Shop Music\".");
            volume = config.Bind("Curiosity Shop", "ShopMusicVolume", 100f,
                "Volume of the Curiosity Shop's music, from 0 to 100, on top of SoundVolume.");
            LanguageAPI.Add(TokName, "Curiosity Shop Music");
            LanguageAPI.Add(TokDesc, "Play the Curiosity Shop's music while its window is open.");
            LanguageAPI.Add(TokVolume, "Curiosity Shop Music Volume");
            LanguageAPI.Add(TokVolumeDesc, "Volume of the Curiosity Shop's music.");
        }

        internal static void Tick(bool open)
        {
            if (!open || !Enabled)
            {
                if (playing) Object.Destroy(playing);
                playing = null;
                return;
            }
            // Play gives null until the sound has loaded (or while every voice is taken), so this
            // tries again on each frame until it plays.
            if (!playing) playing = SevenAssets.Play(DeadlockStoreUI.Key("music_curio"), Speaker(), true, SevenPlugin.SoundVolume, false);
            // Gain is read every frame by the playback, so a slider change is heard at once.
            if (playing) playing.Gain = Volume;
        }

        /// <summary>
        /// Kept across scene loads, so the music neither needs a body nor stops when the menu
        /// gives way to a run.
        /// </summary>
        private static GameObject Speaker()
        {
            if (!speaker) { speaker = new GameObject("SevenShopMusic"); Object.DontDestroyOnLoad(speaker); }
            return speaker;
        }

        internal static void InjectAudioToggle()
        {
            // The convars wrap the config entries, so nothing is added before Bind.
            if (enabled == null) return;
            VoiceActingSettings.InjectToggle(ConVarName, TokName, TokDesc,
                () => new SevenHealthHud.BoolConVar(ConVarName, enabled, "Curiosity Shop music: 1 on, 0 off."),
                VoiceActingSettings.VolumeName, VoiceActingSettings.EnabledName);
            // The slider goes right under the toggle, copied from a slider of the toggle's row.
            foreach (var toggle in Resources.FindObjectsOfTypeAll<CarouselController>())
            {
                if (!toggle || toggle.settingName != ConVarName || !toggle.gameObject.scene.IsValid()) continue;
                var row = toggle.transform.parent;
                if (!row || row.GetComponentsInChildren<BaseSettingsControl>(true).Any(c => c && c.settingName == VolumeConVarName)) continue;
                var source = row.GetComponentsInChildren<SettingsSlider>(true).FirstOrDefault(s => s);
                if (!source) continue;
                if (VoiceActingSettings.Find(VolumeConVarName) == null) VoiceActingSettings.Register(new VolumeConVar());
                // Without the console the row waits for a later scan.
                if (VoiceActingSettings.Find(VolumeConVarName) == null) return;
                VoiceActingSettings.Clone(source, row, toggle.transform.GetSiblingIndex() + 1, VolumeConVarName, TokVolume, TokVolumeDesc, c =>
                {
                    var slider = (SettingsSlider)c;
                    slider.minValue = 0f;
                    slider.maxValue = 100f;
                });
            }
        }

        private sealed class VolumeConVar : BaseConVar
        {
            internal VolumeConVar() : base(VolumeConVarName, ConVarFlags.None, "100",
                "Curiosity Shop music volume, from 0 to 100.") { }

            public override void SetString(string newValue)
            {
                // Unparseable text is ignored; the rest is clamped to 0 to 100.
                if (float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    volume.Value = Mathf.Clamp(v, 0f, 100f);
            }

            public override string GetString() => volume.Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
