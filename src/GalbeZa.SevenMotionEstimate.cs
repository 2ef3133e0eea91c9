/*
 * Smoothing constants for motion estimates. For example, Blend for a 0.02-second tick gives 1 -
 * e^-0.25, about 0.22.
 */
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace GalbeZa
{
    internal static class SevenMotionEstimate
    {
        internal const float SmoothingSeconds = 0.08f;
        internal const float MaxSpeedSqr = 60f * 60f;

        /// Exponential-response blend factor for one fixed tick.
        internal static float Blend(float dt) => 1f - Mathf.Exp(-dt / SmoothingSeconds);
    }
}
