/*
 * Plays the shop end to end in a live run. The helpers give and count souls and items through the
 * body's inventory, press keys and click named UI objects. The tests then assert on item counts,
 * shown text, stats and health lost. Souls are an inventory item, so buying and selling move item
 * counts. Tests that change shared settings, such as the Auto Buy list and switch or the
 * Benefactor voice, restore them in finally blocks. Voice tests call Quiet first so that earlier
 * sounds don't get counted.
 */
using System.IO;
using System.Linq;
using GalbeZa;
using ItemShare;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Seven.Tests;

/// <summary>The Curiosity Shop's jobs as a player meets them: souls from kills, the console commands, the window,
/// the items' effects, Auto Buy, ItemShare and the Benefactor's voice; then the item rules that could slip.</summary>
[Collection("Game")]
public class ShopJobTests
{
    static int Souls(CharacterBody body) => DeadlockStore.SoulCount(body.inventory);
    static void GiveSouls(CharacterBody body, int souls) => body.inventory.GiveItem(DeadlockStore.Souls.itemIndex, souls);
    /// <summary>
    /// Gives one of each named shop item, then runs two frames before the caller asserts on stats
    /// or damage.
    /// </summary>
    static void Give(CharacterBody body, params string[] ids) { foreach (var id in ids) body.inventory.GiveItem(DeadlockStore.Find(id).def.itemIndex); Engine.Frames(2); }
    static bool Owns(CharacterBody body, string id) => DeadlockStore.Owns(body.inventory, DeadlockStore.Find(id));
    /// <summary>
    /// Reads text at a path under the CuriosityShop window; GameObject.Find returns null while the
    /// window is closed, so this throws then.
    /// </summary>
    static string Shown(string path) => GameObject.Find("CuriosityShop/" + path).GetComponent<TMP_Text>().text;
    static CarouselController Row(string setting) => Object.FindObjectsOfType<CarouselController>().Single(c => c.settingName == setting);
    static string HudSouls => Ui.Find("SoulsRoot").GetComponentsInChildren<TMP_Text>().Single(t => t.name == "ValueText").text;
    /// <summary>The sounds playing on the body; a line started this frame is still there after it.</summary>
    static int Voices(CharacterBody body) => body.GetComponents<SevenAudioPlayback>().Length;
    /// <summary>Runs frames until the body's sounds have played out, which takes real time.</summary>
    static void Quiet(CharacterBody body) { for (int i = 0; i < 200 && Voices(body) > 0; i++) { System.Threading.Thread.Sleep(5); Engine.Frame(); } }

    /// <summary>A hit as the attacker's skill of that source lands it; returns the health it took.</summary>
    static float Hit(CharacterBody attacker, CharacterBody victim, float damage, DamageSource source, bool crit = false)
    {
        // combinedHealth counts shield and barrier as well, so damage they absorb still counts as
        // taken.
        float before = victim.healthComponent.combinedHealth;
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, crit = crit, position = victim.corePosition,
            damageType = new DamageTypeCombo { damageSource = source } });
        return before - victim.healthComponent.combinedHealth;
    }

    [Fact]
    public void KillsPayTheKillerAndAMinionsOwnerInSouls()
    {
        var seven = Game.PlaySeven();
        var lemurian = Game.Monster();
        Input.Hold(KeyCode.Mouse0);
        Engine.Seconds(4f);
        Input.Release(KeyCode.Mouse0);
        Assert.False(lemurian.healthComponent.alive);
        // 15 gold at 4 souls a gold, shown beside the lunar coins.
        Assert.Equal(60, Souls(seven));
        Engine.Frame();
        Assert.Equal("60", HudSouls);
        // A monster made into the player's minion kills another; its 60 souls go to the owner's
        // master, making 120, and the minion gets none.
        var minion = Game.Monster(2f, 3f);
        minion.master.minionOwnership.ownerMaster = seven.master;
        minion.master.teamIndex = minion.teamComponent.teamIndex = TeamIndex.Player;
        Hit(minion, Game.Monster(20f), 1000f, DamageSource.NoneSpecified);
        Assert.Equal(120, Souls(seven));
        Assert.Equal(0, Souls(minion));
    }

    [Fact]
    public void TheConsoleBuysWhatTheSoulsCoverOnceAndSellsForHalf()
    {
        var seven = Game.PlaySeven();
        // 799 souls is one short of the 800 price, so the buy changes neither souls nor inventory.
        GiveSouls(seven, 799);
        Game.Console("deadlock_store_buy extra_health");
        Assert.Equal(799, Souls(seven));
        Assert.False(Owns(seven, "extra_health"));
        // 799 + 801 = 1600 would cover two, but the second buy is refused because a shop item is
        // held at most once, leaving 800.
        GiveSouls(seven, 801);
        Game.Console("deadlock_store_buy extra_health");
        Game.Console("deadlock_store_buy extra_health");
        Assert.Equal(800, Souls(seven));
        Assert.Equal(1, seven.inventory.GetItemCount(DeadlockStore.Find("extra_health").def));
        // Selling refunds half the price: 800 + 400 = 1200.
        Game.Console("deadlock_store_sell extra_health");
        Assert.Equal(1200, Souls(seven));
        Assert.False(Owns(seven, "extra_health"));
    }

    [Fact]
    public void AnotherSurvivorShopsOnceItsBodyIsEnabled()
    {
        // Commando is not yet enabled for the shop, so both the key and the console command do
        // nothing until EnableForBody adds it.
        var commando = Game.Play(BodyCatalog.FindBodyPrefab("CommandoBody"));
        GiveSouls(commando, 800);
        Game.Tap(KeyCode.B);
        Assert.False(DeadlockStoreUI.IsOpen);
        Game.Console("deadlock_store_buy sprint_boots");
        Assert.False(Owns(commando, "sprint_boots"));
        DeadlockStore.EnableForBody("CommandoBody");
        Game.Tap(KeyCode.B);
        Assert.True(DeadlockStoreUI.IsOpen);
        Game.Console("deadlock_store_buy sprint_boots");
        Assert.True(Owns(commando, "sprint_boots"));
    }

    [Fact]
    public void TheWindowBuysAndSellsFromItsCardsAndButtons()
    {
        var seven = Game.PlaySeven();
        // Traced: 1600, card click buys (800), right-click sells (1200), Buy spends 800 (400),
        // Sell refunds 400 (800).
        GiveSouls(seven, 1600);
        Game.Tap(KeyCode.B);
        Ui.Click("Tab_Vitality");
        Ui.Hover("Card_sprint_boots");
        Assert.Equal("Sprint Boots", Shown("Book/RightPage/Header/Name"));
        Assert.Equal("BUY", Shown("Book/RightPage/Buy/Label"));
        Ui.Click("Card_sprint_boots");
        Assert.True(Owns(seven, "sprint_boots"));
        Assert.Equal("800", Shown("Souls/Count"));
        Assert.Equal("OWNED", Shown("Book/LeftPage/Cards/Card_sprint_boots/Price"));
        Assert.Equal("SELL +400", Shown("Book/RightPage/Sell/Label"));
        Ui.Click("Card_sprint_boots", PointerEventData.InputButton.Right);
        Assert.Equal(1200, Souls(seven));
        Ui.Click("Buy");
        Assert.Equal(400, Souls(seven));
        Assert.Equal("400", HudSouls);
        Ui.Click("Sell");
        Assert.Equal(800, Souls(seven));
        Assert.False(Owns(seven, "sprint_boots"));
        Ui.Click("Close");
        Assert.False(DeadlockStoreUI.IsOpen);
    }

    [Fact]
    public void AReminderSpeaksOnceATierIsAffordableWhileTheWindowIsShut()
    {
        var seven = Game.PlaySeven();
        // Reminders share a 25 s wait, which an earlier test's reminder may have begun.
        Engine.Seconds(25f);
        Quiet(seven);
        // 800 souls makes the first tier affordable, so one reminder plays on the next frame; a
        // further 800 within the wait plays nothing.
        GiveSouls(seven, 800);
        Engine.Frame();
        Assert.Equal(1, Voices(seven));
        Quiet(seven);
        GiveSouls(seven, 800);
        Engine.Frame();
        Assert.Equal(0, Voices(seven));
        // Tier 2 keeps its chance through the wait, then spends it in silence while the window is open.
        Game.Tap(KeyCode.B);
        Quiet(seven);
        int heard = 0;
        // heard keeps the highest count seen on any frame, so a line that starts and ends inside
        // the loop still fails the test.
        for (int i = 0; i < 25 * 60; i++) { Engine.Frame(); heard = System.Math.Max(heard, Voices(seven)); }
        Game.Tap(KeyCode.B);
        Assert.Equal(0, System.Math.Max(heard, Voices(seven)));
    }

    [Fact]
    public void ItemsShowInTheBodysStatsAndTheDamageItDeals()
    {
        var seven = Game.PlaySeven();
        // Crit is zeroed so a random crit cannot change the damage expected below.
        seven.baseCrit = 0f;
        seven.RecalculateStats();
        float speed = seven.moveSpeed, health = seven.maxHealth;
        int jumps = seven.maxJumpCount;
        var tank = Game.Monster(10f, 0f, 5000f);
        Give(seven, "sprint_boots", "extra_health", "extra_stamina", "improved_cooldown", "extended_magazine");
        // Expected: move speed ×1.15, max health ×1.15, one more jump and a secondary cooldown
        // scale of 0.8.
        Assert.Equal(speed * 1.15f, seven.moveSpeed, 3);
        Assert.Equal(health * 1.15f, seven.maxHealth, 2);
        Assert.Equal(jumps + 1, seven.maxJumpCount);
        Assert.Equal(0.8f, seven.skillLocator.secondary.cooldownScale, 3);
        Input.Hold(KeyCode.Mouse0);
        Engine.Seconds(0.5f);
        Input.Release(KeyCode.Mouse0);
        Engine.Seconds(0.6f);
        // Half a second of fire plus 0.6 s for it to land is expected to deal three shots of 0.8 ×
        // 1.1 of the body's damage.
        Assert.Equal(5000f - 3f * 0.8f * 1.1f * seven.damage, tank.healthComponent.health, 2);
    }

    [Fact]
    public void AutoBuyBuysItsPlannedListInOrderAsSoulsCome()
    {
        // Ending the run returns to the main menu, whose Curiosity Shop button opens the Auto Buy
        // planner; each card clicked is added to the ordered list.
        Run.End();
        Engine.Frames(3);
        Ui.Click("GenericMenuButton (Curiosity Shop)");
        Ui.Click("Card_extended_magazine");
        Ui.Click("Card_hollow_point");
        Assert.Contains("1. Extended Magazine", Ui.Text("AutoBuyList"));
        Game.Tap(KeyCode.Escape);
        try
        {
            // Leaving the menu has written the plan into the plugin's config file as ids joined by
            // commas, in click order.
            Assert.Contains("AutoBuyList = extended_magazine,hollow_point", File.ReadAllText(Path.Combine(Game.ConfigFolder, SevenPlugin.Guid + ".cfg")));
            var seven = Game.PlaySeven();
            // 1000 souls buys extended_magazine at 800, leaving 200; hollow_point waits for more.
            GiveSouls(seven, 1000);
            Engine.Seconds(1f);
            Assert.True(Owns(seven, "extended_magazine"));
            Assert.Equal(200, Souls(seven));
            // Switched off in its settings row, it leaves the next one alone even when affordable.
            SettingsPanelController.Open();
            Engine.Seconds(1f);
            // Moving the carousel one step switches Auto Buy off; the console command below
            // switches it back on.
            Row(AutoBuy.ConVarName).MoveCarousel(1);
            SettingsPanelController.Close();
            GiveSouls(seven, 1400);
            Engine.Seconds(1f);
            Assert.False(Owns(seven, "hollow_point"));
            Game.Console(AutoBuy.ConVarName + " 1");
            Engine.Seconds(1f);
            Assert.True(Owns(seven, "hollow_point"));
            // 200 + 1400 = 1600 is spent entirely on hollow_point once Auto Buy is back on.
            Assert.Equal(0, Souls(seven));
        }
        finally { AutoBuy.Clear(); Game.Console(AutoBuy.ConVarName + " 1"); SettingsPanelController.Close(); }
    }

    [Fact]
    public void WithItemShareAShopItemIsNotDroppedAsAPickup()
    {
        var seven = Game.PlaySeven();
        Give(seven, "extra_health");
        // Sharing a shop item through ItemShare must leave no pickup in the world.
        ItemSharePlugin.Share(seven, DeadlockStore.Find("extra_health").def.itemIndex);
        Engine.Frame();
        Assert.Empty(GenericPickupController.readOnlyInstancesList);
    }

    [Fact]
    public void SwitchingTheBenefactorOffInItsRowSaysGoodbyeOnce()
    {
        var seven = Game.PlaySeven();
        SettingsPanelController.Open();
        Engine.Seconds(1f);
        try
        {
            Quiet(seven);
            // Moving the row switches the ConVar to "0" and plays exactly one farewell line;
            // setting 0 again while already off plays nothing.
            Row(BenefactorVO.ConVarName).MoveCarousel(1);
            Assert.Equal(1, Voices(seven));
            Assert.Equal("0", RoR2.Console.instance.FindConVar(BenefactorVO.ConVarName).GetString());
            Quiet(seven);
            Game.Console(BenefactorVO.ConVarName + " 0");
            Assert.Equal(0, Voices(seven));
        }
        finally { Game.Console(BenefactorVO.ConVarName + " 1"); SettingsPanelController.Close(); }
    }

    [Fact]
    public void HealthBonusesAddUpAndFrenzyWakesBelowHalfHealth()
    {
        var seven = Game.PlaySeven();
        float health = seven.maxHealth, attack = seven.attackSpeed;
        Give(seven, "frenzy", "fortitude");
        // The two items' health bonuses come to 1.3 times base, and attack speed is unchanged at
        // full health.
        Assert.Equal(health * 1.3f, seven.maxHealth, 2);
        Assert.Equal(attack, seven.attackSpeed, 3);
        // At 30% of max health, below half, frenzy's ×1.4 attack speed takes effect within three
        // frames.
        seven.healthComponent.health = seven.maxHealth * 0.3f;
        Engine.Frames(3);
        Assert.Equal(attack * 1.4f, seven.attackSpeed, 3);
    }

    [Fact]
    public void GunAndAbilityBonusesKeepToTheirOwnHitsAndConditions()
    {
        var seven = Game.PlaySeven();
        var near = Game.Monster(5f, 0f, 5000f);
        var far = Game.Monster(25f, 3f, 5000f);
        Give(seven, "opening_rounds", "long_range", "mystic_vulnerability");
        // Worked numbers: a gun hit of 10 on the near target takes 12.5 (×1.25), and on the far
        // one 15.625, a further ×1.25.
        Assert.Equal(12.5f, Hit(seven, near, 10f, DamageSource.Primary), 3);
        Assert.Equal(15.625f, Hit(seven, far, 10f, DamageSource.Primary), 3);
        // The first ability hit marks the target; the next one on it takes 12% more, and guns take nothing from it.
        Assert.Equal(10f, Hit(seven, near, 10f, DamageSource.Secondary), 3);
        Assert.Equal(11.2f, Hit(seven, near, 10f, DamageSource.Special), 3);
        // At 2000 of 5000 health the earlier ×1.25 no longer applies, and the ability mark adds
        // nothing to a gun hit, so 10 stays 10.
        near.healthComponent.health = 2000f;
        Assert.Equal(10f, Hit(seven, near, 10f, DamageSource.Primary), 3);
    }

    [Fact]
    public void OnHitItemsWeakenTheTargetAndRicochetToTwoOthers()
    {
        var seven = Game.PlaySeven();
        var target = Game.Monster(8f, 0f, 5000f);
        var others = new[] { Game.Monster(8f, 3f, 5000f), Game.Monster(8f, -3f, 5000f), Game.Monster(11f, 0f, 5000f) };
        Give(seven, "weakening_headshot", "inhibitor", "ricochet");
        // Four gun hits, the first a crit, must leave Cripple and three stacks of BeetleJuice on
        // the target.
        for (int i = 0; i < 4; i++) Hit(seven, target, 10f, DamageSource.Primary, crit: i == 0);
        Assert.True(target.HasBuff(RoR2Content.Buffs.Cripple));
        Assert.Equal(3, target.GetBuffCount(RoR2Content.Buffs.BeetleJuice));
        Engine.Seconds(0.5f);
        // Within half a second the ricochet has damaged exactly two of the three nearby monsters.
        Assert.Equal(2, others.Count(o => o.healthComponent.health < 5000f));
    }

    [Fact]
    public void LifestealHealsMoreWithTheBoosterAndDebuffsOnTheHolderRunShort()
    {
        var seven = Game.PlaySeven();
        var tank = Game.Monster(8f, 0f, 5000f);
        Give(seven, "bullet_lifesteal", "healing_booster", "debuff_reducer");
        seven.healthComponent.health = 20f;
        float dealt = Hit(seven, tank, 50f, DamageSource.Primary);
        // Expected healing is 15% of the damage dealt, times 1.2 from the booster, added to the 20
        // health the body was set to.
        Assert.Equal(20f + dealt * 0.15f * 1.2f, seven.healthComponent.health, 2);
        seven.AddTimedBuff(RoR2Content.Buffs.Cripple, 4f);
        Engine.Seconds(3.1f);
        // A 4 s Cripple is gone by 3.1 s, so the holder's debuffs run shorter.
        Assert.False(seven.HasBuff(RoR2Content.Buffs.Cripple));
    }

    [Fact]
    public void AbilityBlastsReachFartherWithMysticExpansionAndEchoWithReverb()
    {
        var seven = Game.PlaySeven();
        var tank = Game.Monster(11.5f, 0f, 5000f);
        // The blast's radius is 10 and the monster stands 11.5 m away, so it is hit only with
        // mystic_expansion held and only by an ability source.
        BlastAttack Blast(DamageSource source) => new BlastAttack { attacker = seven.gameObject, teamIndex = TeamIndex.Player, position = seven.corePosition, radius = 10f,
            baseDamage = 10f, falloffModel = BlastAttack.FalloffModel.None, damageType = new DamageTypeCombo { damageSource = source } };
        Assert.Equal(0, Blast(DamageSource.Secondary).Fire().hitCount);
        Give(seven, "mystic_expansion", "mystic_reverb");
        Assert.Equal(0, Blast(DamageSource.Primary).Fire().hitCount);
        var blast = Blast(DamageSource.Secondary);
        Assert.Equal(1, blast.Fire().hitCount);
        // The radius field still reads 10 after the hit, so the longer reach is not written into
        // the attack object.
        Assert.Equal(10f, blast.radius);
        // The ability hit echoes 3 s later for half of it.
        float health = tank.healthComponent.health;
        Hit(seven, tank, 2f * seven.damage, DamageSource.Utility);
        Engine.Seconds(2.5f);
        // A hit of 2× damage: at 2.5 s only the hit has landed, and by 3.5 s the echo of 1× has
        // followed.
        Assert.Equal(health - 2f * seven.damage, tank.healthComponent.health, 2);
        Engine.Seconds(1f);
        Assert.Equal(health - 3f * seven.damage, tank.healthComponent.health, 2);
    }
}
