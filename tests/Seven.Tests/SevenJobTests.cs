using System.Collections.Generic;
using System.Linq;
using GalbeZa;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

/// <summary>Seven's jobs in a run: the content the plug-in registers, then each skill from its key.</summary>
[Collection("Game")]
public class SevenJobTests
{
    static CharacterBody Seven(Dictionary<string, int> variants = null)
    {
        var body = Game.PlaySeven(0, variants);
        body.baseCrit = 0f;
        body.RecalculateStats();
        return body;
    }

    static void Tap(KeyCode key) { Input.Press(key); Engine.Frames(3); }

    static CharacterBody Tank(float distance, float sideways = 0f)
    {
        var monster = Game.Monster(distance, sideways);
        monster.baseMaxHealth = 5000f;
        monster.RecalculateStats();
        monster.healthComponent.health = 5000f;
        return monster;
    }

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
        Assert.Equal(3, skills.utility.skillFamily.variants.Length);
        Assert.Equal(2, skills.FindSkill(SevenPunch.SlotName).skillFamily.variants.Length);
        Assert.True(SevenSurgeBuffs.Active.buffIndex >= 0);
        Assert.True(DeadlockStore.Find("extra_health").def.itemIndex >= 0);
        Assert.Contains(ContentManager.allLoadedContentPacks, p => p.identifier == "com.brilavik.seven" && p.entityStateTypes.Contains(typeof(StormCloud)));
    }

    [Fact]
    public void BurstFireShootsThreeRoundsOfEightyPercentABurst()
    {
        var body = Seven();
        var monster = Tank(10f);
        Input.Hold(KeyCode.Mouse0);
        Engine.Seconds(0.5f);
        Input.Release(KeyCode.Mouse0);
        Engine.Seconds(0.6f);
        // One burst: the limiter keeps the held button from starting another before 0.95 s.
        Assert.Equal(5000f - 3f * 0.8f * body.damage, monster.healthComponent.health, 2);
    }

    [Fact]
    public void SlideSpeedsUpAndAJumpKeepsItsMomentum()
    {
        var body = Seven(new Dictionary<string, int> { ["UTILITY"] = 2 });
        Input.Hold(KeyCode.W);
        Engine.Frames(3);
        Input.Hold(KeyCode.LeftShift);
        Engine.Seconds(0.2f);
        Assert.IsType<SevenSlide>(EntityStateMachine.FindByCustomName(body.gameObject, "Body").state);
        float sprint = body.moveSpeed * body.sprintingSpeedMultiplier;
        Assert.True(body.characterMotor.velocity.magnitude > 2f * sprint);
        Tap(KeyCode.Space);
        Assert.NotNull(body.GetComponent<SevenSlideMomentum>());
        var v = body.characterMotor.velocity;
        Assert.True(v.y > 0f && new Vector3(v.x, 0f, v.z).magnitude > 1.5f * sprint);
        Input.ReleaseAll();
    }

    [Fact]
    public void ElectricPunchHitsLightAndHeavyOnItsOwnCooldownAndTakesTheEquipmentKey()
    {
        var body = Seven(new Dictionary<string, int> { [SevenPunch.SlotName] = 1 });
        body.equipmentSlot.equipmentIndex = 0;
        var monster = Tank(1.8f);
        Tap(KeyCode.Q);
        Engine.Seconds(0.4f);
        Assert.Equal(5000f - 3.5f * body.damage, monster.healthComponent.health, 2);
        Assert.True(body.GetComponent<SevenPunchInput>().Remaining > 1f);
        Assert.Equal(0, body.equipmentSlot.activations);
        var overlay = Object.FindObjectsOfType<SevenPunchHudOverlay>().Single();
        Assert.Equal("2", overlay.GetComponent<EquipmentIcon>().cooldownText.text);

        Engine.Seconds(2f);
        Input.Hold(KeyCode.Q);
        Engine.Seconds(1f);
        Input.Release(KeyCode.Q);
        Engine.Seconds(0.5f);
        Assert.Equal(5000f - 11.5f * body.damage, monster.healthComponent.health, 2);
        Assert.True(body.GetComponent<SevenPunchInput>().Remaining > 2f);
    }

    [Fact]
    public void PowerSurgeAddsDamageAndCritChainsPrimaryHitsAndEndsAfterThirtySeconds()
    {
        var body = Seven();
        var target = Tank(10f);
        var other = Tank(10f, 3f);
        float damage = body.damage;
        // 240 electrical ability damage fills the meter at a damage stat of 12.
        for (int i = 0; i < 2; i++) Electricity.Strike(body, body.corePosition, target.mainHurtBox, 120f, 0f, DamageSource.Secondary);
        Engine.Frames(3);
        Assert.True(SevenSurgeBuffs.IsActive(body));
        Assert.Equal(damage * 1.05f, body.damage, 3);
        Assert.Equal(40f, body.crit, 3);
        float otherBefore = other.healthComponent.health;
        body.baseCrit = -40f; body.RecalculateStats();
        Input.Hold(KeyCode.Mouse0);
        Engine.Seconds(0.3f);
        Input.Release(KeyCode.Mouse0);
        Engine.Seconds(0.5f);
        Assert.True(other.healthComponent.health < otherBefore);
        Engine.Seconds(30f);
        Assert.False(SevenSurgeBuffs.IsActive(body));
    }

    [Fact]
    public void TheSecondJumpIsPresentedAsAnAirJump()
    {
        var body = Seven();
        Assert.Equal(2, body.maxJumpCount);
        Tap(KeyCode.Space);
        Engine.Seconds(0.2f);
        Tap(KeyCode.Space);
        Engine.Frames(2);
        Assert.Equal(2, body.characterMotor.jumpCount);
        Assert.NotNull(Object.FindObjectOfType<SevenAirJumpEffect>());
        Tap(KeyCode.Space);
        Assert.Equal(2, body.characterMotor.jumpCount);
    }
}
