using System.Collections.Generic;
using System.Linq;
using GalbeZa;
using RoR2;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

/// <summary>Seven's skill states, each played from the key that fires it.</summary>
[Collection("Game")]
public class SkillStateTests
{
    static CharacterBody Seven(Dictionary<string, int> variants = null)
    {
        var body = Game.PlaySeven(0, variants);
        body.baseCrit = 0f;
        body.RecalculateStats();
        return body;
    }

    static void Tap(KeyCode key) { Input.Press(key); Engine.Frames(3); }

    [Fact]
    public void LightningBallLaunchesAndZapsAnEnemyInItsZone()
    {
        var body = Seven();
        var monster = Game.Monster(10f);
        float before = monster.healthComponent.health;
        Tap(KeyCode.Mouse1);
        Assert.Single(Object.FindObjectsOfType<SevenLightningBall>());
        Assert.Equal(1, body.skillLocator.secondary.stock);
        Engine.Seconds(1.5f);
        // Each zap is the owner's damage (12), four a second once the ball reaches the enemy.
        float dealt = before - monster.healthComponent.health;
        Assert.True(dealt >= 24f && dealt % 12f < 0.01f, "dealt " + dealt);
    }

    [Fact]
    public void StaticChargeRefundsAMissAndDetonatesAHitAfterTwoSeconds()
    {
        var body = Seven(new Dictionary<string, int> { ["UTILITY"] = 1 });
        Assert.IsType<StaticCharge>(EntityStates.EntityState.Instantiate(body.skillLocator.utility.skillDef.activationState));
        Tap(KeyCode.LeftShift);
        Engine.Frames(2);
        Assert.Equal(1, body.skillLocator.utility.stock);

        var monster = Game.Monster(20f);
        Tap(KeyCode.LeftShift);
        Assert.Equal(0, body.skillLocator.utility.stock);
        Engine.Seconds(1.8f);
        Assert.Equal(monster.healthComponent.fullHealth, monster.healthComponent.health);
        Engine.Seconds(0.4f);
        Assert.Equal(monster.healthComponent.fullHealth - 4f * body.damage, monster.healthComponent.health, 2);
    }

    [Fact]
    public void VoltDashMovesAlongTheInputAndAvoidsDamageAtItsStart()
    {
        var body = Seven();
        Input.Hold(KeyCode.D);
        Engine.Frames(2);
        var start = body.transform.position;
        Tap(KeyCode.LeftShift);
        Assert.Equal(2, body.skillLocator.utility.stock);
        body.healthComponent.TakeDamage(new DamageInfo { damage = 10f, position = start });
        Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
        Engine.Seconds(0.3f);
        Input.Release(KeyCode.D);
        var moved = body.transform.position - start;
        Assert.True(moved.x > 6f && Mathf.Abs(moved.z) < 0.5f, "moved " + moved);
        body.healthComponent.TakeDamage(new DamageInfo { damage = 10f, position = start });
        Assert.True(body.healthComponent.health < body.healthComponent.fullHealth);
    }

    [Fact]
    public void StormCloudShocksEveryHalfSecondLocksTheOtherSkillsAndEndsOnSpecialAgain()
    {
        var body = Seven();
        var monster = Game.Monster(12f);
        monster.baseMaxHealth = 1000f; monster.RecalculateStats(); monster.healthComponent.health = 1000f;
        Input.Hold(KeyCode.R);
        Engine.Frames(2);
        Assert.IsType<StormCloud>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        Assert.Equal(SevenChannelLock.Def, body.skillLocator.primary.skillDef);
        Assert.False(body.skillLocator.primary.ExecuteIfReady());
        Engine.Seconds(1.1f);
        // Shocks at 0, 0.5 and 1.0 s, each 150% of the damage stat.
        Assert.Equal(1000f - 3f * 1.5f * body.damage, monster.healthComponent.health, 2);
        body.healthComponent.TakeDamage(new DamageInfo { damage = 50f });
        Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
        // Held from the start, the key does not cancel; released and pressed again, it does.
        Input.Release(KeyCode.R);
        Engine.Frames(2);
        Tap(KeyCode.R);
        Engine.Frames(2);
        Assert.IsNotType<StormCloud>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        Assert.NotEqual(SevenChannelLock.Def, body.skillLocator.primary.skillDef);
        Assert.Equal(0, body.skillLocator.special.stock);
        Engine.Seconds(0.5f);
        Assert.True(body.skillLocator.special.rechargeStopwatch > 0.4f);
    }
}
