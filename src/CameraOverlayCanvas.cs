/*
 * Builds and drives a screen-space overlay canvas that draws a crosshair from pooled RawImage
 * pieces, plus a distance label and a down-arrow cut marker, each with a dark offset shadow. Warm
 * creates everything once under the given parent and leaves it hidden, and Texture and Distance
 * return early until it has run. Each crosshair frame is Begin, then any number of Texture calls
 * that fill the pool in order, then End, which hides pieces left over from the previous frame.
 * Distance runs outside that cycle, and UpdateVisibility keeps the root active only while a
 * crosshair piece or the distance text is showing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    // ScreenSpaceOverlay is intentionally camera-independent. It lets the custom crosshair survive
    // UI/effect cameras without letting those cameras disturb the gameplay camera stack.
    internal sealed class CameraOverlayCanvas
    {
        private GameObject root;
        private RectTransform crosshairRoot;
        /// <summary>
        /// These pools are indexed alike: rectangles and angles remember what each image last
        /// received, so unchanged properties are not reassigned.
        /// </summary>
        private readonly List<RawImage> images = new List<RawImage>(24);
        private readonly List<Rect> rectangles = new List<Rect>(24);
        private readonly List<float> angles = new List<float>(24);
        /// <summary>
        /// used counts the pieces placed since Begin, and active counts the pieces left enabled by
        /// the last End, so End only disables indices from used up to active.
        /// </summary>
        private int used, active;
        private Color tint;
        private Text distance;
        private Text shadow;
        private Text indicator;
        private Text indicatorShadow;
        private Font font;
        private bool distanceVisible;
        /// <summary>
        /// These are the last inputs to Distance, and its early-out compares all three of them.
        /// </summary>
        private string lastDistance;
        private Rect lastDistanceRect;
        private bool lastCut;

        internal void Warm(Transform parent)
        {
            if (root) return;
            root = new GameObject("ImmersiveCameraEnhancedOverlay", typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(parent, false);

            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The sorting order sits near the top of the 16-bit range, so this canvas draws over
            // overlay canvases with lower orders.
            canvas.sortingOrder = 32760;
            canvas.pixelPerfect = false;
            canvas.scaleFactor = 1f;

            GameObject reticle = new GameObject("Reticle", typeof(RectTransform));
            reticle.transform.SetParent(root.transform, false);
            crosshairRoot = reticle.GetComponent<RectTransform>();
            // The top-left anchor and pivot measure child positions from the screen's top-left
            // corner, which matches the top-left-origin rectangles passed in.
            crosshairRoot.anchorMin = crosshairRoot.anchorMax = new Vector2(0f, 1f);
            crosshairRoot.pivot = new Vector2(0f, 1f);

            // Twenty pieces are preallocated, and Texture grows the pool one piece at a time when
            // a frame needs more.
            for (int index = 0; index < 20; index++) CreateImage();

            // Preallocate the glyphs used by the distance text and the cut indicator in the font
            // atlas, so the legacy Text does not have to add them later.
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font) font.RequestCharactersInTexture("Camera: 0123456789. m\u2193", 19, FontStyle.Bold);
            shadow = CreateText("Distance shadow", 19, TextAnchor.MiddleCenter);
            distance = CreateText("Distance", 19, TextAnchor.MiddleCenter);
            indicatorShadow = CreateText("Cut shadow", 15, TextAnchor.MiddleLeft);
            indicator = CreateText("Cut", 15, TextAnchor.MiddleLeft);
            foreach (Text text in new[] { distance, shadow, indicator, indicatorShadow }) text.cachedTextGenerator.Populate("Camera: 0123456789.0 m\u2193", text.GetGenerationSettings(new Vector2(420f, 38f)));
            root.SetActive(false);
        }

        private void CreateImage()
        {
            GameObject image = new GameObject("Reticle part", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            image.transform.SetParent(crosshairRoot, false);
            RawImage raw = image.GetComponent<RawImage>();
            raw.raycastTarget = false;
            raw.maskable = false;
            // Pieces anchor to the top-left but pivot on their center, so anchoredPosition is the
            // rectangle's center and rotation turns about that center.
            raw.rectTransform.anchorMin = raw.rectTransform.anchorMax = new Vector2(0f, 1f);
            raw.rectTransform.pivot = new Vector2(.5f, .5f);
            image.SetActive(false);
            images.Add(raw);
            rectangles.Add(default(Rect));
            // NaN compares unequal to every angle, so the first Texture call on this piece always
            // sets its rotation; the default Rect cannot match either, because Texture rejects
            // zero sizes.
            angles.Add(float.NaN);
        }

        private Text CreateText(string name, int size, TextAnchor alignment)
        {
            GameObject item = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            item.transform.SetParent(root.transform, false);
            Text text = item.GetComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            text.maskable = false;
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0f, 1f);
            text.rectTransform.pivot = new Vector2(0f, 1f);
            text.gameObject.SetActive(false);
            return text;
        }

        internal void Begin(Color color)
        {
            used = 0;
            tint = color;
            if (root && !root.activeSelf) root.SetActive(true);
        }

        /// <summary>
        /// Places the next pooled piece at a top-left-origin pixel rectangle, optionally shrunk to
        /// keep the texture's aspect ratio, and rotates it by angle degrees.
        /// </summary>
        internal void Texture(Rect rectangle, Texture texture, bool fit = false, float angle = 0f)
        {
            if (!root || !texture || rectangle.width <= 0f || rectangle.height <= 0f) return;
            if (fit)
            {
                // Fit scales by the smaller ratio and re-centers; a 40x20 rectangle with a 64x64
                // texture gives scale 0.3125 and a 20x20 image at the same center.
                float scale = Mathf.Min(rectangle.width / texture.width, rectangle.height / texture.height);
                float width = texture.width * scale, height = texture.height * scale;
                rectangle = new Rect(rectangle.center.x - width * .5f, rectangle.center.y - height * .5f, width, height);
            }
            if (used == images.Count) CreateImage();
            RawImage image = images[used];
            if (image.texture != texture) image.texture = texture;
            if (image.color != tint) image.color = tint;
            if (rectangles[used] != rectangle)
            {
                rectangles[used] = rectangle;
                // Y is negated because the canvas y axis points up from the top-left anchor; a
                // rectangle at (100, 50) sized 20x10 has center (110, 55) and lands at (110, -55).
                image.rectTransform.anchoredPosition = new Vector2(rectangle.center.x, -rectangle.center.y);
                image.rectTransform.sizeDelta = new Vector2(rectangle.width, rectangle.height);
            }
            // The angle is applied negated about Z, so positive values turn the piece clockwise on
            // screen.
            if (angles[used] != angle) { angles[used] = angle; image.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -angle); }
            if (!image.gameObject.activeSelf) image.gameObject.SetActive(true);
            used++;
        }

        internal void End()
        {
            // Only pieces that were shown last frame but not placed this frame are disabled; the
            // count still enabled is then recorded.
            for (int index = used; index < active; index++) images[index].gameObject.SetActive(false);
            active = used;
            UpdateVisibility();
        }

        internal void HideCrosshair()
        {
            if (active == 0) return;
            for (int index = 0; index < active; index++) images[index].gameObject.SetActive(false);
            used = active = 0;
            UpdateVisibility();
        }

        // The legacy Text objects are only touched when the value, rectangle or cut state changes.
        internal void Distance(string value, Rect rectangle, bool cut)
        {
            if (!root) return;
            // Repeated calls with identical inputs cost only this comparison.
            if (lastDistance == value && lastDistanceRect == rectangle && lastCut == cut) return;
            lastDistance = value;
            lastDistanceRect = rectangle;
            lastCut = cut;
            // A null or empty value hides both distance texts and the arrow.
            distanceVisible = !string.IsNullOrEmpty(value);
            SetText(distance, value, rectangle, new Color(.82f, .55f, .20f, 1f));
            SetText(shadow, value, new Rect(rectangle.x + 1f, rectangle.y + 2f, rectangle.width, rectangle.height), new Color(.06f, .04f, .02f, 1f));
            // preferredWidth is read after the new text is set, so it measures the current string;
            // it stays zero when no arrow is shown.
            float width = distanceVisible && cut ? distance.preferredWidth : 0f;
            // The arrow starts 4 pixels right of the centered text; with the rectangle centered at
            // x 200 and text 80 wide, it starts at 244.
            Rect arrowRect = new Rect(rectangle.center.x + width * .5f + 4f, rectangle.y + 2f, 20f, rectangle.height);
            SetText(indicator, cut && distanceVisible ? "\u2193" : null, arrowRect, new Color(.82f, .55f, .20f, .72f));
            SetText(indicatorShadow, cut && distanceVisible ? "\u2193" : null, new Rect(arrowRect.x + 1f, arrowRect.y + 1f, arrowRect.width, arrowRect.height), new Color(.06f, .04f, .02f, .70f));
            UpdateVisibility();
        }

        private static void SetText(Text text, string value, Rect rectangle, Color color)
        {
            bool visible = !string.IsNullOrEmpty(value);
            if (text.gameObject.activeSelf != visible) text.gameObject.SetActive(visible);
            if (!visible) return;
            if (text.text != value) text.text = value;
            Vector2 position = new Vector2(rectangle.x, -rectangle.y), size = new Vector2(rectangle.width, rectangle.height);
            if (text.rectTransform.anchoredPosition != position) text.rectTransform.anchoredPosition = position;
            if (text.rectTransform.sizeDelta != size) text.rectTransform.sizeDelta = size;
            if (text.color != color) text.color = color;
        }

        private void UpdateVisibility()
        {
            if (root && root.activeSelf != (active > 0 || distanceVisible)) root.SetActive(active > 0 || distanceVisible);
        }

        /// <summary>
        /// Destroys the canvas hierarchy and clears every pool and cached distance input, so a
        /// later Warm rebuilds from scratch.
        /// </summary>
        internal void Dispose()
        {
            if (root) UnityEngine.Object.Destroy(root);
            root = null;
            images.Clear();
            rectangles.Clear();
            angles.Clear();
            active = used = 0;
            distanceVisible = false;
            lastDistance = null;
            lastDistanceRect = default(Rect);
            lastCut = false;
        }
    }
}
