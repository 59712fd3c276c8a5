// Stand-in for the Unity engine's UI layout: canvases, canvas groups, rect transforms laid out
// against their parent rect (or the screen for a root canvas), screen-point conversions, UI
// vertices and an approximate text layout for the legacy Text.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    public sealed partial class Canvas
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // The nearest enabled canvas at or above the transform, as a Graphic draws into.
        internal static Canvas Nearest(Transform transform)
        {
            for (Transform current = transform; current; current = current.parent)
            {
                Canvas canvas = current.GetComponent<Canvas>();
                if (canvas && canvas.enabled) return canvas;
            }
            return null;
        }

        internal static Canvas Root(Transform transform)
        {
            Canvas root = null;
            for (Transform current = transform; current; current = current.parent)
            {
                Canvas canvas = current.GetComponent<Canvas>();
                if (canvas) root = canvas;
            }
            return root;
        }

        // Called once a frame before the cameras render: gives each canvas the rect transform it
        // requires, lays out every rect transform, then rebuilds the mesh of each enabled graphic on an active object whose vertices are dirty
        // or whose rect changed size.
        internal static void RebuildDirty()
        {
            foreach (Canvas canvas in Live<Canvas>())
            {
                if (!(canvas.transform is RectTransform)) canvas.gameObject.AddComponent<RectTransform>();
            }
            foreach (RectTransform rect in Live<RectTransform>()) rect.Sync();
            foreach (Graphic graphic in Live<Graphic>())
            {
                if (graphic && graphic.IsActive()) graphic.Rebuild();
            }
        }
    }

    public sealed partial class CanvasGroup
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed partial class CanvasRenderer : Component { }

    public partial struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;

        /// <summary>
        /// Unity's UIVertex also carries a normal, a tangent and more UV channels, and its
        /// simpleVert sets the normal to Vector3.back; this stub keeps only position, colour and
        /// one UV set.
        /// </summary>
        public static readonly UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

    public sealed partial class RectTransform
    {
        private Vector2 anchorMinValue = new Vector2(.5f, .5f), anchorMaxValue = new Vector2(.5f, .5f), pivotValue = new Vector2(.5f, .5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f), anchored, written;

        /// <summary>
        /// Each setter re-syncs only this transform. In Unity, resizing a parent rect moves its
        /// children's local positions at once; here a child catches up only when its own
        /// anchoredPosition is read or set, one of its own setters runs, or Canvas.RebuildDirty
        /// syncs every rect transform.
        /// </summary>
        public Vector2 anchorMin { get => anchorMinValue; set { anchorMinValue = value; Sync(); } }
        public Vector2 anchorMax { get => anchorMaxValue; set { anchorMaxValue = value; Sync(); } }
        public Vector2 pivot { get => pivotValue; set { pivotValue = value; Sync(); } }
        public Vector2 sizeDelta { get => sizeDeltaValue; set { sizeDeltaValue = value; Sync(); } }

        // The position of the pivot relative to the anchor reference point in the parent rect.
        public Vector2 anchoredPosition
        {
            get { Sync(); return anchored; }
            set { Sync(); anchored = value; Sync(); }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Multiply(sizeDeltaValue, pivotValue);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Multiply(offset, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Multiply(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Multiply(offset, pivotValue);
            }
        }

        // In local space, with the pivot at the origin.
        public Rect rect
        {
            get
            {
                Canvas canvas = DrivingCanvas();
                Vector2 size, pivotPoint = canvas ? new Vector2(.5f, .5f) : pivotValue;
                if (canvas)
                {
                    size = new Vector2(Screen.width, Screen.height) / Mathf.Max(0.0001f, canvas.scaleFactor);
                }
                else
                {
                    Rect parentRect = ParentRect();
                    size = Multiply(parentRect.size, anchorMaxValue - anchorMinValue) + sizeDeltaValue;
                }
                return new Rect(-pivotPoint.x * size.x, -pivotPoint.y * size.y, size.x, size.y);
            }
        }

        // A root canvas that is not in world space covers the screen, one canvas unit being
        // scaleFactor pixels, with its centre at the screen centre.
        private Canvas DrivingCanvas()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (!canvas || canvas.renderMode == RenderMode.WorldSpace) return null;
            for (Transform current = parent; current; current = current.parent)
            {
                if (current.GetComponent<Canvas>()) return null;
            }
            return canvas;
        }

        private Rect ParentRect()
        {
            return parent is RectTransform rectParent ? rectParent.rect : default(Rect);
        }

        // Writes the local position that the anchors, pivot, anchored position and parent rect
        // give. A local position moved from outside since the last write moves the anchored
        // position with it.
        internal void Sync()
        {
            Canvas canvas = DrivingCanvas();
            // A ScreenSpaceCamera canvas gets the same screen-pixel placement as an overlay here.
            // In Unity it sits planeDistance in front of its worldCamera, scaled to fill that
            // camera's view.
            if (canvas)
            {
                Vector3 centre = new Vector3(Screen.width * .5f, Screen.height * .5f, 0f);
                float scale = Mathf.Max(0.0001f, canvas.scaleFactor);
                position = centre;
                rotation = Quaternion.identity;
                localScale = new Vector3(scale, scale, scale);
                anchorMinValue = anchorMaxValue = Vector2.zero;
                pivotValue = new Vector2(.5f, .5f);
                sizeDeltaValue = rect.size;
                anchored = written = localPosition;
                return;
            }
            Vector3 local = localPosition;
            anchored += new Vector2(local.x - written.x, local.y - written.y);
            Rect parentRect = ParentRect();
            Vector2 reference = new Vector2(parentRect.x, parentRect.y) + Multiply(parentRect.size, anchorMinValue + Multiply(anchorMaxValue - anchorMinValue, pivotValue));
            written = reference + anchored;
            if (local.x != written.x || local.y != written.y) localPosition = new Vector3(written.x, written.y, local.z);
        }

        private static Vector2 Multiply(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!rect) return false;
            for (Transform current = rect; current; current = current.parent)
            {
                if (current is RectTransform layout) layout.Sync();
            }
            // Without a camera (an overlay canvas) the ray runs straight into the screen.
            Ray ray = cam ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Vector3 normal = rect.forward;
            float facing = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(facing) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            if (distance < 0f) return false;
            localPoint = rect.InverseTransformPoint(ray.origin + ray.direction * distance);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            Rect area = rect.rect;
            return local.x >= area.x && local.y >= area.y && local.x < area.x + area.width && local.y < area.y + area.height;
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    // Lays text out with a fixed advance per character (0.55 of the font size, 0.6 when bold) and
    // lines 1.15 font sizes apart: one quad per visible character, wrapped at words and cut at the
    // bottom as the overflow modes ask, aligned in the extents around the pivot.
    public sealed class TextGenerator
    {
        internal readonly List<UIVertex> Verts = new List<UIVertex>();
        internal Vector2 Size;

        public bool Populate(string str, TextGenerationSettings settings)
        {
            Verts.Clear();
            Size = Vector2.zero;
            if (!settings.font) return false;
            float fontSize = Mathf.Max(1f, settings.fontSize);
            float advance = fontSize * ((settings.fontStyle & FontStyle.Bold) != 0 ? .6f : .55f);
            float lineHeight = fontSize * 1.15f * (settings.lineSpacing == 0f ? 1f : settings.lineSpacing);
            Vector2 extents = settings.generationExtents;
            List<string> lines = new List<string>();
            int perLine = settings.horizontalOverflow == HorizontalWrapMode.Wrap && extents.x > 0f ? Mathf.Max(1, (int)(extents.x / advance)) : int.MaxValue;
            foreach (string paragraph in (str ?? string.Empty).Split('\n'))
            {
                string rest = paragraph;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine);
                    if (cut <= 0) cut = perLine;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart(' ');
                }
                lines.Add(rest);
            }
            if (settings.verticalOverflow == VerticalWrapMode.Truncate && extents.y > 0f)
            {
                int fit = (int)(extents.y / lineHeight + 0.001f);
                if (lines.Count > fit) lines.RemoveRange(fit, lines.Count - fit);
            }
            foreach (string line in lines) Size.x = Mathf.Max(Size.x, line.Length * advance);
            Size.y = lines.Count * lineHeight;
            string anchor = settings.textAnchor.ToString();
            float across = anchor.EndsWith("Left") ? 0f : anchor.EndsWith("Right") ? 1f : .5f;
            float down = anchor.StartsWith("Upper") ? 0f : anchor.StartsWith("Lower") ? 1f : .5f;
            float left = -settings.pivot.x * extents.x, top = (1f - settings.pivot.y) * extents.y - (extents.y - Size.y) * down;
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = settings.color;
            for (int row = 0; row < lines.Count; row++)
            {
                string line = lines[row];
                float x = left + (extents.x - line.Length * advance) * across, y = top - row * lineHeight;
                for (int index = 0; index < line.Length; index++, x += advance)
                {
                    if (char.IsWhiteSpace(line[index])) continue;
                    vertex.position = new Vector3(x, y, 0f); Verts.Add(vertex);
                    vertex.position = new Vector3(x + advance, y, 0f); Verts.Add(vertex);
                    vertex.position = new Vector3(x + advance, y - lineHeight, 0f); Verts.Add(vertex);
                    vertex.position = new Vector3(x, y - lineHeight, 0f); Verts.Add(vertex);
                }
            }
            return true;
        }
    }
}
