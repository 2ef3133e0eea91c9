using System;
using RoR2;
using UnityEngine;

namespace GalbeZa;

/// <summary>
/// Momentum persistence after a slide's jump cancel hands control back to
/// the CharacterMotor. On the authority, the carried horizontal velocity is
/// reapplied each physics step until it drops to sprint speed, the body
/// lands, a wall blocks it, or the carry times out.
/// </summary>
public sealed class SevenSlideMomentum : MonoBehaviour
{
    private CharacterBody body;
    private CharacterMotor motor;
    private Vector3 carried;
    private float age;

    internal static void Begin(CharacterBody body, Vector3 horizontalVelocity)
    {
        // Only the authority carries momentum; other copies get no component.
        if (!body || !body.characterMotor || !body.hasEffectiveAuthority) return;
        horizontalVelocity.y = 0f;
        var existing = body.GetComponent<SevenSlideMomentum>();
        // A second jump cancel reuses the component and restarts the carry rather than stacking
        // two.
        var carry = existing ? existing : body.gameObject.AddComponent<SevenSlideMomentum>();
        carry.body = body; carry.motor = body.characterMotor;
        carry.carried = horizontalVelocity; carry.age = 0f; carry.enabled = true;
    }

    private void FixedUpdate()
    {
        if (!body || !motor) { UnityEngine.Object.Destroy(this); return; }
        float dt = Time.fixedDeltaTime;
        age += dt;
        var horizontal = motor.velocity; horizontal.y = 0f;
        float cap = body.moveSpeed * body.sprintingSpeedMultiplier;
        // Grounding after a short grace means support took over; a collapse
        // below the blocked fraction means a wall did.
        bool landed = age > 0.1f && motor.isGrounded;
        // Real horizontal speed is compared with the carry from before this step. For example,
        // with a carry of 20, below 12 counts as blocked.
        bool blocked = age > 0.05f
            && horizontal.magnitude < carried.magnitude * SevenSlideRules.CarryBlockedFraction;
        carried = SevenSlideRules.CarryStep(carried,
            body.inputBank ? body.inputBank.moveVector : Vector3.zero, dt);
        // Once the carry decays to sprint speed or less, the motor's own velocity takes over.
        if (landed || blocked || carried.magnitude <= cap || age > SevenSlideRules.CarryMaxSeconds)
        { UnityEngine.Object.Destroy(this); return; }
        // Vertical velocity is left to the motor; only x and z are replaced.
        motor.velocity = new Vector3(carried.x, motor.velocity.y, carried.z);
    }
}
