using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    /// <summary>
    /// The exit portal glyph: a dark standing oval with a teal ring and a pale core, filling the
    /// shorter side of its rect. Label is the name text under it, set on the full map only.
    /// </summary>
    internal sealed class CaveMapPortalMarker : MaskableGraphic
    {
        const int Segments = 24;
        static readonly Color32 BackingColor = new Color32(18, 38, 40, 215);
        static readonly Color32 RingColor = new Color32(130, 235, 233, 255);
        static readonly Color32 CoreColor = new Color32(205, 255, 250, 235);

        internal Text Label;
        Vector2 lastPosition;
        float lastScale = -1f;
        bool poseInitialized;

        /// <summary>
        /// Moves under 0.01 and scale changes under 0.001 are not written, so an unchanged marker
        /// does not dirty the layout each frame.
        /// </summary>
        internal void SetPose(Vector2 anchoredPosition, float scale)
        {
            if (!poseInitialized || (lastPosition - anchoredPosition).sqrMagnitude >= 0.0001f)
                rectTransform.anchoredPosition = anchoredPosition;
            if (Mathf.Abs(lastScale - scale) > 0.001f)
                rectTransform.localScale = new Vector3(scale, scale, 1f);
            lastPosition = anchoredPosition;
            lastScale = scale;
            poseInitialized = true;
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            Rect rect = rectTransform.rect;
            Vector2 center = rect.center;
            float radius = Mathf.Max(1f, Mathf.Min(rect.width, rect.height) * 0.5f);
            // The oval is 72% as wide as it is tall, like a standing portal.
            Vector2 extent = new Vector2(radius * 0.72f, radius);
            AddOval(vertexHelper, center, extent, BackingColor);
            AddRing(vertexHelper, center, extent * 0.86f, extent * 0.6f, RingColor);
            AddOval(vertexHelper, center, extent * 0.34f, CoreColor);
        }

        static Vector2 OvalPoint(Vector2 center, Vector2 extent, int step)
        {
            float angle = Mathf.PI * 2f * step / Segments;
            return center + new Vector2(Mathf.Cos(angle) * extent.x, Mathf.Sin(angle) * extent.y);
        }

        static void AddOval(VertexHelper vertexHelper, Vector2 center, Vector2 extent, Color32 color)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            vertex.position = center;
            int first = vertexHelper.currentVertCount;
            vertexHelper.AddVert(vertex);
            for (int step = 0; step <= Segments; step++)
            {
                vertex.position = OvalPoint(center, extent, step);
                vertexHelper.AddVert(vertex);
            }
            for (int step = 0; step < Segments; step++)
                vertexHelper.AddTriangle(first, first + step + 1, first + step + 2);
        }

        static void AddRing(VertexHelper vertexHelper, Vector2 center, Vector2 outer, Vector2 inner, Color32 color)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            int first = vertexHelper.currentVertCount;
            // Outer and inner points alternate, so step s owns vertices 2s and 2s + 1.
            for (int step = 0; step <= Segments; step++)
            {
                vertex.position = OvalPoint(center, outer, step);
                vertexHelper.AddVert(vertex);
                vertex.position = OvalPoint(center, inner, step);
                vertexHelper.AddVert(vertex);
            }
            for (int step = 0; step < Segments; step++)
            {
                int a = first + step * 2;
                vertexHelper.AddTriangle(a, a + 2, a + 1);
                vertexHelper.AddTriangle(a + 1, a + 2, a + 3);
            }
        }
    }
}
