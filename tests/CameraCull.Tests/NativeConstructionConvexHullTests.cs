/*
 * Tests NativeConstructionConvexHull.TryBuild (System.Numerics vectors) on seeded point clouds and
 * simple shapes. It checks that every input point lies behind every face, that the mesh is closed
 * with 4 to 255 triangles, and that a box's extents are kept. It also checks that an octahedron's
 * hull stays at its tips, and that too few, flat or non-finite points are refused with empty
 * outputs.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CameraCull;
using Xunit;

namespace CameraCull.Tests
{
    public class NativeConstructionConvexHullTests
    {
        /// <summary>
        /// A fixed seed makes each cloud repeatable.
        /// </summary>
        private static Vector3[] Cloud(int count, int seed)
        {
            var random = new Random(seed);
            var points = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Points on a squashed, shifted sphere, like a round pillar's many vertices.
                double u = random.NextDouble() * 2.0 - 1.0, angle = random.NextDouble() * 2.0 * Math.PI;
                double ring = Math.Sqrt(1.0 - u * u);
                points[i] = new Vector3((float)(3.0 + 0.4 * ring * Math.Cos(angle)), (float)(1.0 + u), (float)(-2.0 + 0.4 * ring * Math.Sin(angle)));
            }
            return points;
        }

        [Fact]
        public void HullEnclosesEveryPoint()
        {
            Vector3[] points = Cloud(400, 7);
            Assert.True(NativeConstructionConvexHull.TryBuild(points, out Vector3[] vertices, out int[] triangles));
            for (int t = 0; t < triangles.Length; t += 3)
            {
                Vector3 a = vertices[triangles[t]];
                // Faces are expected to wind outward, so every point gives a dot product of at
                // most 1e-5 against each face normal.
                Vector3 normal = Vector3.Normalize(Vector3.Cross(vertices[triangles[t + 1]] - a, vertices[triangles[t + 2]] - a));
                foreach (Vector3 point in points)
                    Assert.True(Vector3.Dot(normal, point - a) <= 1e-5f);
            }
        }

        [Fact]
        public void HullIsClosedAndWithinTheConvexLimit()
        {
            Assert.True(NativeConstructionConvexHull.TryBuild(Cloud(400, 11), out _, out int[] triangles));
            Assert.InRange(triangles.Length / 3, 4, 255);
            var edges = new Dictionary<(int, int), int>();
            for (int t = 0; t < triangles.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = triangles[t + e], b = triangles[t + (e + 1) % 3];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    // Counts how many triangles use each undirected edge; a closed hull needs
                    // exactly two per edge.
                    edges[key] = edges.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            Assert.All(edges.Values, count => Assert.Equal(2, count));
        }

        [Fact]
        public void HullHugsABoxWithin26Planes()
        {
            var points = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                points.Add(new Vector3((i & 1) != 0 ? 1.5f : -0.5f, (i & 2) != 0 ? 2f : 0f, (i & 4) != 0 ? 0.25f : -0.25f));
            // An interior point must not change the hull.
            points.Add(new Vector3(0.5f, 1f, 0f));
            Assert.True(NativeConstructionConvexHull.TryBuild(points.ToArray(), out Vector3[] vertices, out _));
            Vector3 min = new Vector3(float.MaxValue), max = new Vector3(float.MinValue);
            foreach (Vector3 vertex in vertices)
            {
                min = Vector3.Min(min, vertex);
                max = Vector3.Max(max, vertex);
            }
            Assert.True(Vector3.Distance(min, new Vector3(-0.5f, 0f, -0.25f)) < 0.001f);
            Assert.True(Vector3.Distance(max, new Vector3(1.5f, 2f, 0.25f)) < 0.001f);
        }

        [Fact]
        public void DiagonalPlanesCutTheCorners()
        {
            // The corner planes lie on an octahedron's faces, so its hull stays at its six tips
            // (each split into a tiny facet by the outward padding) instead of a box's corners.
            var tips = new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ };
            Assert.True(NativeConstructionConvexHull.TryBuild(tips, out Vector3[] vertices, out _));
            foreach (Vector3 vertex in vertices)
                Assert.Contains(tips, tip => Vector3.Distance(tip, vertex) < 0.001f);
            foreach (Vector3 tip in tips)
                Assert.Contains(vertices, vertex => Vector3.Distance(tip, vertex) < 0.001f);
        }

        [Fact]
        public void FlatFewOrNonFinitePointsAreRefused()
        {
            // Three points cannot form a solid; outputs are empty arrays rather than null.
            Assert.False(NativeConstructionConvexHull.TryBuild(new[] { Vector3.Zero, Vector3.UnitX, Vector3.UnitY }, out Vector3[] vertices, out int[] triangles));
            Assert.Empty(vertices);
            Assert.Empty(triangles);
            var flat = new Vector3[50];
            for (int i = 0; i < flat.Length; i++)
                flat[i] = new Vector3(i % 7, 0f, i / 7);
            Assert.False(NativeConstructionConvexHull.TryBuild(flat, out _, out _));
            Vector3[] cloud = Cloud(20, 3);
            // A single NaN point makes the whole cloud fail.
            cloud[5] = new Vector3(float.NaN, 0f, 0f);
            Assert.False(NativeConstructionConvexHull.TryBuild(cloud, out _, out _));
        }
    }
}
