using System;

namespace CameraCull
{
    // In first person, an outward (negative) scroll tick is swallowed until a second one arrives;
    // inward ticks pass through and disarm the gate.
    internal sealed class FirstPersonScrollGate
    {
        private bool outwardScrollArmed;

        // Returns the value unchanged when the guard is off or the view is not first person.
        internal float Filter(float scroll, bool firstPerson, bool requireTwoScrolls)
        {
            if (!firstPerson || !requireTwoScrolls) { Reset(); return scroll; }
            // Values within ±0.001 pass through without changing the armed state.
            if (scroll > .001f) { Reset(); return scroll; }
            if (scroll >= -.001f) return scroll;
            // The first outward tick is swallowed and arms the gate. For example, -0.1 then -0.1
            // gives 0 then -0.1.
            if (!outwardScrollArmed) { outwardScrollArmed = true; return 0f; }

            Reset();
            return scroll;
        }

        internal void Reset() { outwardScrollArmed = false; }
    }

    internal static class FirstPersonEquipmentPolicy
    {
        // Preserve a stricter game value; otherwise use a tiny bounded first-person equipment near plane.
        internal static float StableNearClip(float original)
        {
            // NaN, infinite or non-positive values give 0.05. Otherwise 0.3 becomes 0.05 and 0.01
            // stays 0.01.
            if (float.IsNaN(original) || float.IsInfinity(original) || original <= 0f) return 0.05f;
            return Math.Min(original, 0.05f);
        }
    }
}
