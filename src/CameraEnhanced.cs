/*
 * Supports a first-person camera by adjusting what the player's own rig shows and how zoom is
 * composed. Float animator parameters are damped toward queued targets once per frame for one
 * bound Animator, and a rig under the player is turned to the look yaw for a frame and then handed
 * back. World points are projected through a chosen visible FOV, and two zoom factors are combined
 * through half-angle tangents. The skinned body mesh is swapped for a private copy with
 * head-weighted triangles removed and the neck hole capped by ear clipping, while an eye point
 * fixed to the head bone gives the camera position and roll.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    /// <summary>
    /// Holds at most two damped float parameters for one bound Animator and advances them from
    /// Tick, not from the callers that queue them.
    /// </summary>
    internal sealed class FirstPersonAnimationParameters
    {
        private Animator animator;
        private int frame = -1;
        private Parameter first, second;
        /// <summary>
        /// Rebinding always clears both slots, so targets queued for a previous animator are never
        /// applied to the new one.
        /// </summary>
        internal void Bind(Animator value)
        {
            Reset();
            animator = value;
        }
        internal bool Queue(Animator source, int hash, float target, float damp)
        {
            // A false return means nothing was queued: the source is not the bound animator, the
            // animator is gone, or it is not in Normal update mode.
            if(source != animator || !animator || animator.updateMode != AnimatorUpdateMode.Normal) return false;
            // A slot is reused for the same hash, otherwise the first unclaimed slot is taken. A
            // slot stays claimed by its hash after it settles, so once two different hashes are
            // known a third is rejected until Reset or Bind.
            if(!first.Known || first.Hash == hash) Set(ref first, hash, target, damp);
            else if(!second.Known || second.Hash == hash) Set(ref second, hash, target, damp);
            else return false;
            return true;
        }
        private static void Set(ref Parameter parameter, int hash, float target, float damp)
        {
            parameter.Hash = hash;
            parameter.Target = target;
            parameter.Damp = damp;
            parameter.Known = parameter.Pending = true;
        }
        /// <summary>
        /// Stops further damping but keeps the slot claimed and leaves the parameter at whatever
        /// value it has reached.
        /// </summary>
        internal void Cancel(Animator source, int hash)
        {
            if(source != animator) return;
            if(first.Known && first.Hash == hash) first.Pending = false;
            if(second.Known && second.Hash == hash) second.Pending = false;
        }
        internal void Tick(int currentFrame, float deltaTime)
        {
            // The frame guard keeps a second Tick in the same frame from adding another damping
            // step, and a zero or negative deltaTime does no work.
            if(!first.Pending && !second.Pending || frame == currentFrame || deltaTime <= 0f ||
               !animator || animator.updateMode != AnimatorUpdateMode.Normal) return;
            frame = currentFrame;
            Advance(ref first, deltaTime);
            Advance(ref second, deltaTime);
        }
        private void Advance(ref Parameter parameter, float deltaTime)
        {
            if(!parameter.Pending) return;
            // Settling is judged by the animator's current value, so a parameter is left within
            // 0.01 of its target rather than snapped onto it.
            if(Mathf.Abs(animator.GetFloat(parameter.Hash) - parameter.Target) < 0.01f)
                parameter.Pending = false;
            else animator.SetFloat(parameter.Hash, parameter.Target, parameter.Damp, deltaTime);
        }
        internal void Reset()
        {
            animator = null;
            first = second = new Parameter();
            frame = -1;
        }
        private struct Parameter
        {
            internal int Hash;
            internal float Target, Damp;
            internal bool Known, Pending;
        }
    }

    /// <summary>
    /// Turns a rig under the player so its heading follows a given yaw for one camera, and keeps
    /// the original and applied local pose so Reset can hand the rig back.
    /// </summary>
    internal sealed class FirstPersonRenderHeading
    {
        private Camera camera;
        private int frame = -1;
        private bool applied;
        private Transform visual;
        private Quaternion originalLocal, appliedLocal;
        private Vector3 originalPosition, appliedPosition;
        internal void Begin(Camera target, Transform player, Transform rig, Quaternion lookYaw,
                            Vector3 renderedRootOffset = default)
        {
            // A repeat Begin for the same camera and rig in the same frame is a no-op, so the
            // rotation is never applied twice; any other case first undoes the previous one.
            if(applied)
            {
                if(camera == target && visual == rig && frame == Time.frameCount) return;
                Reset();
            }
            // The rig must be a proper descendant of the player, because the restore works in
            // local space relative to its parent.
            if(!target || !player || !rig || rig == player || !rig.IsChildOf(player)) return;
            Vector3 forward = player.forward; forward.y = 0f;
            if(forward.sqrMagnitude < .0001f) return;
            // delta is the world rotation that carries the player's flattened forward onto
            // lookYaw; when the player faces world forward it equals lookYaw.
            Quaternion delta = lookYaw * Quaternion.Inverse(Quaternion.LookRotation(forward));
            // A |dot| above .999999 is a turn under about 0.16 degrees; with no offset as well,
            // nothing is applied and applied stays false.
            if(Mathf.Abs(Quaternion.Dot(delta, Quaternion.identity)) > .999999f &&
               renderedRootOffset.sqrMagnitude < 1e-8f) return;
            camera = target;
            visual = rig;
            originalLocal = rig.localRotation;
            originalPosition = rig.localPosition;
            // Pre-multiplying rotates the rig about world axes, and the offset is added in world
            // space after the turn.
            rig.rotation = delta * rig.rotation;
            rig.position += renderedRootOffset;
            appliedLocal = rig.localRotation;
            appliedPosition = rig.localPosition;
            applied = true;
            frame = Time.frameCount;
        }
        internal void End(Camera source) { if(source == camera) Reset(); }
        /// <summary>
        /// Each half of the pose is restored only while the rig still holds exactly what Begin
        /// wrote; a value changed since then is kept.
        /// </summary>
        internal void Reset()
        {
            if(applied && visual)
            {
                // Release control only; never replace a pose restored by the game.
                if(Mathf.Abs(Quaternion.Dot(visual.localRotation, appliedLocal)) > .999999f)
                    visual.localRotation = originalLocal;
                if((visual.localPosition - appliedPosition).sqrMagnitude < 1e-8f)
                    visual.localPosition = originalPosition;
            }
            applied = false;
            camera = null;
            visual = null;
            frame = -1;
        }
    }

    /// <summary>
    /// Projects world points with an explicit FOV instead of the camera's own projection, caching
    /// the per-frame terms for one camera.
    /// </summary>
    internal sealed class CameraZoomHudProjection
    {
        private Camera camera;
        private int frame = -1;
        private float fov, focalX, focalY;
        private Matrix4x4 view;
        private Rect pixels;
        /// <summary>
        /// Returns false for a missing or stereo camera, an empty pixel rect, a non-positive
        /// aspect, an FOV outside 0 to 180 degrees, or a point at zero depth.
        /// </summary>
        internal bool TryProject(Camera source, float visibleFov, Vector3 point,
                                 bool viewport, out Vector3 result)
        {
            result = default(Vector3);
            if(!source) return false;
            // The cached focal terms, rect and view matrix are rebuilt when the camera, frame or
            // FOV changes.
            if(source != camera || frame != Time.frameCount || fov != visibleFov)
            {
                Rect r = source.pixelRect;
                float aspect = source.aspect;
                if(source.stereoEnabled || aspect <= 0f || r.width <= 0f || r.height <= 0f ||
                   visibleFov <= 0f || visibleFov >= 180f) return false;
                camera = source;
                frame = Time.frameCount;
                fov = visibleFov;
                // For 60 degrees focalY is 1/tan(30°) ≈ 1.732; with aspect 16/9, focalX ≈ 0.974.
                focalY = 1f / Mathf.Tan(visibleFov * .5f * Mathf.Deg2Rad);
                focalX = focalY / aspect;
                pixels = r;
                view = source.worldToCameraMatrix;
            }
            Vector3 vector = view.MultiplyPoint3x4(point);
            // Camera space looks down -z, so points in front get a positive depth; points behind
            // give a negative depth and are still returned.
            float depth = -vector.z;
            if(Mathf.Abs(depth) < 1e-6f) return false;
            // A point straight ahead at view (0, 0, -10) maps to viewport (0.5, 0.5) with depth
            // 10; pixel mode scales that into the camera's pixel rect.
            float x = (1f + (vector.x * focalX / depth)) * .5f,
                  y = (1f + (vector.y * focalY / depth)) * .5f;
            result = viewport ? new Vector3(x, y, depth) :
                                new Vector3(pixels.xMin + x * pixels.width,
                                            pixels.yMin + y * pixels.height, depth);
            return true;
        }
        /// <summary>
        /// Copies only the two diagonal scale terms, so other terms of the given projection, such
        /// as off-centre or oblique entries, are kept.
        /// </summary>
        internal static Matrix4x4 MatchFovScale(Matrix4x4 projection, Matrix4x4 perspective)
        {
            projection.m00 = perspective.m00;
            projection.m11 = perspective.m11;
            return projection;
        }
        /// <summary>
        /// Forces the next TryProject to rebuild its cache even within the same frame.
        /// </summary>
        internal void Invalidate() { frame = -1; }
    }


    internal static class CameraFovComposition
    {
        /// <summary>
        /// Magnification is the ratio of half-angle tangents: base 90 and zoom 45 give 1 / 0.4142 ≈
        /// 2.414. The result is clamped to 1..100, so a zoom wider than the base reports 1.
        /// </summary>
        internal static bool TryGetMagnification(float baseFov, float zoomFov,
                                                 out float magnification)
        {
            magnification = 1f;
            if(!IsValidFov(baseFov) || !IsValidFov(zoomFov)) return false;
            double baseHalf = Math.Tan(baseFov * Math.PI / 360.0),
                   zoomHalf = Math.Tan(zoomFov * Math.PI / 360.0);
            if(zoomHalf <= 0.0) return false;
            magnification = (float)Math.Max(1.0, Math.Min(100.0, baseHalf / zoomHalf));
            return true;
        }
        /// <summary>
        /// Invalid factors count as 1 and the product is clamped to 1..100. A base FOV outside
        /// 1..179 degrees returns 60 without using either factor.
        /// </summary>
        internal static float ApplyMagnifications(float baseFov,
                                                  float cameraMagnification,
                                                  float betterArcheryMagnification)
        {
            if(!IsValidFov(baseFov)) return 60f;
            float a = IsValidMagnification(cameraMagnification) ? cameraMagnification : 1f,
                  b = IsValidMagnification(betterArcheryMagnification) ? betterArcheryMagnification : 1f;
            double magnification = Math.Max(1.0, Math.Min(100.0, (double)a * b));
            // Dividing the half-angle tangent keeps magnifications multiplicative: base 90 with
            // factors 2 and 1 gives tan 0.5, so 2·atan(0.5) ≈ 53.13 degrees.
            double halfTangent = Math.Tan(baseFov * Math.PI / 360.0) / magnification,
                   fov = 2.0 * Math.Atan(halfTangent) * 180.0 / Math.PI;
            // The result never exceeds the base FOV and never goes below 1 degree.
            return (float)Math.Max(1.0, Math.Min(baseFov, fov));
        }
        private static bool IsValidFov(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 1f && value < 179f;
        }
        private static bool IsValidMagnification(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 1f;
        }
    }


    /// <summary>
    /// Owns a headless copy of a skinned body mesh and the assignment of that copy to one renderer;
    /// the original mesh asset is never edited.
    /// </summary>
    internal sealed class FirstPersonBodyMesh
    {
        private Mesh source, bodyMesh;
        private SkinnedMeshRenderer activeRenderer;

        internal Mesh OriginalMesh { get { return source; } }
        /// <summary>
        /// Visible is true only while the renderer still holds this copy, so another mesh assigned
        /// to it reads as not visible.
        /// </summary>
        internal bool Visible
        {
            get { return activeRenderer && bodyMesh && activeRenderer.sharedMesh == bodyMesh; }
        }
        internal SkinnedMeshRenderer Renderer { get { return Visible ? activeRenderer : null; } }

        /// <summary>
        /// Returns true when the renderer's assignment was changed in either direction. If the copy
        /// cannot be built, source is still recorded, so later calls do not retry until the
        /// renderer's mesh changes.
        /// </summary>
        internal bool Refresh(SkinnedMeshRenderer body, bool enabled)
        {
            bool changed = false;
            if(activeRenderer)
            {
                // The assignment is released when disabled, when a different renderer is given, or
                // when something else has already replaced the copy.
                if(!enabled || body != activeRenderer || activeRenderer.sharedMesh != bodyMesh)
                {
                    RestoreAssignment();
                    changed = true;
                }
            }
            if(!enabled || !body || Visible) return changed;
            // The copy is rebuilt only when the renderer's mesh differs from the one it was made
            // from, and the old copy is destroyed first.
            if(source != body.sharedMesh)
            {
                if(bodyMesh) UnityEngine.Object.Destroy(bodyMesh);
                source = body.sharedMesh;
                bodyMesh = CreateBodyMesh(source, body.bones);
            }
            if(!bodyMesh) return changed;
            activeRenderer = body;
            body.sharedMesh = bodyMesh;
            return true;
        }
        private void RestoreAssignment()
        {
            // The original is put back only if the renderer still shows the copy, so a mesh
            // assigned by other code is not overwritten.
            if(activeRenderer && activeRenderer.sharedMesh == bodyMesh) activeRenderer.sharedMesh = source;
            activeRenderer = null;
        }
        internal void Reset()
        {
            RestoreAssignment();
            if(bodyMesh) UnityEngine.Object.Destroy(bodyMesh);
            bodyMesh = null;
            source = null;
        }
        /// <summary>
        /// Returns null for an unreadable mesh, missing bones, per-vertex weights that do not match
        /// the vertex count, no Head/Jaw/Neck bone, or no triangle left.
        /// </summary>
        private static Mesh CreateBodyMesh(Mesh mesh, Transform[] bones)
        {
            if(!mesh || !mesh.isReadable || bones == null) return null;
            BoneWeight[] weights = mesh.boneWeights;
            if(weights.Length != mesh.vertexCount) return null;
            bool[] headBones = new bool[bones.Length];
            for(int i = 0; i < bones.Length; i++)
                headBones[i] = bones[i] && IsHeadBone(bones[i].name);
            if(Array.IndexOf(headBones, true) < 0) return null;
            bool[] keep = new bool[weights.Length];
            for(int i = 0; i < weights.Length; i++)
            {
                BoneWeight weight = weights[i];
                // Example: Neck 0.3 plus Spine 0.7 gives head weight 0.3, so the vertex is
                // dropped; Neck 0.2 plus Spine 0.8 gives 0.2 and it is kept.
                float head = HeadWeight(headBones, weight.boneIndex0, weight.weight0) +
                             HeadWeight(headBones, weight.boneIndex1, weight.weight1) +
                             HeadWeight(headBones, weight.boneIndex2, weight.weight2) +
                             HeadWeight(headBones, weight.boneIndex3, weight.weight3);
                // Keep a mostly body-weighted transition, then cap the neck.
                keep[i] = head < .25f;
            }
            int[][] triangles = new int[mesh.subMeshCount][];
            int retained = 0;
            List<int> subset = new List<int>();
            for(int submesh = 0; submesh < triangles.Length; submesh++)
            {
                subset.Clear();
                int[] source = mesh.GetTriangles(submesh);
                // A triangle survives only if all three corners are kept, so the cut follows whole
                // triangles and leaves an open ring at the neck.
                for(int j = 0; j + 2 < source.Length; j += 3)
                {
                    int a = source[j], b = source[j + 1], c = source[j + 2];
                    if(IsBodyVertex(keep, a) && IsBodyVertex(keep, b) && IsBodyVertex(keep, c))
                    {
                        subset.Add(a); subset.Add(b); subset.Add(c);
                    }
                }
                triangles[submesh] = subset.ToArray();
                retained += subset.Count;
            }
            if(retained == 0) return null;
            // Close appends cap triangles to the per-submesh arrays before the copy is built, so
            // caps and body go in together.
            int caps = FirstPersonBodyClosure.Close(mesh, keep, triangles);
            Plugin.Debug("First-person body mesh: " + mesh.name + ", neck cap triangles=" + caps + ".");
            Mesh result = UnityEngine.Object.Instantiate(mesh);
            result.name = mesh.name + " (First Person Body)";
            // A private copy remains bindpose-consistent; it must not be patched
            // into the source asset or leak after the camera is destroyed.
            result.hideFlags = HideFlags.HideAndDontSave;
            // Bounds are not recalculated, so the copy keeps the full mesh's bounds.
            for(int submesh = 0; submesh < triangles.Length; submesh++)
                result.SetTriangles(triangles[submesh], submesh, false);
            return result;
        }
        private static bool IsBodyVertex(bool[] vertices, int index)
        {
            return index >= 0 && index < vertices.Length && vertices[index];
        }
        private static float HeadWeight(bool[] bones, int index, float weight)
        {
            return index >= 0 && index < bones.Length && bones[index] ? weight : 0f;
        }
        /// <summary>
        /// Only the part after the last colon is compared, so a name such as Rig:Neck matches while
        /// Neck1 does not.
        /// </summary>
        internal static bool IsHeadBone(string name)
        {
            if(string.IsNullOrEmpty(name)) return false;
            int colon = name.LastIndexOf(':');
            if(colon >= 0) name = name.Substring(colon + 1);
            return string.Equals(name, "Head", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Jaw", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Neck", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Caps holes left by removing triangles: finds boundary edges between kept and removed faces,
    /// chains them into loops and fills each loop by ear clipping.
    /// </summary>
    internal static class FirstPersonBodyClosure
    {
        /// <summary>
        /// Returns the number of cap triangles added; each closed loop's cap goes into the submesh
        /// of the loop's first edge.
        /// </summary>
        internal static int Close(Mesh source, bool[] retainedVertices, int[][] triangles)
        {
            Vector3[] vertices = source.vertices;
            if(vertices == null || vertices.Length != retainedVertices.Length) return 0;
            // Vertices at identical positions are merged to their first index, so seams split for
            // UVs or normals still share edges.
            int[] welded = new int[vertices.Length];
            Dictionary<Vector3, int> firstInstance = new Dictionary<Vector3, int>();
            for(int i = 0; i < vertices.Length; i++)
            {
                int instance;
                if(!firstInstance.TryGetValue(vertices[i], out instance))
                {
                    instance = i;
                    firstInstance.Add(vertices[i], instance);
                }
                welded[i] = instance;
            }
            // Edges are keyed by their welded endpoints in sorted order, so both windings of an
            // edge meet in one entry.
            Dictionary<ulong, Edge> edges = new Dictionary<ulong, Edge>();
            for(int sub = 0; sub < triangles.Length; sub++)
            {
                int[] indices = source.GetTriangles(sub);
                for(int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    bool kept = retainedVertices[a] && retainedVertices[b] &&
                                retainedVertices[c];
                    Add(edges, welded, a, b, sub, kept);
                    Add(edges, welded, b, c, sub, kept);
                    Add(edges, welded, c, a, sub, kept);
                }
            }
            Dictionary<int, Edge> dominant = new Dictionary<int, Edge>();
            HashSet<int> invalid = new HashSet<int>();
            foreach(Edge edge in edges.Values)
            {
                // A boundary edge has exactly one kept face and at least one removed face. A start
                // vertex shared by two boundary edges is marked invalid, and loops through it are
                // abandoned.
                if(edge.Kept != 1 || edge.Removed == 0) continue;
                if(dominant.ContainsKey(edge.From)) invalid.Add(edge.From);
                else dominant.Add(edge.From, edge);
            }
            HashSet<int> visited = new HashSet<int>();
            List<int> path = new List<int>(), cap = new List<int>();
            int added = 0;
            // Edges are followed from From to To in the kept faces' winding; a loop counts only if
            // it returns to its first vertex without meeting a visited or invalid one.
            foreach(Edge first in dominant.Values)
            {
                if(visited.Contains(first.From)) continue;
                path.Clear();
                Edge edge = first;
                bool closed = false;
                while(!visited.Contains(edge.From) && !invalid.Contains(edge.From))
                {
                    visited.Add(edge.From);
                    // The unwelded index from the kept face is stored, so the cap reuses vertices
                    // that kept triangles already use.
                    path.Add(edge.A);
                    if(edge.To == first.From)
                    {
                        closed = true;
                        break;
                    }
                    if(!dominant.TryGetValue(edge.To, out edge)) break;
                }
                cap.Clear();
                if(closed && Triangulate(vertices, path, cap))
                {
                    int[] old = triangles[first.Sub];
                    int[] expanded = new int[old.Length + cap.Count];
                    Array.Copy(old, expanded, old.Length);
                    cap.CopyTo(expanded, old.Length);
                    triangles[first.Sub] = expanded;
                    added += cap.Count / 3;
                }
            }
            return added;
        }

        /// <summary>
        /// Only kept faces set the edge's direction, start index and submesh; removed faces only
        /// add to the count.
        /// </summary>
        private static void Add(Dictionary<ulong, Edge> edges, int[] welded, int a, int b, int sub, bool kept)
        {
            int from = welded[a], to = welded[b];
            if(from == to) return;
            ulong key = ((ulong)(uint)Math.Min(from, to) << 32) | (uint)Math.Max(from, to);
            Edge edge;
            if(!edges.TryGetValue(key, out edge))
            {
                edge = new Edge();
                edges.Add(key, edge);
            }
            if(kept)
            {
                edge.Kept++;
                edge.A = a;
                edge.From = from;
                edge.To = to;
                edge.Sub = sub;
            }
            else edge.Removed++;
        }
        /// <summary>
        /// Fills one polygon by ear clipping in 2D and returns false if it is degenerate or no ear
        /// can be found.
        /// </summary>
        private static bool Triangulate(Vector3[] points, List<int> ring, List<int> cap)
        {
            if(ring.Count < 3) return false;
            // Accumulates the polygon's normal from its edges; its largest component picks the
            // axis to drop, so the projection keeps the most area.
            Vector3 area = Vector3.zero;
            for(int i = 0; i < ring.Count; i++)
            {
                Vector3 a = points[ring[i]], b = points[ring[(i + 1) % ring.Count]];
                area.x += (a.y - b.y) * (a.z + b.z);
                area.y += (a.z - b.z) * (a.x + b.x);
                area.z += (a.x - b.x) * (a.y + b.y);
            }
            int axis = Math.Abs(area.x) > Math.Abs(area.y) ? 0 : 1;
            if(Math.Abs(area.z) > (axis == 0 ? Math.Abs(area.x) : Math.Abs(area.y))) axis = 2;
            float orientation = 0f;
            for(int i = 0; i < ring.Count; i++)
                orientation += Cross(points[ring[i]], points[ring[(i + 1) % ring.Count]],
                                     Vector3.zero, axis);
            // A near-zero projected area means the loop is degenerate and gets no cap.
            if(Math.Abs(orientation) < 1e-16f) return false;
            float sign = orientation > 0f ? 1f : -1f;
            // The tolerance scales with the polygon's area, so the tests behave the same at any
            // mesh size.
            float epsilon = Math.Abs(orientation) * 1e-7f;
            while(ring.Count > 3)
            {
                bool ear = false;
                for(int i = 0; i < ring.Count; i++)
                {
                    int a = ring[(i + ring.Count - 1) % ring.Count], b = ring[i], c = ring[(i + 1) % ring.Count];
                    // Corners that are reflex or nearly straight relative to the ring's
                    // orientation are skipped as ears.
                    if(sign * Cross(points[a], points[b], points[c], axis) <= epsilon) continue;
                    bool containsOther = false;
                    for(int j = 0; j < ring.Count; j++)
                    {
                        int p = ring[j];
                        if(p == a || p == b || p == c) continue;
                        // Any other ring vertex inside or on the candidate triangle rules it out
                        // as an ear.
                        if(sign * Cross(points[a], points[b], points[p], axis) >= -epsilon &&
                           sign * Cross(points[b], points[c], points[p], axis) >= -epsilon &&
                           sign * Cross(points[c], points[a], points[p], axis) >= -epsilon)
                        {
                            containsOther = true;
                            break;
                        }
                    }
                    if(containsOther) continue;
                    // Normals face away from the retained torso.
                    cap.Add(c); cap.Add(b); cap.Add(a);
                    ring.RemoveAt(i);
                    ear = true;
                    break;
                }
                // When a full pass finds no ear, the cap already built is abandoned.
                if(!ear) return false;
            }
            // The last three vertices form the final triangle, wound the same reversed way as the
            // clipped ears.
            cap.Add(ring[2]); cap.Add(ring[1]); cap.Add(ring[0]);
            return true;
        }
        /// <summary>
        /// 2D cross product of (b - a) and (c - a) after dropping the chosen axis; its sign gives
        /// the turn direction at a.
        /// </summary>
        private static float Cross(Vector3 a, Vector3 b, Vector3 c, int axis)
        {
            float ax = axis == 0 ? a.y : a.x, ay = axis == 2 ? a.y : a.z,
                  bx = axis == 0 ? b.y : b.x, by = axis == 2 ? b.y : b.z,
                  cx = axis == 0 ? c.y : c.x, cy = axis == 2 ? c.y : c.z;
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }
        private sealed class Edge { internal int A, From, To, Sub, Kept, Removed; }
    }

    /// <summary>
    /// Derives the camera eye point and roll from the animated head bone so the view follows the
    /// body's animation.
    /// </summary>
    internal sealed class FirstPersonBodycam
    {
        private Transform player, rig, eye, head;
        private SkinnedMeshRenderer body;
        private Mesh mesh;
        private bool configured;
        private Vector3 eyeInHead, upInHead, neutralEyeInRig;
        internal Transform Head { get { return head; } }
        internal bool Ready { get; private set; }
        internal void Configure(Transform playerRoot, SkinnedMeshRenderer bodyRenderer,
                                Mesh originalMesh, Transform eyeTransform, Transform animationRoot)
        {
            // Identical arguments skip the work, including after a failed setup; Ready stays as
            // that setup left it.
            if(configured && player == playerRoot && body == bodyRenderer && mesh == originalMesh &&
               eye == eyeTransform && rig == animationRoot) return;
            Reset();
            player = playerRoot; body = bodyRenderer; mesh = originalMesh;
            eye = eyeTransform; rig = animationRoot; configured = true;
            // Every object must exist and the renderer and rig must lie under the player, or Ready
            // remains false.
            if(!player || !body || !mesh || !eye || !rig || !mesh.isReadable ||
               !body.transform.IsChildOf(player) || !rig.IsChildOf(player)) return;
            Transform[] bones = body.bones;
            Matrix4x4[] bindposes = mesh.bindposes;
            for(int i = 0; i < bones.Length && i < bindposes.Length; i++)
            {
                // Only a bone named exactly Head, after any prefix, anchors the eye; Jaw and Neck
                // are not used here.
                if(!bones[i] || !string.Equals(BoneName(bones[i].name), "Head", StringComparison.OrdinalIgnoreCase)) continue;
                head = bones[i];
                neutralEyeInRig = rig.InverseTransformPoint(eye.position);
                Vector3 neutral = body.transform.InverseTransformPoint(rig.TransformPoint(neutralEyeInRig));
                // The eye is taken into the body renderer's local space, then through the head's
                // bindpose into head-bone space, so it later moves with the head.
                eyeInHead = bindposes[i].MultiplyPoint3x4(neutral);
                // Rig up is stored in head-bone space as well, so its current direction gives the
                // head's bank.
                upInHead = bindposes[i].MultiplyVector(body.transform.InverseTransformDirection(rig.up)).normalized;
                Ready = Finite(eyeInHead) && upInHead.sqrMagnitude > .0001f;
                return;
            }
        }
        private static string BoneName(string name)
        {
            if(string.IsNullOrEmpty(name)) return "";
            int colon = name.LastIndexOf(':');
            return colon < 0 ? name : name.Substring(colon + 1);
        }
        internal bool TryGetPose(bool replaceVerticalAnimation, Quaternion inputRotation,
                                 out Vector3 position, out Quaternion nativeSway)
        {
            position = Vector3.zero;
            nativeSway = Quaternion.identity;
            if(!Ready || !head || !rig) return false;
            position = head.TransformPoint(eyeInHead);
            // Replacing vertical animation keeps the eye height at the neutral point under the rig
            // while horizontal head motion stays.
            if(replaceVerticalAnimation) position.y = rig.TransformPoint(neutralEyeInRig).y;
            // Camera.rotation already contains vanilla yaw/pitch. Sampling the
            // body’s up-axis in that frame yields native bank without adding
            // another yaw or pitch contribution.
            Vector3 cameraLocal = Quaternion.Inverse(inputRotation) * head.TransformDirection(upInHead);
            // Roll is the head's up tilt about the camera's forward axis: a local up of (-0.5,
            // 0.866) gives atan2(0.5, 0.866) = 30 degrees.
            float roll = Mathf.Atan2(-cameraLocal.x, cameraLocal.y) * Mathf.Rad2Deg;
            if(!float.IsNaN(roll) && !float.IsInfinity(roll))
                nativeSway = Quaternion.AngleAxis(roll, Vector3.forward);
            return Finite(position);
        }
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
                   !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }
        /// <summary>
        /// Clearing configured makes the next Configure rebuild even with the same arguments.
        /// </summary>
        internal void Reset()
        {
            player = rig = eye = head = null;
            body = null;
            mesh = null;
            Ready = false;
            configured = false;
        }
    }
}
