// Stand-in for the Unity engine: the colliders, each of which gives its shape in world space
// (a box, a sphere, a capsule, an upright character capsule, a mesh by its bounds) to the
// physics queries.
namespace UnityEngine
{
    [System.Flags]
    public enum MeshColliderCookingOptions
    {
        None = 0,
        CookForFasterSimulation = 2,
        EnableMeshCleaning = 4,
        WeldColocatedVertices = 8,
        UseFastMidphase = 16
    }

    public partial class Collider
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds
        {
            get
            {
                PhysicsShape shape;
                if (!InScene || !TryGetShape(transform.position, transform.rotation, out shape))
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                return shape.GetBounds();
            }
        }

        internal bool InScene => enabled && gameObject.activeInHierarchy;

        internal virtual bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default(PhysicsShape);
            return false;
        }

        internal bool TryGetShape(out PhysicsShape shape)
        {
            return TryGetShape(transform.position, transform.rotation, out shape);
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            PhysicsShape shape;
            return InScene && TryGetShape(out shape) &&
                Physics.Cast(this, shape, ray.origin, ray.direction.normalized, maxDistance, 0f, out hitInfo);
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            PhysicsShape shape;
            return TryGetShape(out shape) ? shape.ClosestPoint(position) : position;
        }

        internal Vector3 AbsoluteScale
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            }
        }

        internal Vector3 ScaledPoint(Vector3 position, Quaternion rotation, Vector3 local)
        {
            Vector3 scale = transform.lossyScale;
            return position + rotation * new Vector3(local.x * scale.x, local.y * scale.y, local.z * scale.z);
        }

        internal bool CapsuleShape(Vector3 position, Quaternion rotation, Vector3 center, float radius, float height,
            int direction, Vector3 axis, out PhysicsShape shape)
        {
            Vector3 scale = AbsoluteScale;
            float axial = direction == 0 ? scale.x : direction == 1 ? scale.y : scale.z;
            float radial = direction == 0 ? Mathf.Max(scale.y, scale.z) : direction == 1 ? Mathf.Max(scale.x, scale.z) : Mathf.Max(scale.x, scale.y);
            float r = Mathf.Abs(radius) * radial;
            float half = Mathf.Max(0f, Mathf.Abs(height) * axial * 0.5f - r);
            Vector3 c = ScaledPoint(position, rotation, center);
            shape = PhysicsShape.Segment(c - axis * half, c + axis * half, r);
            return true;
        }
    }

    public partial class BoxCollider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = AbsoluteScale;
            Vector3 half = new Vector3(Mathf.Abs(size.x) * scale.x, Mathf.Abs(size.y) * scale.y, Mathf.Abs(size.z) * scale.z) * 0.5f;
            shape = PhysicsShape.Box(ScaledPoint(position, rotation, center), rotation, half);
            return true;
        }
    }

    public partial class SphereCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = AbsoluteScale;
            Vector3 c = ScaledPoint(position, rotation, center);
            shape = PhysicsShape.Segment(c, c, Mathf.Abs(radius) * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)));
            return true;
        }
    }

    public partial class CapsuleCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            return CapsuleShape(position, rotation, center, radius, height, direction, rotation * axis, out shape);
        }
    }

    public partial class CharacterController
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            return CapsuleShape(position, rotation, center, radius, height, 1, Vector3.up, out shape);
        }
    }

    public partial class MeshCollider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// The options are stored but never read in this stub, so they do not change the shape,
        /// whereas Unity applies them when it cooks the mesh.
        /// </summary>
        public MeshColliderCookingOptions cookingOptions { get; set; } =
            MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning |
            MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;

        /// <summary>
        /// The mesh stands in only as its local bounding box, turned and scaled with the transform,
        /// whereas Unity collides with the mesh's own triangles, or with their convex hull when
        /// convex is set.
        /// </summary>
        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default(PhysicsShape);
            if (sharedMesh == null)
            {
                return false;
            }
            Bounds local = sharedMesh.bounds;
            Vector3 scale = AbsoluteScale;
            Vector3 half = new Vector3(local.extents.x * scale.x, local.extents.y * scale.y, local.extents.z * scale.z);
            shape = PhysicsShape.Box(ScaledPoint(position, rotation, local.center), rotation, half);
            shape.Hollow = !convex;
            return true;
        }
    }
}
