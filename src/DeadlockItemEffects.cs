/*
 * Adds stat and damage effects for shop items by patching the game with Harmony. Install caches
 * delegates for four CharacterBody property setters, then patches RecalculateStats with a postfix
 * and the health component's damage method with a prefix. The postfix rescales stats and skill
 * stocks or cooldowns for owned items. The prefix multiplies incoming damage by item bonuses
 * chosen by the attack's damage source. Both hand off to DeadlockItemsMore for further items.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Items;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace GalbeZa
{
    static class DeadlockItemEffects
    {
        /// <summary>
        /// Each delegate is null when its setter cannot be found, and the calls below use ?.Invoke,
        /// so that item simply has no effect.
        /// </summary>
        static Action<CharacterBody, float> setAttackSpeed;
        static Action<CharacterBody, float> setMaxHealth;
        static Action<CharacterBody, float> setRegen;
        static Action<CharacterBody, float> setMoveSpeed;

        internal static void Install(Harmony harmony)
        {
            Action<CharacterBody, float> Setter(string property)
            {
                var setter = AccessTools.PropertySetter(typeof(CharacterBody), property);
                if (setter == null) { SevenAssets.Log.LogWarning("Curiosity Shop: CharacterBody." + property + " setter not found."); return null; }
                return (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), setter);
            }
            setAttackSpeed = Setter("attackSpeed");
            setMaxHealth = Setter("maxHealth");
            setRegen = Setter("regen");
            setMoveSpeed = Setter("moveSpeed");

            var post = AccessTools.Method(typeof(CharacterBody), "RecalculateStats");
            if (post != null) harmony.Patch(post, postfix: new HarmonyMethod(typeof(DeadlockItemEffects), nameof(StatsPostfix)));
            // Prefers TakeDamageProcess and falls back to TakeDamage; if neither exists, no damage
            // item applies.
            var damage = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess") ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage");
            if (damage != null) harmony.Patch(damage, prefix: new HarmonyMethod(typeof(DeadlockItemEffects), nameof(DamagePrefix)));
            else SevenAssets.Log.LogWarning("Curiosity Shop: HealthComponent.TakeDamage not found; damage items inactive.");
        }

        static bool Has(Inventory inventory, string id) => DeadlockStore.Owns(inventory, DeadlockStore.Find(id));

        /// <summary>
        /// Runs after the game's own stat calculation, so each multiplier scales the final value
        /// the game just computed.
        /// </summary>
        static void StatsPostfix(CharacterBody __instance)
        {
            var inv = __instance ? __instance.inventory : null;
            if (!inv) return;
            if (Has(inv, "rapid_rounds")) setAttackSpeed?.Invoke(__instance, __instance.attackSpeed * 1.12f);
            if (Has(inv, "extra_health")) setMaxHealth?.Invoke(__instance, __instance.maxHealth * 1.15f);
            // The flat regen bonus grows with level: at level 1 it is +1, and at level 6 it is 1 +
            // 0.2 × 5 = +2.
            if (Has(inv, "extra_regen")) setRegen?.Invoke(__instance, __instance.regen + 1f + 0.2f * Mathf.Max(0f, __instance.level - 1f));
            if (Has(inv, "sprint_boots")) setMoveSpeed?.Invoke(__instance, __instance.moveSpeed * 1.15f);
            DeadlockItemsMore.Stats(__instance, inv);
            var skills = __instance.skillLocator;
            if (skills)
            {
                if (Has(inv, "extra_charge"))
                {
                    // Adds one charge on top of the bonus stock the skill already holds.
                    if (skills.secondary) skills.secondary.SetBonusStockFromBody(skills.secondary.bonusStockFromBody + 1);
                    if (skills.utility) skills.utility.SetBonusStockFromBody(skills.utility.bonusStockFromBody + 1);
                }
                if (Has(inv, "improved_cooldown"))
                    foreach (var skill in new[] { skills.secondary, skills.utility, skills.special })
                        if (skill) skill.cooldownScale *= 0.8f;
            }
        }

        /// <summary>
        /// The prefix returns nothing, so the original damage method always runs, with the adjusted
        /// damage.
        /// </summary>
        static void DamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (damageInfo == null || !damageInfo.attacker || damageInfo.rejected) return;
            var attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            var inv = attacker ? attacker.inventory : null;
            if (!inv) return;
            var source = damageInfo.damageType.damageSource;
            bool primary = (source & DamageSource.Primary) != 0;
            // DOT counts as a skill source, so damage-over-time ticks also get the spirit bonuses.
            bool skilled = (source & (DamageSource.Secondary | DamageSource.Utility | DamageSource.Special | DamageSource.DOT)) != 0;
            float scale = 1f;
            if (primary)
            {
                if (damageInfo.crit && Has(inv, "headshot_booster")) scale *= 1.3f;
                // Applies only while the target's combined health is above 65%.
                if (__instance && __instance.combinedHealthFraction > 0.65f && Has(inv, "hollow_point")) scale *= 1.2f;
            }
            if (skilled)
            {
                if (Has(inv, "improved_spirit")) scale *= 1.25f;
                // Counts as a burst when the hit deals at least three times the attacker's damage
                // stat. With a damage stat of 12, a 40-damage hit qualifies (40 ≥ 36). With both
                // spirit items the scale is 1.25 × 1.25 = 1.5625.
                if (Has (inv, "mystic_burst") && damageInfo.damage >= attacker.damage * 3.0f) scale *= 1.25f;
            }
            // Electric Punch hits are Hazard damage, as DeadlockItemsMore.OnServerDamage reads them.
            bool punch = (source & DamageSource.Hazard) != 0;
            scale *= DeadlockItemsMore.DamageScale(attacker, inv, __instance, damageInfo, primary, skilled, punch);
            // All bonuses multiply together, and the damage is left untouched when no bonus
            // applied.
            if (scale != 1.0f) damageInfo.damage *= scale;
        }
    }
}
