/*
 * Checks that NativeConstructionMeshData.TryCreateReadable copies an unreadable mesh only when its
 * name, vertex count, submesh count and bounds are those of a stored mesh. In that case it gives
 * back a readable copy with the same counts and bounds; otherwise it returns false with a null
 * copy.
 */
using CameraCull;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    public class NativeConstructionMeshDataTests
    {
        /// <summary>
        /// Builds an unreadable mesh whose vertices are all zero, so only its name, counts and
        /// assigned bounds can identify it.
        /// </summary>
        private static Mesh Unreadable(string name, int vertices, int subMeshes, Vector3 center, Vector3 size)
        {
            var mesh = new Mesh { name = name, vertices = new Vector3[vertices], subMeshCount = subMeshes, bounds = new Bounds(center, size) };
            mesh.isReadable = false;
            return mesh;
        }

        [Fact]
        public void StoredMeshGetsAReadableCopyWithItsCountsAndBounds()
        {
            var center = new Vector3(1.69045417f, 23.16103328f, 12.70160001f);
            var size = new Vector3(10.5f, 44.62743038f, 25.84565119f);
            Assert.True(NativeConstructionMeshData.TryCreateReadable(Unreadable("side", 930, 518, center, size), out Mesh copy));
            Assert.True(copy.isReadable);
            Assert.Equal(930, copy.vertexCount);
            Assert.Equal(518, copy.subMeshCount);
            // The copy's bounds are accepted within 0.0001 of the given center and size.
            Assert.True((copy.bounds.center - center).magnitude < 0.0001f && (copy.bounds.size - size).magnitude < 0.0001f);
            // The copy is a new mesh that the caller owns, so the test destroys it.
            Object.DestroyImmediate(copy);
        }

        [Fact]
        public void OtherMeshGetsNoCopy()
        {
            var center = new Vector3(1.69045417f, 23.16103328f, 12.70160001f);
            var size = new Vector3(10.5f, 44.62743038f, 25.84565119f);
            // Growing each size axis by 0.001 is enough to miss. So is one extra vertex, or
            // another name with everything else equal.
            Assert.False(NativeConstructionMeshData.TryCreateReadable(Unreadable("side", 930, 518, center, size + Vector3.one * 0.001f), out Mesh copy));
            Assert.Null(copy);
            Assert.False(NativeConstructionMeshData.TryCreateReadable(Unreadable("side", 931, 518, center, size), out copy));
            Assert.False(NativeConstructionMeshData.TryCreateReadable(Unreadable("wall", 930, 518, center, size), out copy));
        }
    }
}
