// Stand-in for the Unity engine's shaders, materials and property blocks (named properties kept by
// id, shaders declaring which properties they have), shader globals, and GL immediate-mode drawing,
// which is recorded per batch so the drawn lines can be listed.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class Shader
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        // The properties each built-in shader declares; any other shader gets the common pair.
        private static readonly Dictionary<string, string> builtIn = new Dictionary<string, string>
        {
            { "Hidden/Internal-Colored", "_Color _SrcBlend _DstBlend _ZWrite _ZBias _ZTest _Cull" },
            { "Unlit/Color", "_Color" },
        };

        internal readonly HashSet<int> Properties = new HashSet<int>();
        internal readonly Dictionary<string, string> Tags = new Dictionary<string, string>();

        public int renderQueue { get; internal set; } = 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (loaded.TryGetValue(name, out Shader shader) && shader) return shader;
            // Any name not yet loaded makes a new shader here, unlike Unity, which returns null
            // for a shader it cannot find.
            shader = new Shader { name = name };
            if (!builtIn.TryGetValue(name, out string declared)) declared = "_Color _MainTex";
            foreach (string property in declared.Split(' ')) shader.Properties.Add(PropertyToID(property));
            loaded[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids.Add(name, id = ids.Count + 1);
            return id;
        }

        public static void SetGlobalColor(int nameID, Color value) { globals[nameID] = value; }

        public static Color GetGlobalColor(int nameID) { return globals.TryGetValue(nameID, out object value) ? (Color)value : default(Color); }
    }

    public partial class Material
    {
        private Dictionary<int, object> values = new Dictionary<int, object>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            if (HasProperty("_Color")) values[Shader.PropertyToID("_Color")] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            values = new Dictionary<int, object>(source.values);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get { return queue >= 0 || !shader ? queue : shader.renderQueue; }
            set { queue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public bool HasProperty(int nameID) { return shader && shader.Properties.Contains(nameID); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }

        public void SetInt(string name, int value) { values[Shader.PropertyToID(name)] = (float)value; }
        public void SetColor(string name, Color value) { values[Shader.PropertyToID(name)] = value; }

        public float GetFloat(string name) { return values.TryGetValue(Shader.PropertyToID(name), out object value) && value is float f ? f : 0f; }
        public Color GetColor(string name) { return values.TryGetValue(Shader.PropertyToID(name), out object value) && value is Color c ? c : default(Color); }

        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            // searchFallbacks is ignored; Unity also looks through the fallback shaders' tags when
            // it is true.
            return shader && shader.Tags.TryGetValue(tag, out string value) ? value : defaultValue;
        }

        // Selects the material for the GL drawing that follows.
        public bool SetPass(int pass)
        {
            // The pass index is ignored and true is always returned; Unity returns false when the
            // pass should not be rendered.
            GL.CurrentMaterial = this;
            return true;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public MaterialPropertyBlock() { }

        internal MaterialPropertyBlock(MaterialPropertyBlock source) { CopyFrom(source); }

        public bool isEmpty => values.Count == 0;

        public void Clear() { values.Clear(); }

        public void SetFloat(int nameID, float value) { values[nameID] = value; }

        public float GetFloat(int nameID) { return values.TryGetValue(nameID, out object value) && value is float f ? f : 0f; }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            values.Clear();
            if (source != null) foreach (var pair in source.values) values[pair.Key] = pair.Value;
        }
    }

    public static class GL
    {
        public const int LINES = 1;

        // One Begin/End batch: its primitive mode, the camera rendering, the material last passed
        // to SetPass, and each vertex with the colour current when it was given.
        internal sealed class Batch
        {
            internal int Mode;
            internal string Camera;
            internal Material Material;
            internal readonly List<Vector3> Vertices = new List<Vector3>();
            internal readonly List<Color> Colors = new List<Color>();

            public override string ToString()
            {
                string mode = Mode == LINES ? Vertices.Count / 2 + " lines" : Vertices.Count + " vertices (mode " + Mode + ")";
                return "GL " + mode + " for camera " + (Camera ?? "none") + ", colours " + string.Join(", ", Colors.Distinct());
            }
        }

        // Every batch drawn since the render of this frame began.
        internal static readonly List<Batch> Drawn = new List<Batch>();
        internal static Material CurrentMaterial;
        private static Batch open;
        private static Color color = UnityEngine.Color.white;

        // Vertices are recorded as given, so the matrix stack has nothing to hold.
        public static void PushMatrix() { }

        public static void PopMatrix() { }

        public static void Begin(int mode)
        {
            open = new Batch { Mode = mode, Camera = UnityEngine.Camera.current ? UnityEngine.Camera.current.name : null, Material = CurrentMaterial };
        }

        public static void Color(Color c) { color = c; }

        public static void Vertex(Vector3 v)
        {
            open?.Vertices.Add(v);
            open?.Colors.Add(color);
        }

        public static void End()
        {
            if (open != null) Drawn.Add(open);
            open = null;
        }
    }
}
