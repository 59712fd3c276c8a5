/*
 * Checks the custom crosshair drawn under a Reticle object on a 1920 x 1080 screen. It covers
 * style, size, position and colour for each weapon category, every drawn style, custom PNG images,
 * saving styles by name, the game's own crosshairs, bow draw precision, and Alt mouse aiming that
 * moves the reticle instead of the camera. Parts reads each shown reticle image as a box in screen
 * space. Reticle, Centre and Ring reduce those boxes to the string, point and length the
 * assertions compare. Later tests check where the arrow lands and where the head looks against the
 * ray through the reticle's centre.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CameraCull.Tests
{
    public class CrosshairTests : TestWorld
    {
        /// <summary>
        /// Invariant culture with at most two decimals and no trailing zeros, so expected strings
        /// such as 604.8 or 0.95 match under any locale.
        /// </summary>
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        // The reticle's parts on screen (y up): centre, half extents once turned, its turn, colour.
        private static List<(Vector2 Center, Vector2 Half, float Turn, float Length, Color Color)> Parts() =>
            Object.FindObjectsByType<RawImage>(FindObjectsSortMode.InstanceID)
                .Where(image => image.Shown && image.transform.parent.name == "Reticle")
                .Select(image =>
                {
                    RectTransform rect = image.rectTransform;
                    // DeltaAngle maps the z angle into -180..180 before converting, so a part
                    // turned 350 degrees counts as -10 degrees.
                    float turn = Mathf.DeltaAngle(0f, rect.eulerAngles.z) * Mathf.Deg2Rad;
                    float cos = Mathf.Abs(Mathf.Cos(turn)), sin = Mathf.Abs(Mathf.Sin(turn));
                    // These are the half extents of the turned rect's axis-aligned box. For
                    // example, a 10 x 2 bar at 45 degrees gives (10 + 2) * 0.707 / 2, about 4.24
                    // px, on each axis.
                    Vector2 half = new Vector2(rect.rect.width * cos + rect.rect.height * sin, rect.rect.width * sin + rect.rect.height * cos) * 0.5f;
                    // Length is the unturned width, which Ring and the diamond test read as a
                    // line's length.
                    return (new Vector2(rect.position.x, rect.position.y), half, turn, rect.rect.width, image.color);
                }).ToList();

        // "N parts WxH at (X, Y) rgba": the count and the box around every part.
        private static string Reticle()
        {
            var parts = Parts();
            if (parts.Count == 0) return "none";
            float left = parts.Min(p => p.Center.x - p.Half.x), right = parts.Max(p => p.Center.x + p.Half.x);
            float bottom = parts.Min(p => p.Center.y - p.Half.y), top = parts.Max(p => p.Center.y + p.Half.y);
            // Only the first part's colour is reported.
            Color c = parts[0].Color;
            return parts.Count + " parts " + F(right - left) + "x" + F(top - bottom) + " at (" + F((left + right) / 2f) + ", " + F((bottom + top) / 2f)
                + ") rgba(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + ", " + F(c.a) + ")";
        }

        private Vector2 Centre()
        {
            var parts = Parts();
            return new Vector2((parts.Min(p => p.Center.x - p.Half.x) + parts.Max(p => p.Center.x + p.Half.x)) / 2f,
                (parts.Min(p => p.Center.y - p.Half.y) + parts.Max(p => p.Center.y + p.Half.y)) / 2f);
        }

        /// <summary>
        /// The longest part stands for the bow's ring size: 27 px at rest in the draw test.
        /// </summary>
        private static float Ring() => Parts().Max(p => p.Length);

        /// <summary>
        /// The last projectile in instance-ID order is taken as the arrow just released.
        /// </summary>
        private static Projectile Arrow() => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.InstanceID).Last();

        // Where the camera's ray through the reticle's centre first meets the world.
        private Vector3 PointUnderReticle()
        {
            Ray ray = World.Camera.ScreenPointToRay(Centre());
            // The ray must hit something within 1000 m, or the test fails here instead of
            // comparing against a default point.
            Assert.True(Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, 1000f, Physics.DefaultRaycastLayers));
            return hit.point;
        }

        private static void Near(Vector3 expected, Vector3 actual, float tolerance) =>
            Assert.True((expected - actual).magnitude <= tolerance, expected + " vs " + actual);

        [Fact]
        public void EachWeaponCategory_DrawsItsOwnStyleSizePositionAndColour_AndTheBuildingHammerHidesIt()
        {
            // Percent offsets are of the screen: 10% of 1920 moves the melee reticle to x 1152,
            // and -10% of 1080 puts the magic one at y 432, with y pointing up.
            Run("set Crosshair CrosshairSizeMelee 30", "set Crosshair CrosshairPositionMeleeXPercent 10", "set Crosshair CrosshairColorMeleeRed 0",
                "set Crosshair CrosshairPositionMagicYPercent -10", "set Crosshair CrosshairColorMagicGreen 0",
                "set Crosshair CrosshairSizeTools 40", "set Crosshair CrosshairColorToolsBlue 0", "set Crosshair CrosshairColorBowRed 0.5", "set Crosshair CrosshairColorBlue 0.2");

            Run("equip sword");
            Assert.Equal("4 parts 30x30 at (1152, 540) rgba(0, 1, 1, 0.95)", Reticle());
            Run("equip staff");
            Assert.Equal("1 parts 4x4 at (960, 432) rgba(1, 0, 1, 0.95)", Reticle());
            Run("equip torch");
            Assert.Equal("1 parts 40x40 at (960, 540) rgba(1, 1, 0, 0.95)", Reticle());
            Run("equip bow");
            // The bow uses its own red of 0.5 and not the default blue of 0.2, so a category's
            // colour replaces the default as a whole. Its y of 604.8 sits 64.8 px, or 6% of 1080,
            // above the centre.
            Assert.Equal("5 parts 37.36x37.36 at (960, 604.8) rgba(0.5, 1, 1, 0.95)", Reticle());
            Run("equip none");
            Assert.Equal("5 parts 18x18 at (960, 540) rgba(1, 1, 0.2, 0.95)", Reticle());
            Run("equip hammer");
            Assert.Equal("none", Reticle());
            // Once hiding for the hammer is off, the hammer draws in the Tools style, the same as
            // the torch.
            Run("set Camera DisableCrosshairWhileBuildingHammerEquipped false");
            Assert.Equal("1 parts 40x40 at (960, 540) rgba(1, 1, 0, 0.95)", Reticle());
        }

        [Fact]
        public void EveryStyleDraws_AndTheDiamondsSidesMeetAtItsCorners()
        {
            var parts = new Dictionary<string, int>();
            foreach (string style in Enum.GetNames(typeof(CrosshairStyle)))
            {
                Run("set Crosshair CrosshairStyleDefault " + style);
                parts[style] = Parts().Count;
            }
            // CustomImage with no image loaded draws 5 parts, from the drawn style it falls back
            // to.
            Assert.Equal("Dot 1, Cross 4, CrossDot 5, Circle 1, Precision 6, Bow 5, Diamond 12, Chevron 4, Brackets 9, Holographic 6, Starburst 7, CustomImage 5, Classic 2",
                string.Join(", ", parts.Select(p => p.Key + " " + p.Value)));

            // Size 18: a diamond 0.65 * 18 across, so its corners lie 5.85 px out on each axis.
            Run("set Crosshair CrosshairStyleDefault Diamond");
            // For each turned side, the two ends lie half its length along its turn from its
            // centre, taken relative to the screen centre (960, 540).
            var ends = Parts().Where(p => p.Turn != 0f).SelectMany(p => new[] { -1f, 1f }.Select(side =>
                p.Center + new Vector2(Mathf.Cos(p.Turn), Mathf.Sin(p.Turn)) * (side * p.Length / 2f) - new Vector2(960f, 540f)))
                .Select(e => "(" + F(Mathf.Round(e.x * 100f) / 100f + 0f) + ", " + F(Mathf.Round(e.y * 100f) / 100f + 0f) + ")").OrderBy(e => e, StringComparer.Ordinal);
            // 0.65 * 18 = 11.7 across, half of which is 5.85. Each corner appears twice because
            // two sides end there.
            Assert.Equal(new[] { "(-5.85, 0)", "(-5.85, 0)", "(0, -5.85)", "(0, -5.85)", "(0, 5.85)", "(0, 5.85)", "(5.85, 0)", "(5.85, 0)" }, ends);
        }

        [Fact]
        public void ACustomPng_IsDrawnFittedAndTinted_AndAFileThatIsNotAPng_FallsBackToTheDrawnStyle()
        {
            // A white 32x16 PNG.
            File.WriteAllBytes(Path.Combine(ConfigDir, "reticle.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAACAAAAAQCAYAAAB3AH1ZAAAAIElEQVR42mP4P8CAYdQBow4YdcCoA0YdMOqAUQcMtAMAqf/4ajXhwd8AAAAASUVORK5CYII="));
            File.WriteAllText(Path.Combine(ConfigDir, "plain.png"), "not a picture, only text long enough for a header");
            Run("set Crosshair CrosshairColorGreen 0.5", "set Crosshair CrosshairStyleDefault CustomImage", "set Crosshair CustomCrosshairImage reticle.png", "frames 2");
            // The 32 x 16 image is fitted to size 18 keeping its 2:1 shape, which gives 18 x 9. It
            // is tinted by the colour, with green at 0.5.
            Assert.Equal("1 parts 18x9 at (960, 540) rgba(1, 0.5, 1, 0.95)", Reticle());

            Run("set Crosshair CustomCrosshairImage plain.png", "frames 2");
            // Text with a .png name is not read as an image, so CustomImage falls back to its
            // drawn 5-part style.
            Assert.Equal("5 parts 18x18 at (960, 540) rgba(1, 0.5, 1, 0.95)", Reticle());
            // A name found nowhere drops the image drawn before it, as a missing file at the start.
            Run("set Crosshair CustomCrosshairImage reticle.png", "frames 2", "set Crosshair CustomCrosshairImage missing.png", "frames 2");
            Assert.Equal("5 parts 18x18 at (960, 540) rgba(1, 0.5, 1, 0.95)", Reticle());
        }

        [Fact]
        public void CrosshairStyles_AreSavedAndReloadedByName()
        {
            Run("set Crosshair CrosshairStyleBow Starburst", "set Crosshair CrosshairStyleMagic Holographic");
            // The config file stores the enum by its name, and Load must parse that name back.
            Assert.Contains("CrosshairStyleBow = Starburst", File.ReadAllText(ConfigFile));

            Load();
            Assert.Equal(CrosshairStyle.Starburst, Plugin.CrosshairStyleBow.Value);
            Assert.Equal(CrosshairStyle.Holographic, Plugin.CrosshairStyleMagic.Value);
            Run("equip bow");
            // Starburst has 7 parts, as in the style table above.
            Assert.Equal(7, Parts().Count);
        }

        [Fact]
        public void TheGamesInteractionCrosshair_ShowsOnlyWhileTheReticleIsOffCentre_AndItsBowCrosshairStaysHidden()
        {
            Hud hud = Hud.instance;
            Run("frames 1");
            // With no weapon the reticle sits at the centre and the game's interaction crosshair
            // stays hidden; the bow's raised reticle makes it show.
            Assert.False(hud.m_crosshair.Shown);
            Run("equip bow");
            Assert.True(hud.m_crosshair.Shown);
            Run("draw");
            // While the bow is drawn, the game's own bow crosshair stays hidden.
            Assert.False(hud.m_crosshairBow.Shown);
            Run("release", "set Crosshair ShowVanillaInteractionCrosshair false");
            Assert.False(hud.m_crosshair.Shown);

            Run("set Crosshair EnableCustomCrosshair false");
            // Turning the custom crosshair off gives the screen back to the game's crosshair, even
            // with the interaction option off.
            Assert.True(hud.m_crosshair.Shown);
        }

        [Fact]
        public void AutomaticCrosshairPosition_MovesTheGamesCrosshairToWhereTheEyeRayHits()
        {
            Run("set Crosshair EnableCustomCrosshair false", "set Camera CameraBasePositionY 0.5", "teleport 13 0 6", "frames 30");
            // The eye ray meets the house's south wall 3.75 m ahead; the camera sits 0.3 m higher.
            Near(new Vector3(939.5f, 494.9f, 0f), Hud.instance.m_crosshair.rectTransform.position, 0.5f);

            Run("set Camera EnableAutomaticCrosshairPosition false");
            // With automatic positioning off, the game's crosshair returns to the screen centre.
            Near(new Vector3(960f, 540f, 0f), Hud.instance.m_crosshair.rectTransform.position, 0.01f);
        }

        [Fact]
        public void DrawingTheBow_ShrinksTheReticleWithItsPrecision_WhichSkillAccuracyScales()
        {
            Run("equip bow");
            Assert.Equal(27f, Ring(), 2);
            Run("draw");
            // A full draw halves the ring from 27 px to 13.5 px; with the animation off, the ring
            // stays at 27 px.
            Assert.Equal(13.5f, Ring(), 2);
            Run("release", "set Crosshair EnableBowDrawCrosshairAnimation false", "draw");
            Assert.Equal(27f, Ring(), 2);

            // Skill accuracy: precision = sqrt(draw) * skill factor (about 0.5 here; each shot adds a little).
            Run("release", "set Crosshair EnableBowDrawCrosshairAnimation true", "equip none");
            World.Player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_bow").m_shared.m_attack.m_skillAccuracy = true;
            World.Player.RaiseSkill(Skills.SkillType.Bows, 50f);
            Run("draw");
            // At full draw the ring shrinks by half the skill factor, giving 27 * (1 - 0.5 * f)
            // px.
            Assert.Equal(27f * (1f - 0.5f * World.Player.GetSkillFactor(Skills.SkillType.Bows)), Ring(), 2);
        }

        [Fact]
        public void AltMouseAim_MovesTheReticleInsteadOfTheCamera_AndTheArrowLandsUnderIt()
        {
            Run("teleport 13 0 4", "frames 30", "draw", "key down LeftAlt", "mouse 25 -100", "mouse 25 -100", "mouse 25 -100");
            // Holding Alt while drawing, the reticle moves 0.4 px per mouse unit. 75 units right
            // gives +30, to 990, and 300 units down takes y from the bow's 604.8 to 484.8. The
            // camera still looks straight along +z.
            Assert.Equal("(990, 484.8)", "(" + F(Centre().x) + ", " + F(Centre().y) + ")");
            Near(Vector3.forward, World.Camera.transform.forward, 0.0001f);
            Vector3 target = PointUnderReticle();

            Run("release", "frames 40", "key up LeftAlt");
            // Forty frames after release, the arrow must lie within 5 cm of the point the reticle
            // covered.
            Near(target, Arrow().transform.position, 0.05f);
        }

        [Fact]
        public void AimAlongCrosshairDirection_SendsTheArrowAlongTheReticleRay()
        {
            Run("set Crosshair EnableAimAlongCrosshairDirection true", "teleport 13 0 4", "frames 30", "draw", "key down LeftAlt", "mouse 25 -100", "mouse 25 -100", "mouse 25 -100");
            Vector3 ray = World.Camera.ScreenPointToRay(Centre()).direction;

            Run("release", "frames 1");
            // One frame after release, the arrow's direction must match the reticle ray to within
            // 0.01.
            Near(ray, Arrow().GetVelocity().normalized, 0.01f);
        }

        [Fact]
        public void TheHead_FollowsTheCamera_OrWhenSetSo_TheReticleRay()
        {
            Run("set Crosshair CrosshairPositionMagicXPercent 20", "equip staff");
            // By default the head looks along the camera, here straight along +z, even though the
            // magic reticle sits 20% to the right.
            Near(Vector3.forward, World.Player.GetLookDir(), 0.0001f);

            Run("set Crosshair EnableHeadLookAtCameraDirection false");
            Near(World.Camera.ScreenPointToRay(Centre()).direction, World.Player.GetLookDir(), 0.001f);
        }

        /// <summary>
        /// The name decides first. A crossbow and an ice staff, both two-handed, land in Bow and
        /// Magic, while a two-handed pickaxe falls to Melee and a shield to Default.
        /// </summary>
        [Theory]
        [InlineData("$item_bow_huntsman", "Bow", "Bow")]
        [InlineData("$item_crossbow_arbalest", "TwoHandedWeapon", "Bow")]
        [InlineData("$item_stafficeshards", "TwoHandedWeapon", "Magic")]
        [InlineData("$item_torch", "Torch", "Tools")]
        [InlineData("$item_pickaxe_iron", "TwoHandedWeapon", "Melee")]
        [InlineData("$item_shield_wood", "Shield", "Default")]
        public void Category_IsMatchedByTheItemsName_ThenItsType(string name, string type, string category)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), type);
            World.Player.EquipItem(item);
            Run("frames 1");
            // The resulting category is read from the controller's private field by reflection.
            Assert.Equal(category, typeof(CameraCullController).GetField("crosshairCategory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Plugin.Controller).ToString());
        }

        [Fact]
        public void AtTheViewportsCorner_EachStyleStopsWithinTheMarginItCounts()
        {
            // 50% on each axis puts the reticle's centre on the top-right corner, 960 px right of
            // and 540 px above the screen centre.
            Run("set Crosshair CrosshairPositionXPercent 50", "set Crosshair CrosshairPositionYPercent 50");
            foreach (string style in Enum.GetNames(typeof(CrosshairStyle)).Except(new[] { "Chevron", "Classic" }))
            {
                Run("set Crosshair CrosshairStyleDefault " + style);
                var parts = Parts();
                // 2 px of padding, and no more than the line thickness (2) beyond it.
                Assert.InRange(1920f - parts.Max(p => p.Center.x + p.Half.x), 1.99f, 4.01f);
                Assert.InRange(1080f - parts.Max(p => p.Center.y + p.Half.y), 1.99f, 4.01f);
            }
        }

        [Fact]
        public void BowAimMouse_FollowsAltOnlyWhileHeld_LatchesAfterTheHoldDuration_AndStopsAtTheMargin()
        {
            // With X inverted and no Alt held, a mouse move turns the camera as usual.
            Run("set Crosshair CrosshairAimAltHoldDuration 0.5", "set Crosshair CrosshairAimMouseInvertX true", "equip bow", "mouse 25 0", "frames 2");
            Assert.NotEqual(Vector3.forward, World.Camera.transform.forward);
            Vector3 forward = World.Camera.transform.forward;

            Run("button down 0", "frames 10", "key down LeftAlt", "mouse 25 -100");
            // Holding Alt while drawing moves the reticle instead. 25 units right with X inverted
            // gives -10, to 950, and 100 units down takes y from 604.8 to 564.8.
            Assert.Equal("(950, 564.8)", "(" + F(Centre().x) + ", " + F(Centre().y) + ")");
            Run("key up LeftAlt", "frames 1");
            // Releasing Alt after one frame, before the hold duration has passed, puts the reticle
            // back at the bow's rest point.
            Assert.Equal("(960, 604.8)", "(" + F(Centre().x) + ", " + F(Centre().y) + ")");

            Run("key down LeftAlt", "frames 40", "key up LeftAlt", "mouse 5000 0");
            // After a 40-frame hold, mouse aim stays latched without Alt, so even a move of 5000
            // units leaves the camera where it was.
            Near(forward, World.Camera.transform.forward, 0.001f);
            float left = Centre().x;
            Run("mouse -25 0");
            // The large move stopped the reticle at the left margin, with its box centre at 12.14
            // px. A move of -25 units with X inverted then gives +10.
            Assert.Equal(left + 10f, Centre().x, 2);
            Assert.Equal(12.14f, left, 2);
        }
    }
}
