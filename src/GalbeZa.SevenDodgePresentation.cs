using System;

namespace GalbeZa
{
    /// Which animation clip a dodge plays and how the clips blend into each other.
    internal static class SevenDodgePresentation
    {
        internal static bool IsDash(string clip)
        {
            // A null clip counts as no dash, run or slide, and never throws.
            return clip == "dash_ground" || (clip?.StartsWith("dash_air_") ?? false);
        }

        internal static bool IsRun(string clip)
        {
            return clip?.StartsWith("weapon_run") ?? false;
        }

        internal static bool IsSlide(string clip)
        {
            return clip?.StartsWith("slide_") ?? false;
        }

        /// On the ground there is one dash; in the air the clip follows the
        /// stronger of the two input axes.
        internal static string Select(bool airborne, float forward, float right)
        {
            if (!airborne) return "dash_ground";
            // Ties go to the forward axis. Zero input in the air picks dash_air_forward.
            if (Math.Abs(right) > Math.Abs(forward))
                return right > 0f ? "dash_air_right" : "dash_air_left";
            return forward >= 0f ? "dash_air_forward" : "dash_air_back";
        }

        internal static bool IsOneShot(string clip)
        {
            return IsDash(clip) ||
                clip == "ability_storm_cloud_start" ||
                clip == "ability_storm_cloud_end" ||
                clip == "slide_start" ||
                clip == "slide_getup" ||
                (clip?.StartsWith("melee_") ?? false);
        }

        internal static bool AllowsAim(string clip) => IsSlide(clip);

        internal static float BlendDuration(string previous, string next, bool forced)
        {
            // The first matching rule wins, and rules on the incoming clip come first. A dash into
            // jump_air blends in 0.06 s, not 0.26.
            if (next == "jump_air") return 0.06f;
            if (next?.StartsWith("melee_") == true) return 0.06f;
            if (forced && IsDash(next)) return 0.055f;
            if (forced && next == "slide_start") return 0.08f;
            if (IsSlide(previous) && IsSlide(next)) return 0.1f;
            if (previous == "slide_getup") return 0.2f;
            if (IsDash(previous)) return 0.26f;
            if (IsRun(previous) && IsRun(next)) return 0.22f;
            return 0.14f;
        }

        /// Playback position for a clip stretched over the given duration, kept
        /// just short of its last frame.
        internal static float ClipTime(float elapsed, float duration, float length)
        {
            // Duration is floored at 0.01 s so it never divides by zero. Example: 0.2 s into a 0.4
            // s dash on a 1 s clip gives 0.5 × 0.999 = 0.4995.
            float progress = Math.Max(0f, Math.Min(1f, elapsed / Math.Max(0.01f, duration)));
            return progress * Math.Max(0f, length - 0.001f);
        }
    }
}
