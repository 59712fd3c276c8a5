using System;
using System.Collections.Generic;

namespace CameraCull;

// The native pieces the fit is planned for: one signature per prefab name, in the row format
// Matches reads, with the solid-box and non-structural names. The game's own prefabs aren't
// shipped here, so the rows describe these Hammer pieces.
//
// Every root has scale 1 and carries Piece, WearNTear (m_new = its child "new") and ZNetView, and
// wood_door also Door. Children are added in the order listed, "new" first. Each mesh has one
// submesh, and its MeshRenderer one opaque material; bounds are recalculated from the vertices.
// Box mesh (min, max): vertex i = (i&1 ? max.x : min.x, i&2 ? max.y : min.y, i&4 ? max.z : min.z)
// for i = 0..7; triangles 0,4,6 0,6,2 1,3,7 1,7,5 0,1,5 0,5,4 2,6,7 2,7,3 0,2,3 0,3,1 4,5,7 4,7,6.
// A mesh of several boxes lists them in order, box j's indices offset by 8j.
// Prism mesh (n, r, y0, y1): vertex i = (r cos(2 pi i/n), y0, r sin(2 pi i/n)) and vertex n+i the
// same at y1, for i = 0..n-1; triangles i,n+i,n+j and i,n+j,j for each i with j = (i+1)%n, then
// 0,i,i+1 and n,n+i+1,n+i for i = 1..n-2.
// - woodwall: root BoxCollider center (0,1,0) size (2,2,0.2); "new" at (0,0,0) with mesh
//   "woodwall" = box (-1,0,-0.25)-(1,2,0.25).
// - stone_wall_1x1 (solid box): root BoxCollider center (0,0.5,0) size (0.9,0.9,0.9); "new" with
//   mesh "stone_wall_1x1" = box (-0.5,0,-0.5)-(0.5,1,0.5).
// - wood_stair: "new" with mesh "wood_stair" = boxes (-1,0,0.5k-1)-(1,0.5k+0.5,0.5k-0.5) for
//   k = 0..3; child "collider" at (0,1,0) rotated Euler(-45,0,0) with BoxCollider center
//   (0,-0.1,0) size (2,0.4,2.6).
// - wood_door: "new" with mesh "wood_door_frame" = boxes (-0.8,0,-0.15)-(-0.6,2.4,0.15),
//   (0.6,0,-0.15)-(0.8,2.4,0.15), (-0.6,2.2,-0.15)-(0.6,2.4,0.15) and a non-convex MeshCollider
//   with mesh "wood_door_frame_collider" = the same boxes with z from -0.1 to 0.1; child "door"
//   at (-0.6,0,0) with mesh "wood_door_leaf" = box (0,0,-0.05)-(1.2,2.2,0.05) and BoxCollider
//   center (0.6,1.1,0) size (1.2,2.2,0.06).
// - wood_pole_log: root CapsuleCollider center (0,1,0) radius 0.1 height 2 direction 1; "new"
//   with mesh "wood_pole_log" = prism (8, 0.15, 0, 2).
// - fire_pit (non-structural): root BoxCollider center (0,0.1,0) size (1.6,0.2,1.6); "new" with
//   mesh "fire_pit" = boxes (-0.8,0,-0.8)-(0.8,0.25,0.8), (-0.25,0.45,-0.25)-(0.25,0.95,0.25);
//   child "fire" at (0,0.7,0) with SphereCollider center (0,0,0) radius 0.3.
// - stone_pillar: "new" with mesh "stone_pillar" = prism (36, 0.3, 0, 2) and a convex
//   MeshCollider with mesh "stone_pillar_collider" = prism (36, 0.25, 0.05, 1.95).
internal static partial class NativeConstructionManifest
{
    static NativeConstructionManifest()
    {
        signatures = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["woodwall"] =
                "T\t\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tnew\t0,0,0,0,0,0,1,1,1,1\n" +
                "M\tnew\twoodwall\t8\t1\t0,1,0,2,2,0.5\n" +
                "B\t\t0\t0,1,0,2,2,0.2",
            ["stone_wall_1x1"] =
                "T\t\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tnew\t0,0,0,0,0,0,1,1,1,1\n" +
                "M\tnew\tstone_wall_1x1\t8\t1\t0,0.5,0,1,1,1\n" +
                "B\t\t0\t0,0.5,0,0.9,0.9,0.9",
            ["wood_stair"] =
                "T\t\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tnew\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tcollider\t0,1,0,-0.382683,0,0,0.92388,1,1,1\n" +
                "M\tnew\twood_stair\t32\t1\t0,1,0,2,2,2\n" +
                "B\tcollider\t0\t0,-0.1,0,2,0.4,2.6",
            ["wood_door"] =
                "T\t\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tnew\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tdoor\t-0.6,0,0,0,0,0,1,1,1,1\n" +
                "M\tnew\twood_door_frame\t24\t1\t0,1.2,0,1.6,2.4,0.3\n" +
                "M\tdoor\twood_door_leaf\t8\t1\t0.6,1.1,0,1.2,2.2,0.1\n" +
                "C\tnew\t0\t0\twood_door_frame_collider\t24\t1\t0,1.2,0,1.6,2.4,0.2\n" +
                "B\tdoor\t0\t0.6,1.1,0,1.2,2.2,0.06",
            ["wood_pole_log"] =
                "T\t\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tnew\t0,0,0,0,0,0,1,1,1,1\n" +
                "M\tnew\twood_pole_log\t16\t1\t0,1,0,0.3,2,0.3\n" +
                "P\t\t0\t0,1,0,0.1,2,1",
            ["fire_pit"] =
                "T\t\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tnew\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tfire\t0,0.7,0,0,0,0,1,1,1,1\n" +
                "M\tnew\tfire_pit\t16\t1\t0,0.475,0,1.6,0.95,1.6\n" +
                "B\t\t0\t0,0.1,0,1.6,0.2,1.6\n" +
                "S\tfire\t0\t0,0,0,0.3",
            ["stone_pillar"] =
                "T\t\t0,0,0,0,0,0,1,1,1,1\n" +
                "T\tnew\t0,0,0,0,0,0,1,1,1,1\n" +
                "M\tnew\tstone_pillar\t72\t1\t0,1,0,0.6,2,0.6\n" +
                "C\tnew\t0\t1\tstone_pillar_collider\t72\t1\t0,1,0,0.5,1.9,0.5",
        };
        solidBoxes = new HashSet<string>(StringComparer.Ordinal) { "stone_wall_1x1" };
        nonStructural = new HashSet<string>(StringComparer.Ordinal) { "fire_pit" };
        parsed = new Dictionary<string, string[][]>(StringComparer.Ordinal);
    }
}
