/*
 * Checks the Curiosity Shop key and its on-screen prompt, and the music that plays only while the
 * window is open. It also checks the settings rows for music and the Benefactor voice, and the
 * melee lifesteal item. Prompt and Music look objects up by name each time and return null when
 * they are gone, so tests can assert both that something appears and that it is removed. A changed
 * key or music setting is restored in a finally block.
 */
using System.Linq;
using GalbeZa;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

/// <summary>The Curiosity Shop's key, prompt and music, and the shop's item and body rules.</summary>
[Collection("Game")]
public class ShopTests
{
    static string Prompt => GameObject.Find("CuriosityShopPrompt")?.GetComponent<TextMeshProUGUI>().text;
    static SevenAudioPlayback Music => GameObject.Find("SevenShopMusic")?.GetComponent<SevenAudioPlayback>();

    [Fact]
    public void TheKeyOpensTheWindowWithItsMusicAndClosesBoth()
    {
        // Game's config lists another survivor in EnabledSurvivors; Seven's body still uses the shop.
        Game.PlaySeven();
        Assert.Equal("Press <b>B</b> to open the Curiosity Shop", Prompt);
        Game.Tap(KeyCode.B);
        Assert.True(DeadlockStoreUI.IsOpen);
        Assert.Null(Prompt);
        Engine.Seconds(2f);
        // Music is checked after 2 s; Assert.True on it uses Unity's bool conversion, so a missing
        // player fails.
        Assert.True(Music);
        Game.Tap(KeyCode.B);
        Assert.False(DeadlockStoreUI.IsOpen);
        Assert.Null(Music);
        Assert.NotNull(Prompt);
    }

    [Fact]
    public void AConfiguredKeyReplacesB()
    {
        // Bind with the same section and key gives the plugin's existing entry, so setting its
        // Value changes the live key.
        var key = Object.FindObjectOfType<SevenPlugin>().Config.Bind("Curiosity Shop", "ShopKey", KeyCode.B, "");
        Game.PlaySeven();
        key.Value = KeyCode.Alpha5;
        try
        {
            Game.Tap(KeyCode.B);
            Assert.False(DeadlockStoreUI.IsOpen);
            Game.Tap(KeyCode.Alpha5);
            Assert.True(DeadlockStoreUI.IsOpen);
            // The hint names the configured key as "5", not by its KeyCode name.
            Assert.EndsWith("·  5 to close", GameObject.Find("CuriosityShop/Book/RightPage/Hint").GetComponent<TextMeshProUGUI>().text);
        }
        finally { key.Value = KeyCode.B; }
    }

    [Fact]
    public void TheMusicRowsFollowVoiceActingAndSwitchingOffSilencesTheShop()
    {
        SettingsPanelController.Open();
        Engine.Seconds(1f);
        // The control's parent holds the whole settings list; names records each child's
        // settingName, or null for children without a control.
        var row = Object.FindObjectsOfType<BaseSettingsControl>().First(c => c.settingName == ShopMusic.ConVarName).transform.parent;
        var names = Enumerable.Range(0, row.childCount).Select(i => row.GetChild(i).GetComponent<BaseSettingsControl>()?.settingName).ToList();
        int at = names.IndexOf(ShopMusic.ConVarName);
        // Seven's three rows must follow voice_acting_volume directly, in this order.
        Assert.Equal(new[] { "voice_acting_volume", "seven_shop_music", "seven_shop_music_volume", "seven_benefactor_vo" }, names.Skip(at - 1).Take(4));
        // One carousel step switches shop music off; the finally switches it back on through the
        // console.
        row.GetChild(at).GetComponent<CarouselController>().MoveCarousel(1);
        SettingsPanelController.Close();
        try
        {
            Game.PlaySeven();
            Game.Tap(KeyCode.B);
            Engine.Seconds(1f);
            Assert.True(DeadlockStoreUI.IsOpen);
            Assert.Null(Music);
        }
        finally { RoR2.Console.instance.SubmitCmd(null, "seven_shop_music 1"); }
    }

    [Fact]
    public void MeleeLifestealRaisesPunchesButNotDamageOverTime()
    {
        var seven = Game.PlaySeven();
        var lemurian = Game.Monster();
        seven.inventory.GiveItem(DeadlockStore.Find("melee_lifesteal").def.itemIndex, 1);
        float Hit(DamageSource source)
        {
            float before = lemurian.healthComponent.combinedHealth;
            lemurian.healthComponent.TakeDamage(new DamageInfo { attacker = seven.gameObject, damage = 10f, damageType = new DamageTypeCombo { damageSource = source } });
            return before - lemurian.healthComponent.combinedHealth;
        }
        // A DOT-source hit takes the plain amount, while the Hazard-source hit must take 1.12
        // times as much.
        float bleed = Hit(DamageSource.DOT), punch = Hit(DamageSource.Hazard);
        Assert.Equal(1.12f * bleed, punch, 3);
    }
}
