/*
 * Runs a set of item effects for characters in a Risk of Rain 2 mod. Install must run first: it
 * builds reflective stat setters, patches HealthComponent.Heal and CharacterBody.AddTimedBuff with
 * prefixes, and subscribes to server damage events. Stats applies stat bonuses and attaches a
 * DeadlockItemRuntime to each body holding any listed item, and DamageScale returns an outgoing
 * damage multiplier. OnServerDamage runs on-hit effects and writes cooldowns and marks that
 * DamageScale and the runtime later read. A static dictionary of victim marks is shared between
 * DamageScale and OnServerDamage and pruned lazily by MarkOf.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    internal static class DeadlockItemsMore
    {
        /// <summary>
        /// Per-victim debuff state. Times are Time.fixedTime seconds; exposure is a stack count
        /// that OnServerDamage caps at 12, and nextExposure throttles how often a stack can be
        /// gained.
        /// </summary>
        internal sealed class Mark
        {
            internal float vulnerableUntil;
            internal float exposureUntil;
            internal float nextExposure;
            internal int exposure;
        }
        /// <summary>
        /// Keyed by victim; entries are removed by MarkOf once the victim is destroyed or both
        /// timers have passed.
        /// </summary>
        private static readonly Dictionary<HealthComponent, Mark> marks = new Dictionary<HealthComponent, Mark>();
        /// <summary>
        /// Each setter is null when the property setter can't be found, and callers use ?. so that
        /// stat is then left unchanged.
        /// </summary>
        private static Action<CharacterBody, float> setArmor, setAttackSpeed, setMoveSpeed, setMaxHealth;
        private static Action<CharacterBody, int> setJumps;
        private static float nextClean;
        internal static bool Has(Inventory inventory, string id) => DeadlockStore.Owns(inventory, DeadlockStore.Find(id));
        /// <summary>
        /// Each patch is applied only if the target overload exists, so a missing method disables
        /// just that effect.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            setArmor = Setter<float>("armor"); setAttackSpeed = Setter<float>("attackSpeed");
            setMoveSpeed = Setter<float>("moveSpeed"); setMaxHealth = Setter<float>("maxHealth");
            setJumps = Setter<int>("maxJumpCount"); MysticExpansion.Install(harmony);
            var heal = AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.Heal), new[] { typeof(float), typeof(ProcChainMask), typeof(bool) });
            if (heal != null) harmony.Patch(heal, prefix: new HarmonyMethod(typeof(DeadlockItemsMore), nameof(HealPrefix)));
            var buff = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.AddTimedBuff), new[] { typeof(BuffDef), typeof(float) });
            if (buff != null) harmony.Patch(buff, prefix: new HarmonyMethod(typeof(DeadlockItemsMore), nameof(BuffPrefix)));
            GlobalEventManager.onServerDamageDealt += OnServerDamage;
        }
        internal static void Stats(CharacterBody body, Inventory inv)
        {
            bool any = false;
            // Returns before touching the body when it holds none of the items, so no runtime
            // component is added to ordinary bodies; items whose def is null are skipped.
            foreach (DeadlockItem item in DeadlockStore.Items) if (item.def && inv.GetItemCount(item.def.itemIndex) > 0) { any = true; break; }
            if (!any) return;
            DeadlockItemRuntime runtime = body.GetComponent<DeadlockItemRuntime>(); if (!runtime) runtime = body.gameObject.AddComponent<DeadlockItemRuntime>();
            // With no health component the fraction is taken as full, so the low-health bonuses
            // stay off.
            float hp = body.healthComponent ? body.healthComponent.combinedHealthFraction : 1f;
            // Health, attack and move are multipliers built by addition, armor and jumps are flat.
            // For example frenzy plus fortitude gives health 1.3, so max health is multiplied by
            // 1.3, not 1.1 × 1.2.
            float health = 1, armor = 0, attack = 1, move = 1; int jumps = 0;
            if (Has(inv, "frenzy")) { health += .1f; if (hp < .5f) { attack += .4f; move += .3f; } }
            if (Has(inv, "debuff_reducer")) health += .1f;
            if (Has(inv, "fortitude")) health += .2f;
            if (Has(inv, "leech")) health += .15f;
            if (Has(inv, "inhibitor")) health += .15f;
            if (Has(inv, "battle_vest")) { armor += 10; if (hp > .65f) attack += .07f; }
            if (Has(inv, "weapon_shielding")) armor += 10;
            if (Has(inv, "bullet_resilience")) { armor += 15; if (hp < .5f) armor += 15; }
            if (Has(inv, "extra_stamina")) jumps++;
            if (Has(inv, "stamina_mastery")) jumps++;
            // Each stat is written only when its bonus changed, and it scales the value the body
            // already holds at this point.
            if (health != 1) setMaxHealth?.Invoke(body, body.maxHealth * health);
            if (armor != 0) setArmor?.Invoke(body, body.armor + armor);
            if (attack != 1) setAttackSpeed?.Invoke(body, body.attackSpeed * attack);
            if (move != 1) setMoveSpeed?.Invoke(body, body.moveSpeed * move);
            if (jumps != 0) setJumps?.Invoke(body, body.maxJumpCount + jumps);
            SkillLocator skills = body.skillLocator;
            if (skills)
            {
                // Cooldown reductions multiply: holding both superior and transcendent gives 0.8 ×
                // 0.75 = 0.6 of the cooldown.
                if (Has(inv, "superior_cooldown")) foreach (GenericSkill s in new[] { skills.secondary, skills.utility, skills.special }) if (s) s.cooldownScale *= .8f;
                if (Has(inv, "transcendent_cooldown")) foreach (GenericSkill s in new[] { skills.secondary, skills.utility, skills.special }) if (s) s.cooldownScale *= .75f;
                if (Has(inv, "stamina_mastery") && skills.utility) skills.utility.cooldownScale *= .82f;
                // Adds two charges on top of whatever bonus stock the skill already has from the
                // body.
                if (Has(inv, "rapid_recharge")) foreach (GenericSkill s in new[] { skills.secondary, skills.utility }) if (s) { s.SetBonusStockFromBody(s.bonusStockFromBody + 2); s.cooldownScale *= .85f; }
            }
            // Records the health fraction the threshold bonuses were computed with; FixedUpdate
            // compares against it to know when to recompute.
            runtime.statsHp = hp;
        }
        /// <summary>
        /// Factors multiply. A gun hit with extended_magazine and leech gives 1.1 × 1.12 = 1.232.
        /// </summary>
        internal static float DamageScale(CharacterBody attacker, Inventory inv, HealthComponent victim, DamageInfo info, bool gun, bool ability, bool punch)
        {
            float s = 1; DeadlockItemRuntime runtime = attacker.GetComponent<DeadlockItemRuntime>();
            CharacterBody target = victim ? victim.body : null;
            if (gun)
            {
                if (Has(inv, "extended_magazine")) s *= 1.1f;
                if (Has(inv, "monster_rounds") && target && !target.isBoss) s *= 1.15f;
                float d = target ? Vector3.Distance(attacker.corePosition, target.corePosition) : 0;
                if (Has(inv, "close_quarters") && target && d <= 15) s *= 1.2f;
                if (Has(inv, "long_range") && target && d >= 20) s *= 1.25f;
                if (Has(inv, "opening_rounds") && victim && victim.combinedHealthFraction > .5f) s *= 1.25f;
                if (Has(inv, "battle_vest") && attacker.healthComponent && attacker.healthComponent.combinedHealthFraction > .65f) s *= 1.18f;
                if (Has(inv, "leech")) s *= 1.12f;
                // Six percent per berserk stack; BerserkStacks is capped at 10, so at most ×1.6.
                if (runtime && Has(inv, "berserker")) s *= 1 + .06f * runtime.BerserkStacks;
                // The 20% chance scales with proc coefficient, so a 0.5 proc hit rolls at 10%.
                if (Has(inv, "lucky_shot") && Util.CheckRoll(20 * info.procCoefficient, attacker.master)) s *= 2;
                // Only checks readiness; the headhunter cooldown is advanced in OnServerDamage,
                // not here.
                if (info.crit && runtime && Has(inv, "headhunter") && runtime.headhunterReady <= Time.fixedTime) s *= 1.4f;
            }
            // Looks up without creating so unmarked victims add no entries. Twelve exposure stacks
            // give 1 + 0.045 × 12 = 1.54.
            if (ability && victim) { Mark m = MarkOf(victim, false); if (m != null) { if (m.vulnerableUntil > Time.fixedTime) s *= 1.12f; if (m.exposureUntil > Time.fixedTime) s *= 1 + .045f * m.exposure; } }
            if (punch && Has(inv, "melee_lifesteal")) s *= 1.12f;
            return s;
        }
        /// <summary>
        /// Pruning runs on any call at most once every five seconds. Keys are collected first
        /// because removing from a dictionary while enumerating it throws; !item.Key catches
        /// destroyed Unity objects.
        /// </summary>
        internal static Mark MarkOf(HealthComponent victim, bool create)
        {
            if (Time.fixedTime >= nextClean)
            {
                nextClean = Time.fixedTime + 5;
                List<HealthComponent> expired = new List<HealthComponent>();
                foreach (KeyValuePair<HealthComponent, Mark> item in marks) if (!item.Key || (item.Value.vulnerableUntil < Time.fixedTime && item.Value.exposureUntil < Time.fixedTime)) expired.Add(item.Key);
                foreach (HealthComponent key in expired) marks.Remove(key);
            }
            if (marks.TryGetValue(victim, out Mark m)) return m;
            if (!create) return null;
            m = new Mark(); marks[victim] = m; return m;
        }
        /// <summary>
        /// Server only, and skips rejected or zero-damage hits. The victim's runtime is updated
        /// before the attacker checks, so self-inflicted damage still feeds berserker and
        /// shielding.
        /// </summary>
        private static void OnServerDamage(DamageReport report)
        {
            if (!NetworkServer.active || report?.damageInfo == null || report.damageInfo.rejected || report.damageDealt <= 0) return;
            CharacterBody victimBody = report.victimBody;
            if (victimBody && victimBody.inventory && victimBody.TryGetComponent(out DeadlockItemRuntime vr)) vr.OnTookDamage(report.damageDealt);
            CharacterBody attacker = report.attackerBody;
            Inventory inv = attacker ? attacker.inventory : null;
            if (!attacker || !inv || attacker == victimBody) return;
            DamageSource source = report.damageInfo.damageType.damageSource;
            // The flags are tested independently, so one hit can count as more than one of gun,
            // ability or punch.
            bool gun = (source & DamageSource.Primary) != 0, ability = (source & (DamageSource.Secondary | DamageSource.Utility | DamageSource.Special)) != 0, punch = (source & DamageSource.Hazard) != 0;
            DeadlockItemRuntime runtime = attacker.GetComponent<DeadlockItemRuntime>();
            float proc = report.damageInfo.procCoefficient;
            // Heals 15% of damage dealt through the patched Heal overload, so healing_booster also
            // applies: 20 damage heals 3, raised to 3.6.
            if (Has(inv, "leech") && attacker.healthComponent) attacker.healthComponent.Heal(report.damageDealt * .15f, report.damageInfo.procChainMask, true);
            if (gun && victimBody)
            {
                if (Has(inv, "slowing_bullets") && Util.CheckRoll(30 * proc, attacker.master)) victimBody.AddTimedBuff(RoR2Content.Buffs.Slow50, 2);
                if (Has(inv, "weakening_headshot") && report.damageInfo.crit) victimBody.AddTimedBuff(RoR2Content.Buffs.Cripple, 3);
                if (Has(inv, "toxic_bullets") && Util.CheckRoll(20 * proc, attacker.master)) DotController.InflictDot(victimBody.gameObject, attacker.gameObject, victimBody.mainHurtBox, DotController.DotIndex.Bleed, 3);
                // Adds another stack only while the victim holds fewer than three.
                if (Has(inv, "inhibitor") && victimBody.GetBuffCount(RoR2Content.Buffs.BeetleJuice) < 3) victimBody.AddTimedBuff(RoR2Content.Buffs.BeetleJuice, 5);
                // The victim is preloaded into bouncedObjects so it isn't picked again; the
                // half-damage orb is sent only if PickNextTarget finds another hurt box.
                if (Has(inv, "ricochet") && Util.CheckRoll(100 * proc, attacker.master) && victimBody.mainHurtBox)
                {
                    LightningOrb orb = new LightningOrb { attacker = attacker.gameObject, origin = report.damageInfo.position, target = victimBody.mainHurtBox, damageValue = report.damageDealt * .5f, isCrit = false, teamIndex = attacker.teamComponent.teamIndex, procCoefficient = .25f, procChainMask = report.damageInfo.procChainMask, lightningType = LightningOrb.LightningType.Ukulele, damageColorIndex = DamageColorIndex.Item, bouncesRemaining = 1, range = 13, targetsToFindPerBounce = 1, damageCoefficientPerBounce = 1, bouncedObjects = new List<HealthComponent> { victimBody.healthComponent } };
                    HurtBox next = orb.PickNextTarget(victimBody.corePosition);
                    if (next) { orb.target = next; OrbManager.instance.AddOrb(orb); }
                }
                // Two-second cooldown; each ready crit heals 4% and grants CloakSpeed for three
                // seconds.
                if (report.damageInfo.crit && runtime && Has(inv, "headhunter") && runtime.headhunterReady <= Time.fixedTime)
                { runtime.headhunterReady = Time.fixedTime + 2; if (attacker.healthComponent) attacker.healthComponent.HealFraction(.04f, report.damageInfo.procChainMask); attacker.AddTimedBuff(RoR2Content.Buffs.CloakSpeed, 3); }
            }
            if (ability && victimBody && report.victim)
            {
                if (Has(inv, "mystic_slow")) victimBody.AddTimedBuff(RoR2Content.Buffs.Slow50, 2);
                if (Has(inv, "mystic_vulnerability")) MarkOf(report.victim, true).vulnerableUntil = Time.fixedTime + 6;
                if (Has(inv, "escalating_exposure"))
                {
                    // Stacks reset once exposure has lapsed and grow by at most one per 0.7
                    // seconds, but every ability hit refreshes the eight-second window even when
                    // no stack is gained.
                    Mark m = MarkOf(report.victim, true); if (m.exposureUntil < Time.fixedTime) m.exposure = 0;
                    if (Time.fixedTime >= m.nextExposure) { m.exposure = Mathf.Min(12, m.exposure + 1); m.nextExposure = Time.fixedTime + .7f; }
                    m.exposureUntil = Time.fixedTime + 8;
                }
                if (runtime)
                {
                    if (Has(inv, "mystic_regeneration")) runtime.regenUntil = Time.fixedTime + 7;
                    // Needs a hit of at least 1.65× the attacker's damage stat. The cooldown is
                    // set before TakeDamage so a re-entry through this handler can't fire again.
                    // Example: victim at 2000 combined health, attacker damage 12: min(150, 120) =
                    // 120. Proc coefficient 0 keeps the extra hit from triggering procs.
                    if (Has(inv, "tankbuster") && runtime.tankbusterReady <= Time.fixedTime && report.damageDealt >= attacker.damage * 1.65f && report.victim.alive)
                    { runtime.tankbusterReady = Time.fixedTime + 14; report.victim.TakeDamage(new DamageInfo { attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = Mathf.Min(report.victim.combinedHealth * .075f, attacker.damage * 10), crit = false, position = report.damageInfo.position, procCoefficient = 0, damageColorIndex = DamageColorIndex.Item, damageType = DamageType.BypassArmor }); }
                    // One-second cooldown; the queued blast deals half the hit three seconds later
                    // in FixedUpdate.
                    if (Has(inv, "mystic_reverb") && runtime.reverbReady <= Time.fixedTime && report.damageDealt >= attacker.damage) { runtime.reverbReady = Time.fixedTime + 1; runtime.QueueReverb(victimBody.corePosition, report.damageDealt * .5f); }
                }
            }
            // Heals 10% of max health, at most once per second.
            if (punch && Has(inv, "melee_lifesteal") && runtime && runtime.punchHealReady <= Time.fixedTime && attacker.healthComponent) { runtime.punchHealReady = Time.fixedTime + 1; attacker.healthComponent.HealFraction(.1f, report.damageInfo.procChainMask); }
        }
        /// <summary>
        /// Runs before the original Heal and raises every positive heal for holders by 20%,
        /// including the regeneration FixedUpdate applies.
        /// </summary>
        private static void HealPrefix(HealthComponent __instance, ref float amount)
        {
            CharacterBody body = __instance ? __instance.body : null;
            if (body && body.inventory && amount > 0 && Has(body.inventory, "healing_booster")) amount *= 1.2f;
        }
        /// <summary>
        /// Debuffs on the holder last 75% as long: a two-second Slow50 becomes 1.5 seconds.
        /// </summary>
        private static void BuffPrefix(CharacterBody __instance, BuffDef buffDef, ref float duration)
        {
            if (__instance && buffDef && buffDef.isDebuff && __instance.inventory && Has(__instance.inventory, "debuff_reducer")) duration *= .75f;
        }
        /// <summary>
        /// Binds the property setter as an open-instance delegate; T must match the property type
        /// or the cast throws. Logs and returns null when the setter is absent.
        /// </summary>
        internal static Action<CharacterBody, T> Setter<T>(string property)
        {
            var setter = AccessTools.PropertySetter(typeof(CharacterBody), property);
            if (setter == null) { SevenAssets.Log.LogWarning($"Curiosity Shop: CharacterBody.{property} setter not found."); return null; }
            return (Action<CharacterBody, T>)Delegate.CreateDelegate(typeof(Action<CharacterBody, T>), setter);
        }
    }
    /// <summary>
    /// Per-body tracker created by Stats. The ready and until fields are Time.fixedTime stamps that
    /// start at 0, so every effect is ready at first.
    /// </summary>
    public sealed class DeadlockItemRuntime : MonoBehaviour
    {
        private CharacterBody body; private readonly List<float> berserk = new List<float>();
        private readonly Queue<(float time, float damage)> recent = new Queue<(float, float)>();
        private readonly List<(float time, Vector3 position, float damage)> reverbs = new List<(float, Vector3, float)>();
        internal float headhunterReady, tankbusterReady, reverbReady, punchHealReady, regenUntil, shieldReady; private float berserkDamage;
        /// <summary>
        /// Reading prunes expired stack timestamps, so the count reflects only live stacks.
        /// </summary>
        internal int BerserkStacks { get { berserk.RemoveAll(t => t < Time.fixedTime); return Mathf.Min(10, berserk.Count); } }
        private void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// Berserker gains one ten-second stack per 10% of full combined health taken, carrying the
        /// remainder. With 500 max, taking 120 adds two stacks and keeps 20; the oldest stack is
        /// dropped past ten.
        /// </summary>
        internal void OnTookDamage(float damage)
        {
            Inventory inv = body ? body.inventory : null;
            if (!inv || !body.healthComponent) return;
            // The floor of 1 keeps the threshold above zero, which would otherwise make the while
            // loop endless.
            float max = Mathf.Max(1, body.healthComponent.fullCombinedHealth);
            if (DeadlockItemsMore.Has(inv, "berserker"))
            { berserkDamage += damage; while (berserkDamage >= max * .1f) { berserkDamage -= max * .1f; berserk.Add(Time.fixedTime + 10); } if (berserk.Count > 10) berserk.RemoveAt(0); }
            if (DeadlockItemsMore.Has(inv, "weapon_shielding"))
            {
                // Sums damage over a sliding four-second window; reaching 20% of full health
                // grants a 25% barrier, starts a 15-second cooldown and clears the window.
                recent.Enqueue((Time.fixedTime, damage)); while (recent.Count > 0 && recent.Peek().time < Time.fixedTime - 4) recent.Dequeue();
                float total = 0; foreach ((float _, float d) in recent) total += d;
                if (total >= max * .2f && shieldReady <= Time.fixedTime && body.healthComponent.alive) { shieldReady = Time.fixedTime + 15; recent.Clear(); body.healthComponent.AddBarrier(max * .25f); }
            }
        }
        /// <summary>
        /// Further reverbs are dropped while eight are pending.
        /// </summary>
        internal void QueueReverb(Vector3 position, float damage) { if (reverbs.Count < 8) reverbs.Add((Time.fixedTime + 3, position, damage)); }
        private void FixedUpdate()
        {
            // Threshold checks run on every peer so stats are recomputed locally; the healing and
            // blasts below are server only.
            if (!body || !body.inventory || !body.healthComponent) return; Inventory inv = body.inventory; float hp = body.healthComponent.combinedHealthFraction;
            // Crossed is true when the current fraction sits on the other side of a threshold than
            // when Stats last ran, forcing a recalculation.
            if (Crossed(hp, .5f, "frenzy") || Crossed(hp, .5f, "bullet_resilience") || Crossed(hp, .65f, "battle_vest")) body.MarkAllStatsDirty();
            if (!NetworkServer.active || !body.healthComponent.alive) return;
            // Regen is summed in health per second and scaled by the fixed step.
            float dt = Time.fixedDeltaTime; HealthComponent health = body.healthComponent; ProcChainMask zero = new ProcChainMask(); float regen = 0;
            if (body.outOfDanger)
            {
                // Level scaling: at level 5 this gives 1.5 + 0.3 × 4 = 2.7 per second.
                if (DeadlockItemsMore.Has(inv, "monster_rounds")) regen += 1.5f + .3f * (body.level - 1);
                if (DeadlockItemsMore.Has(inv, "superior_cooldown")) regen += 2 + .4f * (body.level - 1);
                if (DeadlockItemsMore.Has(inv, "fortitude")) regen += health.fullHealth * .02f;
            }
            if (regenUntil > Time.fixedTime && DeadlockItemsMore.Has(inv, "mystic_regeneration")) regen += 2 + .4f * (body.level - 1);
            if (regen > 0 && health.health < health.fullHealth) health.Heal(regen * dt, zero, false);
            // Walks backwards so RemoveAt doesn't shift unvisited entries.
            for (int i = reverbs.Count - 1; i >= 0; i--)
            {
                if (reverbs[i].time > Time.fixedTime) continue; var r = reverbs[i]; reverbs.RemoveAt(i);
                // Eight-unit radius, no falloff, half proc coefficient, and never hits the owner.
                new BlastAttack { attacker = body.gameObject, inflictor = body.gameObject, teamIndex = body.teamComponent.teamIndex, position = r.position, radius = 8, baseDamage = r.damage, baseForce = 0, procCoefficient = .5f, crit = false, falloffModel = BlastAttack.FalloffModel.None, damageColorIndex = DamageColorIndex.Item, attackerFiltering = AttackerFiltering.NeverHitSelf }.Fire(); Electricity.Pulse(r.position, 1.5f);
            }
        }
        /// <summary>
        /// statsHp starts at 1, matching the default Stats uses when a body has no health
        /// component.
        /// </summary>
        internal float statsHp = 1; private bool Crossed(float hp, float threshold, string id) { return DeadlockItemsMore.Has(body.inventory, id) && !((statsHp < threshold) == (hp < threshold)); }
    }
}
