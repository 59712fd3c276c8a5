/*
 * Checks the nine hammer options together. Options lists them in the same order as Gates, which
 * reads the matching Plugin flags. The test checks the flags, whether a beech is culled to shadows
 * only, the camera's z and its field of view before the hammer is held, while it is held, after it
 * is put away, and again with every option off. A second test checks where the camera goes when
 * first person is left for the hammer.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace CameraCull.Tests
{
    public class BuildingHammerTests : TestWorld
    {
        private static readonly string[] Options =
        {
            "DisableCameraCullWhileBuildingHammerEquipped", "DisableCameraCollisionWhileBuildingHammerEquipped",
            "DisableCameraImprovementsWhileBuildingHammerEquipped", "DisableDamageIndicatorWhileBuildingHammerEquipped",
            "DisableBrightnessAdjustmentWhileBuildingHammerEquipped", "BlockCameraDistanceScrollWhileBuildingHammerEquipped",
            "DisableBowTrajectoryCompatibilityWhileBuildingHammerEquipped", "DisableBowCrosshairMouseAimWhileBuildingHammerEquipped",
            "DisableCrosshairWhileBuildingHammerEquipped",
        };

        /// <summary>
        /// The scroll entry is negated because that property is true while scrolling is blocked, so
        /// every entry is true while the features run and false while the hammer stops them.
        /// </summary>
        private static bool[] Gates() => new[]
        {
            Plugin.CameraCullEnabled, Plugin.CameraCollisionEnabled, Plugin.CameraImprovementsEnabled, Plugin.DamageIndicatorEnabled,
            Plugin.BrightnessAdjustmentEnabled, !Plugin.ShouldBlockCameraDistanceScrollWhileBuildingHammerEquipped,
            Plugin.BowTrajectoryCompatibilityEnabled, Plugin.BowCrosshairMouseAimEnabled, Plugin.CrosshairEnabled,
        };

        /// <summary>
        /// A culled beech renders as shadows only; First throws when no beech_lod0 renderer exists.
        /// </summary>
        private static bool BeechCulled() => Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
            .First(r => r.name == "beech_lod0").shadowCastingMode == ShadowCastingMode.ShadowsOnly;

        private Vector3 Camera => World.Camera.transform.position;

        // Each option stops its feature while the Hammer is held; with the option off it carries on.
        [Fact]
        public void TheHammer_StopsEachFeatureWhoseOptionIsOn_UntilPutAway()
        {
            Run("set Visual EnableBrightnessAdjustment true", "set Camera DisableBrightnessAdjustmentWhileBuildingHammerEquipped true", "frames 40");
            Assert.True(BeechCulled());
            // Without the hammer the camera is at z -4 with the plug-in's 80 degree field of view.
            Assert.Equal(-4f, Camera.z, 2);
            Assert.Equal(80f, World.Camera.fieldOfView, 2);
            Assert.All(Gates(), Assert.True);

            // The game's own collision stops the camera at the beech's trunk.
            Run("equip hammer", "frames 40");
            Assert.False(BeechCulled());
            Assert.True(Camera.z > -2.5f);
            // While the hammer is held, the field of view falls back to the game's m_fov.
            Assert.Equal(GameCamera.instance.m_fov, World.Camera.fieldOfView, 2);
            Assert.All(Gates(), Assert.False);

            Run("equip none", "frames 40");
            Assert.True(BeechCulled());
            Assert.All(Gates(), Assert.True);

            // Every option is switched off, so holding the hammer now leaves all nine features
            // running.
            foreach (string option in Options) Run("set Camera " + option + " false");
            Run("equip hammer", "frames 40");
            Assert.True(BeechCulled());
            Assert.Equal(-4f, Camera.z, 2);
            Assert.Equal(80f, World.Camera.fieldOfView, 2);
            Assert.All(Gates(), Assert.True);
        }

        // Leaving first person for the Hammer sets the camera back behind the player at the game's
        // minimum distance, not at the eye.
        [Fact]
        public void FirstPerson_LeftForTheHammer_ReturnsBehindThePlayer()
        {
            Run("teleport 40 0 40", "scroll 1", "frames 60", "scroll 1", "frames 10");
            // Two inward scroll notches, with waits between them, put the camera at the eye, which
            // is first person.
            Assert.Equal(0f, Vector3.Distance(World.Player.m_eye.position, Camera), 3);

            Run("equip hammer", "frames 10");
            // Equipping the hammer moves the camera to 1 unit from the offset eye position.
            Assert.Equal(1f, Vector3.Distance(GameCamera.instance.GetOffsetedEyePos(), Camera), 2);
        }
    }
}
