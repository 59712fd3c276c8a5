/*
 * Immutable record of one source mesh: name, vertex and submesh counts, centre and size as Unity
 * vectors, and a geometry string, all fixed at construction.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CameraCull
{
  internal static partial class NativeConstructionMeshData
  {
    private sealed class SourceData
    {
      internal readonly string Name;
      internal readonly string Geometry;
      internal readonly int VertexCount;
      internal readonly int SubMeshCount;
      internal readonly Vector3 Center;
      internal readonly Vector3 Size;
      /// <summary>
      /// Geometry is the last constructor argument though it is declared second.
      /// </summary>
      internal SourceData(string name, int vertexCount, int subMeshCount, Vector3 center, Vector3 size, string geometry)
      {
        this.Name = name;
        this.VertexCount = vertexCount;
        this.SubMeshCount = subMeshCount;
        this.Center = center;
        this.Size = size;
        this.Geometry = geometry;
      }
    }
  }
}
