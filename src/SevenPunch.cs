/*
 * Implements the Electric Punch that can replace equipment use. SevenPunch holds the sound pools,
 * tuning constants and the shared hit routine. On the authority, SevenPunchInput watches the
 * Equipment key and runs the melee slot when the punch variant is selected and its own cooldown
 * has passed. SevenEquipmentTakeover patches EquipmentSlot.MyFixedUpdate to hide the key press
 * from the equipment slot during its update and restore it afterwards. SevenPunchStart picks a
 * light or heavy punch by how long the key is held.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.Commando;
using EntityStates.Engi.Mine;
using EntityStates.Huntress;
using HarmonyLib;
using HG;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace GalbeZa;

internal static class SevenPunch
{
    internal const string SlotName = "MELEE";
    internal static RoR2.Skills.SkillDef PunchDef, EquipmentDef;
    /// <summary>
    /// Builds numbered names from 1, for example Names("shock", 3) gives shock_01, shock_02 and
    /// shock_03.
    /// </summary>
    static string[] Names(string group, int count) => Enumerable.Range(1, count).Select(i => group + "_" + i.ToString("00")).ToArray();
    internal static readonly string[] SwingLight = Names("swing_light", 5);
    internal static readonly string[] FoleyShort = Names("foley_short", 7);
    internal static readonly string[] SwingCharged = Names("swing_charged", 5);
    internal static readonly string[] FoleyHeavy = Names("foley_heavy", 8);
    internal static readonly string[] Dash = Names("dash", 5);
    internal static readonly string[] ImpactLight = Names("impact_light", 6);
    internal static readonly string[] ImpactHeavy = Names("impact_heavy", 4);
    internal static readonly string[] EffortSmall = Names("effort_small", 6);
    internal static readonly string[] EffortBig = Names("effort_big", 8);
    internal static readonly string[] Shock = Names("shock", 8);
    internal static readonly string[] Hold = Names("charge_hold", 1);
    /// <summary>
    /// Builds a new combined array on each access.
    /// </summary>
    internal static string[] AllSounds => SwingLight.Concat(FoleyShort).Concat(SwingCharged).Concat(FoleyHeavy)
        .Concat(Dash).Concat(ImpactLight).Concat(ImpactHeavy).Concat(EffortSmall).Concat(EffortBig).Concat(Shock).Concat(Hold).ToArray();
    internal const float HoldThreshold = 0.22f, LightCooldown = 2f, HeavyCooldown = 4f;
    internal const float LightDamage = 3.5f, LightDuration = .5f, LightHitFraction = .35f, LightRadius = 2.6f, LightReach = 1.8f, LightForce = 400f;
    internal const float HeavyDamage = 8f, HeavyWindup = .32f, HeavyDashMax = .30f, HeavyDashSpeed = 32f, HeavyRadius = 3.4f, HeavyReach = 2f, HeavyContactRadius = 2.3f, HeavyRecovery = .45f, HeavyForce = 1800f;
    internal static string Key(string name) => "punch/" + name;
    /// <summary>
    /// Turns decibels into a linear gain: 0 dB gives 1, and +6 dB gives about 2.
    /// </summary>
    static float Db(float db) => Mathf.Pow(10f, db / 20f);
    /// <summary>
    /// Plays a random entry of the pool at the global sound volume times the gain. Returns null
    /// when there is no object to play on. The integer Random.Range excludes its maximum, so every
    /// index can be picked.
    /// </summary>
    internal static SevenAudioPlayback Sound(string[] pool, GameObject at, float db)
        => at ? SevenAssets.Play(Key(pool[UnityEngine.Random.Range(0, pool.Length)]), at, false, SevenPlugin.SoundVolume * Db(db)) : null;
    /// <summary>
    /// Effort sounds follow the voice volume at 35% and are skipped entirely when that volume is 0.
    /// </summary>
    internal static void Effort(string[] pool, GameObject at)
    {
        float volume = VoiceActingSettings.EffectiveVolume * .35f;
        if (at && volume > 0f) SevenAssets.Play(Key(pool[UnityEngine.Random.Range(0, pool.Length)]), at, false, volume);
    }
    internal static bool Selected(CharacterBody body) => body && body.TryGetComponent(out SevenPunchInput input) && input.PunchSelected;
    /// <summary>
    /// Uses the input bank's aim when present, else the body's forward, else world forward. The
    /// vertical part is clamped before normalizing; aim (0.6, 0.8, 0) becomes (0.6, 0.45, 0), then
    /// (0.8, 0.6, 0).
    /// </summary>
    internal static Vector3 Forward(CharacterBody body)
    {
        var aim = body && body.inputBank ? body.inputBank.aimDirection : body ? body.transform.forward : Vector3.forward;
        aim.y = Mathf.Clamp(aim.y, -.35f, .45f);
        return aim.normalized;
    }
    internal static HurtBox FirstTarget(CharacterBody body, Vector3 center, float radius)
        => body ? Electricity.Targets(body, center, radius).FirstOrDefault() : null;
    /// <summary>
    /// Sounds and the shock visual play on every caller; damage is dealt only on the authority. A
    /// heavy punch that finds no target still spawns a shock toward a point 1.2m ahead.
    /// </summary>
    internal static void Hit(CharacterBody body, bool authority, Vector3 center, float radius, float damageCoefficient, float force, bool heavy)
    {
        if (!body) return;
        var first = FirstTarget(body, center, radius);
        if (first)
        {
            Sound(heavy ? ImpactHeavy : ImpactLight, first.healthComponent ? first.healthComponent.gameObject : body.gameObject, heavy ? 1f : 0f);
            if (heavy)
            {
                Sound(Shock, first.healthComponent ? first.healthComponent.gameObject : body.gameObject, 0f);
                SevenPunchShock.Spawn(center, first.transform.position);
            }
        }
        else if (heavy) SevenPunchShock.Spawn(center, center + Forward(body) * 1.2f);
        // Only the authority fires the BlastAttack, so damage is applied once per punch.
        if (!authority) return;
        DamageTypeCombo type = heavy
            ? new DamageTypeCombo { damageType = DamageType.Shock5s, damageTypeExtended = DamageTypeExtended.Electrical, damageSource = DamageSource.Hazard }
            : new DamageTypeCombo { damageType = DamageType.Generic, damageSource = DamageSource.Hazard };
        // A heavy punch deals body damage times 8 with no falloff, a base force of 1800, and a
        // bonus push of 450 along Forward. Crit is rolled once for the whole blast.
        var attack = new BlastAttack
        {
            attacker = body.gameObject, inflictor = body.gameObject, teamIndex = body.teamComponent.teamIndex,
            position = center, radius = radius, baseDamage = body.damage * damageCoefficient, baseForce = force,
            bonusForce = Forward(body) * (force * .25f), crit = Util.CheckRoll(body.crit, body.master), procCoefficient = 1f,
            falloffModel = BlastAttack.FalloffModel.None, damageType = type, attackerFiltering = AttackerFiltering.NeverHitSelf,
            damageColorIndex = heavy ? DamageColorIndex.WeakPoint : DamageColorIndex.Default
        };
        var fx = LegacyResourcesAPI.Load<GameObject>(heavy ? "Prefabs/Effects/ImpactEffects/LightningStrikeImpact" : "Prefabs/Effects/ImpactEffects/HitsparkCommando");
        // The impact effect is set only when the prefab loads and is found in the effect catalog.
        if (fx) { var index = EffectCatalog.FindEffectIndexFromPrefab(fx); if (index != EffectIndex.Invalid) attack.impactEffect = index; }
        attack.Fire();
    }
}
public sealed class SevenPunchInput : MonoBehaviour
{
    /// <summary>
    /// The cooldown is a fixed-time deadline kept here rather than in the skill's own recharge.
    /// Remaining never drops below 0.
    /// </summary>
    CharacterBody body; GenericSkill slot; internal bool alternate; float readyAt; internal float Remaining => Mathf.Max(0f, readyAt - Time.fixedTime);
    float total;
    internal float Total => total;
    /// <summary>
    /// Stores the full length in Total alongside the deadline, which Remaining counts down toward.
    /// </summary>
    internal void StartCooldown(float seconds)
    {
        total = seconds;
        readyAt = Time.fixedTime + seconds;
    }
    internal bool PunchSelected => slot && SevenPunch.PunchDef && slot.skillDef == SevenPunch.PunchDef;
    /// <summary>
    /// Finds the melee slot by SevenPunch.SlotName.
    /// </summary>
    void Awake() { body = GetComponent<CharacterBody>(); slot = GetComponents<GenericSkill>().FirstOrDefault(s => s.skillName == SevenPunch.SlotName); }
    void FixedUpdate()
    {
        // Runs only on the authority, and only while the punch variant is in the melee slot.
        if (!body || !body.hasEffectiveAuthority || !PunchSelected || !body.inputBank) return;
        // Fire exactly once on the down-edge.
        if (body.inputBank.activateEquipment.justPressed && Remaining <= 0f)
        {
            // Fires only on the frame the key goes down, and only after the punch cooldown has
            // passed.
            slot.ExecuteIfReady();
        }
    }
}
internal static class SevenEquipmentTakeover
{
    /// <summary>
    /// The HUD patch is installed first, so it still goes in when MyFixedUpdate can't be found.
    /// </summary>
    internal static void Install(string id)
    {
        var harmony = new Harmony(id);
        SevenPunchHud.Install(harmony);
        var target = AccessTools.Method(typeof(EquipmentSlot), "MyFixedUpdate");
        if (target == null) { SevenAssets.Log.LogWarning("Electric Punch: EquipmentSlot.MyFixedUpdate not found; the Equipment key will also use equipment."); return; }
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(SevenEquipmentTakeover), nameof(Prefix)), postfix: new HarmonyMethod(typeof(SevenEquipmentTakeover), nameof(Postfix)));
    }
    /// <summary>
    /// While the punch is selected, the real button state is saved and cleared, so the equipment
    /// slot's update sees no press.
    /// </summary>
    static void Prefix(EquipmentSlot __instance, out Saved __state)
    {
        __state = default;
        var body = __instance ? __instance.characterBody : null;
        if (!SevenPunch.Selected(body) || !body.inputBank) return;
        __state = new Saved { active = true, state = body.inputBank.activateEquipment };
        body.inputBank.activateEquipment = default;
    }
    /// <summary>
    /// Puts the saved state back, leaving the input bank as it was before the equipment update. A
    /// default Saved has active false, so nothing is restored when the prefix changed nothing.
    /// </summary>
    static void Postfix(EquipmentSlot __instance, Saved __state)
    {
        if (!__state.active) { return; }
        var body = __instance ? __instance.characterBody : null;
        if (body && body.inputBank)
            body.inputBank.activateEquipment = __state.state;
    }
    internal struct Saved { internal bool active; internal InputBankTest.ButtonState state; }
}
public sealed class SevenPunchStart : BaseSkillState
{
    public override void OnEnter() { base.OnEnter(); if (characterBody) characterBody.SetAimTimer(1f); }
    /// <summary>
    /// On the authority, releasing the key before 0.22s gives a light punch, and holding it that
    /// long gives a heavy one.
    /// </summary>
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority) { return; }
        if (!(inputBank && inputBank.activateEquipment.down)) { outer.SetNextState(new SevenPunchLight()); return; }
        if (fixedAge >= SevenPunch.HoldThreshold) outer.SetNextState(new SevenPunchHeavy());
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
