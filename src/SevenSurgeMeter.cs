using UnityEngine;

namespace GalbeZa
{
    /// <summary>
    /// Seven's Power Surge meter, run on the server by SevenRuntime. Electrical damage fills it; a
    /// full meter starts a 30 s surge, during which it does not charge.
    /// </summary>
    internal sealed class SevenSurgeMeter
    {
        internal const float Duration = 30f;
        /// <summary>
        /// How long the HUD keeps showing recent electrical damage after the last hit.
        /// </summary>
        internal const float ActivityWindow = 1.5f;

        internal float Charge { get; private set; }
        internal bool Active { get; private set; }
        internal float Remaining { get; private set; }
        internal float HudActivityRemaining { get; private set; }

        /// <summary>
        /// Adds depleted / (bodyDamage × chargeMultiple): at the default 20 and a damage stat of
        /// 12, 240 damage fills the meter. True only on the call that starts the surge.
        /// </summary>
        internal bool AddDamage(float depleted, float bodyDamage, float chargeMultiple)
        {
            if (Active) return false;
            Charge += depleted / (bodyDamage * chargeMultiple);
            if (Charge < 1f) return false;
            Active = true;
            Remaining = Duration;
            Charge = 0f;
            return true;
        }

        internal void ObserveElectricalDamage() { HudActivityRemaining = ActivityWindow; }

        internal void Tick(float dt)
        {
            HudActivityRemaining = Mathf.Max(0f, HudActivityRemaining - dt);
            if (!Active) return;
            Remaining = Mathf.Max(0f, Remaining - dt);
            if (Remaining <= 0f) Active = false;
        }

        internal void Reset()
        {
            Charge = 0f;
            Active = false;
            Remaining = 0f;
            HudActivityRemaining = 0f;
        }
    }
}
