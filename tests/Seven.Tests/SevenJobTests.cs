/*
 * Checks what registration makes available, then plays Seven in a run and drives each skill from
 * its key. Damage is read off monsters given a fixed health, such as 5000, so each expected value
 * is a multiple of the body's damage stat. Skill variants are chosen by index in the dictionary
 * passed to PlaySeven, and the tests read back the body state machine's current state, skill
 * stocks and cooldowns to check each skill's rules.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeZa;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

/// <summary>Seven's jobs in a run: the content the plug-in registers, then each skill and its state from its key.</summary>
[Collection("Game")]
public class SevenJobTests
{
    [Fact]
    public void ContentRegistersSeven()
    {
        var body = Game.SevenPrefab;
        Assert.NotNull(body);
        var survivor = SurvivorCatalog.allSurvivorDefs.Single(s => s.bodyPrefab == body);
        Assert.Equal("Seven", survivor.cachedName);
        Assert.Equal("Seven", Language.GetString("BRILAVIK_SEVEN_NAME"));
        Assert.NotNull(MasterCatalog.FindMasterPrefab("BrilavikSevenMonsterMaster"));
        var skills = body.GetComponent<SkillLocator>();
        Assert.Equal(new[] { "Burst Fire", "Lightning Ball", "Volt Dash", "Storm Cloud" },
            new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => Language.GetString(s.skillDef.skillNameToken)));
        // Three utility variants: index 0 is Volt Dash, 1 is Static Charge and 2 is the slide.
        Assert.Equal(3, skills.utility.skillFamily.variants.Length);
        Assert.Equal(2, skills.FindSkill(SevenPunch.SlotName).skillFamily.variants.Length);
        // Non-negative indexes show that the buff and the store item were registered in their
        // catalogs.
        Assert.True(SevenSurgeBuffs.Active.buffIndex >= 0);
        Assert.True(DeadlockStore.Find("extra_health").def.itemIndex >= 0);
        // The loaded content pack must list StormCloud among its entity states.
        Assert.Contains(ContentManager.allLoadedContentPacks, p => p.identifier == "com.brilavik.seven" && p.entityStateTypes.Contains(typeof(StormCloud)));
    }

    [Fact]
    public void BurstFireShootsThreeRoundsOfEightyPercentABurst()
    {
        var body = Game.PlaySeven();
        // With 5000 health the monster survives every hit, so the damage dealt can be read off.
        var monster = Game.Monster(10f, 0f, 5000f);
        Input.Hold(KeyCode.Mouse0);
        Engine.Seconds(0.5f);
        Input.Release(KeyCode.Mouse0);
        // At a damage stat of 12, one burst takes 3 * 0.8 * 12 = 28.8, leaving 4971.2.
        Engine.Seconds(0.6f);
        // One burst: the limiter keeps the held button from starting another before 0.95 s.
        Assert.Equal(5000f - 3f * 0.8f * body.damage, monster.healthComponent.health, 2);
    }

    [Fact]
    public void SlideSpeedsUpAndAJumpKeepsItsMomentum()
    {
        // Utility variant 2 is the slide.
        var body = Game.PlaySeven(0, new Dictionary<string, int> { ["UTILITY"] = 2 });
        Input.Hold(KeyCode.W);
        Engine.Frames(3);
        Input.Hold(KeyCode.LeftShift);
        Engine.Seconds(0.2f);
        Assert.IsType<SevenSlide>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        float sprint = body.moveSpeed * body.sprintingSpeedMultiplier;
        // The slide runs at more than twice sprint speed.
        Assert.True(body.characterMotor.velocity.magnitude > 2f * sprint);
        Game.Tap(KeyCode.Space);
        // Jumping out of the slide adds a momentum component to the body.
        Assert.NotNull(body.GetComponent<SevenSlideMomentum>());
        var v = body.characterMotor.velocity;
        // The jump rises while keeping more than 1.5 times sprint speed horizontally.
        Assert.True(v.y > 0f && new Vector3(v.x, 0f, v.z).magnitude > 1.5f * sprint);
        Input.ReleaseAll();
    }

    [Fact]
    public void ElectricPunchHitsLightAndHeavyOnItsOwnCooldownAndTakesTheEquipmentKey()
    {
        var body = Game.PlaySeven(0, new Dictionary<string, int> { [SevenPunch.SlotName] = 1 });
        // An equipment is held so the test can show that it is never used.
        body.equipmentSlot.equipmentIndex = 0;
        var monster = Game.Monster(1.8f, 0f, 5000f);
        Game.Tap(KeyCode.Q);
        Engine.Seconds(0.4f);
        // A tap gives the light punch: 3.5 times damage, which is 42 at a damage stat of 12.
        Assert.Equal(5000f - 3.5f * body.damage, monster.healthComponent.health, 2);
        // The punch's own cooldown is running while the equipment's stays at 0.
        Assert.True(body.GetComponent<SevenPunchInput>().Remaining > 1f);
        Assert.Equal(0f, body.equipmentSlot.cooldownTimer);
        var overlay = Object.FindObjectsOfType<SevenPunchHudOverlay>().Single();
        // The equipment icon's cooldown text shows the punch's cooldown, here 2.
        Assert.Equal("2", overlay.GetComponent<EquipmentIcon>().cooldownText.text);

        // Waiting 2 s lets the punch come back before the held, heavy punch.
        Engine.Seconds(2f);
        Input.Hold(KeyCode.Q);
        Engine.Seconds(1f);
        Input.Release(KeyCode.Q);
        Engine.Seconds(0.5f);
        // Holding for a second gives the heavy punch, 8 more times damage, for 11.5 in all.
        Assert.Equal(5000f - 11.5f * body.damage, monster.healthComponent.health, 2);
        // The heavy punch sets a longer cooldown than the light one.
        Assert.True(body.GetComponent<SevenPunchInput>().Remaining > 2f);
    }

    [Fact]
    public void PowerSurgeAddsDamageAndCritChainsPrimaryHitsAndEndsAfterThirtySeconds()
    {
        var body = Game.PlaySeven();
        var target = Game.Monster(10f, 0f, 5000f);
        var other = Game.Monster(10f, 3f, 5000f);
        float damage = body.damage;
        // 240 electrical ability damage fills the meter at a damage stat of 12.
        for (int i = 0; i < 2; i++) Electricity.Strike(body, body.corePosition, target.mainHurtBox, 120f, 0f, DamageSource.Secondary);
        // Three frames let the buff take effect.
        Engine.Frames(3);
        Assert.True(SevenSurgeBuffs.IsActive(body));
        // The surge adds 5% damage and brings crit to 40.
        Assert.Equal(damage * 1.05f, body.damage, 3);
        Assert.Equal(40f, body.crit, 3);
        float otherBefore = other.healthComponent.health;
        // Base crit is pushed to -40 and the stats recalculated before firing.
        body.baseCrit = -40f; body.RecalculateStats();
        Input.Hold(KeyCode.Mouse0);
        Engine.Seconds(0.3f);
        Input.Release(KeyCode.Mouse0);
        Engine.Seconds(0.5f);
        // The second monster, 3 units beside the target, still loses health from primary fire.
        Assert.True(other.healthComponent.health < otherBefore);
        // Thirty seconds later the surge is over.
        Engine.Seconds(30f);
        Assert.False(SevenSurgeBuffs.IsActive(body));
    }

    [Fact]
    public void TheSecondJumpIsPresentedAsAnAirJump()
    {
        var body = Game.PlaySeven();
        // Two jumps in all: one from the ground and one in the air.
        Assert.Equal(2, body.maxJumpCount);
        Game.Tap(KeyCode.Space);
        Engine.Seconds(0.2f);
        Game.Tap(KeyCode.Space);
        Engine.Frames(2);
        Assert.Equal(2, body.characterMotor.jumpCount);
        Assert.NotNull(Object.FindObjectOfType<SevenAirJumpEffect>());
        Game.Tap(KeyCode.Space);
        // A third tap adds nothing.
        Assert.Equal(2, body.characterMotor.jumpCount);
    }

    [Fact]
    public void LightningBallLaunchesAndZapsAnEnemyInItsZone()
    {
        var body = Game.PlaySeven();
        var monster = Game.Monster(10f);
        float before = monster.healthComponent.health;
        Game.Tap(KeyCode.Mouse1);
        Assert.Single(Object.FindObjectsOfType<SevenLightningBall>());
        // Launching the ball leaves 1 stock.
        Assert.Equal(1, body.skillLocator.secondary.stock);
        Engine.Seconds(1.5f);
        // Each zap is the owner's damage (12), four a second once the ball reaches the enemy.
        float dealt = before - monster.healthComponent.health;
        // Damage comes only in multiples of 12, with at least two zaps in 1.5 s.
        Assert.True(dealt >= 24f && dealt % 12f < 0.01f, "dealt " + dealt);
    }

    [Fact]
    public void StaticChargeRefundsAMissAndDetonatesAHitAfterTwoSeconds()
    {
        var body = Game.PlaySeven(0, new Dictionary<string, int> { ["UTILITY"] = 1 });
        // Variant 1 activates Static Charge.
        Assert.IsType<StaticCharge>(EntityStates.EntityState.Instantiate(body.skillLocator.utility.skillDef.activationState));
        Game.Tap(KeyCode.LeftShift);
        Engine.Frames(2);
        // With nothing to hit, the stock is given back.
        Assert.Equal(1, body.skillLocator.utility.stock);

        var monster = Game.Monster(20f);
        Game.Tap(KeyCode.LeftShift);
        // With a monster 20 ahead, the charge hits and the stock stays spent.
        Assert.Equal(0, body.skillLocator.utility.stock);
        Engine.Seconds(1.8f);
        Assert.Equal(monster.healthComponent.fullHealth, monster.healthComponent.health);
        Engine.Seconds(0.4f);
        // There is no damage at 1.8 s; by 2.2 s the detonation has dealt 4 times damage, which is
        // 48 at 12.
        Assert.Equal(monster.healthComponent.fullHealth - 4f * body.damage, monster.healthComponent.health, 2);
    }

    [Fact]
    public void VoltDashMovesAlongTheInputAndAvoidsDamageAtItsStart()
    {
        var body = Game.PlaySeven();
        Input.Hold(KeyCode.D);
        Engine.Frames(2);
        var start = body.transform.position;
        Game.Tap(KeyCode.LeftShift);
        // Volt Dash leaves 2 stocks.
        Assert.Equal(2, body.skillLocator.utility.stock);
        body.healthComponent.TakeDamage(new DamageInfo { damage = 10f, position = start });
        // Damage taken at the dash's start does nothing.
        Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
        Engine.Seconds(0.3f);
        Input.Release(KeyCode.D);
        var moved = body.transform.position - start;
        // Holding D moves the body more than 6 along +x in 0.3 s, with less than 0.5 of drift in
        // z.
        Assert.True(moved.x > 6f && Mathf.Abs(moved.z) < 0.5f, "moved " + moved);
        body.healthComponent.TakeDamage(new DamageInfo { damage = 10f, position = start });
        // After the dash, the same damage lands.
        Assert.True(body.healthComponent.health < body.healthComponent.fullHealth);
    }

    [Fact]
    public void StormCloudShocksEveryHalfSecondLocksTheOtherSkillsAndEndsOnSpecialAgain()
    {
        var body = Game.PlaySeven(0, new Dictionary<string, int> { [SevenPunch.SlotName] = 1 });
        body.equipmentSlot.equipmentIndex = 0;
        // The monster is 2 ahead with 1000 health, within the cloud's reach.
        var monster = Game.Monster(2f, 0f, 1000f);
        Input.Hold(KeyCode.R);
        Engine.Frames(2);
        Assert.IsType<StormCloud>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        // While the storm runs, the primary is swapped for the lock skill, which cannot run.
        Assert.Equal(SevenChannelLock.Def, body.skillLocator.primary.skillDef);
        Assert.False(body.skillLocator.primary.ExecuteIfReady());
        // The Equipment key stays the punch's: it punches, and the held equipment is not used.
        Game.Tap(KeyCode.Q);
        // The equipment's cooldown stays at 0, so the key punched and the equipment was not used.
        Assert.Equal(0f, body.equipmentSlot.cooldownTimer);
        // Seven's full health is checked after this 1.1 s, once the bite at 1 s has come.
        Engine.Seconds(1.1f);
        // Shocks at 0, 0.5 and 1.0 s, each 150% of the damage stat, and a light punch.
        Assert.Equal(1000f - (3f * 1.5f + SevenPunch.LightDamage) * body.damage, monster.healthComponent.health, 2);
        // The Lemurian's bite at 1 s found Seven untouchable.
        Assert.Equal(body.healthComponent.fullHealth, body.healthComponent.health);
        // Held from the start, the key does not cancel; released and pressed again, it does.
        Input.Release(KeyCode.R);
        // After the key is released, the next tap ends the storm.
        Engine.Frames(2);
        Game.Tap(KeyCode.R);
        Engine.Frames(2);
        Assert.IsNotType<StormCloud>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        // The primary gets its real skill back when the storm ends.
        Assert.NotEqual(SevenChannelLock.Def, body.skillLocator.primary.skillDef);
        Assert.Equal(0, body.skillLocator.special.stock);
        Engine.Seconds(1f);
        // The special's stock is spent, and its recharge runs once the storm is over.
        Assert.True(body.skillLocator.special.rechargeStopwatch > 0.4f);
        // With the storm over, bites land again.
        Assert.True(body.healthComponent.health < body.healthComponent.fullHealth);
    }
}
