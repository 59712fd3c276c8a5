// Stand-in for the Unity engine: physics queries (ray and sphere casts, overlaps, penetration)
// answered from the shapes of the enabled colliders on active GameObjects.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public partial class Rigidbody
    {
    }

    public partial struct RaycastHit
    {
        internal Collider hitCollider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
    }

    public class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitBackfaces { get; set; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return First(CastAll(origin, 0f, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal), out hitInfo);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask)
        {
            // Unity's SphereCast does not report a collider that the sphere already overlaps at
            // the origin. This stub's Cast accepts such a collider at distance 0, so it sorts
            // first and is the hit returned here.
            return First(CastAll(origin, radius, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal), out hitInfo);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Fill(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(PhysicsShape.Segment(position, position, radius), results, layerMask, queryTriggerInteraction);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(PhysicsShape.Segment(point0, point1, radius), results, layerMask, queryTriggerInteraction);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(PhysicsShape.Box(center, orientation, halfExtents), results, layerMask, queryTriggerInteraction);
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB,
            Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            PhysicsShape a, b;
            return colliderA != null && colliderB != null &&
                colliderA.TryGetShape(positionA, rotationA, out a) && colliderB.TryGetShape(positionB, rotationB, out b) &&
                PhysicsShape.Penetration(a, b, out direction, out distance);
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var result = new List<Collider>();
            foreach (Collider collider in Object.Live<Collider>())
            {
                // UseGlobal is treated like Collide here, so triggers are always hit. Unity does
                // the same only while Physics.queriesHitTriggers is true, which is its default,
                // and this stub has no such setting to turn it off.
                if (collider.InScene && (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                    !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    result.Add(collider);
                }
            }
            return result;
        }

        private static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f)
            {
                return hits;
            }
            direction = direction.normalized;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                PhysicsShape shape;
                RaycastHit hit;
                if (collider.TryGetShape(out shape) && Cast(collider, shape, origin, direction, maxDistance, Mathf.Max(0f, radius), out hit))
                {
                    hits.Add(hit);
                }
            }
            // Hits come back nearest first here, whereas Unity gives RaycastAll, SphereCastAll and
            // the NonAlloc calls no set order. So when a NonAlloc buffer is too short, Fill keeps
            // the nearest hits in this stub, while Unity may keep any of them.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        internal static bool Cast(Collider collider, PhysicsShape shape, Vector3 origin, Vector3 direction, float maxDistance,
            float radius, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            hit.hitCollider = collider;
            float t;
            Vector3 point, normal;
            if (shape.PointDistance(origin) <= radius)
            {
                // A sphere cast that starts overlapping reports distance 0 at the origin; a ray
                // ignores what it starts inside, save a hollow mesh's far side when back faces count.
                if (radius > 0f)
                {
                    // For a hit that overlaps at the start of the sweep, Unity's SphereCastAll and
                    // SphereCastNonAlloc report the zero vector as the point. This stub reports
                    // the cast origin instead.
                    hit.point = origin;
                    hit.normal = -direction;
                    return true;
                }
                if (!shape.Hollow || !queriesHitBackfaces || !shape.RayExit(origin, direction, out t) || t > maxDistance)
                {
                    return false;
                }
                point = origin + direction * t;
                normal = shape.FaceNormal(point);
            }
            else if (!shape.RayEnter(origin, direction, radius, out t) || t > maxDistance)
            {
                return false;
            }
            else
            {
                shape.Contact(origin + direction * t, out point, out normal);
            }
            hit.point = point;
            hit.normal = normal;
            hit.distance = t;
            return true;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Mathf.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        private static int Overlap(PhysicsShape query, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }
                PhysicsShape shape;
                if (collider.TryGetShape(out shape) && PhysicsShape.Overlaps(query, shape))
                {
                    results[count++] = collider;
                }
            }
            return count;
        }
    }
}
