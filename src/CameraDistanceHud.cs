using System.Globalization;
using UnityEngine;

namespace CameraCull
{
    // The camera distance text. It shows the selected third-person distance when it changes (a
    // scroll or a distance limit), when an outward scroll is stopped by the limit, and the
    // committed collision cut with its arrow; it hides two seconds after the last show.
    internal sealed class CameraDistanceHud
    {
        private const float VisibleSeconds = 2f;
        private const float Width = 420f;
        private const float Height = 38f;
        private static readonly Color TextColor = new Color(.82f, .55f, .20f, 1f);
        private static readonly Color ShadowColor = new Color(.06f, .04f, .02f, 1f);

        private bool observed;
        private float observedDistance;
        private string text;
        private bool cut;
        private float hideAt;
        private GUIStyle style;

        // Called each rendered frame with the selected distance, 0 in first person. The first
        // reading after a reset is only remembered; a later change shows the new distance, and
        // first person hides the text.
        internal void Observe(float distance)
        {
            if (!observed)
            {
                observed = true;
                observedDistance = distance;
                return;
            }
            if (Mathf.Abs(distance - observedDistance) <= 0.01f) return;
            observedDistance = distance;
            if (distance > 0f) Show(distance, false);
            else Hide();
        }

        // An outward scroll shows the distance even when the limit keeps it from changing.
        internal void ShowCurrent(float distance)
        {
            observed = true;
            observedDistance = distance;
            Show(distance, false);
        }

        internal void ShowCollisionDistanceCut(float distance)
        {
            observed = true;
            observedDistance = distance;
            Show(distance, true);
        }

        internal void Reset()
        {
            observed = false;
            observedDistance = 0f;
            Hide();
        }

        internal void Present(CameraOverlayCanvas overlay)
        {
            if (overlay == null) return;
            if (TryGetVisibleRect(out Rect rectangle)) overlay.Distance(text, rectangle, cut);
            else overlay.Distance(null, default(Rect), false);
        }

        // The IMGUI path, used while the overlay canvas is not in use; called from OnGUI.
        internal void Draw()
        {
            if (Event.current != null && Event.current.type != EventType.Repaint) return;
            if (!TryGetVisibleRect(out Rect rectangle)) return;
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            }
            string label = cut ? text + " \u2193" : text;
            Color previous = GUI.color;
            // The shadow is offset 1 px right and 2 px down, as on the overlay canvas.
            GUI.color = ShadowColor;
            GUI.Label(new Rect(rectangle.x + 1f, rectangle.y + 2f, rectangle.width, rectangle.height), label, style);
            GUI.color = TextColor;
            GUI.Label(rectangle, label, style);
            GUI.color = previous;
        }

        internal void Dispose()
        {
            Reset();
            style = null;
        }

        private void Show(float distance, bool collisionCut)
        {
            text = "Camera: " + distance.ToString("0.0", CultureInfo.InvariantCulture) + " m";
            cut = collisionCut;
            hideAt = Time.unscaledTime + VisibleSeconds;
        }

        private void Hide()
        {
            text = null;
            cut = false;
            hideAt = 0f;
        }

        // The text is centred on CameraDistanceHudX/Y, in percent of the screen from the left and
        // from the top, while ShowCameraDistanceHud is on and the two seconds have not run out.
        private bool TryGetVisibleRect(out Rect rectangle)
        {
            rectangle = default(Rect);
            if (text == null) return false;
            if (Time.unscaledTime >= hideAt)
            {
                Hide();
                return false;
            }
            if (Plugin.ShowCameraDistanceHud == null || !Plugin.ShowCameraDistanceHud.Value) return false;
            float x = Plugin.CameraDistanceHudX != null ? Mathf.Clamp(Plugin.CameraDistanceHudX.Value, 0f, 100f) : 50f;
            float y = Plugin.CameraDistanceHudY != null ? Mathf.Clamp(Plugin.CameraDistanceHudY.Value, 0f, 100f) : 75f;
            float centerX = Screen.width * x / 100f;
            float centerY = Screen.height * y / 100f;
            rectangle = new Rect(centerX - Width * .5f, centerY - Height * .5f, Width, Height);
            return true;
        }
    }
}
