/*
 * Checks two face-growth helpers. ExpandExteriorAxis moves a part's faces out to a visible bound
 * only where no other part lies beyond the face, and only by up to 0.5. ExpandAssignedFace pushes
 * a face out to points over its rectangle, within a 0.002 allowance, on allowed sides and within
 * 0.5.
 */
using CameraCull;
using Xunit;

namespace CameraCull.Tests
{
    public class NativeConstructionFitGeometryTests
    {
        [Fact]
        public void ExteriorFaceGrowsToTheVisibleBound()
        {
            // Both faces are exterior here, so they grow by 0.1 and 0.3 to reach −0.1 and 2.3.
            NativeConstructionFitGeometry.ExpandExteriorAxis(0f, 2f, 0f, 2f, -0.1f, 2.3f, 0.002f, 0.5f, out float min, out float max);
            Assert.Equal(-0.1f, min);
            Assert.Equal(2.3f, max);
        }

        [Fact]
        public void FaceInsideTheAssemblyStays()
        {
            // The union reaches past the minimum face, so that face is shared with another part.
            NativeConstructionFitGeometry.ExpandExteriorAxis(0f, 2f, -1f, 2f, -0.1f, 2.3f, 0.002f, 0.5f, out float min, out float max);
            Assert.Equal(0f, min);
            Assert.Equal(2.3f, max);
        }

        [Fact]
        public void ExteriorGrowthBeyondTheLimitIsRefused()
        {
            // Growing the minimum face to −0.6 would move it by 0.6, past 0.5, so it stays at 0.
            // The maximum face moves by exactly 0.5 to 2.5, which is allowed.
            NativeConstructionFitGeometry.ExpandExteriorAxis(0f, 2f, 0f, 2f, -0.6f, 2.5f, 0.002f, 0.5f, out float min, out float max);
            Assert.Equal(0f, min);
            Assert.Equal(2.5f, max);
        }

        [Fact]
        public void PointOverTheFacePushesIt()
        {
            float min = 0f, max = 1f;
            NativeConstructionFitGeometry.ExpandAssignedFace(1.3f, 0.5f, 0.5f, 0f, 1f, 0f, 1f, 0f, 1f, 0.5f, true, true, ref min, ref max);
            // A smaller point, 1.2, never pulls the face back from 1.3.
            NativeConstructionFitGeometry.ExpandAssignedFace(1.2f, 0.5f, 0.5f, 0f, 1f, 0f, 1f, 0f, 1f, 0.5f, true, true, ref min, ref max);
            NativeConstructionFitGeometry.ExpandAssignedFace(-0.2f, 0.5f, 0.5f, 0f, 1f, 0f, 1f, 0f, 1f, 0.5f, true, true, ref min, ref max);
            Assert.Equal(-0.2f, min);
            Assert.Equal(1.3f, max);
        }

        [Fact]
        public void PointBesideTheFaceDoesNotPushIt()
        {
            float min = 0f, max = 1f;
            // Its first tangent lies 0.01 outside the face rectangle, beyond the 0.002 allowance.
            NativeConstructionFitGeometry.ExpandAssignedFace(1.3f, 1.01f, 0.5f, 0f, 1f, 0f, 1f, 0f, 1f, 0.5f, true, true, ref min, ref max);
            Assert.Equal(1f, max);
            // At 1.001 the point is only 0.001 outside, within the allowance, so it pushes the
            // face to 1.3.
            NativeConstructionFitGeometry.ExpandAssignedFace(1.3f, 1.001f, 0.5f, 0f, 1f, 0f, 1f, 0f, 1f, 0.5f, true, true, ref min, ref max);
            Assert.Equal(1.3f, max);
        }

        [Fact]
        public void AssignedFaceGrowsOnlyOnAllowedSidesAndWithinTheLimit()
        {
            float min = 0f, max = 1f;
            // With the minimum side not allowed, −0.2 leaves the minimum at 0.
            NativeConstructionFitGeometry.ExpandAssignedFace(-0.2f, 0.5f, 0.5f, 0f, 1f, 0f, 1f, 0f, 1f, 0.5f, false, true, ref min, ref max);
            // 1.6 would move the maximum face by 0.6, past 0.5, so it stays at 1.
            NativeConstructionFitGeometry.ExpandAssignedFace(1.6f, 0.5f, 0.5f, 0f, 1f, 0f, 1f, 0f, 1f, 0.5f, false, true, ref min, ref max);
            Assert.Equal(0f, min);
            Assert.Equal(1f, max);
        }
    }
}
