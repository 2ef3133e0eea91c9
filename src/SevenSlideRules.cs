using System;
using UnityEngine;

namespace GalbeZa;

/// <summary>
/// Pure slide tuning and predicates. The slide speed is the sprint speed
/// times a floor plus an exponentially decaying burst.
/// </summary>
internal static class SevenSlideRules
{
    internal const float StartClip = 0.5f;
    internal const float GetUpClip = 0.533f;
    internal const float MinSlide = 0.6f;
    internal const float MaxSlide = 1.3f;
    internal const float BurstBonus = 1.3f;
    internal const float BurstDecay = 0.55f;
    internal const float Floor = 1.3f;
    internal const float SteerRadiansPerSecond = 1.6f;
    internal const float AirWindow = 0.75f;
    internal const float AirDropAcceleration = 20f;
    internal const float LedgeGrace = 0.25f;
    // Momentum carry after a jump cancel: the carried velocity decays each
    // second, can be steered by input, and stops once the real velocity
    // falls below CarryBlockedFraction of it.
    internal const float CarryDecayPerSecond = 0.22f;
    internal const float CarrySteerRadiansPerSecond = 2.2f;
    internal const float CarryBlockedFraction = 0.6f;
    internal const float CarryMaxSeconds = 3f;

    /// <summary>
    /// Floor 1.3 plus burst 1.3·e^(−age/0.55). Age is clamped at 0, so the peak is 2.6 × sprint.
    /// </summary>
    internal static float Speed(float age, float sprintSpeed) =>
        sprintSpeed * (Floor + BurstBonus * (float)Math.Exp(-Math.Max(0f, age) / BurstDecay));

    /// <summary>One momentum frame: the input steers the carried direction,
    /// then the magnitude decays.</summary>
    internal static Vector3 CarryStep(Vector3 carried, Vector3 input, float dt)
    {
        input.y = 0f;
        float magnitude = carried.magnitude;
        // A near-zero carry returns zero instead of dividing by a tiny magnitude.
        if (magnitude < 1e-4f) return Vector3.zero;
        var horizontal = carried / magnitude;
        if (input.sqrMagnitude > 0.01f)
            horizontal = Vector3.RotateTowards(horizontal, input.normalized,
                CarrySteerRadiansPerSecond * dt, 0f);
        // Keeps 78% per second. At dt 0.02 that is about 0.995 per step.
        return horizontal * (magnitude * (float)Math.Pow(1f - CarryDecayPerSecond, dt));
    }

    /// <summary>
    /// Ledge and MaxSlide end the slide whether or not the button is held. Releasing only counts
    /// after MinSlide (0.6 s).
    /// </summary>
    internal static bool ShouldEnd(float age, bool held, float ungrounded) =>
        ungrounded >= LedgeGrace
        || age >= MaxSlide
        || (age >= MinSlide && !held);
}
