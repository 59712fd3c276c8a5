using System.Numerics;

namespace CameraCull
{
    // The contact timeline of the outdoor collision cylinder. While contact goes on and neither the
    // character nor the view has moved since the last frame, the geometry in the cylinder's path
    // is the same, so a longer reading is sampling noise and the previous safe distance is kept. A
    // shorter reading is always taken, so the camera never stays inside a surface.
    internal sealed class CameraCylinderContactDistance
    {
        // 1 cm of character travel, or about 0.1 degree of view turn, counts as movement.
        private const float TipTolerance = 0.01f;
        private const float ViewDotTolerance = 0.9999985f;

        private bool hasPose;
        private Vector3 lastTip;
        private Vector3 lastViewBack;

        internal void Reset()
        {
            hasPose = false;
            lastTip = Vector3.Zero;
            lastViewBack = Vector3.Zero;
        }

        internal float Select(
            Vector3 tip,
            Vector3 viewBack,
            float measuredSafe,
            float previousSafe,
            bool wasCollidingLastFrame,
            bool contactNow)
        {
            bool steady = hasPose
                && Vector3.DistanceSquared(tip, lastTip) <= TipTolerance * TipTolerance
                && IsSameDirection(viewBack, lastViewBack);
            hasPose = true;
            lastTip = tip;
            lastViewBack = viewBack;

            if (contactNow && wasCollidingLastFrame && steady && previousSafe > 0f && measuredSafe > previousSafe)
            {
                return previousSafe;
            }
            return measuredSafe;
        }

        private static bool IsSameDirection(Vector3 a, Vector3 b)
        {
            float lengths = a.Length() * b.Length();
            return lengths > 1e-6f && Vector3.Dot(a, b) >= ViewDotTolerance * lengths;
        }
    }
}
