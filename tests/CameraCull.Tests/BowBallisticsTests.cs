using System;
using CameraCull;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CameraCull.Tests
{
    public class BowBallisticsTests
    {
        private const double Step = 0.02;

        // Flies the game's Projectile from the origin, one fixed step a frame, and returns its
        // height where it passes the distance (linear between two steps), NaN if it never does.
        private static double HeightAtDistance(double pitch, double distance, double speed, double gravity, double drag, double lifetime)
        {
            Projectile arrow = new GameObject("arrow").AddComponent<Projectile>();
            arrow.m_gravity = (float)gravity;
            arrow.m_drag = (float)drag;
            arrow.m_ttl = (float)lifetime;
            arrow.Setup(null, new Vector3((float)(Math.Cos(pitch) * speed), (float)(Math.Sin(pitch) * speed), 0f), 0f, null);
            Vector3 last = Vector3.zero;
            try
            {
                while (arrow)
                {
                    Time.Step((float)Step * 1.001f);
                    if (!arrow) break;
                    Vector3 now = arrow.transform.position;
                    if (now.x >= distance) return last.y + (now.y - last.y) * (distance - last.x) / (now.x - last.x);
                    last = now;
                }
                return double.NaN;
            }
            finally
            {
                if (arrow) Object.DestroyImmediate(arrow.gameObject);
            }
        }

        [Theory]
        [InlineData(40d, 0d, 0d)]
        [InlineData(60d, 8d, 0d)]
        [InlineData(60d, -12d, 0.01d)]
        [InlineData(100d, 3d, 0.005d)]
        [InlineData(360d, 0d, 0d)]
        public void SolvedPitchBringsTheArrowToTheTarget(double distance, double height, double drag)
        {
            Assert.True(BowBallistics.TrySolvePitch(distance, height, 60d, 9.81, drag, Step, 12d, out double pitch));
            Assert.InRange(HeightAtDistance(pitch, distance, 60d, 9.81, drag, 12d) - height, -0.05, 0.05);
        }

        [Fact]
        public void LowArcIsPreferred()
        {
            Assert.True(BowBallistics.TrySolvePitch(40d, 0d, 60d, 9.81, 0d, Step, 12d, out double pitch));
            Assert.InRange(pitch, 0d, Math.PI / 8d);
            // A 45 degree shot passes over the target, so a high arc above it reaches it too.
            Assert.True(HeightAtDistance(Math.PI / 4d, 40d, 60d, 9.81, 0d, 12d) > 0d);
        }

        [Fact]
        public void UnreachableOrDegenerateInputFails()
        {
            // Beyond the range of a 20 m/s arrow, or beyond its lifetime.
            Assert.False(BowBallistics.TrySolvePitch(200d, 0d, 20d, 9.81, 0d, Step, 12d, out _));
            Assert.False(BowBallistics.TrySolvePitch(100d, 0d, 60d, 9.81, 0d, Step, 1d, out _));
            Assert.False(BowBallistics.TrySolvePitch(0d, 0d, 60d, 9.81, 0d, Step, 12d, out _));
            Assert.False(BowBallistics.TrySolvePitch(40d, 0d, 0d, 9.81, 0d, Step, 12d, out _));
            Assert.False(BowBallistics.TrySolvePitch(40d, double.NaN, 60d, 9.81, 0d, Step, 12d, out _));
        }
    }
}
