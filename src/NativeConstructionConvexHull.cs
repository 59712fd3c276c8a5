/*
 * Wraps a point cloud in a closed triangle mesh bounded by 26 planes whose normals are the nonzero
 * integer vectors with components in -1..1, giving a conservative hull rather than an exact one.
 * TryBuild normalises the points around a snapped centre and a power-of-two scale, then finds a
 * padded, grid-rounded support distance for each plane. It intersects plane triples to collect
 * corners, then turns the corners on each plane into angle-sorted triangle fans. HasVolume, Inside
 * and IsClosed act as gates, and any failure returns false with both outputs empty.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace CameraCull
{
  internal static class NativeConstructionConvexHull
  {
    /// <summary>
    /// On success, vertices hold the corners as floats in the input's space and triangles index
    /// them in threes, each wound so the cross of its two edges from the first corner points
    /// outward.
    /// </summary>
    internal static bool TryBuild(Vector3[] points, out Vector3[] vertices, out int[] triangles)
    {
      vertices = Array.Empty<Vector3>();
      triangles = Array.Empty<int>();
      if (points == null || points.Length < 4) return false;

      var minimum = new Point(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
      var maximum = new Point(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
      double maximumComponent = 0.0;
      for (int index = 0; index < points.Length; index++)
      {
        Vector3 point = points[index];
        if (!Finite(point.X) || !Finite(point.Y) || !Finite(point.Z)) return false;
        minimum = Point.Minimum(minimum, new Point(point));
        maximum = Point.Maximum(maximum, new Point(point));
        maximumComponent = Math.Max(maximumComponent,
          Math.Max(Math.Abs(point.X), Math.Max(Math.Abs(point.Y), Math.Abs(point.Z))));
      }

      Point extents = maximum - minimum;
      double scale = Math.Max(extents.X, Math.Max(extents.Y, extents.Z));
      // Fails only when every point is identical; points flat along one axis pass here and are
      // rejected by HasVolume.
      if (scale <= 0.0 || !Finite(scale)) return false;

      // Rounding up to a power of two makes division by scale exact in binary; an extent of 3
      // becomes 4, so normalised coordinates span at most about one unit.
      scale = Math.Pow(2.0, Math.Ceiling(Math.Log(scale, 2.0)));
      // Relative float spacing at the largest coordinate, at 2^-23 per unit, never below 2^-17 and
      // rounded up to a power of two. Coordinates of 12 with scale 4 give 16/4·2^-23 = 2^-21,
      // so 2^-17 applies.
      double mantissaPrecision = Math.Pow(2.0, Math.Ceiling(Math.Log(Math.Max(Math.Pow(2.0, -17.0),
        (maximumComponent + scale) / scale / 8388608.0), 2.0)));
      // Supports are rounded up to multiples of twelve precision steps; at 2^-17 that is about
      // 9.2e-5 in normalised units.
      double scaledAllowance = mantissaPrecision * 12.0;
      Point center = (minimum + maximum) * 0.5;
      center = new Point(
        Math.Round(center.X / scale / mantissaPrecision) * mantissaPrecision * scale,
        Math.Round(center.Y / scale / mantissaPrecision) * mantissaPrecision * scale,
        Math.Round(center.Z / scale / mantissaPrecision) * mantissaPrecision * scale);
      var normalised = new Point[points.Length];
      for (int index = 0; index < points.Length; index++)
        normalised[index] = (new Point(points[index]) - center) / scale;

      if (!HasVolume(normalised)) return false;
      // Outward push per unit of normal component, at least SupportPadding and larger when
      // coordinates lie far from the origin relative to scale; coordinates of 12 with scale 4 give
      // 16·2^-22/4 ≈ 9.5e-7, so 1e-4 applies.
      double originPadding = Math.Max(SupportPadding,
        (maximumComponent + scale) * Math.Pow(2.0, -22.0) / scale);
      // Padding or grid step above 1% of the scale makes the build refuse the input.
      if (originPadding > 0.010 || scaledAllowance > 0.010) return false;

      var support = new double[Normals.Length];
      for (int normal = 0; normal < Normals.Length; normal++)
      {
        double raw = double.NegativeInfinity;
        for (int index = 0; index < normalised.Length; index++)
          raw = Math.Max(raw, Point.Dot(Normals[normal], normalised[index]));
        Point axis = Normals[normal];
        // Each support is the farthest dot product over all points plus padding times the normal's
        // L1 length (1, 2 or 3), rounded up to the grid. A raw 0.3 on (1,1,0) gives 0.3002, which
        // becomes 3279 steps of 12·2^-17 ≈ 0.300201, so a plane never sits inside raw plus
        // padding.
        support[normal] = Math.Ceiling((raw + originPadding * (Math.Abs(axis.X) + Math.Abs(axis.Y) + Math.Abs(axis.Z))) / scaledAllowance)
          * scaledAllowance;
      }

      var hull = new List<Point>(64);
      // Every unordered triple of the 26 planes is intersected; the corners are the intersections
      // that lie inside all planes.
      for (int first = 0; first < Normals.Length - 2; first++)
      for (int second = first + 1; second < Normals.Length - 1; second++)
      for (int third = second + 1; third < Normals.Length; third++)
      {
        Point numerator = Point.Cross(Normals[second], Normals[third]);
        double denominator = Point.Dot(Normals[first], numerator);
        // A near-zero triple product means the three normals are linearly dependent and meet in no
        // single point.
        if (Math.Abs(denominator) < 1e-12) continue;

        // Cramer's rule for the point where the three planes n·p = support meet.
        var vertex = (numerator * support[first]
          + Point.Cross(Normals[third], Normals[first]) * support[second]
          + Point.Cross(Normals[first], Normals[second]) * support[third]) / denominator;
        if (!Inside(vertex, support)) continue;

        // Where four or more planes meet, several triples give the same corner, so copies within
        // VertexTolerance are dropped.
        bool duplicate = false;
        for (int existing = 0; existing < hull.Count; existing++)
          if ((hull[existing] - vertex).LengthSquared <= VertexTolerance * VertexTolerance)
          {
            duplicate = true;
            break;
          }
        if (!duplicate) hull.Add(vertex);
      }
      if (hull.Count < 4) return false;

      int supportVertexCount = hull.Count;
      var faceTriangles = new List<int>(432);
      for (int normalIndex = 0; normalIndex < Normals.Length; normalIndex++)
      {
        Point normal = Normals[normalIndex];
        var faceVertices = new List<int>(12);
        Point faceCenter = default;
        for (int vertexIndex = 0; vertexIndex < supportVertexCount; vertexIndex++)
          if (Math.Abs(Point.Dot(normal, hull[vertexIndex]) - support[normalIndex]) <= PlaneTolerance)
          {
            faceVertices.Add(vertexIndex);
            faceCenter += hull[vertexIndex];
          }
        // A plane touching the polytope only along an edge or at a corner yields no face.
        if (faceVertices.Count < 3) continue;

        faceCenter /= faceVertices.Count;
        Point unitNormal = normal.Unit;
        // Of the 26 unit normals only ±x have |X| ≥ 0.8, and those use the y axis so the cross
        // product cannot vanish.
        Point reference = Math.Abs(unitNormal.X) < 0.8 ? new Point(1.0, 0.0, 0.0) : new Point(0.0, 1.0, 0.0);
        Point tangent1 = Point.Cross(reference, unitNormal).Unit;
        // tangent1, bitangent and unitNormal form a right-handed basis, so increasing angle runs
        // counter-clockwise seen from outside.
        Point bitangent = Point.Cross(unitNormal, tangent1);
        Point capturedCenter = faceCenter;
        // Each face is convex, so sorting its corners by angle around their centroid gives the
        // boundary order.
        faceVertices.Sort((left, right) =>
        {
          Point va = hull[left] - capturedCenter;
          Point vb = hull[right] - capturedCenter;
          return Math.Atan2(Point.Dot(va, bitangent), Point.Dot(va, tangent1))
            .CompareTo(Math.Atan2(Point.Dot(vb, bitangent), Point.Dot(vb, tangent1)));
        });

        // A fan from the first corner splits an n-corner face into n-2 triangles, for example 3
        // for a pentagon.
        for (int fan = 1; fan < faceVertices.Count - 1; fan++)
        {
          int first = faceVertices[0], second = faceVertices[fan], third = faceVertices[fan + 1];
          Point outward = Point.Cross(hull[second] - hull[first], hull[third] - hull[first]);
          // Triangles with collinear or reversed corners are dropped rather than emitted with a
          // wrong winding.
          if (Point.Dot(outward, normal) <= 1e-14) continue;
          faceTriangles.Add(first);
          faceTriangles.Add(second);
          faceTriangles.Add(third);
        }
      }
      // A closed solid needs at least four triangles; more than 255 also fails.
      if (faceTriangles.Count < 12 || faceTriangles.Count / 3 > 255) return false;
      // Each undirected edge must be shared by exactly two triangles, otherwise the faces do not
      // seal.
      if (!IsClosed(faceTriangles)) return false;

      var converted = new Vector3[hull.Count];
      for (int index = 0; index < hull.Count; index++)
      {
        Point vertex = center + hull[index] * scale;
        converted[index] = new Vector3((float)vertex.X, (float)vertex.Y, (float)vertex.Z);
        if (!Finite(converted[index].X) || !Finite(converted[index].Y) || !Finite(converted[index].Z)) return false;
        // hull is overwritten with the float-rounded corners, re-normalised, so the check below
        // tests the vertices actually returned.
        hull[index] = (new Point(converted[index]) - center) / scale;
      }
      for (int triangle = 0; triangle < faceTriangles.Count; triangle += 3)
      {
        Point first = hull[faceTriangles[triangle]];
        Point outward = Point.Cross(hull[faceTriangles[triangle + 1]] - first,
          hull[faceTriangles[triangle + 2]] - first);
        // A triangle whose float corners collapsed to near-zero area fails the build.
        if (outward.LengthSquared <= 1e-20) return false;
        outward = outward.Unit;
        for (int index = 0; index < normalised.Length; index++)
          if (Point.Dot(outward, normalised[index] - first) > 1e-9) return false;
      }

      vertices = converted;
      triangles = faceTriangles.ToArray();
      return true;
    }

    private static bool Inside(Point vertex, double[] support)
    {
      for (int normal = 0; normal < Normals.Length; normal++)
        if (Point.Dot(Normals[normal], vertex) > support[normal] + 1e-10) return false;
      return true;
    }

    private static bool IsClosed(List<int> triangles)
    {
      var edgeCounts = new Dictionary<ulong, int>();
      for (int index = 0; index < triangles.Count; index += 3)
      {
        CountEdge(triangles[index], triangles[index + 1], edgeCounts);
        CountEdge(triangles[index + 1], triangles[index + 2], edgeCounts);
        CountEdge(triangles[index + 2], triangles[index], edgeCounts);
      }
      foreach (var edge in edgeCounts)
        if (edge.Value != 2) return false;
      return true;
    }

    private static void CountEdge(int first, int second, Dictionary<ulong, int> edges)
    {
      int low = Math.Min(first, second), high = Math.Max(first, second);
      // The smaller index goes into the upper 32 bits so both directions share a key; edge (7,3)
      // becomes (3<<32)|7.
      ulong key = ((ulong)(uint)low << 32) | (uint)high;
      edges.TryGetValue(key, out int count);
      edges[key] = count + 1;
    }

    /// <summary>
    /// Takes the point farthest from points[0], then the point farthest from that line via the
    /// cross product, then asks whether any point leaves their plane by more than
    /// VolumeVertexEpsilon.
    /// </summary>
    private static bool HasVolume(Point[] points)
    {
      Point start = points[0];
      Point segmentDirection = default;
      double farthestSegment = 0.0;
      for (int index = 1; index < points.Length; index++)
      {
        Point segment = points[index] - start;
        if (segment.LengthSquared > farthestSegment)
        {
          segmentDirection = segment;
          farthestSegment = segment.LengthSquared;
        }
      }
      if (farthestSegment < 1e-14) return false;

      Point planeNormal = default;
      double farthestPlaneVertex = 0.0;
      for (int index = 1; index < points.Length; index++)
      {
        Point candidate = Point.Cross(segmentDirection, points[index] - start);
        if (candidate.LengthSquared > farthestPlaneVertex)
        {
          planeNormal = candidate;
          farthestPlaneVertex = candidate.LengthSquared;
        }
      }
      if (farthestPlaneVertex < 1e-14) return false;

      planeNormal = planeNormal.Unit;
      for (int index = 1; index < points.Length; index++)
        if (Math.Abs(Point.Dot(planeNormal, points[index] - start)) > VolumeVertexEpsilon) return true;
      return false;
    }

    private static Point[] CreateNormals()
    {
      // These normals are left unnormalised, with lengths 1, √2 or √3, so supports are measured in
      // those multiples of distance.
      var normals = new List<Point>(26);
      for (int x = -1; x <= 1; x++)
      for (int y = -1; y <= 1; y++)
      for (int z = -1; z <= 1; z++)
        if (x != 0 || y != 0 || z != 0) normals.Add(new Point(x, y, z));
      return normals.ToArray();
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static readonly Point[] Normals = CreateNormals();
    private const double SupportPadding = 0.0001;
    private const double VertexTolerance = 1e-8;
    private const double PlaneTolerance = 1e-8;
    private const double VolumeVertexEpsilon = 1e-7;

    private struct Point
    {
      internal double X, Y, Z;
      internal Point(double x, double y, double z) { X = x; Y = y; Z = z; }
      internal Point(Vector3 value) : this(value.X, value.Y, value.Z) { }
      internal double LengthSquared => X * X + Y * Y + Z * Z;
      internal Point Unit => this / Math.Sqrt(LengthSquared);
      internal static double Dot(Point a, Point b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
      internal static Point Cross(Point a, Point b) => new Point(
        a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
      internal static Point Minimum(Point a, Point b) =>
        new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
      internal static Point Maximum(Point a, Point b) =>
        new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
      public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
      public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
      public static Point operator *(Point a, double scale) => new Point(a.X * scale, a.Y * scale, a.Z * scale);
      public static Point operator /(Point a, double scale) => a * (1.0 / scale);
    }
  }
}
