// Stand-in for the Unity engine's immediate-mode GUI, events and fonts: GUI draws are recorded
// (what, where after GUI.matrix, colour, depth) during the repaint pass instead of being painted;
// fonts need no glyph atlas.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        // One GUI draw of the current OnGUI pass.
        internal readonly struct Drawing
        {
            internal readonly string Kind;
            internal readonly string Content;
            internal readonly Rect Position;
            internal readonly Color Color;
            internal readonly Matrix4x4 Matrix;
            internal readonly int Depth;

            internal Drawing(string kind, string content, Rect position, Color color)
            {
                Kind = kind;
                Content = content;
                Position = position;
                Color = color;
                Matrix = matrix;
                Depth = depth;
            }

            // The rectangle's centre mapped through GUI.matrix and the matrix's rotation.
            internal Vector2 Center => Matrix.MultiplyPoint3x4(new Vector3(Position.center.x, Position.center.y, 0f));
            internal float Angle => Mathf.Atan2(Matrix.m10, Matrix.m00) * Mathf.Rad2Deg;

            public override string ToString()
            {
                Vector2 centre = Center;
                string angle = Mathf.Abs(Angle) > 0.01f ? " rotated " + Angle.ToString("0.#") : "";
                return Kind + " " + Content + " centre (" + centre.x.ToString("0.#") + ", " + centre.y.ToString("0.#") + ") size " +
                       Position.width.ToString("0.#") + "x" + Position.height.ToString("0.#") + angle + " colour " + Color + " depth " + Depth;
            }
        }

        // Every draw since the OnGUI pass of this frame began.
        internal static readonly List<Drawing> Drawn = new List<Drawing>();

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        internal static void BeginPass()
        {
            Drawn.Clear();
            color = Color.white;
            depth = 0;
            matrix = Matrix4x4.identity;
        }

        private static Color Tint(Color c) { return new Color(c.r * color.r, c.g * color.g, c.b * color.b, c.a * color.a); }

        private static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>
        /// ScaleAndCrop is recorded with the full rectangle, just like StretchToFill, whereas Unity
        /// crops the texture so it fills the rectangle. alphaBlend is ignored here, while Unity
        /// uses it to choose how the texture is blended.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (!Repainting || !image) return;
            if (scaleMode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0)
            {
                float scale = Mathf.Min(position.width / image.width, position.height / image.height);
                float w = image.width * scale, h = image.height * scale;
                position = new Rect(position.center.x - w * 0.5f, position.center.y - h * 0.5f, w, h);
            }
            Drawn.Add(new Drawing("texture", image.name + " " + image.width + "x" + image.height, position, color));
        }

        /// <summary>
        /// Unity draws this overload with GUI.skin.label. Here no style is passed, so the label is
        /// recorded in GUI.color, and skin.label's text colour has no effect.
        /// </summary>
        public static void Label(Rect position, string text) { Label(position, text, null); }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!Repainting || string.IsNullOrEmpty(text)) return;
            Drawn.Add(new Drawing("label", "\"" + text + "\"", position, style == null ? color : Tint(style.normal.textColor)));
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            // The pivot is used exactly as given, while Unity first unclips it out of the current
            // GUI group, so inside a group the recorded centres can differ from Unity's.
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed partial class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    public sealed partial class Font
    {
        // Glyphs need no atlas here, so there is nothing to prepare.
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }
}
