/*
 * Pure float math for bow aiming. It converts a screen point into a camera-space ray, maps draw
 * and skill to a precision between 0 and 1, and turns a direction that points behind the camera's
 * horizontal forward onto its side. The methods share no state. Invalid or near-zero inputs give
 * false, 0, or an unchanged vector.
 */
using System;

namespace CameraCull
{
    internal static class BowAimDirectionMath
    {
        /// <summary>
        /// A screen coordinate of ±1 lands on the view edge, so X is scaled by aspect, both
        /// coordinates are scaled by tan(fov/2), and the ray (sideways, up, 1) is normalized. For
        /// example, fov 60, aspect 1.778 and point (1, 0) give half height 0.577, sideways 1.026,
        /// length 1.433 and direction (0.716, 0, 0.698).
        /// </summary>
        internal static bool TryGetPerspectiveDirection(
            float normalizedScreenX,
            float normalizedScreenY,
            float verticalFieldOfViewDegrees,
            float aspect,
            out float directionX,
            out float directionY,
            out float directionZ)
        {
            directionX = 0f;
            directionY = 0f;
            directionZ = 0f;
            if (float.IsNaN(normalizedScreenX) || float.IsInfinity(normalizedScreenX) ||
                float.IsNaN(normalizedScreenY) || float.IsInfinity(normalizedScreenY) ||
                float.IsNaN(verticalFieldOfViewDegrees) || float.IsInfinity(verticalFieldOfViewDegrees) ||
                float.IsNaN(aspect) || float.IsInfinity(aspect) ||
                verticalFieldOfViewDegrees <= 0f || verticalFieldOfViewDegrees >= 180f || aspect <= 0f)
            {
                return false;
            }

            double halfHeight = Math.Tan(verticalFieldOfViewDegrees * Math.PI / 360.0);
            double sideways = normalizedScreenX * aspect * halfHeight;
            double up = normalizedScreenY * halfHeight;
            double length = Math.Sqrt(sideways * sideways + up * up + 1.0);
            if (double.IsNaN(length) || double.IsInfinity(length) || length <= 0.000001)
            {
                return false;
            }

            directionX = (float)(sideways / length);
            directionY = (float)(up / length);
            directionZ = (float)(1.0 / length);
            return true;
        }

        /// <summary>
        /// Interpolates from projectileAccuracyMinimum (no draw) to projectileAccuracy (full draw)
        /// by the square root of the draw, optionally scales that by skill, then maps the minimum
        /// to 0 and projectileAccuracy to 1. For example, minimum 20, accuracy 2 and draw 0.25 give
        /// root 0.5, requested 11 and precision 0.5; with skill 0.5, requested becomes 15.5 and
        /// precision 0.25.
        /// </summary>
        internal static float CalculateBowDrawPrecision(
            float drawPercentage,
            float skillFactor,
            float projectileAccuracyMinimum,
            float projectileAccuracy,
            bool skillAccuracy)
        {
            if (float.IsNaN(drawPercentage) || float.IsInfinity(drawPercentage) ||
                float.IsNaN(skillFactor) || float.IsInfinity(skillFactor) ||
                float.IsNaN(projectileAccuracyMinimum) || float.IsInfinity(projectileAccuracyMinimum) ||
                float.IsNaN(projectileAccuracy) || float.IsInfinity(projectileAccuracy))
            {
                return 0f;
            }

            drawPercentage = Math.Max(0f, Math.Min(1f, drawPercentage));
            skillFactor = Math.Max(0f, Math.Min(1f, skillFactor));
            float drawRoot = (float)Math.Sqrt(drawPercentage);
            float requestedAccuracy =
                projectileAccuracyMinimum + (projectileAccuracy - projectileAccuracyMinimum) * drawRoot;
            if (skillAccuracy)
            {
                requestedAccuracy =
                    projectileAccuracyMinimum + (requestedAccuracy - projectileAccuracyMinimum) * skillFactor;
            }

            float widestSpread = projectileAccuracyMinimum;
            float spreadRange = widestSpread - projectileAccuracy;
            // Returns 0 unless the minimum exceeds projectileAccuracy by more than 0.0001, which
            // also avoids dividing by zero.
            if (spreadRange <= 0.0001f)
            {
                return 0f;
            }

            return Math.Max(0f, Math.Min(1f, (widestSpread - requestedAccuracy) / spreadRange));
        }

        /// <summary>
        /// Works only in the horizontal plane: forward has no Y, and the direction's Y is kept
        /// while its XZ part is turned. A direction whose XZ part points behind forward is set
        /// perpendicular to forward on the side it leans toward, keeping its horizontal length, and
        /// is then renormalized. For example, forward (0, 1) and direction (0.6, 0, -0.8) give dot
        /// -0.8, side +1 and the result (1, 0, 0).
        /// </summary>
        internal static void LimitToCameraForwardHemisphere(
            ref float directionX,
            ref float directionY,
            ref float directionZ,
            float cameraForwardX,
            float cameraForwardZ)
        {
            double length = Math.Sqrt(directionX * directionX + directionY * directionY + directionZ * directionZ);
            double forwardLength = Math.Sqrt(cameraForwardX * cameraForwardX + cameraForwardZ * cameraForwardZ);
            if (length < 0.0001 || forwardLength < 0.0001)
            {
                return;
            }

            directionX = (float)(directionX / length);
            directionY = (float)(directionY / length);
            directionZ = (float)(directionZ / length);
            cameraForwardX = (float)(cameraForwardX / forwardLength);
            cameraForwardZ = (float)(cameraForwardZ / forwardLength);

            double horizontalLength = Math.Sqrt(directionX * directionX + directionZ * directionZ);
            // A direction pointing straight up or down has no horizontal heading to limit.
            if (horizontalLength < 0.0001)
            {
                return;
            }

            float dirX = (float)(directionX / horizontalLength);
            float dirZ = (float)(directionZ / horizontalLength);
            // A direction in front of forward, or exactly sideways, returns here already
            // normalized.
            if (cameraForwardX * dirX + cameraForwardZ * dirZ >= 0f)
            {
                return;
            }

            float sideSign = cameraForwardZ * dirX - cameraForwardX * dirZ < 0f ? -1f : 1f;
            float limitedHorizontalX = sideSign * cameraForwardZ;
            float limitedHorizontalZ = -sideSign * cameraForwardX;
            directionX = limitedHorizontalX * (float)horizontalLength;
            directionZ = limitedHorizontalZ * (float)horizontalLength;

            double limitedLength = Math.Sqrt(
                directionX * directionX + directionY * directionY + directionZ * directionZ);
            if (limitedLength < 0.0001)
            {
                return;
            }

            directionX = (float)(directionX / limitedLength);
            directionY = (float)(directionY / limitedLength);
            directionZ = (float)(directionZ / limitedLength);
        }
    }
}
