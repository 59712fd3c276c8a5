using System.Linq;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    // Native construction colliders, played through the example's world: pieces placed with the
    // Hammer get colliders grown to their look until the mod is switched off or unloaded.
    public class NativeConstructionCollidersTests : TestWorld
    {
        // The piece of that kind the player built in front of the start, not the house's.
        private static GameObject Built(string name) => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .Single(p => p.name == name + "(Clone)" && p.transform.position.z > 3f && p.transform.position.z < 7f).gameObject;

        [Fact]
        public void HammerPieces_AreFittedToTheirLook_UntilSwitchedOffOrUnloaded()
        {
            Run("equip hammer", "build wood_stair", "walk 4 0", "build wood_door", "walk -4 0", "build wood_floor", "equip none");
            BoxCollider ramp = Built("wood_stair").transform.Find("collider").GetComponent<BoxCollider>();
            MeshCollider frame = Built("wood_door").transform.Find("new").GetComponent<MeshCollider>();
            BoxCollider leaf = Built("wood_door").transform.Find("door").GetComponent<BoxCollider>();
            BoxCollider floor = Built("wood_floor").GetComponent<BoxCollider>();

            void AssertMade()
            {
                Assert.Equal(new Vector3(2f, 0.4f, 2.6f), ramp.size);
                Assert.Equal(new Vector3(0f, -0.1f, 0f), ramp.center);
                Assert.Equal("wood_door_frame_collider", frame.sharedMesh.name);
                Assert.Equal(24, frame.sharedMesh.vertexCount);
                Assert.Equal(0.06f, leaf.size.z, 4);
            }

            Assert.Equal(1.0607f, ramp.size.y, 3);
            Assert.Equal(2.8284f, ramp.size.z, 3);
            Assert.Equal(-0.1768f, ramp.center.y, 3);
            Assert.Equal(48, frame.sharedMesh.vertexCount);
            Assert.Equal(0.3f, frame.sharedMesh.bounds.size.z, 3);
            Assert.Equal(0.1f, leaf.size.z, 4);
            // No row matches the floor.
            Assert.Equal(new Vector3(6f, 0.1f, 6f), floor.size);

            Run("set Camera_occlusion EnableMod false");
            AssertMade();
            Run("set Camera_occlusion EnableMod true");
            Assert.Equal(48, frame.sharedMesh.vertexCount);
            Run("unload");
            AssertMade();
            Assert.Equal(new Vector3(6f, 0.1f, 6f), floor.size);
        }
    }
}
