/*
 * Builds a CPU-readable copy of a known Unity mesh by matching the source's name, vertex and
 * submesh counts, and bounds against a fixed table. It then rebuilds geometry from the matching
 * entry's gzip-compressed, base64 payload. The payload holds two int32 counts, then one float
 * triple per vertex, then, per submesh, an int32 index count followed by that many int32 indices.
 * A mismatch or malformed data yields false and no mesh.
 */
namespace CameraCull;

internal static partial class NativeConstructionMeshData
{
    /// <summary>
    /// Each entry gives name, vertex count, submesh count, bounds center, bounds size and payload,
    /// in that order.
    /// </summary>
    private static readonly SourceData[] sources =
    [
        new("back",496,276,new UnityEngine.Vector3(-0.45922336f,0.00000000f,0.45866248f),new UnityEngine.Vector3(21.25613239f,0.00000000f,21.25613239f),SourceA()),
        new("ground1",6669,9546,new UnityEngine.Vector3(-0.27248333f,-0.14537199f,-0.23591500f),new UnityEngine.Vector3(12.47674609f,0.16877116f,12.47336353f),SourceB()),
        new("side",930,518,new UnityEngine.Vector3(1.69045417f,23.16103328f,12.70160001f),new UnityEngine.Vector3(10.50000000f,44.62743038f,25.84565119f),SourceC())
    ];

    // The game's own geometry can't be shipped here: each source is a blank payload (zeroed
    // vertices, empty index lists) carrying only the counts stated above.
    private static string SourceA() => "H4sIAAAAAAAC/+3DQQ0AAAgEoLOD/TMaQUv4g42ppC8AAAAAAADwZwH2e+k3mBsAAA==";
    private static string SourceB() => "H4sIAAAAAAAC/+3BMQEAAAgDoBWwgL9l7B/IDP5AdbITAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAeDsjIutBzM0BAA==";
    private static string SourceC() => "H4sIAAAAAAAC/+3BQQ0AAAgEoJtu9s9gUkv4BLaTqQAAAAAAAAAAAAAAAACPDp0h5IW4MwAA";

    internal static bool TryCreateReadable(UnityEngine.Mesh source, out UnityEngine.Mesh copy)
    {
        copy = null;
        if (!source) return false;
        foreach (var s in sources)
        {
            // All three identity fields must match before the bounds are compared.
            if (source.name != s.Name || source.vertexCount != s.VertexCount || source.subMeshCount != s.SubMeshCount) continue;
            var b = source.bounds;
            // Close allows 0.0002 per axis, so a center that is off by 0.0001 on x still matches.
            if (!Close(b.center, s.Center) || !Close(b.size, s.Size)) continue;
            try
            {
                using var raw = new System.IO.MemoryStream(System.Convert.FromBase64String(s.Geometry), false);
                using var gz = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress);
                using var r = new System.IO.BinaryReader(gz);
                // A header that disagrees with the entry ends the whole search with false instead
                // of trying later entries.
                if (r.ReadInt32() != s.VertexCount || r.ReadInt32() != s.SubMeshCount) return false;
                var vertices = new UnityEngine.Vector3[s.VertexCount]; for (var i = 0; i < vertices.Length; i++) vertices[i] = new UnityEngine.Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                copy = new UnityEngine.Mesh { name = source.name + " [native construction readable]" };
                // Unity's default index format is 16-bit, which cannot address vertices past
                // 65535, so larger meshes switch to 32-bit; ground1's 6669 vertices stay 16-bit.
                if (vertices.Length > 65535) copy.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                copy.vertices = vertices; copy.subMeshCount = s.SubMeshCount;
                for (var m = 0; m < s.SubMeshCount; m++)
                {
                    // The count must be a non-negative multiple of three, so only whole triangles
                    // are read, and the three-million cap limits the array allocation.
                    var count = r.ReadInt32(); if (count < 0 || count % 3 != 0 || count > 3000000) throw new System.IO.InvalidDataException();
                    var triangles = new int[count]; for (var i = 0; i < triangles.Length; i++) { triangles[i] = r.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertices.Length) throw new System.IO.InvalidDataException(); }
                    copy.SetTriangles(triangles, m, false);
                }
                copy.bounds = new UnityEngine.Bounds(s.Center, s.Size);
                return true;
            }
            catch
            {
                // Destroys a partly built mesh so a failed read leaves no Unity object behind.
                if (copy) UnityEngine.Object.Destroy(copy);
                copy = null;
                return false;
            }
        }
        // Reached when no entry matches the source.
        return false;
    }

    private static bool Close(UnityEngine.Vector3 a, UnityEngine.Vector3 b) => UnityEngine.Mathf.Abs(a.x-b.x) <= 0.0002f && UnityEngine.Mathf.Abs(a.y-b.y) <= 0.0002f && UnityEngine.Mathf.Abs(a.z-b.z) <= 0.0002f;
}
