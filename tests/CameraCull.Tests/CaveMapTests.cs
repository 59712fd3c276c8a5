/*
 * Runs the cave map in a test world. Teleporting into the dungeon far above the ground swaps the
 * native minimap for the drawn cave plan, and leaving brings the native map back and writes a
 * per-world save file. Loading that file restores explored cells and doors. Tests drive the world
 * with commands through Run, wait with Until and read the UI by graphic name. Two tests use
 * reflection to reach private fields, or call the floor policy directly, to check how rooms and
 * floors are gathered. The last test writes a save file by hand to check records without heights,
 * a door to a room with no record, and an unknown tag.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CameraCull;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CameraCull.Tests
{
    public class CaveMapTests : TestWorld
    {
        /// <summary>
        /// These keys are kept as plain text and base64-encoded by B64 when a save file is written
        /// by hand. The room keys keep the (Clone) suffix; the cave key does not.
        /// </summary>
        private const string CaveKey = "Crypt2|300,0,-200|0,0,0|0";
        private const string Entrance = "Crypt_Entrance(Clone)|300,50020,-200|80,40,80|0";
        private const string Hall = "Crypt_Hall(Clone)|300,50020,-120|80,40,80|0";

        private static Graphic Shown(string name)
        {
            Canvas.RebuildDirty();
            // Returns null when no shown graphic has that name, which tests use to check that a
            // part of the map is gone.
            return Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None).FirstOrDefault(g => g.Shown && g.name == name);
        }

        private static string Text(string name) => (Shown(name) as Text)?.text;

        /// <summary>
        /// -1 means the plan is not shown at all, which keeps that case apart from a shown plan
        /// with no vertices; waits therefore use &gt; 0.
        /// </summary>
        private static int PlanVertices() => Shown("Cave Room Plan")?.Vertices.Count ?? -1;

        // Steps frames until the condition holds, at most the given number.
        private void Until(Func<bool> condition, int frames = 300)
        {
            for (int i = 0; i < frames && !condition(); i++) Host.Frames(1);
            // The condition is checked once more after the loop, so a wait that ran out of frames
            // fails here instead of passing unnoticed.
            Assert.True(condition());
        }

        /// <summary>
        /// There is one file per world, named from its UID as 16 hex digits, so a reload of the
        /// same world reads what was saved before it.
        /// </summary>
        private string SaveFile() => Path.Combine(ConfigDir, "ImmersiveCameraEnhanced-CaveMaps-v2", "world-" + ZNet.instance.GetWorldUID().ToString("X16") + "-rooms.txt");

        private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void Dungeon_TurnsTheMinimapToTheCavePlan_AndLeavingBringsTheWorldMapBack()
        {
            Run("teleport 30 5000 -20");
            Until(() => PlanVertices() > 0);
            RawImage native = Minimap.instance.m_mapImageSmall;
            // While the cave plan shows, the game's small map image is switched off.
            Assert.False(native.enabled);
            Assert.Equal("Floor 0", Text("Cave Current Floor"));
            Vector2 centre = Shown("Cave Minimap Player 1").rectTransform.position;
            // The grave lies 2 m east and 2 m north; the round plan is 48 m across 256 px.
            Vector2 grave = (Vector2)Shown("Cave Minimap Pin 1").rectTransform.position - centre;
            // At 256 / 48 px per metre, 2 m comes to about 10.67 px on each axis.
            Assert.Equal(2f * 256f / 48f, grave.x, 2);
            Assert.Equal(2f * 256f / 48f, grave.y, 2);
            Assert.NotNull(Shown("Cave Exit Portal"));

            // Returning to ground level restores the native map, removes the plan and leaves the
            // save file on disk.
            Run("teleport 30 0 -10", "frames 60");
            Assert.True(native.enabled);
            Assert.Null(Shown("Cave Room Plan"));
            Assert.True(File.Exists(SaveFile()));
        }

        [Fact]
        public void Rooms_AreTakenAtMostFourAFrame_ThenFloorsFollow()
        {
            Run("teleport 30 5000 -20");
            // Reflection reaches the controller's private feature and its per-cave dictionary.
            // Count reads a list field of the single cave map, or returns 0 before any map exists.
            object feature = typeof(CameraCullController).GetField("caveMapFeature", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Object.FindObjectsByType<CameraCullController>(FindObjectsSortMode.None).Single());
            var maps = (IDictionary)feature.GetType().GetField("caveMaps", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(feature);
            int Count(string list)
            {
                object map = maps.Values.Cast<object>().SingleOrDefault();
                return map == null ? 0 : ((IList)map.GetType().GetField(list, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(map)).Count;
            }
            int seen = 0;
            for (int frame = 0; frame < 120 && seen < 6; frame++)
            {
                Host.Frames(1);
                // Each frame may add zero to four rooms. All six rooms must arrive within 120
                // frames, and then three floor heights within ten more frames.
                Assert.InRange(Count("Rooms") - seen, 0, 4);
                seen = Count("Rooms");
            }
            Assert.Equal(6, seen);
            Until(() => Count("FloorHeights") == 3, 10);
        }

        [Fact]
        public void UpperFloor_IsToldApart_AndAFloorPickedByHandHoldsUntilThePlayerChangesFloor()
        {
            Run("teleport 54 5012 -12");
            // Standing 12 m above the spots used by the other tests reads as Floor +2.
            Until(() => Text("Cave Current Floor") == "Floor +2" && PlanVertices() > 0);
            Run("map open");
            Assert.Equal("World map", Text("Cave Map Mode Label"));
            Assert.Equal("Floor +2", Text("Cave Floor Indicator"));
            // This click picks floor +1 by hand. The indicator then shows both the chosen floor
            // and the player's own, and the world-map direction marker is hidden.
            Run("click 953 940", "frames 30");
            Assert.Equal("Floor +1 · You +2", Text("Cave Floor Indicator"));
            Assert.Null(Shown("Cave World Map Player Direction"));
            Run("teleport 30 5000 -20");
            // Moving to another floor drops the hand-picked one, so the indicator follows the
            // player back to Floor 0.
            Until(() => Text("Cave Floor Indicator") == "Floor 0", 120);
            // This click switches the open map from the cave plan to the native large map, and the
            // mode label flips to Cave map.
            Run("click 863 940");
            Assert.Equal("Cave map", Text("Cave Map Mode Label"));
            Assert.True(Minimap.instance.m_mapImageLarge.enabled);
        }

        [Fact]
        public void NamedStairs_SplitLevelsThatAnUnnamedRoomOfTheSameRiseLeavesOnOneFloor()
        {
            // In a tall cave levels 5 m apart are one floor, unless a stair named as such climbs them.
            CaveRoomFloorSample Room(float height, bool stairs) => new CaveRoomFloorSample { BaseHeight = height, RoomHeight = 10f, LowerLanding = height, UpperLanding = height + (stairs ? 5f : 0f), NamedConnector = stairs };
            CaveRoomFloorSample ramp = Room(0f, false);
            ramp.UpperLanding = 5f;
            // With no named connector, the 0 m and 5 m rooms and the ramp joining them collapse
            // into a single floor height.
            CaveFloorLayout unnamed = CaveMapFloorPolicy.Build(new[] { Room(0f, false), Room(5f, false), ramp });
            Assert.Single(unnamed.Heights);
            // A named stair with the same rise splits the levels at 0 m and 5 m. The stair itself
            // sits in band 0, its lower landing, and is flagged as a connector.
            CaveFloorLayout named = CaveMapFloorPolicy.Build(new[] { Room(0f, false), Room(5f, false), Room(0f, true) });
            Assert.Equal(new[] { 0f, 5f }, named.Heights);
            Assert.Equal(new[] { 0, 1, 0 }, named.RoomBands);
            Assert.True(named.Connectors[2]);
        }

        [Fact]
        public void ExploredCells_CrossedDoors_AndARemovedGrave_SurviveAReload()
        {
            Run("teleport 30 5000 -20");
            Until(() => PlanVertices() > 0);
            // Walking on explores cells and crosses into the next room; the mouse move and the
            // button 1 click on the open map remove the grave pin.
            Run("walk 30 -12", "frames 60", "map open", "mouse 102 -306", "button down 1", "button up 1", "map close");
            Run("teleport 30 0 -10", "frames 60");
            Assert.Equal(2, File.ReadAllLines(SaveFile()).Count(line => line.Contains("\tH\t")));

            Load();
            Run("teleport 30 5000 -20");
            Until(() => PlanVertices() > 0);
            // Both rooms with walls and the door between them come back at once, without the grave.
            Assert.Equal(80, PlanVertices());
            Assert.Null(Shown("Cave Minimap Pin 1"));
        }

        [Fact]
        public void CellsSavedWithoutHeights_DrawAsBareFloor_AndTheirDoorsAreDropped()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile()));
            // There are three records: the entrance's explored cells with no H record, a door
            // whose two room keys are joined by the unit separator, and a record with an unknown
            // tag that loading must get past.
            File.WriteAllLines(SaveFile(), new[]
            {
                B64(CaveKey) + "\tC\t" + B64(Entrance) + "\t" + Convert.ToBase64String(Enumerable.Repeat((byte)255, 8).ToArray()),
                B64(CaveKey) + "\tD\t" + B64(Entrance + "\u001f" + Hall) + "\t-",
                B64(CaveKey) + "\tX\tbroken"
            });
            Load();
            Run("teleport 30 5000 -12");
            // The entrance comes back as one plain rect: no walls, and no door to the hall.
            Until(() => PlanVertices() > 0);
            // Four vertices make a single quad: the entrance floor alone.
            Assert.Equal(4, PlanVertices());
        }
    }
}
