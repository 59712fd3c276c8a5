// Stand-in for the Unity engine: the world-space geometry behind the physics queries. A shape is
// a core, either a segment (a point for a sphere) or a solid oriented box, grown by a radius.
namespace UnityEngine
{
    internal struct PhysicsShape
    {
        internal bool IsBox;
        internal bool Hollow;
        internal Vector3 A;
        internal Vector3 B;
        internal float Radius;
        internal Vector3 X;
        internal Vector3 Y;
        internal Vector3 Z;
        internal Vector3 Half;

        internal static PhysicsShape Segment(Vector3 a, Vector3 b, float radius)
        {
            return new PhysicsShape { A = a, B = b, Radius = Mathf.Max(0f, radius) };
        }

        internal static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            return new PhysicsShape
            {
                IsBox = true,
                A = center,
                B = center,
                X = rotation * Vector3.right,
                Y = rotation * Vector3.up,
                Z = rotation * Vector3.forward,
                Half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z))
            };
        }

        private Vector3 Axis(int i)
        {
            return i == 0 ? X : i == 1 ? Y : Z;
        }

        private float HalfOf(int i)
        {
            return i == 0 ? Half.x : i == 1 ? Half.y : Half.z;
        }

        internal Vector3 CoreClosest(Vector3 p)
        {
            if (!IsBox)
            {
                Vector3 ab = B - A;
                float length = ab.sqrMagnitude;
                return length < 1e-12f ? A : A + ab * Mathf.Clamp01(Vector3.Dot(p - A, ab) / length);
            }
            Vector3 d = p - A;
            return A + X * Mathf.Clamp(Vector3.Dot(d, X), -Half.x, Half.x) +
                Y * Mathf.Clamp(Vector3.Dot(d, Y), -Half.y, Half.y) +
                Z * Mathf.Clamp(Vector3.Dot(d, Z), -Half.z, Half.z);
        }

        internal float PointDistance(Vector3 p)
        {
            return Mathf.Max(0f, (p - CoreClosest(p)).magnitude - Radius);
        }

        internal Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 q = CoreClosest(p);
            Vector3 v = p - q;
            float length = v.magnitude;
            return length <= Radius ? p : q + v * (Radius / length);
        }

        internal Bounds GetBounds()
        {
            Vector3 extents;
            if (IsBox)
            {
                extents = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 axis = Axis(i) * HalfOf(i);
                    extents += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
                }
            }
            else
            {
                Vector3 half = (B - A) * 0.5f;
                extents = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)) + Vector3.one * Radius;
            }
            return new Bounds((A + B) * 0.5f, extents * 2f);
        }

        internal float Support(Vector3 n)
        {
            if (!IsBox)
            {
                return Mathf.Max(Vector3.Dot(A, n), Vector3.Dot(B, n)) + Radius * n.magnitude;
            }
            return Vector3.Dot(A, n) + Half.x * Mathf.Abs(Vector3.Dot(X, n)) + Half.y * Mathf.Abs(Vector3.Dot(Y, n)) +
                Half.z * Mathf.Abs(Vector3.Dot(Z, n));
        }

        internal Vector3 FaceNormal(Vector3 p)
        {
            int best = 0;
            float bestRatio = -1f;
            float bestSide = 1f;
            for (int i = 0; i < 3; i++)
            {
                float local = Vector3.Dot(p - A, Axis(i));
                float ratio = Mathf.Abs(local) / Mathf.Max(HalfOf(i), 1e-6f);
                if (ratio > bestRatio)
                {
                    best = i;
                    bestRatio = ratio;
                    bestSide = local < 0f ? -1f : 1f;
                }
            }
            return Axis(best) * bestSide;
        }

        // The point and outward normal where a cast whose centre has reached c touches the shape.
        internal void Contact(Vector3 c, out Vector3 point, out Vector3 normal)
        {
            Vector3 q = CoreClosest(c);
            Vector3 v = c - q;
            float length = v.magnitude;
            if (length > 1e-5f)
            {
                normal = v / length;
                point = q + normal * Radius;
            }
            else
            {
                normal = IsBox ? FaceNormal(c) : Vector3.up;
                point = c;
            }
        }

        // Distance from the segment p-q to the core, with the closest points, by ternary search
        // (the distance to a convex core is convex along the segment).
        internal float SegmentGap(Vector3 p, Vector3 q, out Vector3 onSegment, out Vector3 onCore)
        {
            float low = 0f, high = 1f;
            Vector3 pq = q - p;
            if (pq.sqrMagnitude > 1e-12f)
            {
                for (int i = 0; i < 60; i++)
                {
                    float m1 = low + (high - low) / 3f, m2 = high - (high - low) / 3f;
                    Vector3 x1 = p + pq * m1, x2 = p + pq * m2;
                    if ((x1 - CoreClosest(x1)).sqrMagnitude <= (x2 - CoreClosest(x2)).sqrMagnitude)
                    {
                        high = m2;
                    }
                    else
                    {
                        low = m1;
                    }
                }
            }
            onSegment = p + pq * ((low + high) * 0.5f);
            onCore = CoreClosest(onSegment);
            return (onSegment - onCore).magnitude;
        }

        // Closest points between the cores of two shapes that are not both boxes.
        private static float CoreGap(PhysicsShape a, PhysicsShape b, out Vector3 onA, out Vector3 onB)
        {
            return !a.IsBox ? b.SegmentGap(a.A, a.B, out onA, out onB) : a.SegmentGap(b.A, b.B, out onB, out onA);
        }

        // How far a must move along n for the two shapes' projections on n to part.
        private static float Push(PhysicsShape a, PhysicsShape b, Vector3 n)
        {
            return b.Support(n) + a.Support(-n);
        }

        private static void AddDirections(PhysicsShape shape, System.Collections.Generic.List<Vector3> directions)
        {
            if (shape.IsBox)
            {
                directions.Add(shape.X);
                directions.Add(shape.Y);
                directions.Add(shape.Z);
            }
            else if ((shape.B - shape.A).sqrMagnitude > 1e-12f)
            {
                directions.Add((shape.B - shape.A).normalized);
            }
        }

        // Separating-axis candidates: each box's face normals and the cross products of the two
        // shapes' edge directions (complete for two boxes), plus the world axes.
        private static System.Collections.Generic.List<Vector3> Axes(PhysicsShape a, PhysicsShape b)
        {
            var first = new System.Collections.Generic.List<Vector3>();
            var second = new System.Collections.Generic.List<Vector3>();
            AddDirections(a, first);
            AddDirections(b, second);
            var axes = new System.Collections.Generic.List<Vector3> { Vector3.right, Vector3.up, Vector3.forward };
            if (a.IsBox)
            {
                axes.AddRange(first);
            }
            if (b.IsBox)
            {
                axes.AddRange(second);
            }
            foreach (Vector3 u in first)
            {
                foreach (Vector3 v in second)
                {
                    Vector3 cross = Vector3.Cross(u, v);
                    if (cross.sqrMagnitude > 1e-8f)
                    {
                        axes.Add(cross.normalized);
                    }
                }
            }
            return axes;
        }

        internal static bool Overlaps(PhysicsShape a, PhysicsShape b)
        {
            if (a.IsBox && b.IsBox)
            {
                foreach (Vector3 n in Axes(a, b))
                {
                    if (Push(a, b, n) < 0f || Push(a, b, -n) < 0f)
                    {
                        return false;
                    }
                }
                return true;
            }
            Vector3 onA, onB;
            return CoreGap(a, b, out onA, out onB) <= a.Radius + b.Radius;
        }

        // The shortest push of a, among the candidate axes and the line between the cores, that
        // parts the two shapes: exact for sphere and capsule pairs and box faces, never too short.
        internal static bool Penetration(PhysicsShape a, PhysicsShape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (!Overlaps(a, b))
            {
                return false;
            }
            var axes = Axes(a, b);
            if (!a.IsBox || !b.IsBox)
            {
                Vector3 onA, onB;
                if (CoreGap(a, b, out onA, out onB) > 1e-5f)
                {
                    axes.Add((onA - onB).normalized);
                }
            }
            distance = float.PositiveInfinity;
            foreach (Vector3 axis in axes)
            {
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 n = axis * sign;
                    float push = Push(a, b, n);
                    if (push < distance)
                    {
                        distance = push;
                        direction = n;
                    }
                }
            }
            return distance > 0f;
        }

        private bool Slab(Vector3 o, Vector3 d, Vector3 half, out float enter, out float exit)
        {
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float h = i == 0 ? half.x : i == 1 ? half.y : half.z;
                float local = Vector3.Dot(o - A, Axis(i));
                float speed = Vector3.Dot(d, Axis(i));
                if (Mathf.Abs(speed) < 1e-9f)
                {
                    if (Mathf.Abs(local) > h)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h - local) / speed, t2 = (h - local) / speed;
                enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                exit = Mathf.Min(exit, Mathf.Max(t1, t2));
            }
            return enter <= exit;
        }

        internal bool RayExit(Vector3 o, Vector3 d, out float t)
        {
            float enter;
            return Slab(o, d, Half, out enter, out t) && t >= 0f;
        }

        // Entry distance of a sphere of the given radius cast from o (outside) along unit d.
        internal bool RayEnter(Vector3 o, Vector3 d, float radius, out float t)
        {
            t = float.PositiveInfinity;
            if (!IsBox)
            {
                t = RayCapsule(o, d, A, B, Radius + radius);
            }
            else if (radius <= 0f)
            {
                float exit;
                if (Slab(o, d, Half, out t, out exit) && t >= 0f)
                {
                    return true;
                }
                t = float.PositiveInfinity;
            }
            else
            {
                // The box grown by a sphere is its three face slabs and twelve edge capsules.
                for (int i = 0; i < 3; i++)
                {
                    float enter, exit;
                    Vector3 grown = Half + new Vector3(i == 0 ? radius : 0f, i == 1 ? radius : 0f, i == 2 ? radius : 0f);
                    if (Slab(o, d, grown, out enter, out exit) && enter >= 0f)
                    {
                        t = Mathf.Min(t, enter);
                    }
                    Vector3 along = Axis(i) * HalfOf(i);
                    Vector3 u = Axis((i + 1) % 3) * HalfOf((i + 1) % 3), v = Axis((i + 2) % 3) * HalfOf((i + 2) % 3);
                    for (int corner = 0; corner < 4; corner++)
                    {
                        Vector3 offset = A + u * (corner < 2 ? 1f : -1f) + v * (corner % 2 == 0 ? 1f : -1f);
                        t = Mathf.Min(t, RayCapsule(o, d, offset - along, offset + along, radius));
                    }
                }
            }
            return t < float.PositiveInfinity;
        }

        private static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            float t = Mathf.Min(RaySphere(o, d, a, r), RaySphere(o, d, b, r));
            Vector3 ab = b - a;
            float length = ab.magnitude;
            if (length < 1e-6f)
            {
                return t;
            }
            Vector3 u = ab / length;
            Vector3 m = o - a;
            Vector3 dp = d - u * Vector3.Dot(d, u);
            Vector3 mp = m - u * Vector3.Dot(m, u);
            float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r * r;
            float disc = qb * qb - qa * qc;
            if (qa < 1e-12f || disc < 0f)
            {
                return t;
            }
            float side = (-qb - Mathf.Sqrt(disc)) / qa;
            float s = Vector3.Dot(m + d * side, u);
            return side >= 0f && s >= 0f && s <= length ? Mathf.Min(t, side) : t;
        }

        private static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), disc = b * b - (m.sqrMagnitude - r * r);
            if (disc < 0f)
            {
                return float.PositiveInfinity;
            }
            float t = -b - Mathf.Sqrt(disc);
            return t >= 0f ? t : float.PositiveInfinity;
        }
    }
}
