/*
 * Runs the light punch. On entry it starts the light cooldown, alternates between two quick
 * animations, plays swing cues and gives a grounded character a small horizontal lunge. The hit
 * lands once, at LightHitFraction of the attack-speed-scaled duration, and the authority returns
 * to the main state when the duration ends.
 */
using EntityStates;
using UnityEngine;

namespace GalbeZa
{
    public sealed class SevenPunchLight : BaseSkillState
    {
        float duration;
        bool hit;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = SevenPunch.LightDuration / Mathf.Max(0.1f, attackSpeedStat);
            var input = GetComponent<SevenPunchInput>();
            if (input && isAuthority) input.StartCooldown(SevenPunch.LightCooldown);
            // Flips the stored flag and uses the new value, so successive punches swap animations.
            // Without the input component, melee_quick_1 is used.
            bool alt = input ? (input.alternate = !input.alternate) : false;
            GalbeZaelAnimator.Cast(gameObject, alt ? "melee_quick_2" : "melee_quick_1", duration);
            SevenPunch.Sound(SevenPunch.SwingLight, gameObject, -2f);
            SevenPunch.Sound(SevenPunch.FoleyShort, gameObject, -9f);
            SevenPunch.Effort(SevenPunch.EffortSmall, gameObject);
            if (characterBody) characterBody.SetAimTimer(1f);
            if (isAuthority && characterMotor && characterMotor.isGrounded)
            {
                Vector3 lunge = SevenPunch.Forward(characterBody);
                // The vertical part is dropped before normalizing, so aiming up or down gives the
                // same 4-unit horizontal push.
                lunge.y = 0f;
                characterMotor.velocity += lunge.normalized * 4f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The hit flag keeps the strike to one tick. For example, with duration 0.5 and a
            // fraction of 0.4, it lands at 0.2 s.
            if (!hit && fixedAge >= duration * SevenPunch.LightHitFraction)
            {
                hit = true;
                SevenPunch.Hit(characterBody, isAuthority,
                    characterBody.corePosition + SevenPunch.Forward(characterBody) * SevenPunch.LightReach,
                    SevenPunch.LightRadius, SevenPunch.LightDamage, SevenPunch.LightForce, false);
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only PrioritySkill or higher may interrupt during the first 70% of the duration;
            // after that, Any may.
            return fixedAge < duration * 0.7f ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
        }
    }
}
