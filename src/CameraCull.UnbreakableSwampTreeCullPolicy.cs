/*
 * A native tree qualifies when it is the SwampTree2 prefab, has an up-dot of at least 0.9, and is
 * at least 1.05 times taller than it is wide.
 */
namespace CameraCull
{
    internal static class UnbreakableSwampTreeCullPolicy
    {
        internal const float MinimumUprightDot = 0.9f;
        internal const float MinimumVerticalToHorizontalRatio = 1.05f;

        internal static bool IsUprightNativeTree(
            bool isSwampTree2Prefab,
            float worldUpDot,
            float verticalExtent,
            float horizontalExtent)
        {
            return isSwampTree2Prefab &&
                   worldUpDot >= MinimumUprightDot &&
                   IsVisuallyVertical(verticalExtent, horizontalExtent);
        }

        /// <summary>
        /// For example, a horizontal extent of 2 needs a vertical extent of at least 2.1, and zero
        /// height always fails.
        /// </summary>
        internal static bool IsVisuallyVertical(float verticalExtent, float horizontalExtent)
        {
            return verticalExtent > 0f &&
                   horizontalExtent >= 0f &&
                   verticalExtent >= horizontalExtent * MinimumVerticalToHorizontalRatio;
        }

        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        internal static bool IsNativeGuckSackVisual(bool isGuckSackPrefab)
        {
            return isGuckSackPrefab;
        }
    }
}
