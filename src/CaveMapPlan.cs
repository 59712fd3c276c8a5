/*
 * Draws a cave map for Unity UI and keeps the overlay objects on it in step with the game.
 * CaveMapPlan builds one mesh from room and door shapes passed to SetCaveMap: a parchment disc
 * first, then rooms, then doors. The pin marker and the player arrow wrap UI images and skip
 * property writes when the value has not changed. CaveDungeonTracking uses Harmony postfixes to
 * count a revision for each generator component, and Collect returns the live, active ones. The
 * floor and opening policies are pure helpers that group room heights into numbered floor bands
 * and decide when the map opens in cave mode.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    // Owns native-space cave geometry. At most one MaskableGraphic is
    // rebuilt, regardless of room or connector count.
    internal sealed class CaveMapPlan : MaskableGraphic
    {
        /// <summary>
        /// Scratch outlines that DrawRoom reuses for every rectangular room, so rooms add no
        /// allocations; the capacity of 8 matches the eight corners BuildRectangularOutline writes.
        /// </summary>
        readonly List<Vector2> polygon = new List<Vector2>(OutlineSampleCount);
        readonly List<Vector2> innerPolygon = new List<Vector2>(OutlineSampleCount);
        /// <summary>
        /// Room and door lists are kept by reference, and SetCaveMap is the only call here that
        /// marks the mesh for rebuilding.
        /// </summary>
        List<CaveRoomDraw> rooms;
        List<CaveDoorDraw> doors;
        Vector2 panelCenter;
        float backgroundRadius;
        bool drawBackground;
        bool visible;

        /// <summary>
        /// Byte RGBA colours; the grain's alpha of 34 out of 255 keeps the dots faint on the
        /// background.
        /// </summary>
        static readonly Color32 BackgroundColor = new Color32(69, 54, 39, 255);
        static readonly Color32 PaperGrainColor = new Color32(68, 43, 25, 34);
        static readonly Color32 RoomFillColor = new Color32(225, 199, 151, 255);
        static readonly Color32 OuterWallColor = new Color32(54, 36, 25, 255);
        static readonly Color32 InnerWallColor = new Color32(245, 218, 165, 220);
        static readonly Color32 DoorThresholdColor = new Color32(255, 224, 164, 255);
        /// <summary>
        /// BackgroundSegments is also the default for AddFilledCircle and the fixed chord count of
        /// DrawCircleOutline.
        /// </summary>
        const int BackgroundSegments = 48, OutlineSampleCount = 8;

        internal void SetCaveMap(List<CaveRoomDraw> roomShapes,
            List<CaveDoorDraw> doorShapes, Vector2 center, float radius,
            bool includeBackground)
        {
            rooms = roomShapes;
            doors = doorShapes;
            panelCenter = center;
            // A negative radius clamps to zero, which OnPopulateMesh treats as no background.
            backgroundRadius = Mathf.Max(0f, radius);
            drawBackground = includeBackground;
            // Marks the vertices dirty so Unity calls OnPopulateMesh again at the next canvas
            // update.
            SetVerticesDirty();
        }

        internal void SetVisible(bool value)
        {
            if (visible == value) return;
            visible = value;
            // The visible flag also gates OnPopulateMesh, so a hidden plan yields an empty mesh as
            // well as an inactive object.
            if (gameObject.activeSelf != value) gameObject.SetActive(value);
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            // Clearing first keeps earlier geometry from piling up; when hidden, the mesh stays
            // empty.
            vertexHelper.Clear();
            if (!visible) return;
            // Triangles later in the mesh draw over earlier ones, so the order is disc, grain,
            // rim, rooms, and then doors on top of the walls.
            if (drawBackground && backgroundRadius > 0f)
            {
                AddFilledCircle(vertexHelper, panelCenter, backgroundRadius,
                    BackgroundColor, BackgroundSegments);
                DrawPaperGrain(vertexHelper);
                DrawCircleOutline(vertexHelper, panelCenter,
                    backgroundRadius - 1.5f, 1.2f, InnerWallColor);
            }
            if (rooms != null)
                for (int i = 0; i < rooms.Count; i++) DrawRoom(vertexHelper, rooms[i]);
            if (doors != null)
                for (int i = 0; i < doors.Count; i++) DrawDoor(vertexHelper, doors[i]);
        }

        void DrawPaperGrain(VertexHelper vertexHelper)
        {
            // Each of the 28 dots turns by a fixed angle from the one before, and its distance
            // grows with the square root of its index, so the dots spread over the disc. For
            // example, i=0 lands at about 0.31 of the radius and i=27 at about 0.89. Dot radii
            // cycle through 0.45, 0.62 and 0.79 via i % 3, each drawn as a hexagon.
            for (int i = 0; i < 28; i++)
            {
                float angle = i * 2.39996323f;
                float distance = backgroundRadius * (0.18f +
                    0.72f * Mathf.Sqrt((i + 1f) / 29f));
                Vector2 center = panelCenter + new Vector2(
                    Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                AddFilledCircle(vertexHelper, center, 0.45f + (i % 3) * 0.17f,
                    PaperGrainColor, 6);
            }
        }

        static void DrawCircleOutline(VertexHelper vertexHelper, Vector2 center,
            float radius, float width, Color32 color)
        {
            // The ring is 48 separate line quads, one for each chord, so neighbouring chords
            // simply overlap at their joints.
            for (int i = 0; i < BackgroundSegments; i++)
            {
                float firstAngle = Mathf.PI * 2f * i / BackgroundSegments;
                float secondAngle = Mathf.PI * 2f * (i + 1) / BackgroundSegments;
                Vector2 firstPoint = center + new Vector2(
                    Mathf.Cos(firstAngle), Mathf.Sin(firstAngle)) * radius;
                Vector2 secondPoint = center + new Vector2(
                    Mathf.Cos(secondAngle), Mathf.Sin(secondAngle)) * radius;
                AddLine(vertexHelper, firstPoint, secondPoint, width, color);
            }
        }

        void DrawRoom(VertexHelper helper, CaveRoomDraw room)
        {
            // A squared length under 0.25 means an axis shorter than 0.5, so degenerate rooms draw
            // nothing.
            if (room.AxisX.sqrMagnitude < 0.25f || room.AxisY.sqrMagnitude < 0.25f) return;
            // Rooms with a measured floor plan skip the octagon path entirely.
            if (room.FloorPlan != null) { DrawMeasuredFloor(helper, room); return; }
            BuildRectangularOutline(room.Center, room.AxisX, room.AxisY, polygon);
            if (polygon.Count < 3) return;
            Color32 roomFill = RoomFillColor;
            // The outer octagon is filled in wall colour, then an octagon scaled to 0.9 is filled
            // in room colour on top, leaving a wall band. With AxisX of length 20, that band spans
            // 18 to 20 on each side.
            AddFilledPolygon(helper, polygon, OuterWallColor);
            BuildRectangularOutline(room.Center, room.AxisX * 0.9f,
                room.AxisY * 0.9f, innerPolygon);
            AddFilledPolygon(helper, innerPolygon, roomFill);
            // Outlines come after both fills so they sit on top of them.
            AddPolygonOutline(helper, polygon, 1.4f, OuterWallColor);
            AddPolygonOutline(helper, innerPolygon, 1f, InnerWallColor);
        }

        /// <summary>
        /// Maps room-local coordinates into panel space, so (±1, ±1) reaches the same extremes as
        /// the octagon corners. With Center (10,10), AxisX (5,0), AxisY (0,3), the point (0.5,-1)
        /// maps to (12.5,7).
        /// </summary>
        static Vector2 FloorPoint(CaveRoomDraw room, Vector2 point)
        {
            return room.Center + room.AxisX * point.x + room.AxisY * point.y;
        }

        /// <summary>
        /// Fills each floor rectangle, then the soft edge cells. When the plan is an explored mask
        /// it returns before the walls, so only the floor is drawn.
        /// </summary>
        static void DrawMeasuredFloor(VertexHelper helper, CaveRoomDraw room)
        {
            CaveRoomFloorPlan plan = room.FloorPlan;
            for (int i = 0; i < plan.Floors.Count; i++)
            {
                CaveFloorRect floor = plan.Floors[i];
                Color32 roomFill = RoomFillColor;
                Vector2 a = FloorPoint(room, floor.Min);
                // The corners go a, b, c, d around the rectangle, so AddFilledQuad's triangles
                // a-b-c and c-d-a cover it without crossing.
                Vector2 b = FloorPoint(room, new Vector2(floor.Min.x, floor.Max.y));
                Vector2 c = FloorPoint(room, floor.Max);
                Vector2 d = FloorPoint(room, new Vector2(floor.Max.x, floor.Min.y));
                AddFilledQuad(helper, a, b, c, d, roomFill);
            }
            for (int i = 0; i < plan.SoftEdgeCells.Count; i++)
                AddSoftFloorCell(helper, room, plan.SoftEdgeCells[i], RoomFillColor);
            if (plan.IsExploredMask) return;
            for (int i = 0; i < plan.Walls.Count; i++)
            {
                CaveFloorEdge wall = plan.Walls[i];
                Vector2 a = FloorPoint(room, wall.Start);
                Vector2 b = FloorPoint(room, wall.End);
                // Each wall is drawn twice, a 1.8-wide dark line and then a 0.45-wide light line
                // on top, giving a dark edge with a light core.
                AddLine(helper, a, b, 1.8f, OuterWallColor);
                AddLine(helper, a, b, 0.45f, InnerWallColor);
            }
        }

        static void AddSoftFloorCell(VertexHelper helper, CaveRoomDraw room,
            CaveFloorCell cell, Color32 fill)
        {
            Vector2 a = FloorPoint(room, cell.Min);
            Vector2 b = FloorPoint(room, new Vector2(cell.Min.x, cell.Max.y));
            Vector2 c = FloorPoint(room, cell.Max);
            Vector2 d = FloorPoint(room, new Vector2(cell.Max.x, cell.Min.y));
            // A centre vertex lets the four triangles blend each edge's alphas symmetrically
            // instead of along a single diagonal.
            Vector2 center = (a + b + c + d) * 0.25f;
            // The four bytes are summed as ints, so there is no overflow, and the average is at
            // most 255. Corner alphas of 255, 255, 0 and 0 give a centre alpha of 127.
            byte centerAlpha = (byte)((cell.BottomLeftAlpha + cell.TopLeftAlpha +
                cell.TopRightAlpha + cell.BottomRightAlpha) / 4);
            int firstVertex = helper.currentVertCount;
            AddColoredVert(helper, a, WithAlpha(fill, cell.BottomLeftAlpha));
            AddColoredVert(helper, b, WithAlpha(fill, cell.TopLeftAlpha));
            AddColoredVert(helper, c, WithAlpha(fill, cell.TopRightAlpha));
            AddColoredVert(helper, d, WithAlpha(fill, cell.BottomRightAlpha));
            AddColoredVert(helper, center, WithAlpha(fill, centerAlpha));
            // The four triangles fan around the centre vertex at firstVertex + 4, one for each
            // side of the cell.
            helper.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 4);
            helper.AddTriangle(firstVertex + 1, firstVertex + 2, firstVertex + 4);
            helper.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex + 4);
            helper.AddTriangle(firstVertex + 3, firstVertex, firstVertex + 4);
        }

        static Color32 WithAlpha(Color32 color, byte alpha)
        {
            // Scales the existing alpha by alpha/255 with integer maths. A base alpha of 255 and
            // alpha 128 give 128, and the largest product, 65025, fits in an int.
            color.a = (byte)(color.a * alpha / 255);
            return color;
        }

        static void AddColoredVert(VertexHelper helper, Vector2 position, Color32 color)
        {
            // simpleVert supplies Unity's default vertex fields, so only the colour and position
            // are set here.
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color; vertex.position = position; helper.AddVert(vertex);
        }

        /// <summary>
        /// Writes eight points in order around the shape, cutting each corner at 92% of both axes,
        /// so any pair of axes yields an octagon.
        /// </summary>
        static void BuildRectangularOutline(Vector2 center, Vector2 axisX,
            Vector2 axisY, List<Vector2> output)
        {
            // Clearing first makes the reused scratch list hold only this outline.
            output.Clear();
            output.Add(center - axisX + axisY * 0.92f);
            output.Add(center - axisX * 0.92f + axisY);
            output.Add(center + axisX * 0.92f + axisY);
            output.Add(center + axisX + axisY * 0.92f);
            output.Add(center + axisX - axisY * 0.92f);
            output.Add(center + axisX * 0.92f - axisY);
            output.Add(center - axisX * 0.92f - axisY);
            output.Add(center - axisX - axisY * 0.92f);
        }

        static void DrawDoor(VertexHelper helper, CaveDoorDraw door)
        {
            // Nothing is drawn without a passage or when the axis is shorter than 0.1.
            if (!door.HasPassage || door.Axis.sqrMagnitude < 0.01f) return;
            Vector2 normal = door.Axis;
            // Half the passage vector on each side of Center makes the quad as long as
            // PassageStart to PassageEnd and twice the axis across.
            Vector2 halfWidth = (door.PassageEnd - door.PassageStart) * 0.5f;
            AddFilledQuad(helper, door.Center - normal - halfWidth,
                door.Center + normal - halfWidth, door.Center + normal + halfWidth,
                door.Center - normal + halfWidth, door.FillColor);
            // The threshold line runs along the axis over 85% of the quad's depth, in a fixed
            // light colour over the door's own fill.
            AddLine(helper, door.Center - normal * 0.85f,
                door.Center + normal * 0.85f, 0.8f, DoorThresholdColor);
        }

        /// <summary>
        /// The corners must be given in order around the quad; the two triangles are a-b-c and
        /// c-d-a.
        /// </summary>
        static void AddFilledQuad(VertexHelper vertexHelper, Vector2 a,
            Vector2 b, Vector2 c, Vector2 d, Color32 color)
        {
            int firstVertex = vertexHelper.currentVertCount;
            UIVertex vertex = UIVertex.simpleVert; vertex.color = color;
            vertex.position = a; vertexHelper.AddVert(vertex);
            vertex.position = b; vertexHelper.AddVert(vertex);
            vertex.position = c; vertexHelper.AddVert(vertex);
            vertex.position = d; vertexHelper.AddVert(vertex);
            vertexHelper.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
            vertexHelper.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex);
        }

        /// <summary>
        /// Fans triangles from the average of the points, which covers convex outlines such as the
        /// octagons here.
        /// </summary>
        static void AddFilledPolygon(VertexHelper vertexHelper,
            List<Vector2> points, Color32 fillColor)
        {
            Vector2 center = Vector2.zero;
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
                center += points[pointIndex];
            center /= points.Count;
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = fillColor; vertex.position = center;
            int centerIndex = vertexHelper.currentVertCount;
            vertexHelper.AddVert(vertex);
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                vertex.position = points[pointIndex];
                vertexHelper.AddVert(vertex);
            }
            // The modulo wraps the last triangle back to the first rim vertex. With 8 points,
            // triangle 7 joins centre+8 to centre+1.
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
                vertexHelper.AddTriangle(centerIndex, centerIndex + pointIndex + 1,
                    centerIndex + ((pointIndex + 1) % points.Count) + 1);
        }

        static void AddPolygonOutline(VertexHelper vertexHelper,
            List<Vector2> points, float width, Color32 color)
        {
            // The same wrap joins the last point back to the first, closing the outline.
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
                AddLine(vertexHelper, points[pointIndex],
                    points[(pointIndex + 1) % points.Count], width, color);
        }

        static void AddLine(VertexHelper vertexHelper, Vector2 start,
            Vector2 end, float width, Color32 color)
        {
            // Builds the line as a quad offset by half the width along the perpendicular. A width
            // of 2 from (0,0) to (10,0) gives corners (0,-1), (0,1), (10,1) and (10,-1).
            Vector2 direction = end - start;
            // Lengths under 0.01 are skipped, because no perpendicular can be normalised from
            // them.
            if (direction.sqrMagnitude < 0.0001f) return;
            Vector2 normal = new Vector2(-direction.y, direction.x).normalized
                * (width * 0.5f);
            int firstVertex = vertexHelper.currentVertCount;
            UIVertex vertex = UIVertex.simpleVert; vertex.color = color;
            vertex.position = start - normal; vertexHelper.AddVert(vertex);
            vertex.position = start + normal; vertexHelper.AddVert(vertex);
            vertex.position = end + normal; vertexHelper.AddVert(vertex);
            vertex.position = end - normal; vertexHelper.AddVert(vertex);
            vertexHelper.AddTriangle(firstVertex, firstVertex + 1, firstVertex + 2);
            vertexHelper.AddTriangle(firstVertex + 2, firstVertex + 3, firstVertex);
        }

        static void AddFilledCircle(VertexHelper vertexHelper, Vector2 center,
            float radius, Color32 fillColor, int segments = BackgroundSegments)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = fillColor; vertex.position = center;
            int firstVertex = vertexHelper.currentVertCount;
            vertexHelper.AddVert(vertex);
            // Emits segments + 1 rim vertices, the last repeating the first angle, so the final
            // triangle closes without a modulo. 48 segments give 50 vertices and 48 triangles.
            for (int step = 0; step <= segments; step++)
            {
                float angle = Mathf.PI * 2f * step / segments;
                vertex.position = new Vector3(center.x + Mathf.Cos(angle) * radius,
                    center.y + Mathf.Sin(angle) * radius, 0f);
                vertexHelper.AddVert(vertex);
            }
            for (int step = 0; step < segments; step++)
                vertexHelper.AddTriangle(firstVertex,
                    firstVertex + step + 1, firstVertex + step + 2);
        }
    }

    /// <summary>
    /// Drives one pin image and its optional name label, caching the last sprite, tint and pose so
    /// unchanged values are not written again.
    /// </summary>
    internal sealed class CaveMapPinMarker
    {
        readonly Image image;
        readonly Text label;
        Sprite lastSprite;
        Color32 lastColor;
        Vector2 lastPosition;
        Vector2 lastSize;
        /// <summary>
        /// The -1 start makes the first SetPose apply its scale, since the scale check has no
        /// initialised flag of its own.
        /// </summary>
        float lastScale = -1f;
        bool poseInitialized;

        internal CaveMapPinMarker(Image target, Text nameLabel)
        {
            image = target;
            label = nameLabel;
        }

        internal void SetLabel(string name, bool visible)
        {
            // Unity's bool conversion is false for both null and destroyed objects, so a missing
            // label is ignored.
            if (!label) return;
            // An empty name hides the label even when visibility is requested, and the text is
            // rewritten only when it is shown and differs.
            bool show = visible && !string.IsNullOrEmpty(name);
            if (show && label.text != name) label.text = name;
            if (label.gameObject.activeSelf != show) label.gameObject.SetActive(show);
        }

        internal void SetIcon(Sprite sprite, Color32 tint)
        {
            if (!image) return;
            if (lastSprite != sprite) { image.sprite = sprite; lastSprite = sprite; }
            if (!lastColor.Equals(tint)) {
                image.color = tint;
                lastColor = tint;
            }
        }

        internal void SetPose(Vector2 position, Vector2 size, float scale)
        {
            if (!image) return;
            RectTransform rectTransform = image.rectTransform;
            // The threshold of 0.0001 on the squared distance means moves under 0.01 units are not
            // written; the first call always writes.
            if (!poseInitialized || (lastPosition - position).sqrMagnitude > 0.0001f)
                rectTransform.anchoredPosition = position;
            if (!poseInitialized || (lastSize - size).sqrMagnitude > 0.0001f)
                rectTransform.sizeDelta = size;
            if (Mathf.Abs(lastScale - scale) > 0.001f)
                rectTransform.localScale = new Vector3(scale, scale, 1f);
            // The cache takes the requested values every call, even when a write was skipped.
            lastPosition = position;
            lastSize = size;
            lastScale = scale;
            poseInitialized = true;
        }

        internal void SetVisible(bool visible)
        {
            if (!image || image.gameObject.activeSelf == visible) return;
            image.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// An Image that copies the sprite, tint, material, fill settings and scaled size from another
    /// image, with a fallback sprite when there is no source.
    /// </summary>
    internal sealed class CaveMapPlayerArrow : Image
    {
        Vector2 lastPosition;
        float lastRotation;
        bool poseInitialized;
        float lastVisualScale = -1f;
        float nextStyleAt;
        Image previousSource;

        internal void SetNativeStyle(Image source, Sprite fallback)
        {
            // Restyling from the same source runs at most once every 0.25 unscaled seconds, while
            // a different source restyles at once.
            if (source == previousSource &&
                Time.unscaledTime < nextStyleAt) return;
            previousSource = source; nextStyleAt = Time.unscaledTime + 0.25f;
            // The source's overrideSprite wins over its sprite, and the fallback is used only when
            // no source is given.
            Sprite nativeSprite = source
                ? (source.overrideSprite ? source.overrideSprite : source.sprite)
                : fallback;
            if (sprite != nativeSprite) sprite = nativeSprite;
            // The arrow disables itself when there is no sprite, so it draws nothing.
            if (enabled != (nativeSprite != null)) enabled = nativeSprite != null;
            // Without a source, the colour resets to white and preserveAspect turns on.
            if (source)
            {
                if (color != source.color) color = source.color;
                if (material != source.material) material = source.material;
                preserveAspect = source.preserveAspect;
                type = source.type; useSpriteMesh = source.useSpriteMesh;
                fillAmount = source.fillAmount;
                // The size is the rect size times the absolute local scale, so mirrored sources
                // still give positive sizes. A 32×32 rect at scale (-1.5, 1.5) gives 48×48.
                Vector2 nativeSize = source.rectTransform.rect.size;
                Vector3 nativeScale = source.rectTransform.localScale;
                nativeSize = new Vector2(
                    nativeSize.x * Mathf.Abs(nativeScale.x),
                    nativeSize.y * Mathf.Abs(nativeScale.y));
                // A zero size is ignored, and the size is rewritten only when it differs by more
                // than 0.1 units.
                if (nativeSize.x > 0f && nativeSize.y > 0f &&
                    (rectTransform.sizeDelta - nativeSize).sqrMagnitude > 0.01f)
                    rectTransform.sizeDelta = nativeSize;
            }
            else { color = Color.white; preserveAspect = true; }
        }

        internal void SetVisualScale(float value)
        {
            // Changes under 0.001 are ignored, and the -1 start forces the first call through.
            if (Mathf.Abs(lastVisualScale - value) < 0.001f) return;
            lastVisualScale = value;
            rectTransform.localScale = new Vector3(value, value, 1f);
        }

        internal void SetPose(Vector2 position, float rotationDegrees)
        {
            if (!poseInitialized || (lastPosition - position).sqrMagnitude >= 0.0001f)
                rectTransform.anchoredPosition = position;
            // DeltaAngle handles the wrap, so a turn from 359 to 1 degree counts as 2 degrees.
            if (!poseInitialized || Mathf.Abs(Mathf.DeltaAngle(
                lastRotation, rotationDegrees)) >= 0.05f)
                rectTransform.localRotation = Quaternion.Euler(0f, 0f, rotationDegrees);
            lastPosition = position;
            lastRotation = rotationDegrees;
            poseInitialized = true;
        }

        internal void SetVisible(bool value)
        {
            if (gameObject.activeSelf != value) gameObject.SetActive(value);
        }
    }

    internal static class CaveDungeonTracking
    {
        /// <summary>
        /// Maps each generator component to the number of times it has been registered; destroyed
        /// entries are pruned in Collect.
        /// </summary>
        static readonly Dictionary<Component, int> generators = new Dictionary<Component, int>();
        static readonly List<Component> dead = new List<Component>();
        static bool installed;
        static bool bootstrapped;

        internal static void Install()
        {
            // When the type name does not resolve, installed stays false and a later call tries
            // again.
            if (installed) return;
            Type generatorType = AccessTools.TypeByName("DungeonGenerator");
            if (generatorType == null) return;
            installed = true;
            Harmony harmony = new Harmony("com.welvato.valheim.cameracull.DungeonTracking");
            HarmonyMethod postfix = new HarmonyMethod(typeof(CaveDungeonTracking),
                nameof(GeneratorLoaded));
            // Patches whichever of these methods exist; each postfix call bumps that instance's
            // revision.
            foreach (string methodName in new[] { "Awake", "Spawn", "GenerateDungeon" })
            {
                MethodInfo method = AccessTools.Method(generatorType, methodName);
                if (method != null)
                    harmony.Patch(method, postfix: postfix);
            }
        }

        /// <summary>
        /// Harmony fills __instance, matched by name, with the patched object.
        /// </summary>
        static void GeneratorLoaded(Component __instance)
        {
            Register(__instance);
        }

        internal static void Register(Component generator)
        {
            // A missing entry reads as 0, so the first registration stores 1 and each later call
            // adds one.
            if (!generator) return;
            int revision;
            generators.TryGetValue(generator, out revision);
            generators[generator] = revision + 1;
        }

        /// <summary>
        /// Returns 0 for a null, destroyed or untracked generator.
        /// </summary>
        internal static int Revision(Component generator)
        {
            int revision;
            return generator && generators.TryGetValue(generator, out revision)
                ? revision : 0;
        }

        internal static void Collect(List<Component> output, Type type)
        {
            // A one-time scan picks up instances that already existed; it runs only with a
            // non-null type and is not repeated even if it finds nothing.
            if (!bootstrapped && type != null)
            {
                bootstrapped = true;
                foreach (UnityEngine.Object instance in UnityEngine.Object
                    .FindObjectsByType(type, FindObjectsSortMode.None))
                    Register(instance as Component);
            }
            // Dead keys are removed after the loop, because a Dictionary cannot change while it is
            // being enumerated.
            output.Clear(); dead.Clear();
            foreach (KeyValuePair<Component, int> tracked in generators)
            {
                // A destroyed component compares as false in Unity but is still a valid key, so it
                // is queued for removal. Inactive generators stay tracked but are left out of the
                // output.
                if (!tracked.Key) { dead.Add(tracked.Key); continue; }
                if (tracked.Key.gameObject.activeInHierarchy) output.Add(tracked.Key);
            }
            for (int i = 0; i < dead.Count; i++) generators.Remove(dead[i]);
        }

    }

    internal static class CaveMapNavigation
    {
        /// <summary>
        /// Assumes a panel point equals pan + local × scale. With pan (0,0), anchor (100,50) and a
        /// zoom from 1 to 2, the new pan is (-100,-50), and the anchor still lands at (100,50).
        /// </summary>
        internal static Vector2 ZoomAround(Vector2 pan, Vector2 anchor,
            float previousScale, float scale)
        {
            // Keep the point under the cursor fixed in the map transform.
            return pan + anchor * (previousScale - scale);
        }
    }

    internal sealed class CaveFloorLayout
    {
        /// <summary>
        /// Ascending floor heights, one per band; RoomBands holds each room's band index, and
        /// Connectors flags rooms treated as spanning floors.
        /// </summary>
        internal readonly List<float> Heights = new List<float>();
        internal int[] RoomBands;
        internal bool[] Connectors;
        internal float MinimumSeparation;
    }

    internal static class CaveMapFloorPolicy
    {
        struct FloorSeed { internal float Height; internal int Room; }

        /// <summary>
        /// Makes the entrance floor 0; Number prints 2 as "+2", 0 as "0" and -1 as "-1".
        /// </summary>
        internal static int SignedFloor(int index, int entranceIndex)
        {
            return index - entranceIndex;
        }

        internal static string Number(int floor)
        {
            return floor > 0 ? "+" + floor : floor.ToString();
        }

        /// <summary>
        /// Takes the median typical room height, derives a minimum floor separation, lets named
        /// connectors shrink it, and then groups sorted seed heights into bands.
        /// </summary>
        internal static CaveFloorLayout Build(
            IReadOnlyList<CaveRoomFloorSample> rooms)
        {
            CaveFloorLayout layout = new CaveFloorLayout
            {
                RoomBands = new int[rooms.Count],
                Connectors = new bool[rooms.Count]
            };
            List<float> heights = new List<float>();
            // Only non-connector rooms between 2.5 and 18 units tall count toward the typical
            // height.
            for (int i = 0; i < rooms.Count; i++)
                if (!rooms[i].NamedConnector &&
                    rooms[i].RoomHeight >= 2.5f && rooms[i].RoomHeight <= 18f)
                    heights.Add(rooms[i].RoomHeight);
            heights.Sort();
            // The median uses the upper middle index, with 6 when no room qualifies. Heights
            // [4,6,10] give 6, and 6 × 0.65 = 3.9 clamps up to a separation of 4.
            float height = heights.Count == 0 ? 6f : heights[heights.Count / 2];
            float separation = Math.Max(4f, Math.Min(7f, height * 0.65f));
            for (int i = 0; i < rooms.Count; i++)
            {
                float span = rooms[i].UpperLanding - rooms[i].LowerLanding;
                // A named connector spanning at least 4 can lower the separation to 90% of its
                // span, but not below 4; a span of 5 gives 4.5.
                if (rooms[i].NamedConnector && span >= 4f)
                    separation = Math.Min(separation,
                        Math.Max(4f, span * 0.9f));
            }
            layout.MinimumSeparation = separation;
            List<FloorSeed> seeds = new List<FloorSeed>(rooms.Count * 2);
            for (int i = 0; i < rooms.Count; i++)
            {
                CaveRoomFloorSample room = rooms[i];
                float span = room.UpperLanding - room.LowerLanding;
                // A room is a connector when its landings span the separation, or when it is
                // named, spans at least 4, and spans 90% of the separation.
                bool connector = span >= separation ||
                    (room.NamedConnector && span >= 4f && span >= separation * 0.9f);
                layout.Connectors[i] = connector;
                // Connectors seed their lower landing for their own band, plus an upper landing
                // with Room -1 that can only open a band.
                seeds.Add(new FloorSeed
                {
                    Height = connector ? room.LowerLanding : room.BaseHeight,
                    Room = i
                });
                if (connector) seeds.Add(new FloorSeed
                { Height = room.UpperLanding, Room = -1 });
            }
            seeds.Sort(delegate(FloorSeed a, FloorSeed b)
            {
                return a.Height.CompareTo(b.Height);
            });
            foreach (FloorSeed seed in seeds)
            {
                // A seed opens a new band only when it is at least the separation above the last
                // band's height, otherwise it joins that band. With separation 4, seeds 0, 1, 5, 8
                // and 9.5 give bands [0, 5, 9.5].
                if (layout.Heights.Count == 0 ||
                    seed.Height - layout.Heights[layout.Heights.Count - 1] >=
                    separation)
                    layout.Heights.Add(seed.Height);
                if (seed.Room >= 0)
                    layout.RoomBands[seed.Room] = layout.Heights.Count - 1;
            }
            return layout;
        }

        // Connector slopes keep their previous floor while it stays close
        // enough. Ordinary rooms use their own floor.
        internal static int PlayerFloor(IReadOnlyList<float> levels, float height,
            int previous, int owningRoomBand, bool connector)
        {
            // Non-connector rooms ignore height and take their room's band.
            if (!connector) return owningRoomBand;
            return FindPlayerFloor(levels, height, previous);
        }

        /// <summary>
        /// Passing -1 as previous turns off the stickiness in FindPlayerFloor.
        /// </summary>
        internal static int PointFloor(IReadOnlyList<float> levels, float height,
            int owningRoomBand, bool connector)
        {
            return PlayerFloor(levels, height, -1, owningRoomBand, connector);
        }

        internal static void Slice(IReadOnlyList<float> levels, int band,
            out float low, out float high)
        {
            // Band edges are the midpoints between levels, widened by 1.25 each way, so
            // neighbouring slices overlap by 2.5 and the outer ones are open. With levels
            // [0,5,10], band 1 covers 1.25 to 8.75.
            low = band <= 0 ? float.NegativeInfinity :
                (levels[band - 1] + levels[band]) * 0.5f - 1.25f;
            high = band >= levels.Count - 1 ? float.PositiveInfinity :
                (levels[band] + levels[band + 1]) * 0.5f + 1.25f;
        }

        internal static int FindPlayerFloor(IReadOnlyList<float> levels,
            float height, int previous)
        {
            // Returns 0 when there are no levels, the same index as the first floor.
            if (levels == null || levels.Count == 0) return 0;
            int best = 0; float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < levels.Count; i++)
            {
                float distance = Math.Abs(levels[i] - height);
                // Only a strictly nearer level replaces the best, so ties keep the lower index.
                if (!(distance >= bestDistance)) { bestDistance = distance; best = i; }
            }
            // The previous floor is kept while it is within 0.6 of the best distance. With levels
            // [0,5], height 2.8 and previous 0, the distance of 2.8 is within 2.2 + 0.6, so the
            // floor stays 0.
            if (previous >= 0 && previous < levels.Count &&
                Math.Abs(levels[previous] - height) <= bestDistance + 0.6f)
                return previous;
            return best;
        }

    }

    internal static class CaveMapOpeningPolicy
    {
        /// <summary>
        /// Returns the new cave mode. It is set only when the map opens, or while it is open with a
        /// reveal pending, and then it is the opposite of the pending flag.
        /// </summary>
        internal static bool Update(bool open, bool wasOpen, bool caveMode,
            ref bool worldRevealPending)
        {
            if (open && (!wasOpen || worldRevealPending))
                caveMode = !worldRevealPending;
            // The pending flag clears on any call where the map is or was open, so it survives
            // only while the map stays closed.
            if (open || wasOpen) worldRevealPending = false;
            return caveMode;
        }
    }
}
