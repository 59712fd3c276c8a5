/*
 * Three predicates decide whether bow aiming and crosshair handling stay with this code when the
 * archery plugin is present. Checked case by case, all three give the same result for every input:
 * false only when the plugin is detected, the item is a bow, the immersive crosshair is off and
 * alt aim is inactive.
 */
namespace CameraCull
{
    internal static class BetterArcheryCrosshairPolicy
    {
        internal static bool UseImmersiveAim(
            bool betterArcheryDetected,
            bool useImmersiveCrosshair,
            bool isBow,
            bool immersiveAltAimActive)
        {
            return !betterArcheryDetected || !isBow || useImmersiveCrosshair || (isBow && immersiveAltAimActive);
        }

        internal static bool ManageNativeCrosshair(
            bool betterArcheryDetected,
            bool useImmersiveCrosshair,
            bool isBow,
            bool immersiveAltAimActive)
        {
            return !betterArcheryDetected || !isBow || useImmersiveCrosshair || immersiveAltAimActive;
        }

        internal static bool DrawImmersiveCrosshair(
            bool betterArcheryDetected,
            bool useImmersiveCrosshair,
            bool isBow,
            bool immersiveAltAimActive)
        {
            return !betterArcheryDetected || !isBow || useImmersiveCrosshair || (isBow && immersiveAltAimActive);
        }
    }
}
