/*
 * Table tests for the name rules in CameraCollisionFilterRules, given paths of object names
 * separated by slashes.
 */
using CameraCull;
using Xunit;

namespace CameraCull.Tests
{
    public class CameraCollisionFilterRulesTests
    {
        /// <summary>
        /// Mast counts in any segment of the path and in any letter case, as mast_top and "ShipMast
        /// (1)" show.
        /// </summary>
        [Theory]
        [InlineData("Mast/visual/VikingShip(Clone)")]
        [InlineData("rope/mast_top/ship/Karve(Clone)")]
        [InlineData("collider/ShipMast (1)/Drakkar(Clone)")]
        [InlineData("attach/MastTop/Raft(Clone)")]
        public void MastNamesMatchAtAnyLevel(string name)
        {
            Assert.True(CameraCollisionFilterRules.IsMastName(name));
        }

        /// <summary>
        /// Names that merely begin with the letters of Mast, such as Master or Mastodon, are not
        /// masts, and neither is the empty string.
        /// </summary>
        [Theory]
        [InlineData("Master_chest/House")]
        [InlineData("MASTER/House")]
        [InlineData("Mastodon/Plains")]
        [InlineData("sail/visual/VikingShip(Clone)")]
        [InlineData("")]
        public void OtherNamesAreNotMasts(string name)
        {
            Assert.False(CameraCollisionFilterRules.IsMastName(name));
        }

        /// <summary>
        /// Ashlands fortress and ruin pieces keep solid colliders, while Ashlands trees and stumps
        /// and other plants do not.
        /// </summary>
        [Theory]
        [InlineData("Ashlands_Fortress_Wall/Ashlands_Fortress(Clone)", true)]
        [InlineData("collider/AshlandRuins_Pillar", true)]
        [InlineData("AshlandsTree3(Clone)", false)]
        [InlineData("trunk/ashlandstump(Clone)", false)]
        [InlineData("Beech1(Clone)", false)]
        [InlineData("AshTree/Forest", false)]
        public void AshlandsPiecesStaySolidButItsPlantsDoNot(string name, bool solid)
        {
            Assert.Equal(solid, CameraCollisionFilterRules.ShouldKeepAshlandsColliderSolid(name));
        }
    }
}
