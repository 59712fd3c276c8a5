using System;
using CameraCull;
using Xunit;

namespace CameraCull.Tests
{
    public class BowBallisticsTests
    {
        private const double Step = 0.02;

        // The game's projectile step: gravity, then drag along the velocity, then the move.
        private static double HeightAtDistance(double pitch, double distance, double speed, double gravity, double drag, double lifetime)
        {
            double vx = Math.Cos(pitch) * speed, vy = Math.Sin(pitch) * speed, x = 0d, y = 0d;
            for (double age = Step; age <= lifetime + 1e-9; age += Step)
            {
                vy -= gravity * Step;
                double velocity = Math.Sqrt(vx * vx + vy * vy);
                double loss = velocity * velocity * drag * Step;
                vx -= vx / velocity * loss;
                vy -= vy / velocity * loss;
                double nextX = x + vx * Step, nextY = y + vy * Step;
                if (nextX >= distance) return y + (nextY - y) * (distance - x) / (nextX - x);
                x = nextX;
                y = nextY;
            }
            return double.NaN;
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
            Assert.Equal(height, HeightAtDistance(pitch, distance, 60d, 9.81, drag, 12d), 2);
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
