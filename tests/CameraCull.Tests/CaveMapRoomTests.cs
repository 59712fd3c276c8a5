/*
 * Checks the geometry behind the cave map's room handling by calling its static helpers with
 * hand-made positions, rotations and sizes. It covers the depth score that says whether, and how
 * deeply, a point sits inside a turned room box. It also covers the key that names one cave across
 * loads, and the rule that decides when two room connections form a door.
 */
using CameraCull;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    public class CaveMapRoomTests
    {
        [Fact]
        public void RoomBoxFollowsTheRoomsYaw()
        {
            // A 10 x 2 room turned 90 degrees runs along world z.
            var center = new Vector3(10f, 0f, 10f);
            var rotation = Quaternion.Euler(0f, 90f, 0f);
            var size = new Vector3(10f, 4f, 2f);
            // The half extents are 5 m along the room's length and 1 m across. After the 90 degree
            // yaw the length lies along world z, so a point 4 m north is inside, while a point 4 m
            // east is outside and scores positive infinity.
            Assert.True(CaveMapFeature.RoomBoxDepth(center, rotation, size, new Vector3(10f, 0f, 14f)) <= 1f);
            Assert.True(float.IsPositiveInfinity(CaveMapFeature.RoomBoxDepth(center, rotation, size, new Vector3(14f, 0f, 10f))));
        }

        [Fact]
        public void RoomBoxAllowsAMetreAboveAndBelow()
        {
            var size = new Vector3(8f, 4f, 8f);
            // The half height is 2 m, and the extra metre makes 3 m each way: -2.8 is inside and
            // 3.2 is not.
            Assert.True(CaveMapFeature.RoomBoxDepth(Vector3.zero, Quaternion.identity, size, new Vector3(0f, -2.8f, 0f)) <= 1f);
            Assert.True(float.IsPositiveInfinity(CaveMapFeature.RoomBoxDepth(Vector3.zero, Quaternion.identity, size, new Vector3(0f, 3.2f, 0f))));
        }

        [Fact]
        public void PointDeeperInsideARoomScoresLower()
        {
            var size = new Vector3(8f, 4f, 8f);
            float centre = CaveMapFeature.RoomBoxDepth(Vector3.zero, Quaternion.identity, size, new Vector3(0.5f, 0f, 0f));
            float edge = CaveMapFeature.RoomBoxDepth(Vector3.zero, Quaternion.identity, size, new Vector3(3.5f, 0f, 0f));
            // The half width is 4 m; a point 0.5 m off centre must score lower than one at 3.5 m,
            // next to the wall.
            Assert.True(centre < edge);
        }

        [Fact]
        public void CaveKeyIgnoresCloneSuffixAndSmallDrift()
        {
            var rotation = Quaternion.Euler(0f, 31f, 0f);
            // The (Clone) suffix and a drift of 0.03 m leave the key unchanged, while a 1 m shift
            // or another prefab name gives a new key.
            string key = CaveMapFeature.BuildCaveKey("Crypt2(Clone)", new Vector3(100.01f, 5000f, -20f), rotation);
            Assert.Equal(key, CaveMapFeature.BuildCaveKey("Crypt2", new Vector3(100.04f, 5000f, -20f), rotation));
            Assert.NotEqual(key, CaveMapFeature.BuildCaveKey("Crypt2", new Vector3(101f, 5000f, -20f), rotation));
            Assert.NotEqual(key, CaveMapFeature.BuildCaveKey("Crypt3", new Vector3(100.01f, 5000f, -20f), rotation));
        }

        [Fact]
        public void ConnectionsOfTwoRoomsAtOneSpotFormADoor()
        {
            var spot = new Vector3(4f, 0f, 2f);
            // A door needs two different rooms, ends 0.3 m apart rather than 2 m, and the same
            // non-null connection name on both sides.
            Assert.True(CaveMapFeature.ConnectionsMeet("a", spot, "door", "b", spot + new Vector3(0.3f, 0f, 0f), "door"));
            Assert.False(CaveMapFeature.ConnectionsMeet("a", spot, "door", "a", spot, "door"));
            Assert.False(CaveMapFeature.ConnectionsMeet("a", spot, "door", "b", spot + new Vector3(2f, 0f, 0f), "door"));
            Assert.False(CaveMapFeature.ConnectionsMeet("a", spot, "door", "b", spot, "bars"));
            Assert.False(CaveMapFeature.ConnectionsMeet("a", spot, null, "b", spot, "door"));
        }
    }
}
