/*
 * Checks the cave floor grid: how a room's footprint is cut into cells of about a metre, and how
 * per-cell heights and an explored set become merged floor rects, fading edge cells and walls. It
 * also checks how a new survey merges into saved heights. Rooms are built from a size plus one
 * height per cell. NaN means a cell was not measured, and positive infinity means it is known to
 * hold no floor. Plan coordinates run from -1 to 1 across the room, so in a 4 x 4 room each cell
 * is 0.5 wide.
 */
using System.Collections.Generic;
using CameraCull;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    public class CaveMapFloorGridTests
    {
        /// <summary>
        /// Heights are read one per cell in index order, row by row: in a 4 x 4 room, entries 0 to
        /// 7 fill the two rows nearest y = -1.
        /// </summary>
        static CaveRoomFloorPlan Room(Vector3 size, params float[] heights)
        {
            return CaveFloorGrid.FromHeights(size, heights);
        }

        static float[] Fill(int count, float height)
        {
            var heights = new float[count];
            for (int i = 0; i < count; i++) heights[i] = height;
            return heights;
        }

        /// <summary>
        /// Marks every cell index from 0 to count - 1 as explored.
        /// </summary>
        static HashSet<int> All(int count)
        {
            var cells = new HashSet<int>();
            for (int i = 0; i < count; i++) cells.Add(i);
            return cells;
        }

        [Fact]
        public void GridIsAboutAMetreAndNeverReaches4096Cells()
        {
            // The 12.2 m depth rounds up to 13 rows, so a strip shorter than a metre still gets
            // its own row. A 500 x 300 footprint must come out at 4096 cells or fewer, so its
            // cells grow larger than a metre.
            CaveFloorGrid.Dimensions(new Vector3(12f, 6f, 12.2f), out int columns, out int rows);
            Assert.Equal(12, columns);
            Assert.Equal(13, rows);
            CaveFloorGrid.Dimensions(new Vector3(500f, 6f, 300f), out columns, out rows);
            Assert.True(columns * rows <= 4096);
        }

        [Fact]
        public void EachCellCentreFallsInItsOwnCell()
        {
            var size = new Vector3(7.5f, 4f, 12.3f);
            CaveFloorGrid.Dimensions(size, out int columns, out int rows);
            for (int cell = 0; cell < columns * rows; cell++)
                Assert.Equal(cell, CaveFloorGrid.CellAt(size, CaveFloorGrid.CellCenter(size, cell)));
            // The room is centred on the origin, so x = 4 lies beyond its 3.75 m half width and
            // maps to no cell, giving -1.
            Assert.Equal(-1, CaveFloorGrid.CellAt(size, new Vector3(4f, 0f, 0f)));
        }

        [Fact]
        public void UnexploredFloorIsNotDrawn()
        {
            // Only cell 0 is explored and it has no explored neighbour, so it merges into no floor
            // rect and is drawn only as a soft edge cell: the bottom-left 0.5 x 0.5 square of the
            // plan.
            var plan = CaveFloorGrid.BuildExplored(Room(new Vector3(4f, 4f, 4f), Fill(16, 0f)), new HashSet<int> { 0 }, null, float.NegativeInfinity, float.PositiveInfinity);
            Assert.Empty(plan.Floors);
            var cell = Assert.Single(plan.SoftEdgeCells);
            Assert.Equal(new Vector2(-1f, -1f), cell.Min);
            Assert.Equal(new Vector2(-0.5f, -0.5f), cell.Max);
        }

        [Fact]
        public void FullyExploredFloorMergesIntoOneRectWithFourWalls()
        {
            // Sixteen explored cells at one height merge into a single rect spanning the whole
            // plan, with nothing left to fade and a wall on each side.
            var plan = CaveFloorGrid.BuildExplored(Room(new Vector3(4f, 4f, 4f), Fill(16, 0f)), All(16), null, float.NegativeInfinity, float.PositiveInfinity);
            var floor = Assert.Single(plan.Floors);
            Assert.Equal(new Vector2(-1f, -1f), floor.Min);
            Assert.Equal(new Vector2(1f, 1f), floor.Max);
            Assert.Empty(plan.SoftEdgeCells);
            Assert.Equal(4, plan.Walls.Count);
        }

        [Fact]
        public void ConnectorSliceKeepsOnlyCellsInItsHeightRange()
        {
            // Rows 0 and 1 lie at 0 m, rows 2 and 3 at 3 m; the slice holds -1..1.
            var heights = new float[16];
            for (int i = 0; i < 16; i++) heights[i] = i < 8 ? 0f : 3f;
            // Only rows 0 and 1 fall inside the slice. Row 0 merges into a floor rect ending at y
            // = -0.5, while row 1's four cells border the excluded 3 m rows and so stay as soft
            // edge cells in the lower half.
            var plan = CaveFloorGrid.BuildExplored(Room(new Vector3(4f, 8f, 4f), heights), All(16), null, -1f, 1f);
            var floor = Assert.Single(plan.Floors);
            Assert.Equal(-0.5f, floor.Max.y, 4);
            Assert.Equal(4, plan.SoftEdgeCells.Count);
            foreach (var cell in plan.SoftEdgeCells) Assert.True(cell.Max.y <= 0f);
        }

        [Fact]
        public void EdgeCellsFadeOnlyTowardUnexploredFloor()
        {
            // Two cells side by side; the right one is floor but not yet explored.
            var plan = CaveFloorGrid.BuildExplored(Room(new Vector3(2f, 4f, 1f), 0f, 0f), new HashSet<int> { 0 }, null, float.NegativeInfinity, float.PositiveInfinity);
            // The corners shared with the unexplored right cell fade below full alpha, while the
            // left corners on the room's outer edge stay at 255.
            var cell = Assert.Single(plan.SoftEdgeCells);
            Assert.Equal(255, cell.BottomLeftAlpha);
            Assert.Equal(255, cell.TopLeftAlpha);
            Assert.True(cell.TopRightAlpha < 255);
            Assert.True(cell.BottomRightAlpha < 255);
        }

        [Fact]
        public void KnownEmptyCellIsAWallAndUnknownCellIsNot()
        {
            var explored = new HashSet<int> { 0 };
            // Positive infinity marks the middle cell as surveyed with no floor, so cell 0 is
            // closed by four walls and drawn as a plain floor rect. NaN leaves the middle cell
            // unknown, so cell 0 fades toward it instead and gets only three walls.
            var walled = CaveFloorGrid.BuildExplored(Room(new Vector3(3f, 4f, 1f), 0f, float.PositiveInfinity, 0f), explored, null, float.NegativeInfinity, float.PositiveInfinity);
            Assert.Single(walled.Floors);
            Assert.Equal(4, walled.Walls.Count);
            var open = CaveFloorGrid.BuildExplored(Room(new Vector3(3f, 4f, 1f), 0f, float.NaN, 0f), explored, null, float.NegativeInfinity, float.PositiveInfinity);
            Assert.Single(open.SoftEdgeCells);
            Assert.Equal(3, open.Walls.Count);
        }

        [Fact]
        public void ExploredMaskDrawsFloorWithoutWalls()
        {
            // A mask built from the size alone carries the mask flag; its 16 explored cells still
            // merge into one floor but draw no walls.
            var plan = CaveFloorGrid.BuildExplored(CaveFloorGrid.ExploredMask(new Vector3(4f, 4f, 4f)), All(16), null, float.NegativeInfinity, float.PositiveInfinity);
            Assert.True(plan.IsExploredMask);
            Assert.Single(plan.Floors);
            Assert.Empty(plan.Walls);
        }

        [Fact]
        public void SurveySavesHeightsOnlyForExploredCells()
        {
            // With no saved array: cell 0 keeps its measured height because it is explored, and
            // cell 1's height becomes NaN because it is not. Cell 2's positive infinity is kept
            // even though that cell is unexplored.
            float[] merged = CaveFloorGrid.MergeSurvey(null, new[] { 0.5f, 1f, float.PositiveInfinity, float.NaN }, new HashSet<int> { 0 });
            Assert.Equal(0.5f, merged[0]);
            Assert.True(float.IsNaN(merged[1]));
            Assert.True(float.IsPositiveInfinity(merged[2]));
            Assert.True(float.IsNaN(merged[3]));
        }

        [Fact]
        public void SurveyKeepsSavedHeightsOfCellsNotMeasured()
        {
            // A NaN measurement leaves the saved 2 of explored cell 0 in place instead of erasing
            // it.
            float[] merged = CaveFloorGrid.MergeSurvey(new[] { 2f, float.NaN }, new[] { float.NaN, float.NaN }, new HashSet<int> { 0 });
            Assert.Equal(2f, merged[0]);
            Assert.True(float.IsNaN(merged[1]));
        }
    }
}
