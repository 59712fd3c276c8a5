// Stand-in for the Unity engine's renderers and scene lighting: renderers keep their state
// (enabled, forced off, shadow mode, materials, property blocks) and report world bounds from their
// mesh or points; LOD groups, animator parameters, lights and render settings are plain state.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer
    {
        private Material[] materials = Array.Empty<Material>();
        // Stored blocks are replaced, never changed, so a cloned renderer shares no later edits.
        private MaterialPropertyBlock block;
        private MaterialPropertyBlock[] blocks = Array.Empty<MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set { materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(block); }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.CopyFrom(materialIndex < blocks.Length ? blocks[materialIndex] : null);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : new MaterialPropertyBlock(properties); }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock[] copy = blocks;
            Array.Resize(ref copy, Math.Max(blocks.Length, materialIndex + 1));
            copy[materialIndex] = properties == null ? null : new MaterialPropertyBlock(properties);
            blocks = copy;
        }

        // World-space box around what the renderer draws.
        public Bounds bounds
        {
            get
            {
                if (!LocalBounds(out Bounds local, out bool world)) return new Bounds(transform.position, Vector3.zero);
                return world ? local : Transformed(transform.localToWorldMatrix, local);
            }
        }

        internal virtual bool LocalBounds(out Bounds local, out bool world)
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            local = mesh ? mesh.bounds : default(Bounds);
            world = false;
            return mesh;
        }

        internal static Bounds Transformed(Matrix4x4 matrix, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            Bounds result = new Bounds(matrix.MultiplyPoint3x4(min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
                result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
            return result;
        }
    }

    public partial class MeshFilter
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class SkinnedMeshRenderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();

        internal override bool LocalBounds(out Bounds local, out bool world)
        {
            local = sharedMesh ? sharedMesh.bounds : default(Bounds);
            world = false;
            return sharedMesh;
        }

        // Poses the mesh by its bones and bind poses into this renderer's space (scale kept in
        // the vertices unless useScale); a mesh without bone weights is copied as it is placed.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Mesh source = sharedMesh;
            if (!mesh || !source) return;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Vector3[] vertices = source.vertices;
            BoneWeight[] weights = source.boneWeights;
            Matrix4x4[] bindposes = source.bindposes;
            Transform[] rig = bones ?? Array.Empty<Transform>();
            bool skinned = weights.Length == vertices.Length && rig.Length > 0;
            var skin = new Matrix4x4[rig.Length];
            for (int i = 0; i < rig.Length; i++)
                skin[i] = rig[i] && i < bindposes.Length ? toLocal * rig[i].localToWorldMatrix * bindposes[i] : toLocal * transform.localToWorldMatrix;
            Matrix4x4 rest = toLocal * transform.localToWorldMatrix;
            for (int v = 0; v < vertices.Length; v++)
            {
                if (!skinned)
                {
                    vertices[v] = rest.MultiplyPoint3x4(vertices[v]);
                    continue;
                }
                BoneWeight w = weights[v];
                Vector3 point = vertices[v];
                vertices[v] = Skin(skin, w.boneIndex0, w.weight0, point) + Skin(skin, w.boneIndex1, w.weight1, point) +
                              Skin(skin, w.boneIndex2, w.weight2, point) + Skin(skin, w.boneIndex3, w.weight3, point);
            }
            mesh.CopyGeometry(source, vertices);
        }

        private static Vector3 Skin(Matrix4x4[] skin, int bone, float weight, Vector3 point)
        {
            return weight == 0f || bone < 0 || bone >= skin.Length ? Vector3.zero : skin[bone].MultiplyPoint3x4(point) * weight;
        }
    }

    public partial class LineRenderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) { positions[index] = position; }

        public Vector3 GetPosition(int index) { return positions[index]; }

        internal override bool LocalBounds(out Bounds local, out bool world)
        {
            local = default(Bounds);
            world = useWorldSpace;
            if (positions.Length == 0) return false;
            local = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 point in positions) local.Encapsulate(point);
            local.Expand(Mathf.Max(startWidth, endWidth));
            return true;
        }
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup
    {
        // Kept as arrays so a cloned group points at the clone's renderers.
        private float[] heights = Array.Empty<float>();
        private Renderer[][] levels = Array.Empty<Renderer[]>();

        public bool enabled { get; set; } = true;

        public LOD[] GetLODs()
        {
            var lods = new LOD[levels.Length];
            for (int i = 0; i < lods.Length; i++) lods[i] = new LOD(heights[i], (Renderer[])levels[i].Clone());
            return lods;
        }

        public void SetLODs(LOD[] scriptLODs)
        {
            heights = new float[scriptLODs.Length];
            levels = new Renderer[scriptLODs.Length][];
            for (int i = 0; i < scriptLODs.Length; i++)
            {
                heights[i] = scriptLODs[i].screenRelativeTransitionHeight;
                levels[i] = (Renderer[])(scriptLODs[i].renderers ?? Array.Empty<Renderer>()).Clone();
            }
        }
    }

    public partial class Animator
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool applyRootMotion { get; set; }

        public float GetFloat(int id)
        {
            floats.TryGetValue(id, out float value);
            return value;
        }

        /// <summary>
        /// Any id is stored and read back here, while Unity's animator holds only the parameters
        /// its controller defines and warns when another id is set or read.
        /// </summary>
        public void SetFloat(int id, float value) { floats[id] = value; }

        // A damped write moves the parameter towards the value by the share of the damp time
        // that deltaTime covers.
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float now = GetFloat(id);
            floats[id] = dampTime <= 0f ? value : now + (value - now) * (1f - Mathf.Exp(-deltaTime / dampTime));
        }

        // CRC-32 of the name, as the engine hashes parameter and state names.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2
    }

    public partial class Light
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static Color fogColor { get; set; }
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CompareFunction
    {
        Disabled = 0,
        LessEqual = 4,
        Always = 8
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }
}
