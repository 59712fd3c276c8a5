/*
 * Tests the filter that keeps the camera's contact distance steady. Select takes the tip position,
 * the view direction, the measured and previous distances, and two contact flags, one for this
 * frame and one for the last. It remembers the pose between calls, so each test builds up state
 * through a sequence of calls on one instance.
 */
using System.Numerics;
using CameraCull;
using Xunit;

namespace CameraCull.Tests
{
    public class CameraCylinderContactDistanceTests
    {
        private static readonly Vector3 Tip = new Vector3(10f, 2f, 5f);
        private static readonly Vector3 Back = new Vector3(0f, 0f, -1f);

        [Fact]
        public void SteadyContactKeepsThePreviousDistanceAgainstALongerReading()
        {
            var filter = new CameraCylinderContactDistance();
            // The first call takes 2 and records the pose. The second, with the same tip and
            // direction and contact in both frames, keeps 2 against the longer 2.4.
            Assert.Equal(2f, filter.Select(Tip, Back, 2f, 0f, false, true));
            Assert.Equal(2f, filter.Select(Tip, Back, 2.4f, 2f, true, true));
        }

        [Fact]
        public void ShorterReadingIsAlwaysTaken()
        {
            var filter = new CameraCylinderContactDistance();
            filter.Select(Tip, Back, 2f, 0f, false, true);
            // A shorter reading, 1.5, is taken even though nothing moved.
            Assert.Equal(1.5f, filter.Select(Tip, Back, 1.5f, 2f, true, true));
        }

        [Fact]
        public void MovementNewContactNoContactOrResetTakeTheMeasuredDistance()
        {
            var filter = new CameraCylinderContactDistance();
            filter.Select(Tip, Back, 2f, 0f, false, true);
            // The character moved 5 cm.
            Assert.Equal(2.4f, filter.Select(Tip + new Vector3(0.05f, 0f, 0f), Back, 2.4f, 2f, true, true));
            // The view turned about 1 degree.
            Assert.Equal(2.6f, filter.Select(Tip + new Vector3(0.05f, 0f, 0f), Vector3.Normalize(new Vector3(0.0175f, 0f, -1f)), 2.6f, 2.4f, true, true));
            // No contact now, or no contact last frame.
            Assert.Equal(3f, filter.Select(Tip + new Vector3(0.05f, 0f, 0f), Vector3.Normalize(new Vector3(0.0175f, 0f, -1f)), 3f, 2.6f, true, false));
            Assert.Equal(3.2f, filter.Select(Tip + new Vector3(0.05f, 0f, 0f), Vector3.Normalize(new Vector3(0.0175f, 0f, -1f)), 3.2f, 3f, false, true));
            // After Reset, the next reading, 3.5, is taken as measured.
            filter.Reset();
            Assert.Equal(3.5f, filter.Select(Tip, Back, 3.5f, 3f, true, true));
        }
    }
}
