/*
 * The authority picks a HurtBox with Electricity.Aim within Range scaled by MysticExpansion.Reach;
 * the server hands it to the body's SevenRuntime, and every copy that holds the target plays the
 * mark visual in the caster's skin and the impact sound. The target travels to other copies as a
 * HurtBoxReference written in OnSerialize and read back in OnDeserialize, and the authority
 * returns to the main state once Duration has passed.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    /// <summary>
    /// Utility variant: marks the aimed enemy for SevenRuntime to detonate 2 s later. A miss gives
    /// the stock back.
    /// </summary>
    public sealed class StaticCharge : BaseSkillState
    {
        internal const float Range = 60f;
        const float Duration = 0.2f;
        HurtBox target;

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority aims; other copies receive the target with the state.
            if (isAuthority) target = Electricity.Aim(characterBody, GetAimRay(), Range * MysticExpansion.Reach(characterBody));
            characterBody.SetAimTimer(1f);
            if (target)
            {
                // Only the server records the mark, so one detonation is scheduled however many
                // copies run this state.
                if (NetworkServer.active) GetComponent<SevenRuntime>().MarkTarget(target);
                SevenElectricVisual.Mark(target.transform, SevenSkins.SkinOf(characterBody));
                SevenAssets.Play("static_impact", target.gameObject);
            }
            else if (isAuthority && activatorSkillSlot) activatorSkillSlot.AddOneStock();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); HurtBoxReference.FromHurtBox(target).Write(writer); }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            var reference = new HurtBoxReference();
            reference.Read(reader);
            target = reference.ResolveHurtBox();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
