/*
 * Builds each native construction piece from World and checks NativeConstructionManifest.Matches
 * against it: first that every described piece matches its row, then that single edits either
 * break the match or keep it. The edits map out what the match compares. It compares the root name
 * with any Clone suffix dropped, child names, components, and child local placement within a small
 * tolerance. It also compares mesh vertex count and bounds and collider settings, but not the
 * root's world placement. Every root goes through Build, so Dispose can destroy it after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CameraCull;
using CameraCull.Example;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    public sealed class NativeConstructionManifestTests : IDisposable
    {
        /// <summary>
        /// Roots created by this test. xUnit makes a fresh instance per test and calls Dispose
        /// after it, so the list never carries objects from one test into another.
        /// </summary>
        private readonly List<GameObject> built = new List<GameObject>();

        public void Dispose()
        {
            // The Unity bool check skips roots that are already destroyed. DestroyImmediate
            // removes them at once rather than at the end of a frame.
            foreach (GameObject root in built)
                if (root) UnityEngine.Object.DestroyImmediate(root);
        }

        private GameObject Build(string name)
        {
            GameObject root = World.NativePiece(name);
            built.Add(root);
            return root;
        }

        [Fact]
        public void EveryPieceBuiltAsDescribedMatchesItsRow()
        {
            // Sorting both sides makes the comparison ignore order, so the two sequences must hold
            // the same names with the same counts.
            Assert.Equal(World.NativePieces.OrderBy(n => n), NativeConstructionManifest.Names.OrderBy(n => n));
            // The piece name is passed as the failure message, so a failing row names its piece.
            foreach (string name in World.NativePieces)
                Assert.True(NativeConstructionManifest.Matches(Build(name)), name);
        }

        [Fact]
        public void PieceWithoutARowDoesNotMatch()
        {
            GameObject floor = Build("woodwall");
            // The row is looked up by the root's name: the same woodwall hierarchy under a name
            // with no row does not match.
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
            // A child offset of 0.0001 is tolerated while 0.01 is not, so the position tolerance
            // lies between the two.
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
            // q and its negation describe the same rotation, so the comparison has to treat them
            // as equal; a real change to minus 40 degrees about x fails.
            ramp.localRotation = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            Assert.True(NativeConstructionManifest.Matches(stair));
            ramp.localRotation = Quaternion.Euler(-40f, 0f, 0f);
            Assert.False(NativeConstructionManifest.Matches(stair));
        }

        [Fact]
        public void DifferentMeshFails()
        {
            GameObject pole = Build("wood_pole_log");
            MeshFilter filter = pole.GetComponentInChildren<MeshFilter>(true);
            // A radius of 0.16 against 0.15 changes the bounds. The final eight-sided 0.15 prism
            // matches again, so it rebuilds the mesh the piece was built with.
            filter.sharedMesh = World.Prism("wood_pole_log", 8, 0.16f, 0f, 2f);
            Assert.False(NativeConstructionManifest.Matches(pole));
            // Twelve sides keep the same bounds with more vertices.
            filter.sharedMesh = World.Prism("wood_pole_log", 12, 0.15f, 0f, 2f);
            Assert.False(NativeConstructionManifest.Matches(pole));
            filter.sharedMesh = World.Prism("wood_pole_log", 8, 0.15f, 0f, 2f);
            Assert.True(NativeConstructionManifest.Matches(pole));
        }

        [Fact]
        public void DifferentColliderFails()
        {
            GameObject pit = Build("fire_pit");
            SphereCollider fire = pit.GetComponentInChildren<SphereCollider>(true);
            // The radius, the trigger flag and the convex flag are each compared on their own; the
            // test restores each changed value before the next check.
            fire.radius = 0.31f;
            Assert.False(NativeConstructionManifest.Matches(pit));
            fire.radius = 0.3f;
            fire.isTrigger = true;
            Assert.False(NativeConstructionManifest.Matches(pit));
            fire.isTrigger = false;
            Assert.True(NativeConstructionManifest.Matches(pit));
            MeshCollider pillar = Build("stone_pillar").GetComponentInChildren<MeshCollider>(true);
            pillar.convex = false;
            // Matches is handed the collider's parent, which is the piece root here.
            Assert.False(NativeConstructionManifest.Matches(pillar.transform.parent.gameObject));
        }

        [Fact]
        public void ExtraOrRenamedPartFails()
        {
            GameObject stair = Build("wood_stair");
            // Renaming a child, adding a component to the root and adding an empty child each
            // break the match. Parts are therefore compared by name, and no extra component or
            // child is allowed.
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
}
