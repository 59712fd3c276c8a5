using System.Numerics;

namespace CameraCull
{
    // The pivot and the pulled-in position of the camera orbit while the collision cylinder holds
    // the camera back.
    internal static class CameraCollisionOrbit
    {
        // A horizontal-only orbit (the advanced camera without height clearance) pivots on the eye
        // column at the camera's own height, so a pull-in moves the camera level toward the player.
        internal static Vector3 GetAnchor(Vector3 eye, Vector3 requested, bool horizontalOnly)
        {
            return horizontalOnly ? new Vector3(eye.X, requested.Y, eye.Z) : eye;
        }

        // The point safeDistance from the anchor toward the requested position, never past it.
        // Example: anchor (0,0,0), requested (0,0,-4), safe 1.5 gives (0,0,-1.5).
        internal static Vector3 Retract(Vector3 anchor, Vector3 requested, float safeDistance)
        {
            Vector3 offset = requested - anchor;
            float length = offset.Length();
            if (length <= 1e-5f || safeDistance <= 0f) return anchor;
            if (safeDistance >= length) return requested;
            return anchor + offset * (safeDistance / length);
        }
    }
}
