using System.Collections.Generic;
using UnityEngine;

namespace CameraCull
{
    /// <summary>
    /// One room as the plan draws it, in panel pixels. AxisX and AxisY are half extents along the
    /// room's right and forward axes. A null FloorPlan draws the room as an octagon.
    /// </summary>
    internal struct CaveRoomDraw
    {
        internal Vector2 Center;
        internal Vector2 AxisX;
        internal Vector2 AxisY;
        internal CaveRoomFloorPlan FloorPlan;
    }

    /// <summary>
    /// One crossed doorway in panel pixels. Axis is half the opening, PassageStart to PassageEnd
    /// runs through it.
    /// </summary>
    internal struct CaveDoorDraw
    {
        internal Vector2 Center;
        internal Vector2 Axis;
        internal Vector2 PassageStart;
        internal Vector2 PassageEnd;
        internal bool HasPassage;
        internal Color32 FillColor;
    }

    /// <summary>
    /// A copy of one native pin, taken once per refresh so a pin changed later in the frame does
    /// not move its marker.
    /// </summary>
    internal struct CavePinRenderData
    {
        internal Vector3 Position;
        internal Sprite Icon;
        internal int FloorBand;
        internal Color32 Tint;
        internal object Source;
        internal bool IsDeath;
        internal string Name;
        internal bool Checked;
        internal bool DoubleSize;
    }

    /// <summary>
    /// World heights of one room, as the floor layout reads them.
    /// </summary>
    internal struct CaveRoomFloorSample
    {
        internal float BaseHeight;
        internal float RoomHeight;
        internal float LowerLanding;
        internal float UpperLanding;
        internal bool NamedConnector;
    }

    /// <summary>
    /// Plan coordinates are axis units from -1 to 1: x along the room's right axis, y along its
    /// forward axis.
    /// </summary>
    internal struct CaveFloorRect
    {
        internal Vector2 Min;
        internal Vector2 Max;
    }

    /// <summary>
    /// A floor cell at the edge of what was explored. Each corner fades on its own, so the cell
    /// blends into the unexplored side.
    /// </summary>
    internal struct CaveFloorCell
    {
        internal Vector2 Min;
        internal Vector2 Max;
        internal byte BottomLeftAlpha;
        internal byte TopLeftAlpha;
        internal byte TopRightAlpha;
        internal byte BottomRightAlpha;
    }

    internal struct CaveFloorEdge
    {
        internal Vector2 Start;
        internal Vector2 End;
    }

    /// <summary>
    /// A room's floor on its cell grid. Heights are room-local (relative to the room centre): a
    /// finite value is floor, positive infinity is a cell known to hold no floor, NaN is unknown.
    /// An explored mask has no heights: every explored cell counts as floor, and no walls are drawn.
    /// Floors, SoftEdgeCells and Walls are filled only in explored plans.
    /// </summary>
    internal sealed class CaveRoomFloorPlan
    {
        internal readonly List<CaveFloorRect> Floors = new List<CaveFloorRect>();
        internal readonly List<CaveFloorCell> SoftEdgeCells = new List<CaveFloorCell>();
        internal readonly List<CaveFloorEdge> Walls = new List<CaveFloorEdge>();
        internal bool IsExploredMask;
        internal int Columns;
        internal int Rows;
        internal float[] Heights;
    }

    /// <summary>
    /// The live survey of the room the player is in. Heights are measured once a cell at a time
    /// (NaN until measured); Pending holds cells seen since the last publish. GroundHeight is the
    /// world height of the floor under the player, NaN when unknown.
    /// </summary>
    internal sealed class CaveVisibilitySurvey
    {
        internal readonly float[] Heights;
        internal readonly HashSet<int> Pending = new HashSet<int>();
        internal int Cursor;
        internal float GroundHeight = float.NaN;

        internal CaveVisibilitySurvey(Vector3 roomSize)
        {
            CaveFloorGrid.Dimensions(roomSize, out int columns, out int rows);
            Heights = new float[columns * rows];
            for (int i = 0; i < Heights.Length; i++) Heights[i] = float.NaN;
        }
    }

    /// <summary>
    /// The cell grid laid over a room's footprint. It depends on the room size alone, so saved
    /// cell numbers stay valid: cells are about a metre, at most 64 a side, so every index is below
    /// 4096. Cell index = row * columns + column, rows along the forward axis.
    /// </summary>
    internal static class CaveFloorGrid
    {
        private const float CellMeters = 1f;
        private const int MaximumCellsPerSide = 64;
        /// <summary>
        /// Alpha of a soft-edge corner that touches unexplored floor.
        /// </summary>
        private const byte FadedAlpha = 48;
        private const byte Soft = 0, Kept = 1, Wall = 2;

        internal static void Dimensions(Vector3 roomSize, out int columns, out int rows)
        {
            // 12 m gives 12 cells, 12.2 m gives 13, 100 m is capped at 64.
            columns = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(roomSize.x) / CellMeters - 0.001f), 1, MaximumCellsPerSide);
            rows = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(roomSize.z) / CellMeters - 0.001f), 1, MaximumCellsPerSide);
        }

        /// <summary>
        /// The cell under a room-local point, or -1 outside the footprint. Height is ignored.
        /// </summary>
        internal static int CellAt(Vector3 roomSize, Vector3 local)
        {
            Dimensions(roomSize, out int columns, out int rows);
            float u = (local.x / Mathf.Max(0.001f, Mathf.Abs(roomSize.x)) + 0.5f) * columns;
            float v = (local.z / Mathf.Max(0.001f, Mathf.Abs(roomSize.z)) + 0.5f) * rows;
            if (u < 0f || v < 0f || u > columns || v > rows) return -1;
            return Mathf.Min(rows - 1, (int)v) * columns + Mathf.Min(columns - 1, (int)u);
        }

        /// <summary>
        /// The room-local centre of a cell, at height 0.
        /// </summary>
        internal static Vector3 CellCenter(Vector3 roomSize, int cell)
        {
            Dimensions(roomSize, out int columns, out int rows);
            int column = cell % columns;
            int row = cell / columns;
            return new Vector3(((column + 0.5f) / columns - 0.5f) * roomSize.x, 0f, ((row + 0.5f) / rows - 0.5f) * roomSize.z);
        }

        internal static CaveRoomFloorPlan FromHeights(Vector3 roomSize, float[] heights)
        {
            var plan = new CaveRoomFloorPlan { Heights = heights };
            Dimensions(roomSize, out plan.Columns, out plan.Rows);
            return plan;
        }

        /// <summary>
        /// A plan for a room whose explored cells were saved without heights.
        /// </summary>
        internal static CaveRoomFloorPlan ExploredMask(Vector3 roomSize)
        {
            var plan = new CaveRoomFloorPlan { IsExploredMask = true };
            Dimensions(roomSize, out plan.Columns, out plan.Rows);
            return plan;
        }

        /// <summary>
        /// Folds a survey into the saved heights of a room. A cell measured with no floor is saved
        /// as positive infinity; a measured floor is saved only once the cell is explored, so an
        /// unexplored cell stays NaN. Cells not measured keep what was saved. The saved array is
        /// reused when its length matches the grid.
        /// </summary>
        internal static float[] MergeSurvey(float[] saved, float[] measured, HashSet<int> explored)
        {
            float[] merged = saved;
            if (merged == null || merged.Length != measured.Length)
            {
                merged = new float[measured.Length];
                for (int i = 0; i < merged.Length; i++) merged[i] = saved != null && i < saved.Length ? saved[i] : float.NaN;
            }
            for (int i = 0; i < measured.Length; i++)
            {
                float height = measured[i];
                if (float.IsPositiveInfinity(height)) merged[i] = height;
                else if (!float.IsNaN(height) && explored != null && explored.Contains(i)) merged[i] = height;
            }
            return merged;
        }

        /// <summary>
        /// Keeps the explored floor cells of source whose height lies within minLocalFeet and
        /// maxLocalFeet (room-local). Cells inside the kept area are merged into Floors; cells that
        /// touch unexplored or unknown cells (or floor outside the height range) become
        /// SoftEdgeCells; Walls run where kept floor meets a cell known to hold no floor or the room
        /// boundary, and are left out for an explored mask. previous is cleared and reused.
        /// </summary>
        internal static CaveRoomFloorPlan BuildExplored(CaveRoomFloorPlan source, HashSet<int> cells, CaveRoomFloorPlan previous, float minLocalFeet, float maxLocalFeet)
        {
            CaveRoomFloorPlan plan = previous != null && previous != source ? previous : new CaveRoomFloorPlan();
            plan.Floors.Clear();
            plan.SoftEdgeCells.Clear();
            plan.Walls.Clear();
            plan.IsExploredMask = source.IsExploredMask;
            plan.Columns = source.Columns;
            plan.Rows = source.Rows;
            plan.Heights = null;
            int columns = source.Columns;
            int rows = source.Rows;
            if (columns <= 0 || rows <= 0) return plan;
            var kinds = new byte[columns * rows];
            for (int cell = 0; cell < kinds.Length; cell++)
                kinds[cell] = Classify(source, cells, cell, minLocalFeet, maxLocalFeet);

            var merged = new bool[kinds.Length];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    int cell = row * columns + column;
                    if (kinds[cell] != Kept || merged[cell]) continue;
                    if (TouchesSoft(kinds, columns, rows, column, row))
                    {
                        plan.SoftEdgeCells.Add(new CaveFloorCell
                        {
                            Min = Corner(columns, rows, column, row),
                            Max = Corner(columns, rows, column + 1, row + 1),
                            BottomLeftAlpha = CornerAlpha(kinds, columns, rows, column, row, -1, -1),
                            TopLeftAlpha = CornerAlpha(kinds, columns, rows, column, row, -1, 1),
                            TopRightAlpha = CornerAlpha(kinds, columns, rows, column, row, 1, 1),
                            BottomRightAlpha = CornerAlpha(kinds, columns, rows, column, row, 1, -1)
                        });
                        continue;
                    }
                    // Greedy merge: the widest run along the row, then as many rows up as repeat
                    // the whole run.
                    int width = 1;
                    while (column + width < columns && IsInterior(kinds, merged, columns, rows, column + width, row)) width++;
                    int height = 1;
                    while (row + height < rows && RunIsInterior(kinds, merged, columns, rows, column, row + height, width)) height++;
                    for (int y = row; y < row + height; y++)
                        for (int x = column; x < column + width; x++) merged[y * columns + x] = true;
                    plan.Floors.Add(new CaveFloorRect { Min = Corner(columns, rows, column, row), Max = Corner(columns, rows, column + width, row + height) });
                }
            }
            if (!plan.IsExploredMask) AddWalls(plan, kinds, columns, rows);
            return plan;
        }

        private static byte Classify(CaveRoomFloorPlan source, HashSet<int> cells, int cell, float minLocalFeet, float maxLocalFeet)
        {
            float height = source.Heights != null && cell < source.Heights.Length ? source.Heights[cell] : float.NaN;
            if (float.IsPositiveInfinity(height)) return Wall;
            bool floor = !float.IsNaN(height) || source.IsExploredMask;
            if (!floor || cells == null || !cells.Contains(cell)) return Soft;
            // A mask cell has no height and is kept in every slice.
            if (!float.IsNaN(height) && (height < minLocalFeet || height > maxLocalFeet)) return Soft;
            return Kept;
        }

        private static byte KindAt(byte[] kinds, int columns, int rows, int column, int row)
        {
            // Beyond the room boundary counts as wall.
            if (column < 0 || row < 0 || column >= columns || row >= rows) return Wall;
            return kinds[row * columns + column];
        }

        private static bool TouchesSoft(byte[] kinds, int columns, int rows, int column, int row)
        {
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (KindAt(kinds, columns, rows, column + dx, row + dy) == Soft) return true;
            return false;
        }

        private static bool IsInterior(byte[] kinds, bool[] merged, int columns, int rows, int column, int row)
        {
            int cell = row * columns + column;
            return kinds[cell] == Kept && !merged[cell] && !TouchesSoft(kinds, columns, rows, column, row);
        }

        private static bool RunIsInterior(byte[] kinds, bool[] merged, int columns, int rows, int column, int row, int width)
        {
            for (int x = column; x < column + width; x++)
                if (!IsInterior(kinds, merged, columns, rows, x, row)) return false;
            return true;
        }

        private static byte CornerAlpha(byte[] kinds, int columns, int rows, int column, int row, int dx, int dy)
        {
            // A corner is shared with three other cells; it fades when any of them is soft, so
            // neighbouring cells agree on every shared corner.
            bool faded = KindAt(kinds, columns, rows, column + dx, row) == Soft ||
                KindAt(kinds, columns, rows, column, row + dy) == Soft ||
                KindAt(kinds, columns, rows, column + dx, row + dy) == Soft;
            return faded ? FadedAlpha : (byte)255;
        }

        private static Vector2 Corner(int columns, int rows, int column, int row)
        {
            return new Vector2(column * 2f / columns - 1f, row * 2f / rows - 1f);
        }

        private static void AddWalls(CaveRoomFloorPlan plan, byte[] kinds, int columns, int rows)
        {
            // Side by side edges on one grid line are joined into a single wall.
            for (int row = 0; row < rows; row++)
            {
                AddWallRuns(plan, kinds, columns, rows, row, -1, true);
                AddWallRuns(plan, kinds, columns, rows, row, 1, true);
            }
            for (int column = 0; column < columns; column++)
            {
                AddWallRuns(plan, kinds, columns, rows, column, -1, false);
                AddWallRuns(plan, kinds, columns, rows, column, 1, false);
            }
        }

        private static void AddWallRuns(CaveRoomFloorPlan plan, byte[] kinds, int columns, int rows, int line, int side, bool alongRow)
        {
            int length = alongRow ? columns : rows;
            int start = -1;
            for (int index = 0; index <= length; index++)
            {
                bool wall = false;
                if (index < length)
                {
                    int column = alongRow ? index : line;
                    int row = alongRow ? line : index;
                    wall = kinds[row * columns + column] == Kept &&
                        KindAt(kinds, columns, rows, column + (alongRow ? 0 : side), row + (alongRow ? side : 0)) == Wall;
                }
                if (wall && start < 0) start = index;
                if (wall || start < 0) continue;
                // The edge lies on the far side of the cell when side is +1.
                int offset = side > 0 ? line + 1 : line;
                plan.Walls.Add(alongRow
                    ? new CaveFloorEdge { Start = Corner(columns, rows, start, offset), End = Corner(columns, rows, index, offset) }
                    : new CaveFloorEdge { Start = Corner(columns, rows, offset, start), End = Corner(columns, rows, offset, index) });
                start = -1;
            }
        }
    }
}
