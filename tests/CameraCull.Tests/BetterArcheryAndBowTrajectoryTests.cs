/*
 * Checks the camera plug-in alongside Better Archery and Bow Trajectory, which each test loads
 * with Load before it drives the scripted world through Run commands. The helpers look up fresh
 * objects on every call: the shown Reticle images, the game's bow crosshair, the BowTrajectory
 * LineRenderer and the newest Projectile. Each test compares what the preview predicts, either its
 * landing point or its launch heading, with where the released arrow actually goes, within a small
 * tolerance.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CameraCull.Tests
{
    public class BetterArcheryAndBowTrajectoryTests : TestWorld
    {
        /// <summary>
        /// The reticle is made of several RawImages under a parent named Reticle, so any one of
        /// them that is shown counts.
        /// </summary>
        private static bool ReticleShown() => Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None).Any(i => i.Shown && i.transform.parent.name == "Reticle");

        private static bool GameBowCrosshairShown() => Hud.instance.m_crosshairBow.Shown;

        /// <summary>
        /// Single throws when there is no BowTrajectory line or more than one, so every call also
        /// asserts that the preview exists exactly once.
        /// </summary>
        private static LineRenderer Preview() => Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Single(l => l.name == "BowTrajectory");

        /// <summary>
        /// The first segment gives the launch direction that the released arrow's velocity is
        /// compared against.
        /// </summary>
        private static Vector3 Heading(LineRenderer line) => (line.GetPosition(1) - line.GetPosition(0)).normalized;

        /// <summary>
        /// The last point is where the preview predicts the arrow comes to rest.
        /// </summary>
        private static Vector3 End(LineRenderer line) => line.GetPosition(line.positionCount - 1);

        // The newest arrow: instance ids count down.
        private static Projectile Arrow() => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.InstanceID).First();

        private float Fov() => World.Camera.fieldOfView;

        /// <summary>
        /// The tolerance is a distance in world units, and the failure message prints both vectors.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance) =>
            Assert.True((expected - actual).magnitude <= tolerance, expected + " vs " + actual);

        [Fact]
        public void CrosshairCompatibility_OnTheBowUsesThePluginsReticleAndAim_OffBetterArcherysOwn_AltAimTakesItBack()
        {
            Load("BetterArchery", "BowTrajectory");
            // With both plug-ins loaded, drawing while looking up shows the plug-in's reticle in
            // place of the game's bow crosshair.
            Run("walk 0 10", "mouse 0 -150", "draw");
            Assert.True(ReticleShown());
            Assert.False(GameBowCrosshairShown());
            Vector3 plugin = End(Preview());
            Run("release", "frames 120");
            // 120 frames give the arrow time to land, and it must end within 5 cm of the preview's
            // end point.
            Near(plugin, Arrow().transform.position, 0.05f);

            // With the compatibility switched off, Better Archery's own crosshair and aim return,
            // and the preview still predicts the landing.
            Run("set Compatibility EnableBetterArcheryCrosshairCompatibility false", "draw");
            Assert.False(ReticleShown());
            Assert.True(GameBowCrosshairShown());
            Vector3 own = End(Preview());
            Run("release", "frames 120");
            Near(own, Arrow().transform.position, 0.05f);
            // The plug-in's reticle sits above the screen centre the game aims through.
            Assert.True(plugin.z > own.z + 1f, plugin + " vs " + own);

            // Alt mouse-aim stays the plug-in's: the preview arcs onto what lies under the reticle.
            Run("draw", "key down LeftAlt", "mouse 0 -100", "frames 5");
            Assert.True(ReticleShown());
            Assert.False(GameBowCrosshairShown());
            // The reticle's screen point is the mean of its shown images' positions; a ray through
            // it must hit something within 1000 units, and the preview must end within 0.1 of that
            // hit.
            var parts = Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None).Where(i => i.Shown && i.transform.parent.name == "Reticle").ToList();
            Ray ray = World.Camera.ScreenPointToRay(new Vector2(parts.Average(p => p.rectTransform.position.x), parts.Average(p => p.rectTransform.position.y)));
            Assert.True(Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, 1000f, Physics.DefaultRaycastLayers));
            Near(hit.point, End(Preview()), 0.1f);
        }

        [Fact]
        public void BowZoom_RunsOnlyWhileAllowed_CombinesWithTheOwnZoom_AndTurningItOffMidZoomRestoresTheFov()
        {
            Load("BetterArchery");
            // The third-person field of view is switched off so that only the bow zoom acts: with
            // button 1 held for 40 frames, Better Archery's 65 is halved to 32.5.
            Run("set Camera EnableThirdPersonCameraFov false", "draw", "button down 1", "frames 40");
            Assert.Equal(32.5f, Fov(), 2);
            // The own 2x on Better Archery's 65 -> 32.5 (2.19x in view width): 4.37x in all.
            Run("key down Mouse3", "frames 40");
            Assert.Equal(16.58f, Fov(), 2);
            Run("key up Mouse3", "frames 40");
            Assert.Equal(32.5f, Fov(), 2);

            // Switching the compatibility off in the middle of a zoom must set both the game's
            // m_fov and the camera back to 65 within 30 frames.
            Run("set Compatibility EnableBetterArcheryBowZoomCompatibility false", "frames 30");
            Assert.Equal(65f, GameCamera.instance.m_fov);
            Assert.Equal(65f, Fov(), 2);
            // A fresh draw while the compatibility is off must not zoom, even though the bow is
            // being drawn.
            Run("button up 1", "button down 1", "frames 30");
            Assert.True(World.Player.IsDrawingBow());
            Assert.Equal(65f, Fov(), 2);
            // Switching it back on zooms the draw that is still held.
            Run("set Compatibility EnableBetterArcheryBowZoomCompatibility true", "frames 40");
            Assert.Equal(32.5f, Fov(), 2);
        }

        [Fact]
        public void BowTrajectoryPreview_FollowsTheLiveLaunchSpeed_ThePassiveTreeArrowRange_AndThePluginsAim()
        {
            Load("BowTrajectory", "PassiveTree");
            Run("teleport 40 0 0", "mouse 0 -80", "draw");
            // As a draw-speed mod would: the live attack shoots faster than the bow's template.
            var attack = (Attack)AccessTools.Field(typeof(Humanoid), "m_currentAttack").GetValue(World.Player);
            // The private m_currentAttack is read by reflection, and within 2 frames the preview
            // must use the 70 set here rather than the bow's template speed.
            attack.m_projectileVel = 70f;
            Run("frames 2");
            // reach is the landing z before any passive points are spent.
            float reach = End(Preview()).z;
            // Points in the passive tree's arrow range lengthen the flight the preview shows.
            Run("passive ArrowRange 0.5", "frames 10");
            // The preview is read once, so the heading and the end come from the same line.
            LineRenderer preview = Preview();
            Vector3 heading = Heading(preview), end = End(preview);
            Assert.True(end.z > reach + 1f, end.z + " vs " + reach);
            Run("release", "frames 1");
            // One frame after release, the arrow's direction must match the preview's first
            // segment within 0.01, and its speed must be the 70 set above, give or take 0.5.
            Near(heading, Arrow().GetVelocity().normalized, 0.01f);
            Assert.InRange(Arrow().GetVelocity().magnitude, 69.5f, 70.5f);
            Run("frames 240");
            // After 240 frames the arrow must rest within 5 cm of the end that the lengthened
            // preview showed.
            Near(end, Arrow().transform.position, 0.05f);
        }

        [Fact]
        public void WithoutEitherPlugin_NothingOfThisInstalls_AndTheBowStillWorks()
        {
            // (Bow Trajectory's renderer type stays loaded in this process once an earlier test loaded it.)
            Assert.DoesNotContain(Host.Patches(), p => p.StartsWith("Hud.UpdateCrosshair") || p.Contains("Player_"));
            // With neither plug-in loaded, holding button 1 leaves the field of view at the game's
            // 65, the reticle still shows, and no BowTrajectory line exists.
            Run("set Camera EnableThirdPersonCameraFov false", "walk 0 10", "draw", "button down 1", "frames 40");
            Assert.Equal(65f, Fov(), 2);
            Assert.True(ReticleShown());
            Assert.DoesNotContain(Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None), l => l.name == "BowTrajectory");
            Run("release", "frames 1");
            // The bow still fires, and the arrow leaves with an upward component above 0.05.
            Assert.True(Arrow().GetVelocity().normalized.y > 0.05f);
            // A single logged line containing Exception or error fails the test.
            Assert.DoesNotContain(Host.Log, l => l.Contains("Exception") || l.Contains("error"));
        }
    }
}
