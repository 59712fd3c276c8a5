/*
 * Tests the pure math of CameraCollisionOrbit with System.Numerics vectors, so it runs without the
 * engine.
 */
using System.Numerics;
using CameraCull;
using Xunit;

namespace CameraCull.Tests
{
    public class CameraCollisionOrbitTests
    {
        [Fact]
        public void AnchorIsTheEyeOrTheEyeColumnAtCameraHeight()
        {
            Vector3 eye = new Vector3(1f, 2f, 3f);
            Vector3 requested = new Vector3(4f, 5f, -1f);
            Assert.Equal(eye, CameraCollisionOrbit.GetAnchor(eye, requested, false));
            // With the flag set, the anchor keeps the eye's x and z but takes the requested camera
            // height, 5.
            Assert.Equal(new Vector3(1f, 5f, 3f), CameraCollisionOrbit.GetAnchor(eye, requested, true));
        }

        [Fact]
        public void RetractMovesAlongTheOrbitButNotPastTheRequest()
        {
            Vector3 anchor = new Vector3(0f, 1f, 0f);
            Vector3 requested = new Vector3(0f, 1f, -4f);
            // Retract moves the given distance from the anchor toward the request: 1.5 of the 4
            // gives z -1.5, 9 is capped at the request, 0 stays at the anchor, and a zero-length
            // orbit returns the anchor.
            Assert.Equal(new Vector3(0f, 1f, -1.5f), CameraCollisionOrbit.Retract(anchor, requested, 1.5f));
            Assert.Equal(requested, CameraCollisionOrbit.Retract(anchor, requested, 9f));
            Assert.Equal(anchor, CameraCollisionOrbit.Retract(anchor, requested, 0f));
            Assert.Equal(anchor, CameraCollisionOrbit.Retract(anchor, anchor, 2f));
        }
    }
}
