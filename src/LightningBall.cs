using EntityStates;
using UnityEngine;

namespace GalbeZa
{
    /// <summary>Secondary: launches the Lightning Ball, then hands the Weapon machine back.</summary>
    public sealed class LightningBall : BaseSkillState
    {
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Launched on every peer: the ball isn't networked, and it deals damage only where the
            // server runs.
            SevenLightningBall.Launch(characterBody, GetAimRay());
            SevenAssets.Play("ball_cast", gameObject);
            characterBody.SetAimTimer(2f);
            // A short cast that attack speed shortens, with the same 0.1 floor as the punches.
            duration = 0.25f / Mathf.Max(0.1f, attackSpeedStat);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
