/*
 * Reads the camera's private m_distance by reflection, along with the live camera's field of view
 * and position, after scripted commands, and compares them with values worked out from the
 * settings. The first asserts show the starting point: 4 m and an 80 degree field of view.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    // Camera distance (scroll step, limits, smoothing, HUD), hold-to-zoom, field of view, base
    // position and the advanced indoor camera, played through the example's world.
    public class CameraDistanceZoomTests : TestWorld
    {
        /// <summary>
        /// If m_distance were missing, DistanceField would be null and Distance would throw.
        /// </summary>
        private static readonly FieldInfo DistanceField = typeof(GameCamera).GetField("m_distance", BindingFlags.Instance | BindingFlags.NonPublic);

        private static float Distance() => (float)DistanceField.GetValue(GameCamera.instance);
        private float Fov => World.Camera.fieldOfView;
        private Vector3 CameraPosition => World.Camera.transform.position;
        /// <summary>
        /// The eye's yaw measures how far a mouse move turns the view.
        /// </summary>
        private float Yaw => World.Player.m_eye.eulerAngles.y;

        // The field of view seen through a magnification, from an 80 degree view.
        private static float Zoomed(float magnification) =>
            (float)(2.0 * Math.Atan(Math.Tan(40.0 * Math.PI / 180.0) / magnification) * 180.0 / Math.PI);

        /// <summary>
        /// Two decimals in the invariant culture, matching the coordinates in Print's text.
        /// </summary>
        private static string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        [Fact]
        public void ScrollNotch_MovesTheDistanceByTheConfiguredMetres()
        {
            // With smoothing off, one outward notch adds the 1.5 m step, taking 4 to 5.5, and one
            // inward notch takes it back to 4.
            Run("set Camera EnableCameraDistanceSmoothing false", "set Camera CameraScrollDistanceStepMeters 1.5", "scroll -1");
            Assert.Equal(5.5f, Distance(), 3);
            Run("scroll 1");
            Assert.Equal(4f, Distance(), 3);
            // Without the step the game's own step applies: 0.05 of the wheel times its sensitivity.
            Run("set Camera EnableCameraScrollDistanceStep false", "scroll -1");
            Assert.Equal(4.5f, Distance(), 3);
        }

        [Fact]
        public void DistanceLimit_StopsAtTheThirdPersonAndTheBoatDistance()
        {
            // The limit stops two outward notches at 7.
            Run("set Camera EnableCameraDistanceSmoothing false", "set Camera ThirdPersonCameraDistance 7", "scroll -1", "scroll -1");
            Assert.Equal(7f, Distance(), 3);
            Run("board", "frames 10");
            // Boarding clamps the distance to the boat limit, 6.
            Assert.Equal(6f, Distance(), 3);
            Run("set Camera BoatCameraDistance 9", "scroll -1", "scroll -1");
            Assert.Equal(9f, Distance(), 3);
            // With the limits off the game's own maximum is back.
            Run("leave", "frames 10", "set Camera EnableCameraDistanceLimits false", "frames 10");
            Assert.Equal(6f, GameCamera.instance.m_maxDistance, 3);
        }

        [Fact]
        public void Smoothing_EasesTheChangeOnceAFrameAtItsSpeed()
        {
            Run("set Camera CameraDistanceSmoothSpeed 6", "scroll -1");
            Run("frames 30");
            // The first blend step comes the frame after the scroll: 30 steps of 1/60 s at speed 6.
            float expected = 6f - 2f * Mathf.Exp(-6f * 30f / 60f);
            // The scroll aims at 6, and the gap of 2 shrinks by exp(-6t). After 0.5 s about 0.1 is
            // left, giving 5.90, which is checked to one decimal.
            Assert.Equal(expected, Distance(), 1);
            Run("frames 120");
            Assert.Equal(6f, Distance(), 3);
        }

        [Fact]
        public void DistanceHud_ShowsTheNewDistanceAtTheConfiguredPlaceAndIsGoneTwoSecondsLater()
        {
            Run("set Camera EnableCameraDistanceSmoothing false", "set Camera CameraDistanceHudX 20", "set Camera CameraDistanceHudY 10", "scroll -1");
            // HUD X 20 and Y 10 come out as 0.2 of the width less 210 and 0.9 of the height plus
            // 19 in Print's coordinates.
            string shown = "Distance: text \"Camera: 6.0 m\" at (" + F(Screen.width * 0.2f - 210f) + ", " + F(Screen.height * 0.9f + 19f) + ")";
            Assert.Contains(shown, Print());
            Run("frames 110");
            // Still shown after 110 frames and gone 15 frames later; at 60 frames a second that
            // brackets two seconds, 1.83 s and 2.08 s.
            Assert.Contains(shown, Print());
            Run("frames 15");
            Assert.DoesNotContain("Camera: 6.0 m", Print());
            // Switched off, a scroll shows nothing.
            Run("set Camera ShowCameraDistanceHud false", "scroll 1");
            Assert.DoesNotContain("Camera: 4.0 m", Print());
        }

        [Fact]
        public void HoldToZoom_NarrowsByTheMagnification_WheelStepsToTheMaximum_SlowsTheMouse_ReleaseRestores()
        {
            Run("mouse 10 0");
            float freeTurn = Yaw;
            Run("set Camera CameraZoomMaxMagnification 3", "set Camera CameraZoomMouseSensitivityFactor 0.5", "button down 3", "frames 60");
            // Zoomed(2) is 2·atan(tan 40°/2), about 45.5 degrees, the starting magnification while
            // button 3 is held.
            Assert.Equal(Zoomed(2f), Fov, 1);
            float start = Yaw;
            Run("mouse 10 0");
            // At 2x the turn is scaled by 2^-0.75 and by the 0.5 factor, about 0.297 of the free
            // turn.
            Assert.Equal(freeTurn * Mathf.Pow(2f, -0.75f) * 0.5f, Yaw - start, 2);
            // One notch (0.1 of the wheel) is one step of 0.5; the third notch stops at the maximum.
            Run("scroll 1", "frames 60");
            Assert.Equal(Zoomed(2.5f), Fov, 1);
            Run("scroll 1", "scroll 1", "frames 60");
            Assert.Equal(Zoomed(3f), Fov, 1);
            // Scrolling while zoomed changes the magnification and leaves the distance at 4.
            Assert.Equal(4f, Distance(), 3);
            Run("button up 3", "frames 2");
            // Releasing restores 80 degrees within 2 frames.
            Assert.Equal(80f, Fov, 2);
        }

        [Fact]
        public void HoldToZoom_IsRefusedWithTheBuildingHammer_WhichAlsoBlocksTheDistanceScroll()
        {
            // With the other improvements kept on while building.
            Run("set Camera DisableCameraImprovementsWhileBuildingHammerEquipped false", "teleport 40 0 40", "equip hammer", "button down 3", "frames 10");
            // Holding button 3 with the hammer does not zoom.
            Assert.Equal(80f, Fov, 2);
            Run("scroll -1", "frames 60");
            // The hammer also blocks an outward scroll, so the distance stays 4.
            Assert.Equal(4f, Distance(), 3);
        }

        [Fact]
        public void FieldOfView_AppliesInThirdAndFirstPerson_AndTheOriginalReturnsWhenSwitchedOff()
        {
            Run("set Camera ThirdPersonCameraFov 100");
            Assert.Equal(100f, Fov, 2);
            Run("set Camera EnableThirdPersonCameraFov false");
            Assert.Equal(GameCamera.instance.m_fov, Fov, 2);
            // Three inward notches with waits reach first person, where the first-person 70
            // applies.
            Run("set Camera FirstPersonCameraFov 70", "scroll 1", "frames 30", "scroll 1", "frames 30", "scroll 1", "frames 30");
            Assert.Contains("first person", Print());
            Assert.Equal(70f, Fov, 2);
            Run("set Camera EnableFirstPersonCameraFov false");
            // With it off, the game's m_fov applies in first person too.
            Assert.Equal(GameCamera.instance.m_fov, Fov, 2);
        }

        [Fact]
        public void BasePosition_RaisesTheCamera_RampingToFullStrengthAtItsDistance()
        {
            float height = CameraPosition.y;
            // At 4 m with full strength at 6 m: (4 - 1) / (6 - 1) of the offset.
            Run("set Camera CameraBasePositionY 1", "frames 5");
            Assert.Equal(height + 0.6f, CameraPosition.y, 2);
            Run("set Camera CameraBasePositionFullStrengthDistance 4", "frames 5");
            // Full strength at 4 m gives the whole 1 m offset at the current 4 m.
            Assert.Equal(height + 1f, CameraPosition.y, 2);
            Run("set Camera EnableCameraBasePosition false", "frames 5");
            Assert.Equal(height, CameraPosition.y, 2);
        }

        [Fact]
        public void AdvancedCamera_ClampsUnderTheRoofAfterItsInterval_DoubleTapDisables_LetsGoOutside()
        {
            Run("set Camera EnableCameraDistanceSmoothing false", "set Camera AdvancedCameraActivationInterval 5", "frames 60", "teleport 13 0.1 13", "frames 120");
            // After 2 s indoors the distance is still 4; the 5 s interval has not yet run.
            Assert.Equal(4f, Distance(), 3);
            Run("frames 200");
            // After 200 more frames, 5.3 s in all indoors, it is clamped under the roof to 3.
            Assert.Equal(3f, Distance(), 3);
            // Looking up 30 degrees, the camera stays within the orbit and above its height band.
            Run("mouse 0 300", "frames 30");
            Vector3 eye = GameCamera.instance.GetOffsetedEyePos();
            // The horizontal distance from the eye stays between 0.5 and 3.01, and the height
            // stays between 1.4 and 2.2.
            Assert.InRange(new Vector2(CameraPosition.x - eye.x, CameraPosition.z - eye.z).magnitude, 0.5f, 3.01f);
            Assert.InRange(CameraPosition.y, 1.4f, 2.2f);
            Run("mouse 0 -300", "frames 30");

            Run("key down LeftAlt", "key up LeftAlt", "key down LeftAlt", "key up LeftAlt", "scroll -1");
            // Two Alt taps disable the clamp, so one outward notch reaches 5, which is 3 plus the
            // 2 m step.
            Assert.Equal(5f, Distance(), 3);
            Run("key down LeftAlt", "key up LeftAlt", "key down LeftAlt", "key up LeftAlt", "frames 5");
            // Two more taps enable it again, and within 5 frames it clamps back to 3.
            Assert.Equal(3f, Distance(), 3);

            // Outside it holds until the deactivation interval has run, then lets go.
            Run("teleport 13 0.1 3", "frames 10", "scroll -1");
            // Just outside, the clamp still holds 3.
            Assert.Equal(3f, Distance(), 3);
            Run("frames 200", "scroll -1");
            Assert.Equal(5f, Distance(), 3);
        }

        [Fact]
        public void AdvancedCamera_StepsByItsOwnScrollStepIndoors_AndASecondTapAfterTwoSecondsIsAFirstTap()
        {
            Run("set Camera EnableCameraDistanceSmoothing false", "teleport 13 0.1 13", "frames 70", "scroll 1");
            // Indoors one inward notch uses the advanced camera's own step of 1.75, taking 4 to
            // 2.25.
            Assert.Equal(2.25f, Distance(), 3);
            // The taps are 130 frames apart, more than two seconds, so the second counts as a
            // first tap, the clamp stays on, and two outward notches stop at 3.
            Run("key down LeftAlt", "key up LeftAlt", "frames 130", "key down LeftAlt", "key up LeftAlt", "scroll -1", "scroll -1");
            Assert.Equal(3f, Distance(), 3);
        }

        [Fact]
        public void AdvancedCamera_CornerClearanceKeepsTheCameraFurtherOffTheWall()
        {
            Run("teleport 11 0.1 12", "frames 80", "mouse -300 0", "frames 40");
            float withClearance = CameraPosition.z;
            Run("set Camera EnableAdvancedCameraEdgeClearance false", "frames 40");
            // With the clearance, the camera's z stays more than 0.2 further out than without it.
            Assert.True(withClearance > CameraPosition.z + 0.2f, withClearance + " vs " + CameraPosition.z);
        }
    }
}
