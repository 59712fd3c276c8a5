// Stand-in for the Unity engine's Mesh: vertices, normals, bone weights, bind poses and one index
// list per submesh, with bounds, normals and mesh combining computed from them. Stored arrays are
// replaced, never changed in place, so a copied mesh never shares later edits.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        private Vector3[] vertexArray = Array.Empty<Vector3>();
        private Vector3[] normalArray = Array.Empty<Vector3>();
        private BoneWeight[] weightArray = Array.Empty<BoneWeight>();
        private Matrix4x4[] bindposeArray = Array.Empty<Matrix4x4>();
        private int[][] indexArrays = Array.Empty<int[]>();
        private MeshTopology[] topologies = Array.Empty<MeshTopology>();

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; internal set; } = true;
        public int vertexCount => vertexArray.Length;

        public Vector3[] vertices
        {
            get { return (Vector3[])vertexArray.Clone(); }
            set
            {
                vertexArray = (Vector3[])value.Clone();
                if (normalArray.Length != vertexArray.Length) normalArray = Array.Empty<Vector3>();
                if (weightArray.Length != vertexArray.Length) weightArray = Array.Empty<BoneWeight>();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalArray.Clone(); }
            set { normalArray = (Vector3[])value.Clone(); }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])weightArray.Clone(); }
            set { weightArray = (BoneWeight[])value.Clone(); }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])bindposeArray.Clone(); }
            set { bindposeArray = (Matrix4x4[])value.Clone(); }
        }

        public int subMeshCount
        {
            get { return indexArrays.Length; }
            set
            {
                int old = indexArrays.Length;
                int[][] resized = indexArrays;
                MeshTopology[] kinds = topologies;
                Array.Resize(ref resized, value);
                Array.Resize(ref kinds, value);
                for (int i = old; i < value; i++) resized[i] = Array.Empty<int>();
                indexArrays = resized;
                topologies = kinds;
            }
        }

        // All triangle indices of every submesh; assigning makes a single submesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < indexArrays.Length; i++)
                    if (topologies[i] == MeshTopology.Triangles) all.AddRange(indexArrays[i]);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 0;
                subMeshCount = 1;
                SetTriangles(value, 0, true);
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }

        public int[] GetTriangles(int submesh)
        {
            return submesh >= 0 && submesh < indexArrays.Length && topologies[submesh] == MeshTopology.Triangles
                ? (int[])indexArrays[submesh].Clone() : Array.Empty<int>();
        }

        public MeshTopology GetTopology(int submesh) { return topologies[submesh]; }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        }

        /// <summary>
        /// Indices are stored here without any check, unlike Unity, which logs an error and does
        /// not set them when a triangle list is not a multiple of three or an index points past the
        /// vertex count.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            int[][] lists = (int[][])indexArrays.Clone();
            MeshTopology[] kinds = (MeshTopology[])topologies.Clone();
            lists[submesh] = (int[])indices.Clone();
            kinds[submesh] = topology;
            indexArrays = lists;
            topologies = kinds;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }
            var box = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 vertex in vertexArray) box.Encapsulate(vertex);
            bounds = box;
        }

        // Each vertex gets the area-weighted sum of the faces that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            for (int s = 0; s < indexArrays.Length; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                int[] list = indexArrays[s];
                for (int i = 0; i + 2 < list.Length; i += 3)
                {
                    Vector3 a = vertexArray[list[i]], b = vertexArray[list[i + 1]], c = vertexArray[list[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    sums[list[i]] += face;
                    sums[list[i + 1]] += face;
                    sums[list[i + 2]] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalArray = sums;
        }

        // Appends each instance's vertices (moved by its matrix) and the indices of its submesh,
        // into one submesh or one submesh per instance.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            // In this stub hasLightmapData is ignored and the combined mesh loses its normals.
            // Unity differs on both: it carries normals over with the vertices, and it uses
            // hasLightmapData to apply each instance's lightmap scale and offset.
            var points = new List<Vector3>();
            var lists = new List<int[]>();
            var merged = new List<int>();
            foreach (CombineInstance part in combine)
            {
                if (!part.mesh) continue;
                int start = points.Count;
                foreach (Vector3 vertex in part.mesh.vertexArray) points.Add(useMatrices ? part.transform.MultiplyPoint3x4(vertex) : vertex);
                int[] source = part.mesh.GetTriangles(part.subMeshIndex);
                var shifted = new int[source.Length];
                for (int i = 0; i < source.Length; i++) shifted[i] = source[i] + start;
                if (mergeSubMeshes) merged.AddRange(shifted);
                else lists.Add(shifted);
            }
            if (mergeSubMeshes) lists.Add(merged.ToArray());
            vertexArray = points.ToArray();
            normalArray = Array.Empty<Vector3>();
            weightArray = Array.Empty<BoneWeight>();
            indexArrays = lists.ToArray();
            topologies = new MeshTopology[indexArrays.Length];
            RecalculateBounds();
        }

        // Takes the other mesh's submeshes with the given vertices (used when baking a pose).
        internal void CopyGeometry(Mesh source, Vector3[] posed)
        {
            vertexArray = posed;
            normalArray = Array.Empty<Vector3>();
            weightArray = Array.Empty<BoneWeight>();
            bindposeArray = Array.Empty<Matrix4x4>();
            indexArrays = source.indexArrays;
            topologies = source.topologies;
            RecalculateBounds();
        }
    }

    public partial struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }
}
