/*
 * Defines three hidden, stackable buffs for Power Surge. While the active buff is on a body, that
 * body gets 5% more damage and 40 more crit after every stat recalculation. Install resolves
 * CharacterBody's damage and crit setters once into delegates and patches RecalculateStats with a
 * Harmony postfix. The postfix checks SevenSurgeBuffs.IsActive before writing either stat, so the
 * Active buff must exist and have a buff index other than -1 for the bonus to apply.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    internal static class SevenSurgeBuffs
    {
        /// <summary>
        /// Filled by Create; IsActive treats a null Active as "not active".
        /// </summary>
        internal static BuffDef Charge, Active, RecentElectric;

        /// <summary>True while the body carries the Power Surge active buff.</summary>
        internal static bool IsActive(CharacterBody body) =>
            body && Active && (int)Active.buffIndex != -1 && body.GetBuffCount(Active) > 0;

        /// <summary>
        /// Builds all three definitions and returns them as one array for the caller; each call
        /// replaces the static fields with fresh instances.
        /// </summary>
        internal static BuffDef[] Create()
        {
            Charge = Create("SevenSurgeCharge");
            Active = Create("SevenSurgeActive");
            RecentElectric = Create("SevenRecentElectricDamage");
            return new[] { Charge, Active, RecentElectric };
        }

        /// <summary>
        /// Every buff shares these settings: it stacks, is hidden from the UI, ignores Growth
        /// Nectar and has the same orange colour.
        /// </summary>
        private static BuffDef Create(string name)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.canStack = true;
            buff.isHidden = true;
            buff.ignoreGrowthNectar = true;
            buff.buffColor = new Color(1f, 0.65f, 0.2f);
            return buff;
        }
    }

    internal static class SevenSurgeDamage
    {
        // Cached delegates: the property setters are resolved once in Install rather than inside the
        // hot Postfix below, which only calls the delegates.
        private static Action<CharacterBody, float> setDamage;
        private static Action<CharacterBody, float> setCrit;

        /// <summary>
        /// The crit setter is optional: without it only a warning is logged and the damage patch
        /// still goes in. Without the damage setter or RecalculateStats nothing is patched and
        /// setDamage stays null.
        /// </summary>
        internal static void Install(string id)
        {
            MethodInfo damageSetter = AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.damage));
            MethodInfo critSetter = AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.crit));
            if (critSetter != null) setCrit = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), critSetter);
            else SevenAssets.Log.LogWarning("Power Surge crit bonus unavailable (CharacterBody.crit setter not found).");
            MethodInfo recalc = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats));
            if (damageSetter == null || recalc == null)
            {
                SevenAssets.Log.LogWarning("Power Surge damage bonus unavailable (CharacterBody.damage/RecalculateStats not found).");
                return;
            }
            setDamage = (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), damageSetter);
            new Harmony(id).Patch(recalc, postfix: new HarmonyMethod(typeof(SevenSurgeDamage), nameof(Postfix)));
        }

        /// <summary>
        /// Runs after each RecalculateStats and scales the freshly computed values. For example,
        /// damage 20 becomes 21 and crit 10 becomes 50.
        /// </summary>
        private static void Postfix(CharacterBody __instance)
        {
            if (setDamage == null || !SevenSurgeBuffs.IsActive(__instance)) return;
            setDamage(__instance, __instance.damage * 1.05f);
            setCrit?.Invoke(__instance, __instance.crit + 40f);
        }
    }
}
