using CameraCull;
using Xunit;

namespace CameraCull.Tests
{
    public class CameraCollisionPolicyTests
    {
        [Fact]
        public void FloorIsPercentOfConfiguredDistanceButNotBelowMinimum()
        {
            Assert.Equal(3.5f, CameraCollisionPolicy.MinimumCutDistance(35f, 10f, 0.58f), 4);
            Assert.Equal(4f, CameraCollisionPolicy.MinimumCutDistance(35f, 10f, 4f), 4);
        }

        [Fact]
        public void CutGoesToTheSafeDistanceAboveTheFloor()
        {
            Assert.True(CameraCollisionPolicy.TryChooseCut(10f, 6f, 0.58f, 35f, 10f, 2f, out float cut));
            Assert.Equal(6f, cut, 4);
        }

        [Fact]
        public void CutStopsAtTheFloor()
        {
            Assert.True(CameraCollisionPolicy.TryChooseCut(10f, 1f, 0.58f, 35f, 10f, 2f, out float cut));
            Assert.Equal(3.5f, cut, 4);
        }

        [Fact]
        public void NoCutWhenTheReductionIsTooSmall()
        {
            // 10 to 9 shortens by 1 m, less than the 2 m reduction.
            Assert.False(CameraCollisionPolicy.TryChooseCut(10f, 9f, 0.58f, 35f, 10f, 2f, out _));
            // The floor (4.2 m) leaves only 0.8 m of reduction from 5 m.
            Assert.False(CameraCollisionPolicy.TryChooseCut(5f, 1f, 0.58f, 35f, 12f, 2f, out _));
            // At or below the floor there is nothing to cut, even with no required reduction.
            Assert.False(CameraCollisionPolicy.TryChooseCut(3f, 1f, 0.58f, 35f, 10f, 0f, out _));
        }
    }
}
