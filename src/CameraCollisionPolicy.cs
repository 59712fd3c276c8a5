namespace CameraCull
{
    // The committed collision cut: the selected zoom is shortened to the shortest safe distance,
    // never below the floor set by "Minimum Distance After Cut (%)" and only when it shortens the
    // zoom by at least "Minimum Distance Reduction (m)".
    internal static class CameraCollisionPolicy
    {
        // The floor is a percentage of the configured maximum distance, never below the game's
        // minimum. Example: 10% of 35 m gives 3.5 m; with a minimum of 4 m it gives 4 m.
        internal static float MinimumCutDistance(float configured, float minimumPercent, float minimum)
        {
            float percent = minimumPercent < 0f ? 0f : minimumPercent > 100f ? 100f : minimumPercent;
            float floor = configured * percent / 100f;
            return floor > minimum ? floor : minimum;
        }

        // Example: selected 10, safe 3, floor 3.5 and a 2 m reduction give a cut of 3.5. Selected
        // 10, safe 9 and a 2 m reduction give no cut, since 1 m is not enough.
        internal static bool TryChooseCut(
            float selected,
            float safe,
            float minimum,
            float configured,
            float minimumPercent,
            float minimumAbsoluteReduction,
            out float cut)
        {
            cut = selected;
            if (!IsFinite(selected) || !IsFinite(safe) || !IsFinite(minimum) || !IsFinite(configured)
                || !IsFinite(minimumPercent) || !IsFinite(minimumAbsoluteReduction))
            {
                return false;
            }

            float floor = MinimumCutDistance(configured, minimumPercent, minimum);
            float candidate = safe > floor ? safe : floor;
            // The cut must shorten the zoom, and by at least the configured reduction.
            float reduction = selected - candidate;
            if (reduction <= 0.005f || reduction < minimumAbsoluteReduction)
            {
                return false;
            }

            cut = candidate;
            return true;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
