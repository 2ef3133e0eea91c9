/*
 * Checks the replacement health HUD, the teammate cards, the punch's equipment-slot icon, the
 * settings rows and Auto Sprint. Each test drives a running game through the Game, Engine, Input
 * and Ui helpers, then reads UI objects by name. Being in the Game collection keeps these tests
 * from running in parallel with other tests that share the same game. Each test that switches a
 * console variable off turns it back on in a finally, so later tests start from the defaults.
 */
using System.IO;
using System.Linq;
using GalbeZa;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Seven.Tests;

/// <summary>The Deadlock HUDs on the player's HUD, the settings rows and Auto Sprint.</summary>
[Collection("Game")]
public class HudTests
{
    /// <summary>
    /// The HUD is looked up by name on every access, so each read sees it as it is at that moment.
    /// </summary>
    static Transform HealthHud => GameObject.Find("SevenHealthHud").transform;

    /// <summary>The number tag as drawn: the glyph images' characters in order.</summary>
    static string Number => string.Concat(HealthHud.Find("Number").GetComponentsInChildren<RawImage>().Where(g => g.name == "G")
        .Select(g => (char)int.Parse(g.texture.name.Split("glyph_")[1].Split('.')[0])));

    /// <summary>
    /// The portrait texture's path ending tells the normal, critical, dead and gloat states apart.
    /// </summary>
    static string Portrait => HealthHud.Find("Card/Current").GetComponent<RawImage>().texture.name;

    [Fact]
    public void TheHealthBarReplacesTheVanillaBarAndShowsTheBodysHealth()
    {
        var body = Game.PlaySeven();
        var hud = HUD.readOnlyInstanceList.Single();
        var hc = body.healthComponent;
        var root = HealthHud;
        Assert.False(hud.healthBar.gameObject.activeSelf);
        // The tag shows health and combined maximum, each rounded up, with a slash and space
        // between, for example 110/ 110 at full health.
        Assert.Equal(Mathf.CeilToInt(hc.health) + "/ " + Mathf.CeilToInt(hc.fullCombinedHealth), Number);
        Assert.EndsWith("hud/portrait_card.png", Portrait);

        // Two Lemurians within reach bite 12 each a second: four bites each leave 18 of 110.
        Game.Monster(3f);
        Game.Monster(4f);
        Engine.Seconds(4.5f);
        // Health must be above zero but no more than 30% of full, which is 33 of 110.
        Assert.InRange(hc.health, 1f, hc.fullHealth * 0.3f);
        Assert.StartsWith(Mathf.CeilToInt(hc.health) + "/ ", Number);
        Assert.True(root.Find("HealthBar/Bar/RecentDamage").GetComponent<RawImage>().enabled);
        Assert.EndsWith("hud/portrait_card_critical.png", Portrait);
        // One more second of bites kills the body, and the portrait switches to its dead state.
        Engine.Seconds(1f);
        Assert.False(hc.alive);
        Assert.EndsWith("hud/portrait_card_dead.png", Portrait);

        // Switching the variable off must give back the vanilla bar and hide the replacement at
        // once, with no frame stepped in between.
        Game.Console("seven_deadlock_health_bar 0");
        try
        {
            Assert.True(hud.healthBar.gameObject.activeSelf);
            Assert.False(root.gameObject.activeSelf);
        }
        finally { Game.Console("seven_deadlock_health_bar 1"); }
    }

    [Fact]
    public void FiveKillsWithinTheWindowSetOnFire()
    {
        var body = Game.PlaySeven();
        // A million damage is far past any monster's health here, so each hit is a kill credited
        // to Seven's body as attacker; two frames pass between kills.
        void Kill(int times)
        {
            for (int i = 0; i < times; i++)
            {
                Game.Monster().healthComponent.TakeDamage(new DamageInfo { attacker = body.gameObject, damage = 1e6f });
                Engine.Frames(2);
            }
        }
        Kill(4);
        // Past the 8 s window the first four no longer count.
        Engine.Seconds(8.5f);
        // A single kill inside a fresh window is not enough to catch fire.
        Kill(1);
        Assert.False(SevenHealthHud.IsOnFire(body));
        // Four more kills inside the window, together with that one, make five, and the body
        // catches fire.
        Kill(4);
        Assert.True(SevenHealthHud.IsOnFire(body));
        Assert.True(HealthHud.Find("Card/OnFire").gameObject.activeSelf);
        Assert.EndsWith("hud/portrait_card_gloat.png", Portrait);
    }

    [Fact]
    public void AlliesGetTeammateCardsInPlaceOfTheVanillaOnes()
    {
        Game.Play(BodyCatalog.FindBodyPrefab("CommandoBody"));
        // Seven joins 10 units ahead as an ally of a Commando player, so it gets a teammate card
        // rather than the player's own HUD.
        var ally = Run.instance.SpawnAlly(Game.SevenPrefab.name, new Vector3(0f, 0f, 10f));
        Engine.Frames(3);
        // Exactly one vanilla ally card must exist. It is hidden with an alpha of 0 rather than
        // being deactivated, which the later check for alpha 1 relies on.
        var vanilla = Object.FindObjectsOfType<AllyCardController>().Single();
        var row = GameObject.Find("SevenPartyHud").transform.GetChild(0);
        // This is a local function, so each call reads the portrait as it is at that moment.
        string Portrait() => row.GetComponentsInChildren<RawImage>().Single(i => i.name == "Portrait").texture.name;
        Assert.Equal(Util.GetBestMasterName(ally.master), row.Find("Name").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal(0f, vanilla.GetComponent<CanvasGroup>().alpha);
        Assert.False(row.Find("Critical").gameObject.activeSelf);
        Assert.EndsWith("hud/badge_gigawatt.png", Portrait());

        // The ally bites each weak Lemurian that comes within reach before it can bite back: five kills set it on fire.
        for (int i = 0; i < 5; i++) { Game.Monster(12f, 0f, 1f); Engine.Seconds(1f); }
        // Health still being full shows that none of the weak Lemurians reached the ally.
        Assert.Equal(ally.healthComponent.fullHealth, ally.healthComponent.health);
        Assert.EndsWith("hud/portrait_card_gloat.png", Portrait());
        // Two that outlast its bites bring it low, then down.
        Game.Monster(12f, 0f, 5000f);
        // The third argument is the monster's health; at 5000 these two outlast the ally's bites.
        Game.Monster(12f, 1f, 5000f);
        Engine.Seconds(4.5f);
        // Low health shows the critical marker and portrait, and on death the marker goes away
        // again.
        Assert.True(row.Find("Critical").gameObject.activeSelf);
        Assert.EndsWith("hud/portrait_card_critical.png", Portrait());
        Engine.Seconds(1f);
        Assert.False(row.Find("Critical").gameObject.activeSelf);
        Assert.EndsWith("hud/portrait_card_dead.png", Portrait());

        Game.Console("seven_deadlock_cards 0");
        try
        {
            // With the cards off, the whole party HUD is deactivated and the vanilla card's alpha
            // returns to 1.
            Assert.False(row.parent.gameObject.activeSelf);
            Assert.Equal(1f, vanilla.GetComponent<CanvasGroup>().alpha);
        }
        finally { Game.Console("seven_deadlock_cards 1"); }
    }

    [Fact]
    public void ThePunchTakesAnEmptyEquipmentSlot()
    {
        // The punch goes in its own skill slot while the equipment slot stays empty, so the
        // punch's icon takes that slot over.
        Game.PlaySeven(0, new() { [SevenPunch.SlotName] = 1 });
        var icon = HUD.readOnlyInstanceList.Single().equipmentIcons.Single();
        Assert.True(icon.displayRoot.activeSelf);
        Assert.EndsWith("punch_hud.png", icon.iconImage.transform.Find("SevenPunchHudIcon").GetComponent<RawImage>().texture.name);
        // The stock count is hidden, and the tooltip uses the punch's name token instead of an
        // equipment's.
        Assert.False(icon.stockText.gameObject.activeSelf);
        Assert.Equal(SevenPunch.PunchDef.skillNameToken, icon.tooltipProvider.titleToken);
    }

    [Fact]
    public void OpeningTheSettingsAddsEachRowOnceAfterItsAnchorsAndTheRowsSwitchTheirConfig()
    {
        // Starting from a closed panel means both passes of the loop open it fresh.
        SettingsPanelController.Close();
        string[] Row(string tab) => GameObject.Find("SettingsSubPanel, " + tab).GetComponentsInChildren<BaseSettingsControl>().Select(c => c.settingName).ToArray();
        // Opening the panel a second time checks that no row is added twice.
        for (int open = 0; open < 2; open++)
        {
            SettingsPanelController.Open();
            Engine.Seconds(1f);
            // Only the first five Audio rows are pinned: the built-in volume rows, followed by the
            // voice acting rows.
            Assert.Equal(new[] { "volume_master", "volume_sfx", "volume_msx", "voice_acting_enabled", "voice_acting_volume" }, Row("Audio").Take(5));
            Assert.Equal(new[] { "exp_and_money_effects", "seven_deadlock_health_bar", "seven_deadlock_cards", "seven_auto_sprint", "seven_auto_buy", "screen_shake_scale" }, Row("Gameplay"));
            var all = Row("Audio").Concat(Row("Gameplay")).ToArray();
            // A duplicate anywhere would make the distinct sequence shorter than the whole list.
            Assert.Equal(all.Distinct(), all);
            // The panel stays open after the second pass so its rows can be clicked below.
            if (open == 0) SettingsPanelController.Close();
        }

        var config = Object.FindObjectOfType<SevenPlugin>().Config;
        var voiceCfg = Path.Combine(Game.ConfigFolder, "VoiceActing.cfg");
        try
        {
            // The Auto Buy and Benefactor rows are switched in ShopJobTests.
            foreach (var (row, section, key) in new[] { ("seven_deadlock_health_bar", "Health HUD", "Enabled"), ("seven_deadlock_cards", "Health HUD", "TeammatePortraits"), ("seven_auto_sprint", "Controls", "AutoSprint") })
            {
                Ui.Click(row);
                // Bind returns the existing entry when the key is already bound, so the default of
                // true here does not hide the value the click wrote.
                Assert.False(config.Bind(section, key, true, "").Value, row);
            }
            Ui.Click("voice_acting_enabled");
            Assert.Contains("Enabled = false", File.ReadAllText(voiceCfg));
            // With voice acting disabled, the effective volume is 0 whatever the volume setting
            // is.
            Assert.Equal(0f, VoiceActingSettings.EffectiveVolume);

            Game.Console("voice_acting_enabled 1");
            Game.Console("voice_acting_volume 50");
            // Turned back on, a console volume of 50 reads as 0.5.
            Assert.Equal(0.5f, VoiceActingSettings.EffectiveVolume);
        }
        finally
        {
            // These are restored in the finally so a failed assertion still leaves them on for
            // later tests.
            foreach (var convar in new[] { "seven_deadlock_health_bar", "seven_deadlock_cards", "seven_auto_sprint", "voice_acting_enabled" }) Game.Console(convar + " 1");
            Game.Console("voice_acting_volume 100");
            SettingsPanelController.Close();
        }
    }

    [Fact]
    public void ConvarsTypedInTheConsoleShowInTheirRowsAndTheConfig()
    {
        var folder = Directory.CreateTempSubdirectory("seven-host-").FullName;
        // The host opens the settings, waits a second, takes two typed variables and prints its
        // state.
        var log = HostTests.Run(folder, "settings\nwait 1\nvoice_acting_volume 50\nseven_deadlock_cards 0\nshow\nquit\n");
        Assert.Contains("setting Audio / Voice Acting Volume: 50  (voice_acting_volume 50)", log);
        Assert.Contains("setting Gameplay / Deadlock Style Multiplayer Cards: Off  (seven_deadlock_cards 0)", log);
        // The typed volume also reaches the voice acting config file in the host's folder.
        Assert.Contains("Volume = 50", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "VoiceActing.cfg")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void AutoSprintSprintsTowardTheAimAndNotWhileASkillIsHeld()
    {
        var body = Game.Play(BodyCatalog.FindBodyPrefab("CommandoBody"));
        // With Auto Sprint on, holding forward starts a sprint without any sprint key.
        Input.Hold(KeyCode.W);
        Engine.Seconds(0.2f);
        Assert.True(body.isSprinting);
        // The shot is over after 0.2 s, but the held button keeps sprint off.
        Input.Hold(KeyCode.Mouse1);
        Engine.Seconds(0.5f);
        Assert.False(body.isSprinting);
        Input.Release(KeyCode.Mouse1);
        Engine.Seconds(0.5f);
        Assert.True(body.isSprinting);
        Input.Release(KeyCode.W);
        // Moving sideways, across the aim, does not sprint.
        Input.Hold(KeyCode.D);
        Engine.Seconds(0.2f);
        Assert.False(body.isSprinting);
        // Every key is released so none stays held into the next test.
        Input.ReleaseAll();
    }
}
