using RoR2;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    /// <summary>Minimum-cooldown gate for short effect bursts: a new burst starts only once the
    /// previous one's duration (at least 0.15 s) has passed.</summary>
    internal sealed class BurstLimiter
    {
        private float nextAllowed;

        internal bool TryStart(float now, float duration)
        {
            // The small tolerance lets a call at exactly the allowed time pass despite float
            // rounding.
            if (now + 0.00001f < nextAllowed)
            {
                return false;
            }
            // For example, now = 10 with duration 0.05 allows the next burst at 10.15.
            nextAllowed = now + Mathf.Max(0.15f, duration);
            return true;
        }
    }
}
