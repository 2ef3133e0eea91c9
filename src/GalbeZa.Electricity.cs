/*
 * Holds the timing math for shots and tracers, plus the electrical targeting and damage helpers.
 * SevenShotTiming turns attack speed into burst length and derives the shot gap, the muzzle flash
 * lifetime and the tracer motion from it. Electricity finds enemies with BullseyeSearch, either in
 * a narrow aim cone or in a sphere. It chains a lightning orb off a surge-boosted hit, applies
 * single electrical strikes with the game's on-hit processing, and spawns a networked impact
 * effect.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Skills;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using EntityStates;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;
#pragma warning disable

namespace GalbeZa
{
	static class SevenShotTiming
	{
		internal const float MinimumBurst = 0.15f;
		/// <summary>
		/// Attack speed is floored at 0.1 before dividing and the result is floored at
		/// MinimumBurst: an interval of 0.6 at attack speed 2 gives 0.3s, and at attack speed 5 the
		/// 0.12s result is raised to 0.15s.
		/// </summary>
		internal static float Burst(float baseInterval, float attackSpeed) { return Math.Max(MinimumBurst, baseInterval / Math.Max(0.1f, attackSpeed)); }
		internal static float Gap(float burst) { return burst * 0.18f; }
		/// <summary>
		/// The flash lasts 65% of the gap, kept within 12–80ms: a 0.3s burst has a 0.054s gap and a
		/// 0.0351s flash.
		/// </summary>
		internal static float FlashLifetime(float gap) { return Math.Min(0.08f, Math.Max(0.012f, gap * 0.65f)); }

		// Tail starts 5m behind the muzzle and reaches 300m/s; it remains attached for 40ms.
		internal static bool TracerAttached(float age) { return age < 0.04f; }
		/// <summary>
		/// At age 0.05 the tail has travelled 0.05·300−5 = 10m; on a 12m shot it is capped at 6.6m
		/// until 60ms, then follows the travelled distance.
		/// </summary>
		internal static float TracerTail(float age, float distance)
		{
			if (TracerAttached(age)) return 0f;
			float travelled = Math.Max(0f, age * 300f - 5f);
			// Until 60ms the tail is held to just over half the distance.
			return age < 0.06f ? Math.Min(travelled, distance * 0.55f) : travelled;
		}
		// Even a continuing-to-infinity shot must not survive past its sprint or 750ms safety bound.
		internal static bool TracerExpired(float age, float distance) { return age >= 0.06f && (age * 300f - 5f >= distance || age > 0.75f); }
	}

	static class Electricity
	{
		/// <summary>
		/// Returns the enemy hurt box closest in angle to the ray, within 12° and range and in line
		/// of sight, or null if none qualify.
		/// </summary>
		internal static HurtBox Aim(CharacterBody body, Ray ray, float range)
		{
			var search = new BullseyeSearch { searchOrigin = ray.origin, searchDirection = ray.direction, maxDistanceFilter = range, maxAngleFilter = 12f,
				teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex), filterByLoS = true, sortMode = BullseyeSearch.SortMode.Angle };
			search.RefreshCandidates(); search.FilterOutGameObject(body.gameObject);
			foreach (var h in search.GetResults()) return h;
			return null;
		}
		/// <summary>
		/// Results come back nearest first. The HashSet keeps only the first hurt box per health
		/// component, so a body with several hurt boxes is listed once, and only living targets are
		/// kept.
		/// </summary>
		internal static List<HurtBox> Targets(CharacterBody body, Vector3 center, float radius)
		{
			var result = new List<HurtBox>(); var found = new HashSet<HealthComponent>();
			var search = new BullseyeSearch { searchOrigin = center, searchDirection = Vector3.up, maxDistanceFilter = radius, maxAngleFilter = 180f,
				teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex), filterByLoS = true, sortMode = BullseyeSearch.SortMode.Distance };
			search.RefreshCandidates(); search.FilterOutGameObject(body.gameObject);
			foreach (var h in search.GetResults()) if (h && h.healthComponent && h.healthComponent.alive && found.Add(h.healthComponent)) result.Add(h);
			return result;
		}
		/// <summary>
		/// Adds ChainLightning to the proc chain mask handed to the orb, so the bounces carry that
		/// proc type.
		/// </summary>
		internal static void SurgeChain(CharacterBody body, DamageReport report, GameObject inflictor)
		{
			var chain = report.damageInfo.procChainMask; chain.AddProc(ProcType.ChainLightning);
			foreach (var h in Targets(body, report.damageInfo.position, 15f))
			{
				// The victim is skipped here and is also preloaded into bouncedObjects, so neither
				// the first jump nor the two bounces return to it.
				if (h.healthComponent == report.victim) continue;
				OrbManager.instance.AddOrb(new LightningOrb { attacker = body.gameObject, inflictor = inflictor, origin = report.damageInfo.position, target = h,
					damageValue = body.damage * 0.5f, isCrit = Util.CheckRoll(body.crit, body.master), teamIndex = body.teamComponent.teamIndex, procCoefficient = 0.2f,
					procChainMask = chain, lightningType = LightningOrb.LightningType.Ukulele, damageColorIndex = DamageColorIndex.Item, bouncesRemaining = 2,
					targetsToFindPerBounce = 1, range = 15f, damageCoefficientPerBounce = 1f, bouncedObjects = new List<HealthComponent> { report.victim } });
				// Only the nearest other living enemy within 15m gets an orb; at most one orb is
				// launched per hit.
				break;
			}
		}
		/// <summary>
		/// One electrical zap, dealt where the server runs: the owner's damage at the given
		/// position, crit rolled as above, tagged with the skill's damage source, then the game's
		/// on-hit processing.
		/// </summary>
		internal static void Strike(CharacterBody owner, Vector3 position, HurtBox target, float damage, float procCoefficient, DamageSource source)
		{
			if (!owner || !target || !target.healthComponent) return;
			var info = new DamageInfo { attacker = owner.gameObject, inflictor = owner.gameObject, position = position, damage = damage,
				crit = Util.CheckRoll(owner.crit, owner.master), procCoefficient = procCoefficient, damageColorIndex = DamageColorIndex.Default,
				damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Electrical, damageSource = source } };
			target.healthComponent.TakeDamage(info);
			// On-hit item effects run only for damage that was not rejected and has a positive
			// proc coefficient.
			if (!info.rejected && procCoefficient > 0f && GlobalEventManager.instance)
			{
				GlobalEventManager.instance.OnHitEnemy(info, target.healthComponent.gameObject);
				GlobalEventManager.instance.OnHitAll(info, target.healthComponent.gameObject);
			}
		}
		/// <summary>
		/// The true argument transmits the effect to clients; a missing prefab silently skips it.
		/// </summary>
		internal static void Pulse(Vector3 position, float scale)
		{ var effect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/LightningStrikeImpact"); if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = position, scale = scale }, true); }
	}
}
