/*
 * A three-round gun burst for a skill state machine. OnEnter sizes the burst from the configured
 * interval and attack speed, then asks the body's SevenRuntime whether a burst may start.
 * FixedUpdate then releases rounds on a fixed schedule. Each round plays its sound, animation and
 * model-drawn shot on every instance, but only the authority builds the BulletAttack. The state
 * hands control back to the main state once the burst time has passed, or at once if the burst was
 * refused.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using EntityStates;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;
#pragma warning disable

namespace GalbeZa
{
	public sealed class BurstFire : BaseSkillState
	{
		/// <summary>
		/// reportedMuzzle is static, so the origin diagnostic is logged once per process, not once
		/// per body or burst.
		/// </summary>
		int shots; float duration; bool accepted; static bool reportedMuzzle;
		public override void OnEnter()
		{
			base.OnEnter();
			duration = SevenShotTiming.Burst(SevenPlugin.BurstInterval, attackSpeedStat);
			// When the runtime's limiter refuses the burst, FixedUpdate sends the authority
			// straight back to the main state without firing.
			accepted = GetComponent<SevenRuntime>().TryStartBurst(duration);
			characterBody.SetAimTimer(2f);
		}
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!accepted) { if (isAuthority) outer.SetNextStateToMain(); return; }
			// Rounds are spaced by 18% of duration, matching SevenShotTiming.Gap: with a 0.5s
			// burst they fire at fixedAge 0, 0.09 and 0.18s, and the state exits at 0.5s.
			if (shots < 3 && fixedAge >= shots * duration * 0.18f)
			{
				shots++; SevenAssets.Play("gun", gameObject);
				GalbeZaelAnimator.Shoot(gameObject, SevenShotTiming.Gap(duration)); var ray = GetAimRay();
				var model = GalbeZaelAccess.Find(gameObject); if (model) model.AlignAim(); var muzzle = model ? model.muzzle : null;
				Vector3 origin = muzzle ? muzzle.position : ray.origin;
				if (!reportedMuzzle) { reportedMuzzle = true; SevenAssets.Log.LogInfo("Seven primary origin=" + (muzzle ? muzzle.name : "FALLBACK (model missing)") + ", body offset=" + Vector3.Distance(origin, characterBody.corePosition).ToString("F2") + "m"); }
				// Aim ends at the 200m point unless the ray hits something first.
				Vector3 end = ray.GetPoint(200f);
				if (Util.CharacterRaycast(gameObject, ray, out RaycastHit rayHit, 200f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore)) end = rayHit.point;
				// The visible shot is queued on every instance before the authority check, so
				// remote players see it; only the authority deals damage.
				if (model) model.QueueShot(end, SevenShotTiming.Gap(duration)); if (!isAuthority) return;
				Vector3 offset = end - origin, direction = offset.normalized;
				var bullet = new BulletAttack { owner = gameObject, origin = origin, aimVector = direction, bulletCount = 1u, damage = 0.8f * damageStat,
					force = 30f, isCrit = RollCrit(), procCoefficient = 1f, maxDistance = 200f, radius = 0.5f, smartCollision = true };
				bullet.muzzleName = muzzle ? "SevenMuzzle" : "MuzzleLeft";
				// While the surge buff is active the round is Electrical; the Primary source is
				// how SevenRuntime recognises gun hits.
				bullet.damageType = new DamageTypeCombo { damageType = DamageType.Generic,
					damageTypeExtended = SevenSurgeBuffs.IsActive(characterBody) ? DamageTypeExtended.Electrical : DamageTypeExtended.Generic,
					damageSource = DamageSource.Primary };
				bullet.falloffModel = BulletAttack.FalloffModel.DefaultBullet; bullet.hitMask = LayerIndex.CommonMasks.bullet; bullet.stopperMask = LayerIndex.CommonMasks.bullet;
				// A found model draws its own shot, so the stock tracer is only used when the
				// model is missing.
				bullet.tracerEffectPrefab = model ? null : LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerCommandoDefault");
				bullet.hitEffectPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/HitsparkCommando"); bullet.Fire();
			}
			if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
		}
		public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
	}
}
