/*
 * Builds a playable survivor from the Commando body and registers it as a content pack.
 * LoadStaticContentAsync waits for the gun materials, then clones the Commando prefab, replaces
 * its stats and every skill slot, and adds an extra melee slot whose two variants decide whether
 * the Equipment key uses equipment or punches. It can also attach a custom appearance and
 * selection display, and it registers the language tokens. AddSkill and MakeSkill add every
 * SkillDef and family they create to the shared pack field as they go. GenerateContentPackAsync
 * copies that pack out, so it depends on the static load having finished.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Huntress;
using HG;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace GalbeZa;

internal sealed class SevenContent : IContentPackProvider
{
    /// <summary>
    /// Filled by LoadStaticContentAsync and the two skill helpers, then copied to the game in
    /// GenerateContentPackAsync.
    /// </summary>
    readonly ContentPack pack = new();
    public string identifier => "com.brilavik.seven";

    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    {
        // The gun materials are yielded first, before any prefab or skill is built.
        yield return SevenGunMaterials.Load();
        pack.buffDefs.Add(SevenSurgeBuffs.Create());
        pack.itemDefs.Add(DeadlockStore.CreateItems().ToArray());
        // Writes the pack's identifier property through reflection, including non-public members,
        // so the pack carries the same identifier as this provider.
        typeof(ContentPack).GetProperty("identifier", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(pack, identifier);
        GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
        // Everything below edits a clone of this template, so a missing Commando body stops the
        // load instead of registering a partial survivor.
        if (!prefab) throw new InvalidOperationException("Seven: CommandoBody could not be loaded.");

        // The last argument asks R2API to register the clone for networking, so the body can be
        // spawned in multiplayer.
        GameObject body = PrefabAPI.InstantiateClone(prefab, "BrilavikSevenBody", true);
        var bodyData = body.GetComponent<CharacterBody>();
        bodyData.baseNameToken = "BRILAVIK_SEVEN_NAME";
        bodyData.subtitleNameToken = "BRILAVIK_SEVEN_SUBTITLE";
        bodyData.bodyColor = new Color(0.3f, 0.9f, 1f);
        bodyData.baseMaxHealth = 110f;
        bodyData.levelMaxHealth = 33f;
        bodyData.baseRegen = 1f;
        bodyData.levelRegen = 0.2f;
        bodyData.baseArmor = 0f;
        bodyData.baseJumpCount = 2;
        // If the portrait texture can't be loaded, the icon inherited from the Commando clone is
        // kept.
        bodyData.portraitIcon = SevenAssets.Texture("portrait.png") ?? bodyData.portraitIcon;
        body.AddComponent<SevenRuntime>();
        // A skill that can never be ready, because its maximum stock of 0 is below the 1 stock it
        // requires. It is registered in the pack so it exists in the skill catalog.
        SevenChannelLock.Def = ScriptableObject.CreateInstance<SkillDef>();
        SevenChannelLock.Def.name = "SevenChannelLock";
        SevenChannelLock.Def.skillName = "SevenChannelLock";
        SevenChannelLock.Def.activationState = new SerializableEntityStateType(typeof(Idle));
        SevenChannelLock.Def.activationStateMachineName = "Weapon";
        SevenChannelLock.Def.baseMaxStock = 0;
        SevenChannelLock.Def.requiredStock = 1;
        pack.skillDefs.Add(new[] { SevenChannelLock.Def });

        var locator = body.GetComponent<SkillLocator>();
        // Every slot inherited from Commando is removed at once. Destroy would defer removal, so
        // the old slots would still sit beside the new ones added just below.
        foreach (var oldSlot in body.GetComponents<GenericSkill>())
            UnityEngine.Object.DestroyImmediate(oldSlot);
        locator.passiveSkill.enabled = true;
        locator.passiveSkill.skillNameToken = "BRILAVIK_SEVEN_PASSIVE_NAME";
        locator.passiveSkill.skillDescriptionToken = "BRILAVIK_SEVEN_PASSIVE_DESCRIPTION";
        locator.passiveSkill.icon = SevenAssets.Icon("chain.png");
        // The primary passes press=false, so holding the key keeps firing. The other slots keep
        // the default that needs a fresh key press.
        locator.primary = AddSkill(body, "Burst Fire", "Fire three rounds for <style=cIsDamage>3x80% damage</style>. While Power Surge is active, rounds deal electrical damage and each chains lightning to up to 3 other enemies for <style=cIsDamage>50% damage</style> each.", typeof(BurstFire), "Weapon", 0f, 1, "PRIMARY", false);
        locator.secondary = AddSkill(body, "Lightning Ball", "Launch a fast lightning sphere that brakes to a crawl once an enemy is inside its zone, shocking them for <style=cIsDamage>100% damage</style> every 0.25s for 4s. Stops on terrain.", typeof(LightningBall), "Weapon", 8f, 2, "SECONDARY");
        locator.utility = AddSkill(body, "Volt Dash", "Dash in your movement direction. Briefly avoid damage at the start of the dash. <style=cIsUtility>Three charges.</style>", typeof(VoltDash), "Body", 5f, 3, "UTILITY");
        // MakeSkill gives only the SPECIAL token beginSkillCooldownOnSkillEnd, so the 35s cooldown
        // starts when the channel ends, not when it starts.
        locator.special = AddSkill(body, "Storm Cloud", "Channel for 6s, shocking visible enemies within 25m for <style=cIsDamage>150% damage</style> every 0.5s. <style=cIsUtility>Immune to damage while channeling.</style> Move at <style=cIsUtility>15% speed</style>. Activating airborne suspends falling until the channel ends. Other skills are disabled. Release and press Special again to cancel, or press Sprint after 0.5s.", typeof(StormCloud), "Body", 35f, 1, "SPECIAL");
        // Built with MakeSkill rather than AddSkill, because these get no slot of their own; they
        // become alternate variants of the utility family.
        var utilityCharge = MakeSkill("Static Charge", "Mark an aimed enemy. After 2s, explode for <style=cIsDamage>400% damage</style> in a 10m radius and stun for 1s. Misses refund the charge.", typeof(StaticCharge), "Weapon", 12f, 1, "CHARGE", true);
        var utilitySlide = MakeSkill("Slide", "Drop into a slide with a <style=cIsUtility>burst of speed</style> that slows over time. <style=cIsDamage>You can keep shooting</style> while sliding. Hold to slide longer; jump to keep your momentum. <style=cIsUtility>Two charges.</style>", typeof(SevenSlide), "Body", 4f, 2, "SLIDE", true);
        // Unlike the other skills, Slide keeps sprinting, is not a combat skill and is not
        // canceled by sprinting, so it can be used while running.
        utilitySlide.cancelSprintingOnActivation = false;
        utilitySlide.isCombatSkill = false;
        utilitySlide.canceledFromSprinting = false;
        // Rebuilds the utility family with Volt Dash kept at index 0 and Static Charge and Slide
        // added after it.
        locator.utility.skillFamily.variants = new[] { Variant(locator.utility.skillFamily.variants[0].skillDef), Variant(utilityCharge), Variant(utilitySlide) };
        // The Equipment variant only enters Idle, with no cooldown. While it is selected, the
        // Equipment key keeps its normal meaning.
        var equipment = MakeSkill("Equipment", "The Equipment key uses your equipment as normal.", typeof(EntityStates.Idle), "Body", 0f, 1, "EQUIPMENTKEY", true);
        equipment.icon = SevenAssets.Icon("equipment_key.png") ?? equipment.icon;
        var punch = MakeSkill("Electric Punch", "<style=cIsUtility>Replaces your Equipment.</style> Tap to punch for <style=cIsDamage>350% damage</style>. Hold to wind up a heavy punch that <style=cIsUtility>lunges you forward</style> and hits for <style=cIsDamage>800% damage</style>, <style=cIsUtility>shocking</style> enemies. Cooldown <style=cIsUtility>2s</style> after a punch, <style=cIsUtility>4s</style> after a heavy punch; items don't change the cooldown or add charges.", typeof(SevenPunchStart), "Weapon", 0f, 1, "PUNCH", false);
        punch.icon = SevenAssets.Icon("punch.png") ?? punch.icon;
        // Raising the punch to PrioritySkill overrides the Skill priority MakeSkill sets for every
        // token except SECONDARY.
        punch.interruptPriority = InterruptPriority.PrioritySkill;
        punch.cancelSprintingOnActivation = true;
        // Stored statically so SevenPunchInput can test whether the melee slot currently holds the
        // punch variant.
        SevenPunch.EquipmentDef = equipment;
        SevenPunch.PunchDef = punch;
        // Single-slot skill-state family. It is deliberately unregistered with input
        // bindings; the Equipment key is routed in its update handler.
        var meleeFamily = ScriptableObject.CreateInstance<SkillFamily>();
        meleeFamily.name = "SevenMeleeFamily";
        meleeFamily.variants = new[] { Variant(equipment), Variant(punch) };
        pack.skillFamilies.Add(new[] { meleeFamily });
        // SevenPunchInput finds this slot by its skillName, SevenPunch.SlotName, so that name must
        // stay in step on both sides.
        var meleeSlot = body.AddComponent<GenericSkill>();
        meleeSlot.skillName = SevenPunch.SlotName;
        // The family is written straight into the slot's _skillFamily field by reflection, the
        // same way AddSkill wires its slots.
        typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SetValue(meleeSlot, meleeFamily);
        body.AddComponent<SevenPunchInput>();
        body.AddComponent<SevenFaceAim>();
        meleeSlot.loadoutTitleToken = "BRILAVIK_SEVEN_LOADOUT_MELEE";
        LanguageAPI.Add("BRILAVIK_SEVEN_LOADOUT_MELEE", "Melee");

        var survivorTemplate = LegacyResourcesAPI.Load<SurvivorDef>("SurvivorDefs/Commando");
        var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
        survivor.name = "BrilavikSevenSurvivor";
        survivor.bodyPrefab = body;
        // When the Commando survivor definition is missing, the survivor has no display prefab.
        survivor.displayPrefab = survivorTemplate ? survivorTemplate.displayPrefab : null;
        survivor.cachedName = "Seven";
        survivor.descriptionToken = "BRILAVIK_SEVEN_DESCRIPTION";
        survivor.outroFlavorToken = "BRILAVIK_SEVEN_OUTRO";
        survivor.mainEndingEscapeFailureFlavorToken = "BRILAVIK_SEVEN_FAILURE";
        survivor.desiredSortPosition = 101f;
        survivor.primaryColor = bodyData.bodyColor;
        // The custom appearance is optional. Any exception inside it is logged, and the survivor
        // keeps the Commando model and display.
        if (SevenPlugin.UseGalbeZael)
        {
            try
            {
                GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
                SevenAppearance.Attach(model, bodyData);
                SevenSkins.AddSkinDefs(model, SevenAppearance.Skin(model));
                if (survivorTemplate && survivorTemplate.displayPrefab)
                {
                    // The display clone is not registered for networking; it is used only on the
                    // selection screen.
                    GameObject display = PrefabAPI.InstantiateClone(survivorTemplate.displayPrefab, "BrilavikSevenDisplay", false);
                    // Skin controllers, animators (with their controllers cleared), legacy
                    // animations, the preview controller and Ak sound components are turned off.
                    // The template's own animation, skins and sounds then can't run on top of the
                    // attached model.
                    foreach (var s in display.GetComponentsInChildren<ModelSkinController>(true)) s.enabled = false;
                    foreach (var a in display.GetComponentsInChildren<Animator>(true)) { a.enabled = false; a.runtimeAnimatorController = null; }
                    foreach (var a in display.GetComponentsInChildren<Animation>(true)) { a.Stop(); a.enabled = false; }
                    foreach (var c in display.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        string n = c.GetType().Name;
                        if (n == "CharacterSelectSurvivorPreviewDisplayController" || n == "AkEvent" || n == "AkAmbient") c.enabled = false;
                    }
                    var cm = display.GetComponentInChildren<CharacterModel>(true);
                    // Attaches to the object holding the CharacterModel when one exists, else to
                    // the display root, and passes no body data.
                    GameObject m = SevenAppearance.Attach(cm ? cm.gameObject : display, null);
                    // The display is swapped in only after Attach returns, so an exception during
                    // Attach leaves the template's display in place.
                    survivor.displayPrefab = display;
                    m.GetComponent<GalbeZaelAnimator>().selectionDisplay = true;
                    m.AddComponent<SevenSelectionLightning>();
                    display.AddComponent<SevenSelectionVoice>();
                }
            }
            catch (Exception e) { SevenAssets.Log.LogError("Seven appearance import failed: " + e); }
        }

        pack.bodyPrefabs.Add(new[] { body });
        var masterTemplate = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster");
        // An AI master is registered only when the Commando master template loads. Otherwise the
        // pack gets no master prefab.
        if (masterTemplate)
        {
            GameObject master = PrefabAPI.InstantiateClone(masterTemplate, "BrilavikSevenMonsterMaster", true);
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            pack.masterPrefabs.Add(new[] { master });
        }
        pack.survivorDefs.Add(new[] { survivor });
        // Each custom entity state the skills can enter is listed here so the content system knows
        // the type.
        pack.entityStateTypes.Add(new[]
        {
            typeof(BurstFire), typeof(LightningBall), typeof(StaticCharge), typeof(StormCloud),
            typeof(VoltDash), typeof(SevenSlide), typeof(SevenPunchStart), typeof(SevenPunchLight), typeof(SevenPunchHeavy),
            typeof(SevenPunchHeavyHit)
        });

        LanguageAPI.Add("BRILAVIK_SEVEN_PASSIVE_NAME", "Power Surge");
        LanguageAPI.Add("BRILAVIK_SEVEN_PASSIVE_DESCRIPTION", "Deal electrical damage with abilities or lightning items to fill the Power Surge meter. A full meter automatically empowers Seven for <style=cIsUtility>30 seconds</style>: <style=cIsDamage>+5% damage</style>, <style=cIsDamage>+40% critical strike chance</style>, and every bullet deals electrical damage and chains lightning. Charging pauses while active.\n\nSeven can <style=cIsUtility>double jump</style>.");
        LanguageAPI.Add("BRILAVIK_SEVEN_NAME", "Seven");
        LanguageAPI.Add("BRILAVIK_SEVEN_SUBTITLE", "The Living Storm");
        LanguageAPI.Add("BRILAVIK_SEVEN_DESCRIPTION", "Seven electrocutes crowds with lingering lightning and delayed detonations.\n\nElectrical damage from abilities and lightning items fills Power Surge, empowering Seven for 30 seconds: 5% more damage, 40% more critical strike chance, and every bullet becomes electrical and chains lightning. Seven can double jump, Volt Dash keeps you mobile, with Static Charge and Slide available as alternate utilities. Storm Cloud protects you from damage while channeling, allows slow movement and hovers when activated airborne. Press Special again to end it early.");
        LanguageAPI.Add("BRILAVIK_SEVEN_SKIN", "Seven");
        LanguageAPI.Add("BRILAVIK_SEVEN_OUTRO", "...and so he left, thunder following in his wake.");
        LanguageAPI.Add("BRILAVIK_SEVEN_FAILURE", "...and so he vanished, a storm without a sky.");
        args.ReportProgress(1f);
    }

    /// <summary>
    /// Wraps a SkillDef as a family variant with a non-folder viewable node named by its name
    /// token.
    /// </summary>
    static SkillFamily.Variant Variant(SkillDef skill)
    {
        return new SkillFamily.Variant
        {
            skillDef = skill,
            viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false)
        };
    }

    /// <summary>
    /// Builds the SkillDef, gives it a one-variant family, adds a new GenericSkill named by the
    /// token that points at that family, and returns the slot for the SkillLocator.
    /// </summary>
    GenericSkill AddSkill(GameObject body, string name, string description, Type state, string machine, float cooldown, int stock, string token, bool press = true)
    {
        var skill = MakeSkill(name, description, state, machine, cooldown, stock, token, press);
        // The controller reads activationState from the active variant. Every slot must
        // therefore have a concrete family; an empty one has no SkillDef to activate.
        var family = ScriptableObject.CreateInstance<SkillFamily>();
        family.name = "Seven" + token + "Family";
        family.variants = new[] { Variant(skill) };
        pack.skillFamilies.Add(new[] { family });
        var slot = body.AddComponent<GenericSkill>();
        slot.skillName = token;
        typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SetValue(slot, family);
        return slot;
    }

    /// <summary>
    /// Derives names from the token. For "CHARGE", both the asset name and the skillName are
    /// "SevenCHARGE", and the tokens are "BRILAVIK_SEVEN_CHARGE_NAME" and
    /// "BRILAVIK_SEVEN_CHARGE_DESCRIPTION".
    /// </summary>
    SkillDef MakeSkill(string name, string description, Type state, string machine, float cooldown, int stock, string token, bool press)
    {
        var skill = ScriptableObject.CreateInstance<SkillDef>();
        skill.name = "Seven" + token;
        skill.skillName = "Seven" + token;
        skill.skillNameToken = "BRILAVIK_SEVEN_" + token + "_NAME";
        skill.skillDescriptionToken = "BRILAVIK_SEVEN_" + token + "_DESCRIPTION";
        LanguageAPI.Add(skill.skillNameToken, name);
        LanguageAPI.Add(skill.skillDescriptionToken, description);
        // Each call reloads the Commando body to borrow a starting icon.
        var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody").GetComponent<SkillLocator>();
        // PRIMARY, SECONDARY and SPECIAL borrow from the matching Commando slot. Every other
        // token, such as UTILITY, CHARGE, SLIDE, EQUIPMENTKEY or PUNCH, borrows the utility icon.
        var source = token == "PRIMARY" ? commando.primary : token == "SECONDARY" ? commando.secondary : token == "SPECIAL" ? commando.special : commando.utility;
        skill.icon = source.skillFamily.variants[0].skillDef.icon;
        // Tokens with a mapped file replace the borrowed icon when the file loads. UTILITY has no
        // mapping, so Volt Dash keeps Commando's utility icon.
        string icon = token == "SECONDARY" ? "ball.png" : token == "SPECIAL" ? "storm.png"
            : token == "CHARGE" ? "static.png" : token == "SURGE" ? "chain.png"
            : token == "PRIMARY" ? "gun.png" : token == "SLIDE" ? "slide.png" : null;
        if (icon != null) skill.icon = SevenAssets.Icon(icon) ?? skill.icon;
        skill.activationState = new SerializableEntityStateType(state);
        skill.activationStateMachineName = machine;
        skill.interruptPriority = token == "SECONDARY" ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
        skill.baseRechargeInterval = cooldown;
        // Each use takes one stock and each recharge returns one, up to the given maximum; with 3,
        // Volt Dash can be used three times in a row.
        skill.baseMaxStock = stock; skill.rechargeStock = skill.requiredStock = skill.stockToConsume = 1;
        skill.fullRestockOnAssign = true;
        skill.mustKeyPress = press;
        skill.isCombatSkill = true;
        skill.cancelSprintingOnActivation = true;
        skill.beginSkillCooldownOnSkillEnd = token == "SPECIAL";
        pack.skillDefs.Add(new[] { skill });
        return skill;
    }

    /// <summary>
    /// Hands the accumulated content to the game; it is empty unless LoadStaticContentAsync has
    /// already run.
    /// </summary>
    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
}
