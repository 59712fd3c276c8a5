using System;
using System.Collections.Generic;
using System.Linq;
using CameraCull;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    public sealed class NativeConstructionManifestTests : IDisposable
    {
        private readonly List<GameObject> built = new List<GameObject>();

        public void Dispose()
        {
            foreach (GameObject root in built)
                if (root) UnityEngine.Object.DestroyImmediate(root);
        }

        private GameObject Build(string name)
        {
            GameObject root = NativeConstructionPieces.Build(name);
            built.Add(root);
            return root;
        }

        [Fact]
        public void EveryPieceBuiltAsDescribedMatchesItsRow()
        {
            Assert.Equal(NativeConstructionPieces.Names.OrderBy(n => n), NativeConstructionManifest.Names.OrderBy(n => n));
            foreach (string name in NativeConstructionPieces.Names)
                Assert.True(NativeConstructionManifest.Matches(Build(name)), name);
        }

        [Fact]
        public void PieceWithoutARowDoesNotMatch()
        {
            GameObject floor = Build("woodwall");
            floor.name = "wood_floor";
            Assert.False(NativeConstructionManifest.Matches(floor));
        }

        [Fact]
        public void CloneSuffixIsIgnored()
        {
            GameObject wall = Build("woodwall");
            wall.name = "woodwall(Clone)";
            Assert.True(NativeConstructionManifest.Matches(wall));
            wall.name = "woodwall (Clone)";
            Assert.True(NativeConstructionManifest.Matches(wall));
        }

        [Fact]
        public void RootPlacementIsIgnoredButChildPlacementIsCompared()
        {
            GameObject wall = Build("woodwall");
            wall.transform.position = new Vector3(12f, 3f, -7f);
            wall.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Transform body = wall.transform.Find("new");
            body.localPosition = new Vector3(0f, 0.0001f, 0f);
            Assert.True(NativeConstructionManifest.Matches(wall));
            body.localPosition = new Vector3(0f, 0.01f, 0f);
            Assert.False(NativeConstructionManifest.Matches(wall));
        }

        [Fact]
        public void NegatedRotationIsTheSameRotation()
        {
            GameObject stair = Build("wood_stair");
            Transform ramp = stair.transform.Find("collider");
            Quaternion q = ramp.localRotation;
            ramp.localRotation = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            Assert.True(NativeConstructionManifest.Matches(stair));
            ramp.localRotation = Quaternion.Euler(-40f, 0f, 0f);
            Assert.False(NativeConstructionManifest.Matches(stair));
        }

        [Fact]
        public void DifferentMeshFails()
        {
            GameObject pole = Build("wood_pole_log");
            MeshFilter filter = pole.GetComponentInChildren<MeshFilter>();
            filter.sharedMesh = NativeConstructionPieces.Prism("wood_pole_log", 8, 0.16f, 0f, 2f);
            Assert.False(NativeConstructionManifest.Matches(pole));
            // Twelve sides keep the same bounds with more vertices.
            filter.sharedMesh = NativeConstructionPieces.Prism("wood_pole_log", 12, 0.15f, 0f, 2f);
            Assert.False(NativeConstructionManifest.Matches(pole));
            filter.sharedMesh = NativeConstructionPieces.Prism("wood_pole_log", 8, 0.15f, 0f, 2f);
            Assert.True(NativeConstructionManifest.Matches(pole));
        }

        [Fact]
        public void DifferentColliderFails()
        {
            GameObject pit = Build("fire_pit");
            SphereCollider fire = pit.GetComponentInChildren<SphereCollider>();
            fire.radius = 0.31f;
            Assert.False(NativeConstructionManifest.Matches(pit));
            fire.radius = 0.3f;
            fire.isTrigger = true;
            Assert.False(NativeConstructionManifest.Matches(pit));
            fire.isTrigger = false;
            Assert.True(NativeConstructionManifest.Matches(pit));
            MeshCollider pillar = Build("stone_pillar").GetComponentInChildren<MeshCollider>();
            pillar.convex = false;
            Assert.False(NativeConstructionManifest.Matches(pillar.transform.parent.gameObject));
        }

        [Fact]
        public void ExtraOrRenamedPartFails()
        {
            GameObject stair = Build("wood_stair");
            stair.transform.Find("collider").name = "ramp";
            Assert.False(NativeConstructionManifest.Matches(stair));
            GameObject wall = Build("woodwall");
            wall.AddComponent<BoxCollider>();
            Assert.False(NativeConstructionManifest.Matches(wall));
            GameObject door = Build("wood_door");
            new GameObject("hinge").transform.SetParent(door.transform, false);
            Assert.False(NativeConstructionManifest.Matches(door));
        }
    }

    // Builds the pieces the manifest describes (see NativeConstructionManifest.Data.cs), without
    // the game's components.
    internal static class NativeConstructionPieces
    {
        internal static readonly string[] Names =
        {
            "woodwall", "stone_wall_1x1", "wood_stair", "wood_door", "wood_pole_log", "fire_pit", "stone_pillar",
        };

        private static readonly int[] BoxTriangles = { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 };

        internal static GameObject Build(string name)
        {
            var root = new GameObject(name);
            Transform body = Child(root, "new", Vector3.zero, Quaternion.identity);
            switch (name)
            {
                case "woodwall":
                    Body(body, Boxes(name, new Vector3(-1f, 0f, -0.25f), new Vector3(1f, 2f, 0.25f)));
                    Box(root, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f));
                    break;
                case "stone_wall_1x1":
                    Body(body, Boxes(name, new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 1f, 0.5f)));
                    Box(root, new Vector3(0f, 0.5f, 0f), new Vector3(0.9f, 0.9f, 0.9f));
                    break;
                case "wood_stair":
                {
                    var corners = new List<Vector3>();
                    for (int k = 0; k < 4; k++)
                    {
                        corners.Add(new Vector3(-1f, 0f, 0.5f * k - 1f));
                        corners.Add(new Vector3(1f, 0.5f * k + 0.5f, 0.5f * k - 0.5f));
                    }
                    Body(body, Boxes(name, corners.ToArray()));
                    Transform ramp = Child(root, "collider", new Vector3(0f, 1f, 0f), Quaternion.Euler(-45f, 0f, 0f));
                    Box(ramp.gameObject, new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.4f, 2.6f));
                    break;
                }
                case "wood_door":
                {
                    Body(body, Boxes("wood_door_frame", Frame(0.15f)));
                    MeshCollider frame = body.gameObject.AddComponent<MeshCollider>();
                    frame.sharedMesh = Boxes("wood_door_frame_collider", Frame(0.1f));
                    Transform leaf = Child(root, "door", new Vector3(-0.6f, 0f, 0f), Quaternion.identity);
                    Body(leaf, Boxes("wood_door_leaf", new Vector3(0f, 0f, -0.05f), new Vector3(1.2f, 2.2f, 0.05f)));
                    Box(leaf.gameObject, new Vector3(0.6f, 1.1f, 0f), new Vector3(1.2f, 2.2f, 0.06f));
                    break;
                }
                case "wood_pole_log":
                {
                    Body(body, Prism(name, 8, 0.15f, 0f, 2f));
                    CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
                    capsule.center = new Vector3(0f, 1f, 0f);
                    capsule.radius = 0.1f;
                    capsule.height = 2f;
                    capsule.direction = 1;
                    break;
                }
                case "fire_pit":
                {
                    Body(body, Boxes(name, new Vector3(-0.8f, 0f, -0.8f), new Vector3(0.8f, 0.25f, 0.8f), new Vector3(-0.25f, 0.45f, -0.25f), new Vector3(0.25f, 0.95f, 0.25f)));
                    Box(root, new Vector3(0f, 0.1f, 0f), new Vector3(1.6f, 0.2f, 1.6f));
                    Transform fire = Child(root, "fire", new Vector3(0f, 0.7f, 0f), Quaternion.identity);
                    SphereCollider sphere = fire.gameObject.AddComponent<SphereCollider>();
                    sphere.center = Vector3.zero;
                    sphere.radius = 0.3f;
                    break;
                }
                case "stone_pillar":
                {
                    Body(body, Prism(name, 36, 0.3f, 0f, 2f));
                    MeshCollider hull = body.gameObject.AddComponent<MeshCollider>();
                    hull.sharedMesh = Prism("stone_pillar_collider", 36, 0.25f, 0.05f, 1.95f);
                    hull.convex = true;
                    break;
                }
                default:
                    throw new ArgumentException(name);
            }
            return root;
        }

        private static Vector3[] Frame(float halfDepth)
        {
            return new[]
            {
                new Vector3(-0.8f, 0f, -halfDepth), new Vector3(-0.6f, 2.4f, halfDepth),
                new Vector3(0.6f, 0f, -halfDepth), new Vector3(0.8f, 2.4f, halfDepth),
                new Vector3(-0.6f, 2.2f, -halfDepth), new Vector3(0.6f, 2.4f, halfDepth),
            };
        }

        private static Transform Child(GameObject root, string name, Vector3 position, Quaternion rotation)
        {
            Transform child = new GameObject(name).transform;
            child.SetParent(root.transform, false);
            child.localPosition = position;
            child.localRotation = rotation;
            return child;
        }

        private static void Body(Transform transform, Mesh mesh)
        {
            transform.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            transform.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        }

        private static void Box(GameObject owner, Vector3 center, Vector3 size)
        {
            BoxCollider box = owner.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        // Pairs of corners (min, max), one box each.
        internal static Mesh Boxes(string name, params Vector3[] corners)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int b = 0; b + 1 < corners.Length; b += 2)
            {
                Vector3 min = corners[b], max = corners[b + 1];
                int start = vertices.Count;
                for (int i = 0; i < 8; i++)
                    vertices.Add(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z));
                foreach (int index in BoxTriangles)
                    triangles.Add(start + index);
            }
            var mesh = new Mesh { name = name, vertices = vertices.ToArray() };
            mesh.triangles = triangles.ToArray();
            return mesh;
        }

        internal static Mesh Prism(string name, int sides, float radius, float bottom, float top)
        {
            var vertices = new Vector3[2 * sides];
            for (int i = 0; i < sides; i++)
            {
                double angle = 2.0 * Math.PI * i / sides;
                float x = (float)(radius * Math.Cos(angle)), z = (float)(radius * Math.Sin(angle));
                vertices[i] = new Vector3(x, bottom, z);
                vertices[sides + i] = new Vector3(x, top, z);
            }
            var triangles = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                triangles.AddRange(new[] { i, sides + i, sides + j, i, sides + j, j });
            }
            for (int i = 1; i < sides - 1; i++)
                triangles.AddRange(new[] { 0, i, i + 1, sides, sides + i + 1, sides + i });
            var mesh = new Mesh { name = name, vertices = vertices };
            mesh.triangles = triangles.ToArray();
            return mesh;
        }
    }
}
