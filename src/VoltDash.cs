using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    /// <summary>
    /// Utility: a short dash along the move input (the facing without input), with damage avoided
    /// in its first part.
    /// </summary>
    public sealed class VoltDash : BaseSkillState
    {
        internal const float Duration = 0.25f, SpeedMultiple = 4f, InvulnerableFraction = 0.4f;
        Vector3 direction;

        public override void OnEnter()
        {
            base.OnEnter();
            Vector3 facing = characterDirection ? characterDirection.forward : transform.forward;
            // A direction that is already set, such as one read by OnDeserialize, is kept.
            if (direction == Vector3.zero)
            {
                Vector3 move = inputBank ? inputBank.moveVector : Vector3.zero;
                move.y = 0f;
                direction = move.sqrMagnitude > 0.01f ? move.normalized : facing;
            }
            bool airborne = characterMotor && !characterMotor.isGrounded;
            Vector3 right = Vector3.Cross(Vector3.up, facing);
            GalbeZaelAnimator.Cast(gameObject, SevenDodgePresentation.Select(airborne, Vector3.Dot(direction, facing), Vector3.Dot(direction, right)), Duration);
            if (NetworkServer.active) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Duration * InvulnerableFraction);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // Velocity is overwritten each tick, as the heavy punch's dash does, so the dash covers
            // SpeedMultiple × move speed × Duration: 7 m at a move speed of 7.
            if (characterMotor) characterMotor.velocity = direction * moveSpeedStat * SpeedMultiple;
            if (fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Leaves the dash at walking pace rather than sliding on at dash speed.
            if (isAuthority && characterMotor) characterMotor.velocity = direction * moveSpeedStat;
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(direction); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); direction = reader.ReadVector3(); }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
