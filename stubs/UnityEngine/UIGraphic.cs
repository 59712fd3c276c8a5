// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): graphics
// that build their meshes through OnPopulateMesh when dirty (kept for reading), mesh effects,
// masks, buttons with their click events, and a click at a screen point on the topmost graphic.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { listeners.Add(call); }

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() { return enabled && gameObject.activeInHierarchy; }
    }

    public partial class EventSystem : UIBehaviour
    {
        // A click at a screen point: the topmost raycast target under it (higher root canvas
        // sorting order first, then later in the hierarchy) passes it to the nearest Button at or
        // above it, which invokes onClick if it is interactable. Returns true when a Button took it.
        internal static bool Click(Vector2 screenPoint)
        {
            Graphic hit = Raycast(screenPoint);
            for (Transform current = hit ? hit.transform : null; current; current = current.parent)
            {
                Button button = current.GetComponent<Button>();
                if (!button) continue;
                if (button.IsActive() && button.Interactable()) button.onClick.Invoke();
                return true;
            }
            return false;
        }

        private static Graphic Raycast(Vector2 screenPoint)
        {
            Graphic best = null;
            int bestOrder = 0;
            List<int> bestPath = null;
            foreach (Graphic graphic in Live<Graphic>())
            {
                if (!graphic || !graphic.raycastTarget || !graphic.IsActive() || !graphic.rectTransform) continue;
                Canvas root = Canvas.Root(graphic.transform);
                if (!root || !root.enabled) continue;
                Camera camera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, screenPoint, camera) || !Reaches(graphic.transform, screenPoint, camera)) continue;
                List<int> path = new List<int>();
                for (Transform current = graphic.transform; current; current = current.parent) path.Insert(0, current.GetSiblingIndex());
                if (best && (root.sortingOrder < bestOrder || root.sortingOrder == bestOrder && !DrawnAfter(path, bestPath))) continue;
                best = graphic;
                bestOrder = root.sortingOrder;
                bestPath = path;
            }
            return best;
        }

        // Canvas groups that do not block raycasts, and masks the point lies outside, let it through.
        private static bool Reaches(Transform transform, Vector2 screenPoint, Camera camera)
        {
            for (Transform current = transform; current; current = current.parent)
            {
                CanvasGroup group = current.GetComponent<CanvasGroup>();
                if (group && group.enabled && !group.blocksRaycasts) return false;
                Mask mask = current.GetComponent<Mask>();
                RectMask2D rectMask = current.GetComponent<RectMask2D>();
                if ((mask && mask.IsActive() || rectMask && rectMask.IsActive()) && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)current, screenPoint, camera)) return false;
            }
            return true;
        }

        private static bool DrawnAfter(List<int> path, List<int> other)
        {
            for (int index = 0; index < path.Count && index < other.Count; index++)
            {
                if (path[index] != other[index]) return path[index] > other[index];
            }
            return path.Count > other.Count;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class VertexHelper
    {
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Indices = new List<int>();

        public int currentVertCount => Vertices.Count;

        public void Clear()
        {
            Vertices.Clear();
            Indices.Clear();
        }

        public void AddVert(UIVertex v) { Vertices.Add(v); }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            Indices.Add(idx0);
            Indices.Add(idx1);
            Indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int first = Vertices.Count;
            for (int index = 0; index < 4; index++) Vertices.Add(verts[index]);
            AddTriangle(first, first + 1, first + 2);
            AddTriangle(first + 2, first + 3, first);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = Vertices[i]; }

        public void SetUIVertex(UIVertex vertex, int i) { Vertices[i] = vertex; }
    }

    public abstract partial class Graphic
    {
        private static readonly VertexHelper Builder = new VertexHelper();
        private Color colorValue = Color.white;
        private Material materialValue;
        private bool verticesDirty = true;
        private Rect builtRect;

        // The mesh built by the last rebuild, in the rect transform's local space.
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Indices = new List<int>();

        public virtual Color color
        {
            get => colorValue;
            set { if (!colorValue.Equals(value)) { colorValue = value; SetVerticesDirty(); } }
        }

        public virtual Material material
        {
            get => materialValue;
            set { if (materialValue != value) { materialValue = value; SetMaterialDirty(); } }
        }

        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Null in this stub, unlike Unity's Graphic, which returns a white texture by default.
        /// </summary>
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => Canvas.Nearest(transform);

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Only sets the flag that Rebuild reads, unlike Unity, where it also registers the graphic
        /// for a layout and graphic rebuild at the next canvas update.
        /// </summary>
        public virtual void SetVerticesDirty() { verticesDirty = true; }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it registers the graphic for a material
        /// rebuild at the next canvas update.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        protected override void OnEnable()
        {
            // Unity gets the RectTransform from the Graphic's required component when the graphic
            // is added, not on enable as this stub does.
            if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
            SetAllDirty();
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (rectTransform) AddQuad(vh, rectTransform.rect, color, new Rect(0f, 0f, 1f, 1f));
        }

        internal static void AddQuad(VertexHelper vh, Rect rect, Color32 color, Rect uv)
        {
            int first = vh.currentVertCount;
            vh.AddVert(new Vector3(rect.x, rect.y, 0f), color, new Vector2(uv.x, uv.y));
            vh.AddVert(new Vector3(rect.x, rect.y + rect.height, 0f), color, new Vector2(uv.x, uv.y + uv.height));
            vh.AddVert(new Vector3(rect.x + rect.width, rect.y + rect.height, 0f), color, new Vector2(uv.x + uv.width, uv.y + uv.height));
            vh.AddVert(new Vector3(rect.x + rect.width, rect.y, 0f), color, new Vector2(uv.x + uv.width, uv.y));
            vh.AddTriangle(first, first + 1, first + 2);
            vh.AddTriangle(first + 2, first + 3, first);
        }

        // Rebuilds the mesh under a canvas when the vertices are dirty or the rect changed size,
        // then lets the enabled mesh effects on the object modify it.
        internal void Rebuild()
        {
            RectTransform layout = rectTransform;
            if (!layout || !canvas) return;
            Rect current = layout.rect;
            if (!verticesDirty && current == builtRect) return;
            verticesDirty = false;
            builtRect = current;
            Builder.Clear();
            OnPopulateMesh(Builder);
            foreach (BaseMeshEffect effect in GetComponents<BaseMeshEffect>())
            {
                if (effect.IsActive()) effect.ModifyMesh(Builder);
            }
            Vertices.Clear();
            Vertices.AddRange(Builder.Vertices);
            Indices.Clear();
            Indices.AddRange(Builder.Indices);
        }

        // Whether a player would see it: active and enabled under an enabled canvas, not a hidden
        // mask graphic, and not faded out by its colour or the canvas groups above it.
        internal bool Shown
        {
            get
            {
                if (!IsActive() || !rectTransform || !canvas) return false;
                Mask mask = GetComponent<Mask>();
                if (mask && mask.IsActive() && !mask.showMaskGraphic) return false;
                float alpha = color.a;
                for (Transform current = transform; current; current = current.parent)
                {
                    CanvasGroup group = current.GetComponent<CanvasGroup>();
                    if (group && group.enabled) alpha *= group.alpha;
                }
                return alpha > 0f;
            }
        }
    }

    public abstract partial class MaskableGraphic
    {
        public bool maskable { get; set; } = true;
    }

    public partial class Image
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        private Sprite spriteValue, overrideSpriteValue;
        private Type typeValue;
        private bool preserveAspectValue;
        private float fillAmountValue = 1f;

        public Sprite sprite
        {
            get => spriteValue;
            set { if (spriteValue != value) { spriteValue = value; SetAllDirty(); } }
        }

        public Sprite overrideSprite
        {
            get => overrideSpriteValue ? overrideSpriteValue : spriteValue;
            set { overrideSpriteValue = value; SetAllDirty(); }
        }

        public Type type { get => typeValue; set { typeValue = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => preserveAspectValue; set { preserveAspectValue = value; SetVerticesDirty(); } }
        public bool useSpriteMesh { get; set; }
        public float fillAmount { get => fillAmountValue; set { fillAmountValue = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public override Texture mainTexture => overrideSprite ? overrideSprite.texture : null;

        // One quad over the rect, fitted to the sprite's aspect when asked.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect area = rectTransform.rect;
            Sprite shown = overrideSprite;
            if (preserveAspectValue && shown && shown.rect.width > 0f && shown.rect.height > 0f)
            {
                float scale = Mathf.Min(area.width / shown.rect.width, area.height / shown.rect.height);
                float width = shown.rect.width * scale, height = shown.rect.height * scale;
                // Centres the fitted quad in the rect, whereas Unity places it by the rect
                // transform's pivot.
                area = new Rect(area.x + (area.width - width) * .5f, area.y + (area.height - height) * .5f, width, height);
            }
            AddQuad(vh, area, color, new Rect(0f, 0f, 1f, 1f));
        }
    }

    public partial class RawImage
    {
        private Texture textureValue;
        private Rect uvRectValue = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => textureValue;
            set { if (textureValue != value) { textureValue = value; SetMaterialDirty(); } }
        }

        public Rect uvRect { get => uvRectValue; set { uvRectValue = value; SetVerticesDirty(); } }
        public override Texture mainTexture => textureValue;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            AddQuad(vh, rectTransform.rect, color, uvRectValue);
        }
    }

    public partial class Text
    {
        private string textValue = string.Empty;
        private Font fontValue;
        private int fontSizeValue = 14;
        private FontStyle fontStyleValue;
        private TextAnchor alignmentValue;
        private HorizontalWrapMode horizontalOverflowValue;
        private VerticalWrapMode verticalOverflowValue;
        private TextGenerator generator, layoutGenerator;

        public virtual string text
        {
            get => textValue;
            set { value = value ?? string.Empty; if (textValue != value) { textValue = value; SetVerticesDirty(); } }
        }

        public Font font { get => fontValue; set { fontValue = value; SetAllDirty(); } }
        public int fontSize { get => fontSizeValue; set { fontSizeValue = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get => fontStyleValue; set { fontStyleValue = value; SetVerticesDirty(); } }
        public TextAnchor alignment { get => alignmentValue; set { alignmentValue = value; SetVerticesDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => horizontalOverflowValue; set { horizontalOverflowValue = value; SetVerticesDirty(); } }
        public VerticalWrapMode verticalOverflow { get => verticalOverflowValue; set { verticalOverflowValue = value; SetVerticesDirty(); } }
        public TextGenerator cachedTextGenerator => generator ?? (generator = new TextGenerator());

        public virtual float preferredWidth
        {
            get
            {
                if (layoutGenerator == null) layoutGenerator = new TextGenerator();
                layoutGenerator.Populate(textValue, GetGenerationSettings(Vector2.zero));
                return layoutGenerator.Size.x;
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                font = fontValue,
                color = color,
                fontSize = fontSizeValue,
                lineSpacing = 1f,
                fontStyle = fontStyleValue,
                textAnchor = alignmentValue,
                horizontalOverflow = horizontalOverflowValue,
                verticalOverflow = verticalOverflowValue,
                generationExtents = extents,
                pivot = rectTransform ? rectTransform.pivot : Vector2.zero
            };
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            TextGenerator layout = cachedTextGenerator;
            if (!layout.Populate(textValue, GetGenerationSettings(rectTransform.rect.size))) return;
            UIVertex[] quad = new UIVertex[4];
            for (int index = 0; index + 3 < layout.Verts.Count; index += 4)
            {
                layout.Verts.CopyTo(index, quad, 0, 4);
                vh.AddUIVertexQuad(quad);
            }
        }
    }

    public partial class Selectable
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        // Interactable itself and under no canvas group that forbids interaction.
        internal bool Interactable()
        {
            if (!interactable) return false;
            for (Transform current = transform; current; current = current.parent)
            {
                CanvasGroup group = current.GetComponent<CanvasGroup>();
                if (group && group.enabled && !group.interactable) return false;
            }
            return true;
        }
    }

    public partial class Button
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class Mask
    {
        private bool showMaskGraphicValue = true;

        public bool showMaskGraphic
        {
            get => showMaskGraphicValue;
            set { showMaskGraphicValue = value; Graphic graphic = GetComponent<Graphic>(); if (graphic) graphic.SetVerticesDirty(); }
        }
    }

    public abstract partial class BaseMeshEffect
    {
        protected Graphic graphic => GetComponent<Graphic>();

        protected override void OnEnable() { if (graphic) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic) graphic.SetVerticesDirty(); }

        public abstract void ModifyMesh(VertexHelper vh);

        // Puts a copy of the mesh behind it for each offset, in the effect colour (its alpha
        // scaled by each vertex's alpha when asked).
        internal static void AddCopiesBehind(VertexHelper vh, Vector2[] offsets, Color32 color, bool useGraphicAlpha)
        {
            List<UIVertex> vertices = new List<UIVertex>(vh.Vertices);
            List<int> indices = new List<int>(vh.Indices);
            vh.Clear();
            foreach (Vector2 offset in offsets)
            {
                int first = vh.currentVertCount;
                foreach (UIVertex source in vertices)
                {
                    UIVertex copy = source;
                    copy.position = new Vector3(source.position.x + offset.x, source.position.y + offset.y, source.position.z);
                    copy.color = color;
                    if (useGraphicAlpha) copy.color.a = (byte)(color.a * source.color.a / 255);
                    vh.AddVert(copy);
                }
                foreach (int index in indices) vh.Indices.Add(first + index);
            }
            int originals = vh.currentVertCount;
            vh.Vertices.AddRange(vertices);
            foreach (int index in indices) vh.Indices.Add(originals + index);
        }
    }

    public partial class Shadow
    {
        private Color effectColorValue = new Color(0f, 0f, 0f, .5f);
        private Vector2 effectDistanceValue = new Vector2(1f, -1f);
        private bool useGraphicAlphaValue = true;

        public Color effectColor { get => effectColorValue; set { effectColorValue = value; Dirty(); } }
        /// <summary>
        /// Takes any distance, where Unity clamps each axis to plus or minus 600.
        /// </summary>
        public Vector2 effectDistance { get => effectDistanceValue; set { effectDistanceValue = value; Dirty(); } }
        public bool useGraphicAlpha { get => useGraphicAlphaValue; set { useGraphicAlphaValue = value; Dirty(); } }

        private void Dirty()
        {
            if (graphic) graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (IsActive()) AddCopiesBehind(vh, new[] { effectDistanceValue }, effectColorValue, useGraphicAlphaValue);
        }
    }

    public partial class Outline
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            Vector2 d = effectDistance;
            AddCopiesBehind(vh, new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), new Vector2(-d.x, -d.y) }, effectColor, useGraphicAlpha);
        }
    }
}
