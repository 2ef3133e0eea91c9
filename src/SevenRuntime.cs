/*
 * A per-body server component that drives the Power Surge meter, delayed mark blasts and the burst
 * limiter. It listens to server damage events for its own body's hits on other teams. Electrical
 * damage from non-primary, non-chained sources charges the meter, and primary hits during an
 * active surge chain lightning through a dedicated child inflictor. Meter state is mirrored into
 * buff stack counts, which Update reads on any instance to play the surge sound once per
 * activation. FixedUpdate ticks the meter and detonates each mark two seconds after it was placed.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Skills;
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
	public sealed class SevenRuntime : MonoBehaviour
	{
		/// <summary>
		/// remaining counts down in seconds; damage is fixed when the mark is placed, not when it
		/// detonates.
		/// </summary>
		sealed class Mark { public HurtBox target; public float remaining, damage; }
		readonly List<Mark> marks = new List<Mark>();
		readonly BurstLimiter burstLimiter = new BurstLimiter();
		readonly SevenSurgeMeter surge = new SevenSurgeMeter();
		/// <summary>
		/// Uses fixed-step time, so the limiter agrees with the skill state's FixedUpdate clock.
		/// </summary>
		internal bool TryStartBurst(float duration) { return burstLimiter.TryStart(Time.fixedTime, duration); }
		CharacterBody body; bool confirmedGun; GameObject surgeInflictor;
		void Awake() { body = GetComponent<CharacterBody>(); }
		void OnEnable() { GlobalEventManager.onServerDamageDealt += OnDamage; }
		/// <summary>
		/// Unsubscribing here keeps a disabled or destroyed component from receiving damage events,
		/// and the meter starts empty on re-enable.
		/// </summary>
		void OnDisable() { GlobalEventManager.onServerDamageDealt -= OnDamage; surge.Reset(); }
		internal void MarkTarget(HurtBox target) { marks.Add(new Mark { target = target, remaining = 2f, damage = 4f * body.damage }); }
		void OnDamage(DamageReport report)
		{
			// Only live, non-rejected, positive damage that this body deals to another team
			// passes.
			if (!NetworkServer.active || !body || report.attackerBody != body || !body.healthComponent || !body.healthComponent.alive || report.damageInfo.rejected
				|| report.damageDealt <= 0f || report.victimTeamIndex == body.teamComponent.teamIndex) return;
			if (report.attackerBody == body && report.damageInfo.damageType.damageSource == DamageSource.Primary && !confirmedGun)
			{ confirmedGun = true; SevenAssets.Log.LogInfo("Seven primary confirmed enemy damage: " + report.damageDealt); }
			// Hits from the surge chain carry the child inflictor, so they neither charge the
			// meter nor chain again.
			bool chained = surgeInflictor && report.damageInfo.inflictor == surgeInflictor;
			bool electrical = (report.damageInfo.damageType.damageTypeExtended & DamageTypeExtended.Electrical) != 0;
			if (electrical) { surge.ObserveElectricalDamage(); PublishSurge(); }
			if (electrical && !chained && report.damageInfo.damageType.damageSource != DamageSource.Primary)
			{
				// Only health actually removed counts toward charge: 50 damage on a target with 20
				// health left adds 20.
				float depleted = Mathf.Min(report.damageDealt, Mathf.Max(0f, report.combinedHealthBeforeDamage));
				if (surge.AddDamage(depleted, body.damage, SevenPlugin.SurgeChargeDamage))
				{
					Electricity.Pulse(body.corePosition, 1f);
					SevenAssets.Log.LogInfo("Seven Power Surge activated for " + SevenSurgeMeter.Duration + " seconds from electrical damage.");
				}
				PublishSurge();
			}
			// Mark blasts use the Utility source, so they are electrical non-primary damage and
			// charge the meter, but they never chain.
			if (!surge.Active || chained || report.damageInfo.damageType.damageSource != DamageSource.Primary) return;
			// The inflictor is created once and parented to this object, so it goes away with the
			// body.
			if (!surgeInflictor) { surgeInflictor = new GameObject("SevenSurgeChainDamage"); surgeInflictor.transform.SetParent(transform, false); }
			Electricity.SurgeChain(body, report, surgeInflictor);
		}
		void PublishSurge()
		{
			// Publishing is skipped until all three buff definitions exist and are registered,
			// that is, until their index is not -1.
			if (!SevenSurgeBuffs.Charge || !SevenSurgeBuffs.Active || !SevenSurgeBuffs.RecentElectric
				|| (int)SevenSurgeBuffs.Charge.buffIndex == -1 || (int)SevenSurgeBuffs.Active.buffIndex == -1
				|| (int)SevenSurgeBuffs.RecentElectric.buffIndex == -1) return;
			// Buff stacks carry the meter: a Charge of 0.456 shows 45 stacks, capped at 99, and
			// 4.2s remaining shows 5 stacks, capped at 30.
			int charge = Mathf.Clamp(Mathf.FloorToInt(surge.Charge * 100f), 0, 99);
			int active = Mathf.Clamp(Mathf.CeilToInt(surge.Remaining), 0, 30);
			if (body.GetBuffCount(SevenSurgeBuffs.Charge) != charge) body.SetBuffCount(SevenSurgeBuffs.Charge.buffIndex, charge);
			if (body.GetBuffCount(SevenSurgeBuffs.Active) != active) body.SetBuffCount(SevenSurgeBuffs.Active.buffIndex, active);
			int recent = surge.HudActivityRemaining > 0f ? 1 : 0;
			if (body.GetBuffCount(SevenSurgeBuffs.RecentElectric) != recent)
				body.SetBuffCount(SevenSurgeBuffs.RecentElectric.buffIndex, recent);
		}
		bool surgePresented;
		/// <summary>
		/// Runs on every instance and reads the replicated buff count, so the sound and voice play
		/// on the rising edge of each activation only.
		/// </summary>
		void Update()
		{
			bool active = body && SevenSurgeBuffs.Active && (int)SevenSurgeBuffs.Active.buffIndex != -1
				&& body.GetBuffCount(SevenSurgeBuffs.Active) > 0;
			if (active && !surgePresented) { SevenAssets.Play("surge", gameObject); SevenVoice.TryPlay("surge", body); }
			surgePresented = active;
		}
		void FixedUpdate()
		{
			if (!NetworkServer.active) return;
			// A dead or missing body drops pending marks and clears the meter and buffs.
			if (!body || !body.healthComponent || !body.healthComponent.alive) { marks.Clear(); surge.Reset(); if (body) PublishSurge(); return; }
			surge.Tick(Time.fixedDeltaTime); PublishSurge();
			// Iterating backwards lets RemoveAt drop entries without skipping the next one.
			for (int i = marks.Count - 1; i >= 0; i--)
			{
				var mark = marks[i];
				if (!mark.target || !mark.target.healthComponent || !mark.target.healthComponent.alive) { marks.RemoveAt(i); continue; }
				mark.remaining -= Time.fixedDeltaTime;
				if (mark.remaining > 0f) continue;
				Vector3 position = mark.target.transform.position;
				Electricity.Pulse(position, 2f);
				// The blast hits everything within 10m at full mark damage, with no falloff, and
				// never hits this body.
				new BlastAttack { attacker = gameObject, inflictor = gameObject, teamIndex = body.teamComponent.teamIndex, position = position, radius = 10f,
					baseDamage = mark.damage, baseForce = 100f, crit = Util.CheckRoll(body.crit, body.master), procCoefficient = 1f,
					falloffModel = BlastAttack.FalloffModel.None, damageType = new DamageTypeCombo { damageType = DamageType.Shock5s,
					damageTypeExtended = DamageTypeExtended.Electrical, damageSource = DamageSource.Utility }, attackerFiltering = AttackerFiltering.NeverHitSelf }.Fire();
				marks.RemoveAt(i);
			}
		}
	}
}
