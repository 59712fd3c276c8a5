/*
 * A tree qualifies only with both identity and base present and an up-dot of at least 0.8.
 */
namespace CameraCull
{
    internal static class SwampTreeCullPolicy
    {
        internal const float MinimumUprightDot = 0.8f;

        internal static bool IsBreakableVerticalSwampTree(
            bool hasSwampTreeIdentity,
            bool hasTreeBase,
            float worldUpDot)
        {
            return hasSwampTreeIdentity && hasTreeBase && worldUpDot >= MinimumUprightDot;
        }
    }
}
