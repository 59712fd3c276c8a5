using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CameraCull.Tests
{
    // Camera collision, its ignore options and the distance cut, played through the example's
    // world: two woodwalls stand behind the player with their fitted faces at z -5.25.
    public class CameraCollisionJobTests : TestWorld
    {
        private static readonly FieldInfo DistanceField = typeof(GameCamera).GetField("m_distance", BindingFlags.Instance | BindingFlags.NonPublic);

        private static float Distance() => (float)DistanceField.GetValue(GameCamera.instance);
        private Vector3 CameraPosition => World.Camera.transform.position;
        private float Reach => Vector3.Distance(CameraPosition, GameCamera.instance.GetOffsetedEyePos());
        private static Collider Named(string name) => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).First(c => c.name == name);
        private static bool Ignored(Collider collider) => Plugin.Controller.ShouldIgnoreCameraCollider(collider);

        // A built piece of that name away from the world's objects.
        private static Collider BuiltPiece(string name)
        {
            var piece = new GameObject(name);
            piece.transform.position = new Vector3(40f, 0f, 40f);
            piece.AddComponent<Piece>();
            return piece.AddComponent<BoxCollider>();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WallBehind_PullsTheCameraIn_ThenItReturnsAtTheRecoverySpeedOnceClear(bool newCollision)
        {
            Run("set Camera EnableNewCameraCollision " + newCollision, "set Camera ThirdPersonCameraDistance 8", "set Camera EnableCameraDistanceSmoothing false",
                "set Camera EnableCollisionDistanceTransition false", "set Camera CameraCollisionRecoverySpeed 3", "scroll -1", "scroll -1", "frames 30");
            Assert.Equal(8f, Distance(), 3);
            Assert.InRange(CameraPosition.z, -5.2f, -4.5f);

            // Clear of the wall the camera holds 0.2 s, then moves out 3 m/s, 0.05 m a frame.
            Run("teleport 6 0 0");
            float held = Reach;
            Run("frames 10");
            Assert.Equal(held, Reach, 3);
            Run("frames 20");
            Assert.InRange(Reach - held, 0.85f, 1.0f);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ContactHeldTwoSecondsWithoutABreak_BecomesTheNewDistance_MarkedOnTheHud(bool newCollision)
        {
            Run("set Camera EnableNewCameraCollision " + newCollision, "set Camera ThirdPersonCameraDistance 12", "set Camera EnableCameraDistanceSmoothing false",
                "scroll -1", "scroll -1", "scroll -1", "scroll -1", "frames 90");
            // A break of more than 0.2 s starts the two seconds again.
            Run("teleport 6 0 0", "frames 30", "teleport 0 0 0", "frames 90");
            Assert.Equal(12f, Distance(), 3);

            Run("frames 40");
            float cut = Distance();
            Assert.InRange(cut, 4.5f, 5.25f);
            Assert.Equal(Reach, cut, 1);
            Assert.Contains("Cut: text \"\u2193\"", Print());
            // The cut is the new baseline: clear of the wall the camera stays at it.
            Run("teleport 6 0 0", "frames 60");
            Assert.Equal(cut, Distance(), 3);
            Assert.Equal(cut, Reach, 1);
        }

        [Fact]
        public void Cut_StopsAtTheMinimumPercentOfTheConfiguredDistance_AndALaterCutNeedsTheMinimumReduction()
        {
            Run("set Camera ThirdPersonCameraDistance 12", "set Camera EnableCameraDistanceSmoothing false", "set Camera CollisionDistanceMinimumPercent 50",
                "scroll -1", "scroll -1", "scroll -1", "scroll -1", "frames 150");
            Assert.Equal(6f, Distance(), 3);
            // From 6 m the wall would take 1 m: less than the 2 m reduction.
            Run("set Camera CollisionDistanceMinimumPercent 10", "frames 150");
            Assert.Equal(6f, Distance(), 3);
            Run("set Camera CollisionDistanceMinimumAbsoluteReduction 0.5", "frames 150");
            Assert.InRange(Distance(), 4.5f, 5.25f);
        }

        [Fact]
        public void IgnoreOptions_EachOpensOnlyItsOwnKind_WhileWallsFloorsRoofsAndBuiltLogsStaySolid()
        {
            Run("damage 0 0 -3", "set Camera_occlusion IgnoreBoatCollision true");
            Collider[] kinds = { Named("Beech1"), Named("wood_pole_log(Clone)"), BuiltPiece("piece_groundtorch_wood"), Named("Greydwarf"), Named("Karve") };
            string[] options = { "IgnoreVegetationCollision", "IgnoreHousePillarCollision", "IgnoreHouseLightCollision", "IgnoreEntityCollision", "IgnoreBoatCollision" };
            Collider[] solid = { Named("woodwall(Clone)"), Named("wood_floor(Clone)"), Named("wood_roof(Clone)"), BuiltPiece("beech_log_wall") };

            Assert.All(kinds, kind => Assert.True(Ignored(kind), kind.name));
            Assert.All(solid, piece => Assert.False(Ignored(piece), piece.name));
            Assert.True(Ignored(World.Player.GetComponent<Collider>()));
            for (int i = 0; i < options.Length; i++)
            {
                Run("set Camera_occlusion " + options[i] + " false");
                for (int k = 0; k < kinds.Length; k++) Assert.True(Ignored(kinds[k]) == (k != i), options[i] + " off: " + kinds[k].name);
                Run("set Camera_occlusion " + options[i] + " true");
            }

            // At the helm the boat lets the camera through with its option off; standing on it does not.
            Run("set Camera_occlusion IgnoreBoatCollision false", "board", "frames 5");
            Assert.True(Ignored(kinds[4]));
            Run("leave", "frames 5");
            Assert.False(Ignored(kinds[4]));
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        [InlineData(false, false)]
        public void DoorTurningAcrossThePath_PushesTheCameraIn_UnlessTheOptionLetsItThroughWhileItMoves(bool newCollision, bool ignoreMovingDoor)
        {
            // Inside the house facing north, with the closed door in the wall behind at z 10.
            Run("set Camera EnableNewCameraCollision " + newCollision, "set Camera IgnoreMovingDoorCollision " + ignoreMovingDoor,
                "set Camera EnableAdvancedCamera false", "teleport 13 0.1 12.6", "frames 30");
            float closed = CameraPosition.z;
            Assert.InRange(closed, 10.25f, 10.8f);

            // It opens inward, its leaf sweeping through the camera's path for half a second.
            Run("door", "frames 14");
            Assert.Equal(!ignoreMovingDoor, CameraPosition.z > closed + 0.3f);
            // Standing open, the leaf is solid again.
            Run("frames 30");
            Assert.False(Ignored(Named("door")));
        }

        [Fact]
        public void ATorchBetweenCameraAndPlayer_LetsTheCameraThroughWithItsOption_AndStopsItWithout()
        {
            // Built about 5 m ahead of the start; the player stands 3 m beyond it, looking up a little.
            Run("build piece_groundtorch_wood", "teleport 0 0 8", "mouse 0 20", "frames 30");
            Assert.Equal(4f, Reach, 2);
            Run("set Camera_occlusion IgnoreHouseLightCollision false", "frames 30");
            Assert.InRange(Reach, 2f, 3f);
        }

        [Fact]
        public void CollisionVolumeDebugView_DrawsTheFilteredSweepOnTheGamesCollisionPathToo()
        {
            Run("set Camera EnableNewCameraCollision false", "set Debug ShowCameraCollisionVolume true", "scroll -5", "frames 30");
            Assert.Matches(@"GL [1-9]\d* lines for camera Main Camera, colours RGBA\(1\.000, 0\.020, 0\.680", Print());
        }

        [Fact]
        public void CornerClearance_KeepsTheIndoorCameraItsRoundedRadiusOffTheWall_AndOffLetsItCloser()
        {
            // Under the roof near the south wall, whose inner face is at z 10.25.
            Run("set Camera EnableCollisionDistanceTransition false", "teleport 14.5 0.1 11.2", "frames 120");
            Assert.InRange(CameraPosition.z - 10.25f, 0.44f, 0.5f);
            Run("set Camera EnableAdvancedCameraEdgeClearance false", "frames 30");
            Assert.InRange(CameraPosition.z - 10.25f, 0.2f, 0.35f);
            Run("set Camera EnableAdvancedCameraEdgeClearance true", "set Camera EnableNewCameraCollision false", "frames 60");
            Assert.InRange(CameraPosition.z - 10.25f, 0.44f, 0.5f);
        }
    }
}
