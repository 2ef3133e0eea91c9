using EntityStates;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa;

/// <summary>
/// The utility slide: push along the input direction (aim when still),
/// burst speed tapering to sprint, end when the utility button is
/// released after the minimum slide, at the maximum length, or after
/// leaving the ground.
/// </summary>
public sealed class SevenSlide : BaseSkillState
{
    private Vector3 direction;
    private float slideAge;
    private float airTime;
    private float ungroundedTime;
    private float speed;
    private bool started;
    private bool jumped;
    private SevenAudioPlayback loop;
    private SevenAudioPlayback buzz;
    private SevenSlideEffects effects;

    public override void OnEnter()
    {
        base.OnEnter();
        // A direction that is already set, such as one read by OnDeserialize, is kept.
        if (direction == Vector3.zero)
        {
            var move = inputBank ? inputBank.moveVector : Vector3.zero; move.y = 0f;
            // Move input under 0.1 in length falls back to the flattened aim direction.
            if (move.sqrMagnitude < 0.01f) { move = inputBank ? inputBank.aimDirection : characterDirection.forward; move.y = 0f; }
            // If the aim is near vertical, the flattened vector is near zero, so the character's
            // forward is used.
            direction = move.sqrMagnitude > 1e-4f ? move.normalized : characterDirection.forward;
        }
        if (characterBody) characterBody.isSprinting = false;
        // In the air the slide waits; FixedUpdate starts it on landing.
        if (characterMotor && characterMotor.isGrounded) Begin();
    }

    private void Begin()
    {
        started = true;
        slideAge = 0f;
        GalbeZaelAnimator.Cast(gameObject, "slide_start", SevenSlideRules.StartClip);
        SevenSlideSounds.Enter(gameObject);
        loop = SevenSlideSounds.Loop(gameObject);
        buzz = SevenSlideSounds.Buzz(gameObject);
        effects = SevenSlideEffects.Begin(characterBody);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        if (!started)
        {
            // Not yet grounded: pull down, start on touchdown, or give up after AirWindow.
            airTime += dt;
            if (isAuthority && characterMotor)
                characterMotor.velocity.y -= SevenSlideRules.AirDropAcceleration * dt;
            if (characterMotor && characterMotor.isGrounded) { Begin(); return; }
            if (isAuthority && airTime >= SevenSlideRules.AirWindow)
            {
                // Refunds the stock spent on activation, since no slide happened.
                skillLocator.utility.AddOneStock();
                outer.SetNextStateToMain();
            }
            return;
        }
        slideAge += dt;
        if (characterBody) characterBody.isSprinting = false;
        if (isAuthority && characterMotor)
        {
            var wish = inputBank ? inputBank.moveVector : Vector3.zero; wish.y = 0f;
            if (wish.sqrMagnitude > 0.01f)
                direction = Vector3.RotateTowards(direction, wish.normalized, SevenSlideRules.SteerRadiansPerSecond * dt, 0f);
            // With sprint speed S: at age 0 the speed is 2.6·S, at 0.55 s about 1.78·S, tending
            // toward 1.3·S.
            speed = SevenSlideRules.Speed(slideAge, SprintSpeed);
            // Walking input is cleared, then the horizontal velocity is
            // replaced by the slide speed while vertical velocity remains
            // owned by locomotion.
            characterMotor.moveDirection = Vector3.zero;
            var velocity = characterMotor.velocity;
            velocity.x = direction.x * speed; velocity.z = direction.z * speed;
            characterMotor.velocity = velocity;
            if (characterDirection) { characterDirection.forward = direction; characterDirection.moveVector = direction; }
            // Any grounded frame resets the ledge timer. LedgeGrace is 0.25 s of continuous air.
            if (characterMotor.isGrounded) ungroundedTime = 0f; else ungroundedTime += dt;
            if (inputBank && inputBank.jump.justPressed && characterMotor.isGrounded)
            {
                jumped = true;
                characterMotor.moveDirection = direction;
                // Slide speed is passed as a multiple of moveSpeed, with moveSpeed floored at 0.01
                // to avoid dividing by zero.
                GenericCharacterMain.ApplyJumpVelocity(characterMotor, characterBody, speed / Mathf.Max(0.01f, characterBody.moveSpeed), 1f, false);
                // The cancel uses up a jump.
                characterMotor.jumpCount++;
                // Momentum outlives this state, which exits right after.
                SevenSlideMomentum.Begin(characterBody, direction * speed);
                outer.SetNextStateToMain();
                return;
            }
            // The other skill inputs remain live during a slide: a ready
            // skill fires and claims its press; an unavailable one does nothing.
            if (inputBank && skillLocator)
            {
                // skill3 is left out; it is the slide's own button and is read as "held" below.
                HandleSkill(skillLocator.primary, ref inputBank.skill1);
                HandleSkill(skillLocator.secondary, ref inputBank.skill2);
                HandleSkill(skillLocator.special, ref inputBank.skill4);
            }
            bool held = inputBank && inputBank.skill3.down;
            if (SevenSlideRules.ShouldEnd(slideAge, held, ungroundedTime))
            {
                outer.SetNextStateToMain();
                return;
            }
        }
        // Once the slide_start clip is over, the roll loops — unless
        // another cast owns the model right now.
        var animator = GalbeZaelAccess.Find(gameObject);
        // The loop starts once StartClip has elapsed, and only if no other cast holds the model or
        // the current one is slide_start.
        if (animator && slideAge >= SevenSlideRules.StartClip
            && (Time.time >= animator.forcedUntil || animator.forced == "slide_start"))
            GalbeZaelAnimator.Cast(gameObject, "slide_loop", 1.3f);
        // speed is only computed on the authority. Elsewhere it stays 0, which gives the lowest
        // emission rates.
        effects?.SetSpeed(speed / Mathf.Max(0.01f, moveSpeedStat));
    }

    /// <summary>
    /// Without a body, sprint is taken as 1.45 × moveSpeedStat.
    /// </summary>
    private float SprintSpeed => characterBody ? characterBody.moveSpeed * characterBody.sprintingSpeedMultiplier : moveSpeedStat * 1.45f;

    private static void HandleSkill(GenericSkill skill, ref InputBankTest.ButtonState button)
    {
        if (!button.down || !skill) return;
        // A key-press skill never refires on a press that has already been claimed.
        if (skill.mustKeyPress && button.hasPressBeenClaimed) return;
        if (skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
    }

    public override void OnExit()
    {
        // Stop the looping sounds.
        if (loop) UnityEngine.Object.Destroy(loop);
        // These are null when the slide never began; the checks cover that.
        if (buzz) UnityEngine.Object.Destroy(buzz);
        effects?.End();
        if (started)
        {
            if (!jumped) // the jump cancel is the takeoff, not a slide end
            {
                GalbeZaelAnimator.Cast(gameObject, "slide_getup", SevenSlideRules.GetUpClip);
                SevenSlideSounds.Exit(gameObject);
            }
            else
            {
                // the jump interrupts the getup: clear the cast lock
                var animator = GalbeZaelAccess.Find(gameObject);
                // Zero releases the cast lock at once, so the jump animation can take the model.
                if (animator) animator.forcedUntil = 0f;
            }
        }
        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        // The direction is sent so remote copies slide the same way as the authority.
        writer.Write(direction);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        direction = reader.ReadVector3();
    }

    /// <summary>
    /// Only Skill priority or higher interrupts the slide.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
