/*
 * Widens a fitted min/max interval toward visual geometry, by at most maximumGrowth and only for
 * finite input; neither method shrinks it.
 */
using System;


namespace CameraCull
{
  internal static class NativeConstructionFitGeometry
  {
    private const float FaceTolerance = 0.002f;

    /// <summary>
    /// Only a side lying within tolerance of the union bound may move; originalMin 0, unionMin
    /// 0.001, tolerance 0.01, visualMin -0.05 and maximumGrowth 0.1 give fittedMin -0.05.
    /// </summary>
    internal static void ExpandExteriorAxis(float originalMin, float originalMax,
      float unionMin, float unionMax, float visualMin, float visualMax, float tolerance,
      float maximumGrowth, out float fittedMin, out float fittedMax)
    {
      fittedMin = originalMin;
      fittedMax = originalMax;
      if (!Finite(originalMin) || !Finite(originalMax) || !Finite(unionMin) ||
          !Finite(unionMax) || !Finite(visualMin) || !Finite(visualMax) ||
          originalMax < originalMin || visualMax < visualMin) return;

      if (Math.Abs(originalMin - unionMin) <= tolerance && visualMin < originalMin &&
          originalMin - visualMin <= maximumGrowth) fittedMin = visualMin;
      if (Math.Abs(originalMax - unionMax) <= tolerance && visualMax > originalMax &&
          visualMax - originalMax <= maximumGrowth) fittedMax = visualMax;
    }

    /// <summary>
    /// A sample counts only if its tangent coordinates fall inside the face rectangle padded by
    /// FaceTolerance; Min and Max keep the farthest qualifying sample over repeated calls, so
    /// callers seed fittedMin and fittedMax first.
    /// </summary>
    internal static void ExpandAssignedFace(float normal, float tangent0, float tangent1,
      float minimum, float maximum,
      float tangentMin0, float tangentMax0, float tangentMin1, float tangentMax1,
      float maximumGrowth, bool allowMin, bool allowMax, ref float fittedMin, ref float fittedMax)
    {
      if (!Finite(normal) || !Finite(tangent0) || !Finite(tangent1) ||
          tangent0 < tangentMin0 - FaceTolerance || tangent0 > tangentMax0 + FaceTolerance ||
          tangent1 < tangentMin1 - FaceTolerance || tangent1 > tangentMax1 + FaceTolerance) return;

      if (allowMin && normal < minimum && minimum - normal <= maximumGrowth)
        fittedMin = Math.Min(fittedMin, normal);
      if (allowMax && normal > maximum && normal - maximum <= maximumGrowth)
        fittedMax = Math.Max(fittedMax, normal);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
  }
}
