/*
 * OnEnter sets up the slow movement, the cancel input, the visual and both sounds, grants
 * HiddenInvincibility on the server and overrides the primary, secondary and utility slots with
 * SevenChannelLock.Def; OnExit undoes each of these. The server shocks in FixedUpdate within a
 * radius fixed at entry, while only the authority decides when the channel ends, at Duration or
 * when SevenStormCancelInput says so.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    /// <summary>
    /// Special: a 6 s channel that shocks the enemies in view within 25 m every 0.5 s, immune to
    /// damage, moving slowly, hovering when begun airborne, with the other skills locked.
    /// </summary>
    public sealed class StormCloud : BaseSkillState
    {
        internal const float Duration = 6f, Radius = 25f, Interval = 0.5f, DamageCoefficient = 1.5f, ProcCoefficient = 0.3f;
        SevenStormMovement movement;
        SevenStormCancelInput cancel;
        SevenStormVisual visual;
        SevenAudioPlayback loop;
        /// <summary>
        /// radius is computed once in OnEnter, so the shock area and the visual keep the same size
        /// for the whole channel.
        /// </summary>
        float radius, nextShock;

        /// <summary>
        /// A fresh array on each read, but the same three slots in OnEnter and OnExit, so each
        /// override set with this state as its source is unset again.
        /// </summary>
        GenericSkill[] Locked => new[] { skillLocator.primary, skillLocator.secondary, skillLocator.utility };

        public override void OnEnter()
        {
            base.OnEnter();
            radius = Radius * MysticExpansion.Reach(characterBody);
            movement = new SevenStormMovement(characterMotor);
            cancel = new SevenStormCancelInput();
            visual = SevenStormVisual.Create(characterBody, radius);
            SevenAssets.Play("storm_cast", gameObject);
            loop = SevenAssets.Play("storm_loop", gameObject, true);
            // The start clip is a one-shot stretched over the channel, so its last pose holds.
            GalbeZaelAnimator.Cast(gameObject, "ability_storm_cloud_start", Duration);
            if (NetworkServer.active) characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            foreach (var slot in Locked) if (slot) slot.SetSkillOverride(this, SevenChannelLock.Def, GenericSkill.SkillOverridePriority.Contextual);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            movement.Tick(inputBank ? inputBank.moveVector : Vector3.zero);
            // The first shock lands at once, then every Interval.
            if (NetworkServer.active && fixedAge >= nextShock)
            {
                // Adding Interval to the scheduled time rather than to fixedAge keeps the shocks
                // at 0, 0.5, 1.0 s and so on even when a tick runs late; each shock hits each
                // target found for damageStat × 1.5.
                nextShock += Interval;
                foreach (var target in Electricity.Targets(characterBody, characterBody.corePosition, radius))
                    Electricity.Strike(characterBody, characterBody.corePosition, target, damageStat * DamageCoefficient, ProcCoefficient, DamageSource.Special);
            }
            if (isAuthority && (fixedAge >= Duration || inputBank && cancel.ShouldCancel(inputBank.skill4.down, inputBank.sprint.down, fixedAge)))
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            movement?.Dispose();
            if (visual) visual.End();
            if (loop) UnityEngine.Object.Destroy(loop);
            GalbeZaelAnimator.Cast(gameObject, "ability_storm_cloud_end", 0.5f);
            if (NetworkServer.active) characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            foreach (var slot in Locked) if (slot) slot.UnsetSkillOverride(this, SevenChannelLock.Def, GenericSkill.SkillOverridePriority.Contextual);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
