/*
 * Serves as the BepInEx plugin entry point, loading the Seven survivor's settings and wiring up
 * its modules. Awake reads each config value, clamps it into range and stores it in a static field
 * or in the module that owns it. It then installs Harmony patches and helpers under their own IDs,
 * starts audio loading and registers the content pack provider. Update forwards each frame to the
 * modules' Tick methods in a fixed order, LateUpdate runs the animation driver after them, and
 * OnDestroy tears down the surge HUD and closes the asset files.
 */
using System;
using BepInEx;
using HarmonyLib;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    /// <summary>
    /// Every player must run this plugin at the same version. The two R2API modules are required,
    /// and the other listed plugins are used only if present.
    /// </summary>
    [BepInPlugin(SevenPlugin.Guid, "Seven Prototype", "1.0.55")]
    [BepInDependency(PrefabAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    // Optional integrations.
    [BepInDependency("com.majai.itemshare", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.majai.pickupshareapi", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.itemsharefix", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class SevenPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin ID; the Harmony IDs passed to the installers below share its prefix.
        /// </summary>
        public const string Guid = "com.brilavik.seven";
        /// <summary>
        /// These statics are read by other classes and hold 0 or false until Awake has run.
        /// </summary>
        internal static float SoundVolume;
        internal static float VoiceLineChance;
        internal static bool UseGalbeZael;
        // Set once in Awake from config.
        internal static float BurstInterval;
        internal static float SurgeChargeDamage;

        void Awake()
        {
            // The logger is handed over first so that later code, such as the LateUpdate error
            // handler, can log through SevenAssets.
            SevenAssets.Log = Logger;
            // Out-of-range config values are clamped after reading rather than rejected, and the
            // file keeps whatever the user typed.
            SoundVolume = Mathf.Clamp01(Config.Bind("Presentation", "SoundVolume", 0.35f,
                "Volume of Seven's imported sounds, from 0 to 1.").Value);
            var voiceLineChance = Config.Bind("Presentation", "VoiceLineChance", 0.2f,
                "Chance from 0 to 1 that using a skill plays one of Seven's matching Deadlock voice lines. " +
                "Default 0.2 = 20%. Set 0 to turn voice lines off. Only you hear your own Seven's lines. " +
                "Voice volume and on/off are in the game's Settings > Audio > Voice Acting.");
            // 10% shipped as the initial default; an old config kept that stale value,
            // so the new 20% default never showed. Migrate it once.
            if (Mathf.Abs(voiceLineChance.Value - 0.1f) < 0.0001f)
            {
                voiceLineChance.Value = 0.2f;
                Config.Save();
            }
            // The chance is clamped to 0–1 after the one-time migration.
            VoiceLineChance = Mathf.Clamp01(voiceLineChance.Value);
            VoiceActingSettings.Init(Logger);
            UseGalbeZael = Config.Bind("Presentation", "GalbeZael", true,
                "Use Seven's imported model. Disable to use Commando as a fallback.").Value;
            // The burst interval is kept between 0.3 and 2 seconds, and the surge charge between 1
            // and 200 times the damage stat.
            BurstInterval = Mathf.Clamp(Config.Bind("Weapon", "BurstInterval", 0.95f,
                "Seconds between three-round bursts before attack-speed scaling.").Value, 0.3f, 2f);
            SurgeChargeDamage = Mathf.Clamp(Config.Bind("Power Surge", "ElectricDamageToCharge", 20f,
                "Electrical damage required for a full meter, as a multiple of Seven's current damage stat. " +
                "Default 20 = 2000%. Lightning items count. Power Surge lasts 30 seconds and does not recharge while active.").Value, 1f, 200f);
            SevenSurgeHud.Install();
            SevenEquipmentTakeover.Install("com.brilavik.seven.equipmenttakeover");
            SevenSurgeDamage.Install("com.brilavik.seven.surgedamage");
            // Souls per gold ranges from 0 to 100; at the default 4, an enemy worth 25 gold gives
            // 100 souls.
            DeadlockStore.SoulsPerGold = Mathf.Clamp(Config.Bind("Curiosity Shop", "SoulsPerGold", 4f,
                "Souls earned per point of gold an enemy is worth when you kill it. " +
                "Store prices: tier 1 = 800, tier 2 = 1600, tier 3 = 3200, tier 4 = 6400 souls.").Value, 0f, 100f);
            // Seven's body by default; add more names here (or in the config file) to
            // open the Curiosity Shop from those survivors too.
            DeadlockStore.ConfigureBodies(Config.Bind("Curiosity Shop", "EnabledSurvivors", "BrilavikSevenBody",
                "Comma-separated body names that can open the Curiosity Shop with its key (e.g. CommandoBody, HuntressBody). Seven is always included.").Value);
            SevenFaceAim.Install("com.brilavik.seven.faceaim");
            // The Bind calls give the config file to modules that read their own entries.
            ShopKey.Bind(Config);
            ShopMusic.Bind(Config);
            AutoBuy.Bind(Config);
            BenefactorVO.Bind(Config);
            // Registers the built-in hero entries that DeadlockHeroes.Get looks up.
            DeadlockHeroes.RegisterBuiltIn();
            SevenHealthHud.Bind(Config);
            ItemShareCompat.Install("com.brilavik.seven.itemshare");
            SkinsCompat.Install("com.brilavik.seven.skins");
            SevenSkins.Install("com.brilavik.seven.skinselect");
            SevenAutoSprint.Bind(Config, "com.brilavik.seven.autosprint");
            SevenBallRules.ProcCoefficient = Mathf.Clamp(Config.Bind("Lightning Ball", "ProcCoefficient", 0.1f,
                "Proc coefficient of each Lightning Ball zap (0 to 1). Lower = on-hit items trigger less often from the ball. Default 0.1 (other Seven lightning uses 0.3). Host's value is used in multiplayer.").Value, 0f, 1f);
            DeadlockInstallation.Bind(Config);
            DeadlockLinkMenu.Install();
            DeadlockSurvivorGate.Install("com.brilavik.seven.deadlocklink");
            // ShopKey receives a Harmony instance directly, while the other installers take an ID
            // string.
            ShopKey.Install(new Harmony("com.brilavik.seven.shopbutton"));
            DeadlockStore.Install("com.brilavik.seven.curiosityshop");
            // Audio loads in a coroutine spread over frames, so Awake does not wait for it.
            StartCoroutine(SevenAssets.LoadAudio());
            // Adds a provider that supplies the SevenContent pack whenever the content manager
            // collects packs.
            ContentManager.collectContentPackProviders += add => add(new SevenContent());
            Logger.LogInfo($"Seven prototype registered. Version {Info.Metadata.Version}.");
        }

        /// <summary>
        /// The per-frame ticks run in this order on every Update.
        /// </summary>
        void Update()
        {
            DeadlockInstallation.Tick();
            DeadlockLinkMenu.Tick();
            VoiceActingSettings.Tick();
            SevenVoice.Tick();
            DeadlockStore.Tick();
            DeadlockStoreUI.Tick();
            SevenHealthHud.Tick();
        }
        void LateUpdate()
        {
            // Animation is driven in LateUpdate, after all Update ticks. An exception is logged
            // with its message, and the driver runs again the next frame.
            try { GalbeZaelAnimator.DriveAll(); }
            catch (Exception ex) { SevenAssets.Log.LogError("Seven animation driver: " + ex.Message); }
        }
        void OnDestroy()
        {
            // Undoes the surge HUD's install and closes the asset files when the plugin is
            // destroyed.
            SevenSurgeHud.Uninstall();
            SevenAssetFiles.Close();
        }
    }
}
