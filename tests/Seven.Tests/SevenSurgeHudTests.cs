/*
 * Runs Seven in the live game to check the surge meter that appears on the HUD once electrical
 * ability damage lands. It first reads as a percentage fill and then as seconds counting down. The
 * tests also check that uninstalling removes the meter, the strip it built and its hook. Both
 * tests share the "Game" collection and so the same running game. The second test reinstalls in a
 * finally block so that later tests still get the meter.
 */
using System.Linq;
using GalbeZa;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

[Collection("Game")]
public class SevenSurgeHudTests
{
    /// <summary>
    /// Finds the meter by object name anywhere under the HUD; SingleOrDefault gives null before it
    /// is built and throws if two exist.
    /// </summary>
    static Transform Meter(HUD hud) => hud.GetComponentsInChildren<Transform>().SingleOrDefault(t => t.name == "SevenSurgeHud");
    static string Value(Transform meter) => meter.Find("Value").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void ElectricalAbilityDamageShowsTheFillThenTheSecondsLeft()
    {
        var body = Game.PlaySeven();
        var hud = HUD.readOnlyInstanceList.Single();
        var monster = Game.Monster(8f, 0f, 10000f);
        Assert.Null(Meter(hud));
        float health = monster.healthComponent.health;
        Electricity.Strike(body, monster.corePosition, monster.mainHurtBox, 60f, 1f, DamageSource.Secondary);
        // The expected charge is the health actually removed over the body's damage times
        // SurgeChargeDamage, floored: 30 removed against a threshold of 100 gives 30.
        int percent = Mathf.FloorToInt((health - monster.healthComponent.health) / (body.damage * SevenPlugin.SurgeChargeDamage) * 100f);
        Engine.Frame();
        var meter = Meter(hud);
        Assert.InRange(percent, 1, 99);
        Assert.Equal(percent + "%", Value(meter));
        // The Fill bar's right anchor is the charge as a fraction, so 30% puts anchorMax.x at
        // 0.30.
        Assert.Equal(percent / 100f, ((RectTransform)meter.Find("Fill")).anchorMax.x, 3);
        Assert.True(meter.Find("Glow").gameObject.activeSelf);

        Electricity.Strike(body, monster.corePosition, monster.mainHurtBox, 400f, 1f, DamageSource.Secondary);
        Engine.Seconds(5f);
        // After the larger hit the text switches to whole seconds with an "s" suffix; the fill is
        // then seconds over 30, so 5 s in it shows 25 or 26.
        int seconds = int.Parse(Value(meter).TrimEnd('s'));
        Assert.InRange(seconds, 25, 26);
        Assert.Equal(seconds / 30f, ((RectTransform)meter.Find("Fill")).anchorMax.x, 3);
        // The last electrical hit is 5 s old, past the 1.5 s highlight.
        Assert.False(meter.Find("Glow").gameObject.activeSelf);
    }

    [Fact]
    public void UninstallTakesBackTheMetersAndTheHook()
    {
        var body = Game.PlaySeven();
        var hud = HUD.readOnlyInstanceList.Single();
        var monster = Game.Monster(8f, 0f, 10000f);
        Electricity.Strike(body, monster.corePosition, monster.mainHurtBox, 60f, 1f, DamageSource.Secondary);
        Engine.Frame();
        Assert.NotNull(Meter(hud));
        try
        {
            SevenSurgeHud.Uninstall();
            // The meter goes at the end of this frame, and the strip it built at the end of the next.
            Engine.Frames(2);
            Assert.Null(Meter(hud));
            // Assert.False on a component uses Unity's bool conversion, so a missing or destroyed
            // Meter both pass.
            Assert.False(hud.GetComponent<SevenSurgeHud.Meter>());
            Game.PlaySeven();
            Assert.False(HUD.readOnlyInstanceList.Single().GetComponent<SevenSurgeHud.Meter>());
        }
        finally { SevenSurgeHud.Install(); }
    }
}
