/*
 * Two small adjustments to bow trajectory preview values.
 */
using System;
using UnityEngine;

namespace CameraCull
{
    internal static class BowTrajectoryMath
    {
        internal static float ReplaceBowVelocityContribution(
            float previewVelocity,
            float baseBowVelocity,
            float liveBowVelocity)
        {
            // For example, preview 50, base 40 and live 45 give 55.
            return previewVelocity - baseBowVelocity + liveBowVelocity;
        }

        internal static void ApplyPathArrowRange(
            ref float gravity,
            ref float ttl,
            float range)
        {
            range = Math.Min(1f, range);
            if (range <= 0f)
            {
                return;
            }

            // Range 1 doubles ttl and halves gravity.
            ttl = ttl * (1f + range);
            gravity = gravity * (1f - range * 0.5f);
        }
    }
}
