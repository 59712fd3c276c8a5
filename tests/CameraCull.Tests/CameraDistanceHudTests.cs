/*
 * Drives CameraDistanceHud directly, without the test world. WithSettings binds the three HUD
 * settings in a temporary config file and puts the previous Plugin entries back afterwards.
 * DrawLabels runs one repaint and collects what GUI recorded. Between draws, Time.Step advances
 * the clock, and the tests feed distances through Observe, ShowCurrent, ShowCollisionDistanceCut
 * and Reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using CameraCull;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    public class CameraDistanceHudTests
    {
        // Runs the IMGUI path for one repaint and returns the labels it drew.
        private static List<string> DrawLabels(CameraDistanceHud hud, out Vector2 centre)
        {
            // The finally block puts the previous event back even when Draw throws, so later code
            // does not see this Repaint event.
            Event previous = Event.current;
            Event.current = new Event { type = EventType.Repaint };
            GUI.BeginPass();
            try
            {
                hud.Draw();
            }
            finally
            {
                Event.current = previous;
            }
            var labels = new List<string>();
            centre = default(Vector2);
            // centre ends up as the centre of the last drawn item.
            foreach (GUI.Drawing drawing in GUI.Drawn)
            {
                labels.Add(drawing.Content);
                centre = drawing.Center;
            }
            return labels;
        }

        private static void WithSettings(bool show, Action<CameraDistanceHud> body)
        {
            // The three Plugin entries are static, so they are saved and restored to keep other
            // tests unaffected.
            var saved = (Plugin.ShowCameraDistanceHud, Plugin.CameraDistanceHudX, Plugin.CameraDistanceHudY);
            // A fresh GUID name gives each run its own config file.
            var config = new ConfigFile(Path.Combine(Path.GetTempPath(), "hud-" + Guid.NewGuid().ToString("N") + ".cfg"), false);
            try
            {
                Plugin.ShowCameraDistanceHud = config.Bind("Camera", "ShowCameraDistanceHud", show);
                Plugin.CameraDistanceHudX = config.Bind("Camera", "CameraDistanceHudX", 25f);
                Plugin.CameraDistanceHudY = config.Bind("Camera", "CameraDistanceHudY", 10f);
                body(new CameraDistanceHud());
            }
            finally
            {
                (Plugin.ShowCameraDistanceHud, Plugin.CameraDistanceHudX, Plugin.CameraDistanceHudY) = saved;
                // The file is deleted only if binding wrote it.
                if (File.Exists(config.ConfigFilePath)) File.Delete(config.ConfigFilePath);
            }
        }

        [Fact]
        public void ChangedDistanceShowsAtTheConfiguredPlaceAndHidesTwoSecondsLater()
        {
            WithSettings(true, hud =>
            {
                // The first reading after a reset is only remembered.
                hud.Observe(4f);
                Assert.Empty(DrawLabels(hud, out _));

                // After the remembered 4, a change to 6 shows the label.
                hud.Observe(6f);
                List<string> labels = DrawLabels(hud, out Vector2 centre);
                Assert.Contains("\"Camera: 6.0 m\"", labels);
                // HUD X 25 and Y 10 place the label's centre at a quarter of the screen width and
                // a tenth of its height.
                Assert.Equal(Screen.width * 0.25f, centre.x, 0);
                Assert.Equal(Screen.height * 0.10f, centre.y, 0);

                // The label is still shown after 1.5 s and gone after 2.1 s.
                Time.Step(1.5f);
                Assert.NotEmpty(DrawLabels(hud, out _));
                Time.Step(0.6f);
                Assert.Empty(DrawLabels(hud, out _));
            });
        }

        [Fact]
        public void OutwardScrollAtTheLimitAndTheCollisionCutShowWithoutAChange()
        {
            WithSettings(true, hud =>
            {
                hud.Observe(8f);
                // ShowCurrent shows 8 although Observe saw no change.
                hud.ShowCurrent(8f);
                Assert.Contains("\"Camera: 8.0 m\"", DrawLabels(hud, out _));

                // A collision cut marks the distance with a down arrow, U+2193.
                hud.ShowCollisionDistanceCut(3.5f);
                hud.Observe(3.5f);
                Assert.Contains("\"Camera: 3.5 m \u2193\"", DrawLabels(hud, out _));
            });
        }

        [Fact]
        public void FirstPersonResetAndTheSettingHideIt()
        {
            WithSettings(true, hud =>
            {
                hud.Observe(4f);
                hud.Observe(6f);
                // A reading of 0, which is first person, hides a label that is showing.
                hud.Observe(0f);
                Assert.Empty(DrawLabels(hud, out _));

                hud.ShowCurrent(6f);
                // Reset hides a label that ShowCurrent showed.
                hud.Reset();
                Assert.Empty(DrawLabels(hud, out _));
            });
            // With the setting off, even ShowCurrent draws nothing.
            WithSettings(false, hud =>
            {
                hud.ShowCurrent(6f);
                Assert.Empty(DrawLabels(hud, out _));
            });
        }
    }
}
