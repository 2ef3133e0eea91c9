/*
 * Runs the heavy punch as a state on an entity state machine. It starts with a wind-up scaled by
 * attack speed, then dashes along the aim direction fixed at the end of the wind-up, and hands off
 * to SevenPunchHeavyHit on contact or when the dash time runs out. Only the authority sets
 * velocity and makes that handoff, and it passes the dash direction into the hit state. The
 * looping hold sound started on entry is destroyed on exit.
 */
using EntityStates;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalbeZa
{
    /// <summary>Heavy: a short wind-up, then a dash that ends in a strike on the first target it reaches.</summary>
    public sealed class SevenPunchHeavy : BaseSkillState
    {
        float windup;
        bool dashing;
        Vector3 direction;
        SevenAudioPlayback hold;

        public override void OnEnter()
        {
            base.OnEnter();
            // The 0.1 floor stops a zero or tiny attack speed from blowing up the wind-up. At
            // attack speed 2, the wind-up is HeavyWindup / 2.
            windup = SevenPunch.HeavyWindup / Mathf.Max(0.1f, attackSpeedStat);
            // The cooldown starts on entry, on the authority only, so it runs during the wind-up
            // and dash.
            if (isAuthority && TryGetComponent(out SevenPunchInput input)) input.StartCooldown(SevenPunch.HeavyCooldown);
            GalbeZaelAnimator.Cast(gameObject, "melee_start", windup);
            // Kept in a field so that OnExit can remove it however the state ends.
            hold = SevenPunch.Sound(SevenPunch.Hold, gameObject, -1f);
            if (characterBody) characterBody.SetAimTimer(2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The dashing flag makes this block run once, on the first tick at or past the
            // wind-up. The direction is locked here, so later aim changes do not steer the dash.
            if (!dashing && fixedAge >= windup)
            {
                dashing = true;
                direction = SevenPunch.Forward(characterBody);
                GalbeZaelAnimator.Cast(gameObject, "melee_dash", SevenPunch.HeavyDashMax);
                SevenPunch.Sound(SevenPunch.SwingCharged, gameObject, -3.5f);
                SevenPunch.Sound(SevenPunch.FoleyHeavy, gameObject, -7.5f);
                SevenPunch.Sound(SevenPunch.Dash, gameObject, -4f);
                SevenPunch.Effort(SevenPunch.EffortBig, gameObject);
            }
            // Non-authority copies stop here: they play the dash cues but leave movement and the
            // transition to the authority.
            if (!dashing || !isAuthority) return;
            if (characterMotor)
            {
                characterMotor.velocity = direction * SevenPunch.HeavyDashSpeed;
                // Facing uses only the horizontal part of the dash direction, so the model does
                // not pitch.
                if (characterDirection) characterDirection.forward = new Vector3(direction.x, 0f, direction.z);
            }
            // Contact is probed 1.2 units ahead of the core along the dash. The dash also ends
            // HeavyDashMax seconds after the wind-up, so a dash that misses still strikes.
            if (SevenPunch.FirstTarget(characterBody, characterBody.corePosition + direction * 1.2f, SevenPunch.HeavyContactRadius) || fixedAge >= windup + SevenPunch.HeavyDashMax)
                outer.SetNextState(new SevenPunchHeavyHit { direction = direction });
        }

        public override void OnExit()
        {
            if (hold) Object.Destroy(hold);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }
}
