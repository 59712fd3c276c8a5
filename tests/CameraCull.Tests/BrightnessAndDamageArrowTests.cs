/*
 * Tests two features in the scripted world. The first is brightness adjustment, read back from the
 * ambient light, the fog colour, the global _SunFogColor shader value and the sun's directional
 * light intensity. The second is the damage direction arrow, looked up by its object name after
 * damage commands. Settings change through "set Section Name value" commands, and brightness
 * values are compared within 0.002.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CameraCull.Tests
{
    public class BrightnessTests : TestWorld
    {
        /// <summary>
        /// RenderSettings has no sun fog colour, so it is read from the global shader state.
        /// </summary>
        private static float SunFogGreen() => Shader.GetGlobalColor(Shader.PropertyToID("_SunFogColor")).g;
        private static float Sun() => EnvMan.instance.m_dirLight.intensity;

        [Fact]
        public void DayPercentLiftsDaylight_SwitchedOffTheGameValuesReturn()
        {
            // The percentage alone changes nothing while the adjustment is disabled, so ambient
            // red stays at the game's 0.5.
            Run("set Visual DayBrightnessPercent 50");
            Assert.Equal(0.5f, RenderSettings.ambientLight.r, 0.002f);
            Run("set Visual EnableBrightnessAdjustment true");
            // With 50 percent by day, ambient red rises from 0.5 to 0.7025 and the sun from 1.2 to
            // 1.95.
            Assert.Equal(0.7025f, RenderSettings.ambientLight.r, 0.002f);
            Assert.Equal(1.95f, Sun(), 0.002f);
            // Disabling the adjustment brings back exactly the game's values, 0.5 and 1.2.
            Run("set Visual EnableBrightnessAdjustment false");
            Assert.Equal(0.5f, RenderSettings.ambientLight.r, 0.002f);
            Assert.Equal(1.2f, Sun(), 0.002f);
        }

        // Green channels of ambient, fog and sun fog, and the sun's intensity, as the player sees them.
        [Theory]
        // Clear daylight is not fog: the fog/cave percentage stays out; above 100 multiplies on.
        [InlineData("Clear 0.5", 200f, 0f, 50f, 1.52f, 0.75f, 0.9f, 4.2f)]
        // Night takes the night percentage; negative darkens.
        [InlineData("Clear 0.0", 50f, -50f, 0f, 0.055f, 0.05f, 0.1f, 0.05f)]
        // Dense fog adds the fog/cave percentage and lifts fog and sun fog.
        [InlineData("Misty 0.5", 0f, 0f, 50f, 0.6549f, 0.84f, 0.945f, 0.975f)]
        // An always-dark place takes the night percentage by day, plus the cave percentage.
        [InlineData("Crypt 0.5", 50f, -50f, 30f, 0.041f, 0.2552f, 0.343f, 0.08f)]
        // Day and cave cancel: the ambient and sun stay, the fog colours still move.
        [InlineData("Misty 0.5", -30f, 0f, 30f, 0.42f, 0.804f, 0.927f, 0.6f)]
        public void EachEnvironmentTakesItsPercentages(string env, float day, float night, float fogCave, float ambient, float fog, float sunFog, float sun)
        {
            // The invariant culture keeps the decimal point a dot in the command text, whatever
            // the machine's locale.
            string P(float value) => value.ToString(CultureInfo.InvariantCulture);
            // All four percentages are set before the env command, and the four expected green
            // values are then checked against what is rendered.
            Run("set Visual EnableBrightnessAdjustment true", "set Visual DayBrightnessPercent " + P(day),
                "set Visual NightBrightnessPercent " + P(night), "set Visual FogCaveBrightnessPercent " + P(fogCave), "env " + env);
            Assert.Equal(ambient, RenderSettings.ambientLight.g, 0.002f);
            Assert.Equal(fog, RenderSettings.fogColor.g, 0.002f);
            Assert.Equal(sunFog, SunFogGreen(), 0.002f);
            Assert.Equal(sun, Sun(), 0.002f);
        }

        [Fact]
        public void HammerOptionAndEnableModOffLeaveTheGameValues()
        {
            Run("set Visual EnableBrightnessAdjustment true", "set Visual DayBrightnessPercent 50",
                "set Camera DisableBrightnessAdjustmentWhileBuildingHammerEquipped true", "equip hammer");
            Assert.Equal(0.5f, RenderSettings.ambientLight.r, 0.002f);
            Run("equip sword");
            // Switching to a sword brings the adjusted 0.7025 back.
            Assert.Equal(0.7025f, RenderSettings.ambientLight.r, 0.002f);
            // Switching off EnableMod in Camera_occlusion also restores the game's 0.5.
            Run("set Camera_occlusion EnableMod false");
            Assert.Equal(0.5f, RenderSettings.ambientLight.r, 0.002f);
        }
    }

    public class DamageDirectionArrowTests : TestWorld
    {
        /// <summary>
        /// FirstOrDefault gives null once the arrow object has been destroyed, and the tests use
        /// that to check it was removed.
        /// </summary>
        private static Transform Arrow() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t.name == "ImmersiveCameraEnhancedDamageDirectionArrow");

        /// <summary>
        /// First throws when no greydwarf is present.
        /// </summary>
        private static Character Greydwarf() => Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
            .First(c => c.m_name == "$enemy_greydwarf");

        /// <summary>
        /// The unit direction from the player to the greydwarf, which the arrow must point along
        /// when it tracks the attacker.
        /// </summary>
        private Vector3 ToGreydwarf() => (Greydwarf().transform.position - World.Player.transform.position).normalized;

        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);

        [Fact]
        public void HitFromAPointShowsTheArrowTowardItForItsDuration()
        {
            Run("damage 5 0 0");
            // The arrow sits at (0, 1.4, 0), and its up axis points along +x, toward the hit from
            // (5, 0, 0).
            Near(new Vector3(0f, 1.4f, 0f), Arrow().position);
            Near(Vector3.right, Arrow().up);
            // It still exists after 230 frames and is gone 10 frames later, so its lifetime ends
            // between frames 230 and 240.
            Run("frames 230");
            Assert.NotNull(Arrow());
            Run("frames 10");
            Assert.Null(Arrow());
        }

        [Fact]
        public void ArrowFollowsTheAttacker_WithoutSourceTrackingKeepsTheHitDirection()
        {
            Run("damage 5 0 0", "walk 0 -3");
            // After the player walks, the arrow gains a clear +z component and points at the
            // greydwarf, so it follows the attacker instead of the first hit direction.
            Assert.True(Arrow().up.z > 0.2f);
            Near(ToGreydwarf(), Arrow().up);

            // With source tracking off, a hit from (5, 0, 5) fixes the direction from the chest,
            // one unit above the player's feet, to that point.
            Run("set Camera DamageDirectionIndicatorPointToSource false", "damage 5 0 5");
            Vector3 chest = World.Player.transform.position + Vector3.up;
            Vector3 back = (new Vector3(5f, 0f, 5f) - chest).normalized;
            Near(back, Arrow().up);
            Run("walk 0 0");
            // The direction stays fixed after the walk command.
            Near(back, Arrow().up);
        }

        [Fact]
        public void FallAndDrowningHitsRemoveTheArrow()
        {
            // Each of the two damage types, arriving after an ordinary hit, must remove the arrow
            // that hit showed.
            foreach (string type in new[] { "Fall", "Drowning" })
            {
                Run("damage 5 0 0");
                Assert.NotNull(Arrow());
                Run("damage 0 0 5 " + type);
                Assert.Null(Arrow());
            }
        }

        [Fact]
        public void FirstPersonPinsTheArrowToTheCamera_ItKeepsPointingAtTheAttackerAsTheViewTurns()
        {
            // With smoothing off, three inward scroll notches reach first person before the hit.
            Run("set Camera EnableCameraDistanceSmoothing false", "scroll 1", "scroll 1", "scroll 1",
                "set Camera DamageDirectionIndicatorFirstPersonSize 0.5", "damage 5 0 0");
            Transform arrow = Arrow();
            // In first person the arrow is parented to the main camera at local (0.24, -0.18,
            // 1.5), scaled by the configured 0.5.
            Assert.Same(Camera.main.transform, arrow.parent);
            Near(new Vector3(0.24f, -0.18f, 1.5f), arrow.localPosition);
            Near(Vector3.one * 0.5f, arrow.localScale);
            Near(Vector3.right, arrow.up);
            // After the view turns right, the arrow's world up must still point along +x, toward
            // the hit.
            Run("mouse 300 0", "frames 20");
            Assert.True(Camera.main.transform.forward.x > 0.3f);
            Near(Vector3.right, Arrow().up);
        }

        [Fact]
        public void ColourChangeRecoloursTheShownArrowAndItsOutline()
        {
            Run("damage 5 0 0", "set Camera DamageDirectionIndicatorRed 0.1", "set Camera DamageDirectionIndicatorGreen 0.9",
                "set Camera DamageDirectionIndicatorBlue 0.2");
            // The colours are read from sharedMaterial, so the change must reach the materials
            // that the renderers actually use.
            Color fill = Arrow().Find("DamageDirectionArrowHead").GetComponent<Renderer>().sharedMaterial.color;
            Color outline = Arrow().Find("DamageDirectionArrowOutlineHead").GetComponent<Renderer>().sharedMaterial.color;
            Near(new Vector3(0.1f, 0.9f, 0.2f), new Vector3(fill.r, fill.g, fill.b));
            // The fill takes the configured colour exactly, and the outline takes these darker
            // values.
            Near(new Vector3(0.0354f, 0.2236f, 0.0556f), new Vector3(outline.r, outline.g, outline.b));
        }

        [Fact]
        public void OnlyHitsOnTheLocalPlayerShowIt_WhileEnabledAndNoHammerSuppressesIt()
        {
            // Disabling the indicator removes an arrow that is already shown, and later hits show
            // none.
            Run("damage 5 0 0", "set Camera EnableDamageDirectionIndicator false");
            Assert.Null(Arrow());
            Run("damage 5 0 0");
            Assert.Null(Arrow());
            Run("set Camera EnableDamageDirectionIndicator true");
            // Damaging the greydwarf directly, and not the player, must show nothing after a
            // frame.
            Greydwarf().Damage(new HitData { m_damage = 1f, m_point = Greydwarf().transform.position, m_dir = Vector3.right });
            Run("frames 1");
            Assert.Null(Arrow());
            // With the hammer option on, a hit while the hammer is equipped shows no arrow.
            Run("set Camera DisableDamageIndicatorWhileBuildingHammerEquipped true", "equip hammer", "damage 5 0 0");
            Assert.Null(Arrow());
        }
    }
}
