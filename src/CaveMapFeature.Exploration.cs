/*
 * Finds which cave room the player is in and which floor band they are on, and checks whether a
 * satellite map type is loaded. RecordExploredRoom keeps the last room and position between calls,
 * so a room change can mark the doors crossed between two samples.
 */
using System;
using UnityEngine;

namespace CameraCull;

internal sealed partial class CaveMapFeature
{
    private bool IsSatelliteMapDetected()
    {
        // The lookup runs only on the first call; its result is cached, so a type loaded later is
        // never seen.
        if (!satelliteMapDetectionResolved)
        {
            satelliteMapDetectionResolved = true;
            satelliteMapApiType = FindLoadedTypeQuietly("SatelliteMap.SatelliteMapApi");
            satelliteMapDetected = satelliteMapApiType != null;
        }
        return satelliteMapDetected;
    }

    private int? RecordExploredRoom(Vector3 position, CaveMapData map)
    {
        if (map == null || !map.FloorsReady || map.Rooms.Count == 0) return null;
        var supportedRoom = FindSupportingRoom(map, position, out var supportY);
        // A room under the player's feet wins; the room containing the position is the fallback.
        var selectedRoom = supportedRoom ?? FindRoomAt(map, position);
        if (selectedRoom == null)
        {
            map.ActiveRoomId = null;
            return null;
        }
        // Door marking needs a known previous room and position, and a change of room.
        if (!string.Equals(lastExplorationRoomId, selectedRoom.Id, StringComparison.Ordinal) &&
            hasLastExplorationPosition &&
            !string.IsNullOrEmpty(lastExplorationRoomId))
        {
            MarkPassedDoors(map, lastExplorationRoomId, selectedRoom.Id, lastExplorationPosition, position);
        }
        if (!string.Equals(map.ActiveRoomId, selectedRoom.Id, StringComparison.Ordinal))
        {
            map.ActiveRoomId = selectedRoom.Id;
            map.Revision++;
        }
        lastExplorationRoomId = selectedRoom.Id;
        lastExplorationPosition = position;
        hasLastExplorationPosition = true;
        // A NaN supportY means the player's own height is used; a remembered playerFloorBand takes
        // precedence over the room's band.
        return CaveMapFloorPolicy.PlayerFloor(
            map.FloorHeights,
            float.IsNaN(supportY) ? position.y : supportY,
            playerFloorBand ?? selectedRoom.FloorBand,
            selectedRoom.FloorBand,
            selectedRoom.IsVerticalConnector);
    }

    private static bool HasExploredCells(CaveMapData map, string roomId)
    {
        return map != null &&
            !string.IsNullOrEmpty(roomId) &&
            map.ExploredCellsByRoom.TryGetValue(roomId, out var cells) &&
            cells != null &&
            cells.Count > 0;
    }
}
