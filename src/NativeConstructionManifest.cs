/*
 * Recognizes prefabs whose hierarchy and geometry match a stored text signature looked up by
 * prefab name, and answers name-based membership queries against sets of names. Every lookup first
 * passes the name through NormalizeName, so clone instances hit the same entries. Matches splits a
 * signature into tab-separated rows on first use, caches them in parsed, and walks them in order
 * against the prefab's transforms, mesh filters, skinned renderers and colliders. It uses
 * RelativePath for hierarchy position, MatchesMesh for mesh fields and Nearly for comma-separated
 * float lists compared within Tolerance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine.SceneManagement;

namespace CameraCull;

internal static partial class NativeConstructionManifest
{
    /// <summary>
    /// Absolute difference allowed per compared float; for example 1.0001 matches 1.0, but 1.0003
    /// does not.
    /// </summary>
    private const float Tolerance = 0.0002f;
    private static readonly Dictionary<string, string> signatures;
    private static readonly HashSet<string> solidBoxes;
    private static readonly HashSet<string> nonStructural;
    /// <summary>
    /// Signature text already split into rows and columns, filled the first time Matches checks a
    /// given name.
    /// </summary>
    private static readonly Dictionary<string, string[][]> parsed;

    internal static int CandidateCount => signatures.Count;

    internal static IEnumerable<string> Names => signatures.Keys;

    internal static bool ContainsName(string name)
    { return signatures.ContainsKey(NormalizeName(name)); }

    internal static bool IsSolidBoxPiece(string name)
    { return solidBoxes.Contains(NormalizeName(name)); }

    internal static bool IsNonStructuralPiece(string name)
    { return nonStructural.Contains(NormalizeName(name)); }

    internal static string NormalizeName(string name)
    {
        // Null maps to an empty string, so the lookups above never receive a null key.
        if (name == null) return string.Empty;
        // Only a trailing "(Clone)" is removed, and then trailing whitespace, so both "Wall
        // (Clone)" and "Wall(Clone)" become "Wall".
        return name.EndsWith("(Clone)", StringComparison.Ordinal)
            ? name.Substring(0, name.Length - "(Clone)".Length).TrimEnd()
            : name;
    }

    internal static bool Matches(GameObject prefab)
    {
        // Exact native hierarchy, transforms, meshes, bounds, and collider baked
        // geometry only.
        if (!prefab || !signatures.TryGetValue(NormalizeName(prefab.name), out string raw))
            return false;
        // Any exception from a malformed row, such as a missing column or an unparsable number, is
        // caught below and treated as a mismatch.
        try
        {
            if (!parsed.TryGetValue(NormalizeName(prefab.name), out string[][] rows))
            {
                string[] rawRows = raw.Split('\n');
                rows = new string[rawRows.Length][];
                for (int i = 0; i < rawRows.Length; i++) rows[i] = rawRows[i].Split('\t');
                parsed[NormalizeName(prefab.name)] = rows;
            }
            // Inactive children are included. Each row kind consumes the next component from its
            // own array, so signature rows must list components in the same order these calls
            // return them.
            Transform[] transforms = prefab.GetComponentsInChildren<Transform>(true);
            MeshFilter[] meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
            SkinnedMeshRenderer[] skinned = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
            int t = 0, m = 0, k = 0, c = 0;
            foreach (string[] row in rows)
            {
                switch (row[0])
                {
                    case "T":
                    {
                        if (t >= transforms.Length) return false;
                        Transform x = transforms[t++];
                        if (RelativePath(prefab.transform, x) != row[1]) return false;
                        // The root's own position and rotation are ignored, so where the prefab is
                        // placed does not matter, but its scale is still compared.
                        Vector3 p = x == prefab.transform ? Vector3.zero : x.localPosition;
                        Quaternion q = x == prefab.transform ? Quaternion.identity : x.localRotation;
                        Vector3 s = x.localScale;
                        if (!Nearly(new[] {p.x, p.y, p.z, q.x, q.y, q.z, q.w, s.x, s.y, s.z}, row[2], true)) return false;
                        break;
                    }
                    case "M":
                    {
                        if (m >= meshes.Length) return false;
                        MeshFilter f = meshes[m++];
                        if (RelativePath(prefab.transform, f.transform) != row[1] ||
                            !MatchesMesh(f.sharedMesh, row, 2)) return false;
                        break;
                    }
                    case "K":
                    {
                        if (k >= skinned.Length) return false;
                        SkinnedMeshRenderer r = skinned[k++];
                        if (RelativePath(prefab.transform, r.transform) != row[1] ||
                            !MatchesMesh(r.sharedMesh, row, 2)) return false;
                        break;
                    }
                    case "B":
                    case "S":
                    case "P":
                    case "C":
                    {
                        if (c >= colliders.Length) return false;
                        Collider col = colliders[c++];
                        if (RelativePath(prefab.transform, col.transform) != row[1] ||
                            col.isTrigger != (row[2] == "1")) return false;
                        // Because && binds tighter than ||, each alternative needs the row letter,
                        // the matching collider type and its numbers together; a B row checked
                        // against a SphereCollider fails. Capsule direction is compared as a
                        // float.
                        bool ok = row[0] == "B" && col is BoxCollider b &&
                            Nearly(new[] {b.center.x, b.center.y, b.center.z, b.size.x, b.size.y, b.size.z}, row[3]) ||
                            row[0] == "S" && col is SphereCollider s &&
                            Nearly(new[] {s.center.x, s.center.y, s.center.z, s.radius}, row[3]) ||
                            row[0] == "P" && col is CapsuleCollider p &&
                            Nearly(new[] {p.center.x, p.center.y, p.center.z, p.radius, p.height, p.direction}, row[3]) ||
                            row[0] == "C" && col is MeshCollider meshCollider &&
                            meshCollider.convex == (row[3] == "1") && MatchesMesh(meshCollider.sharedMesh, row, 4);
                        if (!ok) return false;
                        break;
                    }
                    default: return false;
                }
            }
            // Components left over after the last row fail the match, just as running out of
            // components does.
            return t == transforms.Length && m == meshes.Length && k == skinned.Length && c == colliders.Length;
        }
        catch { return false; }
    }

    private static bool MatchesMesh(Mesh mesh, string[] row, int offset)
    {
        // The marker <null> expects no mesh to be assigned. Otherwise, the columns from offset
        // hold the name, vertex count, submesh count and six comma-separated bounds values.
        if (row[offset] == "<null>") return !mesh;
        return mesh && mesh.name == row[offset] &&
            mesh.vertexCount == int.Parse(row[offset + 1], CultureInfo.InvariantCulture) &&
            mesh.subMeshCount == int.Parse(row[offset + 2], CultureInfo.InvariantCulture) &&
            Nearly(new[] {
                mesh.bounds.center.x, mesh.bounds.center.y, mesh.bounds.center.z,
                mesh.bounds.size.x, mesh.bounds.size.y, mesh.bounds.size.z,
            }, row[offset + 3]);
    }

    private static bool Nearly(float[] actual, string raw, bool transform = false)
    {
        string[] expected = raw.Split(',');
        if (actual.Length != expected.Length) return false;
        // In transform mode the ten values are position, quaternion x, y, z, w and scale, and
        // indices 3 to 6 may be tested twice.
        bool sameRotation = transform;
        // The first pass checks position and scale directly and only tests whether the quaternion
        // equals the negated expected one. For example, actual (0,0,0,1) against expected
        // (0,0,0,-1) sums to zero in every component.
        for (int i = 0; i < actual.Length; i++)
        {
            float wanted = float.Parse(expected[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            // q and -q describe the same rotation.
            if (transform && i >= 3 && i <= 6) sameRotation &= Mathf.Abs(actual[i] + wanted) <= Tolerance;
            else if (Mathf.Abs(actual[i] - wanted) > Tolerance)
                return false;
        }
        if (!transform) return true;
        if (sameRotation) return true;
        // If the negated form did not match, the quaternion must match as written.
        for (int i = 3; i <= 6; i++)
        {
            float wanted = float.Parse(expected[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            if (Mathf.Abs(actual[i] - wanted) > Tolerance) return false;
        }
        return true;
    }

    private static string RelativePath(Transform root, Transform node)
    {
        // For the root itself the path is empty, and for root/A/B it is "A/B". A node outside
        // root's hierarchy gets names up to its topmost ancestor.
        if (node == root) return string.Empty;
        string value = node.name;
        for (Transform parent = node.parent; parent && parent != root; parent = parent.parent)
            value = parent.name + "/" + value;
        return value;
    }
}
