using UnityEngine;

namespace GalbeZa
{
    /// Tuning for the lightning ball: it cruises until enemies are in reach,
    /// then slows almost to a stop over them.
    internal static class SevenBallRules
    {
        internal const float CruiseSpeed = 22f;
        internal const float ContactSpeed = 1f;
        internal const float Radius = 8f;
        internal const float Lifetime = 4f;
        internal const float TickInterval = 0.25f;
        internal const float BrakeRate = 16f;
        internal const float AccelerateRate = 5f;
        internal const float SkinMinSaturation = 0.55f;

        internal static float ProcCoefficient = 0.1f;

        internal static float Speed(bool hasEnemies)
        {
            return hasEnemies ? ContactSpeed : CruiseSpeed;
        }

        /// Eases the speed toward its target, braking faster than it speeds up.
        internal static float Approach(float current, bool hasEnemies, float dt)
        {
            float target = Speed(hasEnemies);
            float rate = target < current ? BrakeRate : AccelerateRate;
            // Frame-rate independent. At 60 fps, braking from 22 toward 1 closes 1 − e^(−16/60) ≈
            // 23% of the gap per frame, while speeding up closes only ≈ 8%.
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-rate * dt));
        }
    }
}
