/*
 * Builds a plain-text report of one frame from live scene objects: camera pose and mode, lighting,
 * renderers that are hidden in some way, visible UI graphics, recorded drawings and batches, line
 * renderers, the world's own lines, then log entries not yet printed. Every number goes through
 * the local F helper with two decimals and the invariant culture, so reports compare equal
 * whatever the machine's locale. FindObjectsByType with FindObjectsSortMode.None returns objects
 * in no set order, so each group is sorted by the hierarchy path from Path with an ordinal
 * comparer. The only state it changes is host.LogPrinted, which moves past the log entries it
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CameraCull.Example
{
    /// <summary>What a player would see: the camera, what is hidden, what is drawn on screen.</summary>
    public static class Printer
    {
        public static string Print(Host host)
        {
            // Runs before any graphic is read, so the UI positions, sizes and vertex counts
            // printed below all come after it.
            Canvas.RebuildDirty();
            var text = new StringBuilder();
            // F always writes two decimals with a dot: 65f prints 65.00 and 0.3f prints 0.30; V
            // and C build vector and colour text from it.
            string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);
            string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
            string C(Color c) => "rgba(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + ", " + F(c.a) + ")";

            text.AppendLine("--- frame " + Time.frameCount + " ---");
            Camera camera = Camera.main;
            if (camera)
            {
                // The controller is found by its type name, so no compile-time reference to that
                // type is needed; without a plug-in, or with none in the scene, controller is null
                // and the camera reads as third person.
                object controller = host.Plugin ? UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                    .FirstOrDefault(b => b.GetType().Name == "CameraCullController") : null;
                // The found type must declare firstPersonDistanceApplied as a non-public instance
                // bool field, because the field is read by reflection and cast straight to bool.
                bool firstPerson = controller != null && (bool)controller.GetType()
                    .GetField("firstPersonDistanceApplied", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(controller);
                // The distance is GameCamera's private m_distance, read the same way; with no
                // GameCamera instance it prints 0.00.
                text.AppendLine("camera " + V(camera.transform.position) + " looking " + V(camera.transform.forward)
                    + " fov " + F(camera.fieldOfView) + " near " + F(camera.nearClipPlane)
                    + " distance " + F(GameCamera.instance ? (float)typeof(GameCamera).GetField("m_distance", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(GameCamera.instance) : 0f)
                    + (firstPerson ? " first person" : " third person"));
            }
            // The sun intensity is added only when EnvMan and its directional light both exist;
            // the sun fog colour is whatever the global _SunFogColor holds.
            text.AppendLine("ambient " + C(RenderSettings.ambientLight) + " fog " + C(RenderSettings.fogColor)
                + " sun fog " + C(Shader.GetGlobalColor(Shader.PropertyToID("_SunFogColor")))
                + (EnvMan.instance && EnvMan.instance.m_dirLight ? " sun " + F(EnvMan.instance.m_dirLight.intensity) : ""));

            // A renderer gets a line only if at least one reason to be unseen applies; a plain
            // visible renderer prints nothing.
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).OrderBy(r => Path(r.transform), StringComparer.Ordinal))
            {
                var state = new List<string>();
                if (!renderer.enabled) state.Add("disabled");
                if (renderer.forceRenderingOff) state.Add("hidden");
                if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) state.Add("shadows only");
                // Trimmed means the renderer now draws a different mesh from the one the World
                // recorded for it; without a World this check is skipped.
                if (host.World != null && host.World.IsTrimmed(renderer)) state.Add("trimmed");
                if (state.Count > 0) text.AppendLine("renderer " + Path(renderer.transform) + " at " + V(renderer.transform.position) + ": " + string.Join(", ", state));
            }

            foreach (Graphic graphic in UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None).Where(g => g.Shown).OrderBy(g => Path(g.transform), StringComparer.Ordinal))
            {
                RectTransform rect = graphic.rectTransform;
                // Text graphics print their string with newlines turned into " / " so each stays
                // on one report line; other graphics print their type name.
                string what = graphic is Text label ? "text \"" + label.text.Replace("\n", " / ") + "\"" : graphic.GetType().Name;
                // A turn is printed only when the z angle is nonzero, and as a signed angle: an
                // euler z of 350 prints "turned -10.00".
                text.AppendLine("ui " + Path(graphic.transform) + ": " + what + " at (" + F(rect.position.x) + ", " + F(rect.position.y)
                    + ") size " + F(rect.rect.width) + "x" + F(rect.rect.height) + (rect.eulerAngles.z != 0f ? " turned " + F(Mathf.DeltaAngle(0f, rect.eulerAngles.z)) : "")
                    + " " + C(graphic.color) + " " + graphic.Vertices.Count + " vertices");
            }
            // Recorded GUI drawings and GL batches print in list order through their own ToString.
            foreach (GUI.Drawing drawing in GUI.Drawn)
            {
                text.AppendLine("gui " + drawing);
            }
            foreach (GL.Batch batch in GL.Drawn)
            {
                text.AppendLine(batch.ToString());
            }
            foreach (LineRenderer line in UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Where(l => l.enabled && l.positionCount > 1).OrderBy(l => Path(l.transform), StringComparer.Ordinal))
            {
                Vector3 start = line.GetPosition(0), end = line.GetPosition(line.positionCount - 1);
                // The filter above guarantees at least two points, so GetPosition(1) exists.
                // Heading is the unit direction from the first point to the second, while the
                // distance is measured on the ground plane between the first and last points,
                // ignoring height: from (0, 0, 0) to (3, 5, 4) it prints 5.00 m away.
                text.AppendLine("line " + Path(line.transform) + ": " + line.positionCount + " points from " + V(start) + " heading " + V((line.GetPosition(1) - start).normalized)
                    + " to " + V(end) + ", " + F(new Vector2(end.x - start.x, end.z - start.z).magnitude) + " m away");
            }
            if (host.World != null) host.World.Print(text);

            // LogPrinted is moved past every entry written, so each log entry appears in at most
            // one report and entries added later show up in the next one.
            for (; host.LogPrinted < host.Log.Count; host.LogPrinted++)
            {
                text.AppendLine("log " + host.Log[host.LogPrinted]);
            }
            return text.ToString();
        }

        /// <summary>
        /// Joins names from the root down with "/": a crosshair under hud under GUI gives
        /// "GUI/hud/crosshair". Renderers, graphics and lines are sorted by this string.
        /// </summary>
        public static string Path(Transform transform)
        {
            string path = transform.name;
            for (Transform parent = transform.parent; parent; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            return path;
        }
    }
}
