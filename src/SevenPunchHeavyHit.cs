/*
 * Performs the strike that ends the heavy dash: a small forward push, one hit placed HeavyReach
 * ahead of the core along the dash direction, then a return to the main state after a recovery
 * scaled by attack speed. The direction is serialized so remote copies aim the hit the same way.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    /// <summary>Heavy: the strike that ends the dash.</summary>
    public sealed class SevenPunchHeavyHit : BaseSkillState
    {
        internal Vector3 direction;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // A near-zero direction, such as one from entering without a dash, falls back to the
            // current forward aim.
            if (direction.sqrMagnitude < 0.01f) direction = SevenPunch.Forward(characterBody);
            duration = SevenPunch.HeavyRecovery / Mathf.Max(0.1f, attackSpeedStat);
            GalbeZaelAnimator.Cast(gameObject, "melee_hit", duration + 0.15f);
            if (isAuthority && characterMotor) characterMotor.velocity = direction * 6f;
            // Runs on every copy with isAuthority passed along. The final true differs from the
            // light punch, which passes false.
            SevenPunch.Hit(characterBody, isAuthority,
                characterBody.corePosition + direction * SevenPunch.HeavyReach, SevenPunch.HeavyRadius, SevenPunch.HeavyDamage, SevenPunch.HeavyForce, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(direction); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); direction = reader.ReadVector3(); }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // No interruption below Death for the first 60% of recovery. With a 0.5 s recovery,
            // that is 0.3 s.
            return fixedAge < duration * 0.6f ? InterruptPriority.Death : InterruptPriority.Any;
        }
    }
}
