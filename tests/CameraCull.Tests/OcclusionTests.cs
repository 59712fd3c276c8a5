/*
 * Drives the example world through console-style commands and checks which renderers the occlusion
 * culling hides between camera and player, and how they come back. A hidden tree is either forced
 * off or, while vegetation shadows are preserved, left as shadows only. Trimming swaps in a mesh
 * without the leaves submesh and adds a shadow-only proxy that holds the given mesh. Further tests
 * cover the restore delay, movement-triggered trimming, grouping of stacked poles, the swamp tree
 * lean rules and the switches that turn culling off.
 */
using System.Linq;
using CameraCull.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace CameraCull.Tests
{
    public class OcclusionTests : TestWorld
    {
        /// <summary>
        /// Finds the renderer by its hierarchy path; First throws when none matches, which fails
        /// the test.
        /// </summary>
        private static Renderer R(string path) =>
            Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).First(r => Printer.Path(r.transform) == path);

        private static Renderer Beech() => R("Beech1/beech_lod0");

        // The porch pole at x 11 and the two stacked on it, bottom first.
        private static Renderer[] StackedPoles() => Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
            .Where(r => Printer.Path(r.transform) == "wood_pole_log(Clone)/new" && r.bounds.center.x < 13f)
            .OrderBy(r => r.bounds.min.y).ToArray();

        /// <summary>
        /// Either form counts as hidden, since PreserveVegetationShadows decides whether a culled
        /// tree is forced off or left casting shadows.
        /// </summary>
        private static bool Hidden(Renderer r) => r.forceRenderingOff || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly;

        [Fact]
        public void TreeAndPillarBetweenCameraAndPlayer_HideAndComeBackAfterTheRestoreDelay()
        {
            // With vegetation shadows off, the tree is forced off rather than left as shadows
            // only.
            Run("set Camera_occlusion PreserveVegetationShadows false", "set Camera_occlusion CullHousePillars true", "frames 40");
            Assert.True(Beech().forceRenderingOff);

            Run("teleport 11 0 9", "frames 40");
            // Right after the teleport the tree is still off because the restore delay has not yet
            // passed; after 90 more frames it shows again.
            Assert.True(Beech().forceRenderingOff);
            // Only the bottom pole touches the volume; the ones stacked on it hide with it.
            Assert.All(StackedPoles(), pole => Assert.True(pole.forceRenderingOff));
            Run("frames 90");
            Assert.False(Beech().forceRenderingOff);
        }

        [Fact]
        public void RestoreDelay_KeepsTheTreeHiddenUntilItHasBeenOutsideThatLong()
        {
            // With a delay of 2, the tree is still hidden 90 frames after the player moves away
            // and shows 60 frames later.
            Run("set Camera_occlusion CylinderCheckInterval 0.05", "set Camera_occlusion CylinderRestoreDelay 2", "frames 40",
                "teleport 8 0 0", "frames 90");
            Assert.True(Hidden(Beech()));
            Run("frames 60");
            Assert.False(Hidden(Beech()));

            // At a delay of 0, the tree hides and shows again within 10 frames of each teleport.
            Run("set Camera_occlusion CylinderRestoreDelay 0", "teleport 0 0 0", "frames 10");
            Assert.True(Hidden(Beech()));
            Run("teleport 8 0 0", "frames 10");
            Assert.False(Hidden(Beech()));
        }

        [Fact]
        public void LeavesOnly_TrimsOnlyTheLeavesSubmesh_WithAShadowProxy_AndTheModOffPutsItBack()
        {
            MeshFilter filter = Beech().GetComponent<MeshFilter>();
            Mesh given = filter.sharedMesh;
            Run("set Camera_occlusion LeavesOnly true", "frames 40");

            // The filter now holds a copy whose submesh 1 is empty while submesh 0 keeps the given
            // triangles. The trunk still draws, so the tree does not count as hidden.
            Assert.NotSame(given, filter.sharedMesh);
            Assert.Empty(filter.sharedMesh.GetTriangles(1));
            Assert.Equal(given.GetTriangles(0), filter.sharedMesh.GetTriangles(0));
            Assert.False(Hidden(Beech()));
            MeshRenderer proxy = Object.Live<MeshRenderer>().Single(r => r.name.EndsWith("Leaf Shadows)"));
            Assert.Equal(ShadowCastingMode.ShadowsOnly, proxy.shadowCastingMode);
            // The proxy casts shadows from the whole given mesh, leaves included.
            Assert.Same(given, proxy.GetComponent<MeshFilter>().sharedMesh);

            // A leafy mesh with no trunk submesh to keep is hidden whole.
            Run("teleport -4 0 0", "frames 60");
            Renderer sapling = R("Beech_Sapling/beech_sapling_lod0");
            Assert.True(Hidden(sapling));
            Assert.False(World.IsTrimmed(sapling));

            // Turning the mod off restores the given mesh and removes the proxy within one frame.
            Run("teleport 0 0 0", "frames 40", "set Camera_occlusion EnableMod false", "frames 1");
            Assert.Same(given, filter.sharedMesh);
            Assert.DoesNotContain(Object.Live<MeshRenderer>(), r => r.name.EndsWith("Leaf Shadows)"));
        }

        [Fact]
        public void PreserveVegetationShadows_KeepsTreesCastingShadows_ButHidesPillarsWhole_AndPillarCullOffShowsThem()
        {
            Run("set Camera_occlusion CullHousePillars true", "frames 40");
            // By default a culled tree keeps casting shadows while it is not drawn.
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Beech().shadowCastingMode);
            Assert.False(Beech().forceRenderingOff);

            Run("teleport 11 0 9", "frames 40");
            // Pillars are forced off whole instead of being switched to shadows only.
            Assert.All(StackedPoles(), pole => Assert.True(pole.forceRenderingOff && pole.shadowCastingMode != ShadowCastingMode.ShadowsOnly));
            Run("set Camera_occlusion CullHousePillars false", "frames 80");
            // Turning CullHousePillars off shows the poles again within 80 frames.
            Assert.All(StackedPoles(), pole => Assert.False(Hidden(pole)));
        }

        [Fact]
        public void MovementLeavesOnly_TrimsOnlyAfterWalkingTowardTheCameraForItsDelay()
        {
            // Holding S for 12 frames hides the tree whole. Only after 30 more frames is it
            // trimmed, and releasing the key undoes the trim within 10 frames.
            Run("teleport 0 0 3", "frames 60", "key down S", "frames 12");
            Assert.True(Hidden(Beech()));
            Assert.False(World.IsTrimmed(Beech()));
            Run("frames 30");
            Assert.True(World.IsTrimmed(Beech()));
            Run("key up S", "frames 10");
            Assert.False(World.IsTrimmed(Beech()));
        }

        [Fact]
        public void SwampTrees_LeaningThirtyDegrees_TheBreakableOneHides_TheUnbreakableOneStays()
        {
            Renderer breakable = R("SwampTree1/swamptree1_lod0"), unbreakable = R("SwampTree2/swamptree2_lod0");
            // Both trees lean 30 degrees about x, which is past the unbreakable tree's limit but
            // inside the breakable one's.
            breakable.transform.parent.rotation = unbreakable.transform.parent.rotation = Quaternion.Euler(30f, 0f, 0f);
            // Switching the mod off and on drops the classifications made at the start.
            Run("set Camera_occlusion EnableMod false", "set Camera_occlusion EnableMod true", "teleport -8 0 0", "frames 60");
            Assert.True(Hidden(breakable));
            Run("teleport -14 0 0", "frames 60");
            Assert.False(Hidden(unbreakable));
        }

        [Fact]
        public void PillarGroup_AfterAReset_JoinsPolesWithinThirtyCentimetres()
        {
            Renderer[] poles = StackedPoles();
            // The array is taken before the move, so poles[2] is still the top pole. Raising it
            // 0.5 opens a gap wider than 30 centimetres, and it no longer joins the group hidden
            // with the bottom pole.
            poles[2].transform.parent.position += new Vector3(0f, 0.5f, 0f);
            Run("set Camera_occlusion EnableMod false", "set Camera_occlusion EnableMod true",
                "set Camera_occlusion CullHousePillars true", "teleport 11 0 9", "frames 60");
            Assert.True(poles[0].forceRenderingOff);
            Assert.True(poles[1].forceRenderingOff);
            Assert.False(poles[2].forceRenderingOff);
        }

        [Fact]
        public void CullOff_ByTheKeyOrWhileBuildingWithTheHammer_ShowsTheTree()
        {
            Run("frames 40");
            Assert.True(Hidden(Beech()));
            Run("set Camera_occlusion EnableCameraCull false");
            // The switch takes effect without running a frame.
            Assert.False(Hidden(Beech()));
            // Equipping the hammer shows the tree while
            // DisableCameraCullWhileBuildingHammerEquipped is on; turning that setting off hides
            // it again.
            Run("set Camera_occlusion EnableCameraCull true", "frames 40", "equip hammer");
            Assert.False(Hidden(Beech()));
            Run("set Camera DisableCameraCullWhileBuildingHammerEquipped false", "frames 40");
            Assert.True(Hidden(Beech()));
        }

        /// <summary>
        /// An up dot of 0.8 is about the cosine of 37 degrees, so 0.8 passes and 0.79 leans too
        /// far. Without the name or the tree base, the tree never qualifies.
        /// </summary>
        [Theory]
        [InlineData(true, true, 0.8f, true)]
        [InlineData(true, true, 0.79f, false)]
        [InlineData(false, true, 1f, false)]
        [InlineData(true, false, 1f, false)]
        public void BreakableSwampTree_NeedsItsNameATreeBaseAndAtMost37DegreesOfLean(bool name, bool treeBase, float upDot, bool cullable)
        {
            Assert.Equal(cullable, SwampTreeCullPolicy.IsBreakableVerticalSwampTree(name, treeBase, upDot));
        }

        [Fact]
        public void UnbreakableSwampTree_NeedsAtMost26DegreesOfLeanAndHeightAFifthOver105PercentOfItsWidth()
        {
            // With an up dot of 0.9, about the cosine of 26 degrees, the pair 2.2 and 2 passes
            // while 2.05 and 2 fails even when upright. An up dot of 0.89 fails however tall the
            // tree is, and so does a false first flag.
            Assert.True(UnbreakableSwampTreeCullPolicy.IsUprightNativeTree(true, 0.9f, 2.2f, 2f));
            Assert.False(UnbreakableSwampTreeCullPolicy.IsUprightNativeTree(true, 0.89f, 10f, 1f));
            Assert.False(UnbreakableSwampTreeCullPolicy.IsUprightNativeTree(true, 1f, 2.05f, 2f));
            Assert.False(UnbreakableSwampTreeCullPolicy.IsUprightNativeTree(false, 1f, 10f, 1f));
            // All-zero input does not count as vertical.
            Assert.False(UnbreakableSwampTreeCullPolicy.IsVisuallyVertical(0f, 0f));
        }
    }
}
