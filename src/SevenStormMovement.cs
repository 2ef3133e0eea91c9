/*
 * Slows a character motor to a crawl for as long as one instance lives. Construction stops
 * horizontal motion and, if the motor is airborne, adds an anti-gravity grant and stops vertical
 * motion as well. Tick then steers at a small fraction of speed, and Dispose undoes all of this
 * exactly once; any Tick after Dispose is ignored.
 */
using System;
using RoR2;
using UnityEngine;

namespace GalbeZa
{
    internal sealed class SevenStormMovement : IDisposable
    {
        internal const float SpeedFraction = .15f;
        readonly CharacterMotor motor;
        readonly bool hover;
        bool released;

        internal SevenStormMovement(CharacterMotor motor)
        {
            this.motor = motor;
            if (!motor) return;
            hover = !motor.isGrounded;
            if (hover)
            {
                // Released once in Dispose.
                CharacterGravityParameters gravity = motor.gravityParameters;
                ++gravity.channeledAntiGravityGranterCount;
                motor.gravityParameters = gravity;
            }
            Vector3 velocity = motor.velocity;
            velocity.x = velocity.z = 0; if (hover) velocity.y = 0;
            motor.velocity = velocity;
        }

        internal void Tick(Vector3 input)
        {
            if (released || !motor) return;
            input.y = 0;
            // Vertical input is dropped and the length is clamped, so an input of length 2 yields
            // a move direction of magnitude 0.15.
            motor.moveDirection = Vector3.ClampMagnitude(input, 1f) * SpeedFraction;
            if (hover) { Vector3 velocity = motor.velocity; velocity.y = 0; motor.velocity = velocity; }
        }

        public void Dispose()
        {
            if (released) return;
            released = true;
            if (!motor) return;
            motor.moveDirection = Vector3.zero;
            if (hover)
            {
                CharacterGravityParameters gravity = motor.gravityParameters;
                // Flooring at zero keeps the grant count from going negative.
                gravity.channeledAntiGravityGranterCount = Math.Max(0, gravity.channeledAntiGravityGranterCount - 1);
                motor.gravityParameters = gravity;
            }
        }
    }
}
