// Stand-in for the game's locations and dungeons (Location, DungeonGenerator, Room, RoomConnection,
// Teleport): a location on the surface with its interior high above, where the generator joins
// room templates door to door without overlap and spawns them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;
    public float m_interiorRadius = 64f;
    public DungeonGenerator m_generator;

    private void Awake()
    {
        s_allLocations.Add(this);
        if (!m_generator) m_generator = GetComponentInChildren<DungeonGenerator>(true);
        if (m_generator) m_hasInterior = true;
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    // Outside, a location covers its exterior radius; in the interiors above, its interior radius.
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        bool interior = Character.InInterior(point);
        foreach (Location location in s_allLocations)
        {
            if (!location || !location.gameObject.activeInHierarchy) continue;
            if (interior && (!checkDungeons || !location.m_hasInterior)) continue;
            Vector3 delta = point - location.transform.position;
            delta.y = 0f;
            if (delta.magnitude <= (interior ? location.m_interiorRadius : location.m_exteriorRadius)) return location;
        }
        return null;
    }
}

public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm
    {
        Dungeon,
        CampGrid,
        CampRadial
    }

    private struct Placement
    {
        public Room Template;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    /// <summary>
    /// In this stub m_algorithm is never read, so every layout is built door to door from the
    /// entrance room. The game's generator also lays out camps on a grid or in a ring around a
    /// centre.
    /// </summary>
    public Algorithm m_algorithm = Algorithm.Dungeon;
    public int m_maxRooms = 8;
    public int m_seed;
    // Inactive room templates; the entrance room starts the dungeon at the generator.
    public List<Room> m_availableRooms = new List<Room>();
    private readonly List<Placement> m_placed = new List<Placement>();
    private List<GameObject> m_spawned = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_spawned.Count == 0 && m_availableRooms.Count > 0) Generate();
    }

    public void Generate()
    {
        GenerateDungeon();
        Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateDungeon()
    {
        m_placed.Clear();
        Room start = m_availableRooms.Find(room => room && room.m_entrance) ?? m_availableRooms.Find(room => room);
        if (!start) return;
        m_placed.Add(new Placement { Template = start, Position = transform.position, Rotation = transform.rotation });
        List<KeyValuePair<int, RoomConnection>> open = new List<KeyValuePair<int, RoomConnection>>();
        AddOpenConnections(open, 0, null);
        System.Random random = new System.Random(m_seed);
        while (open.Count > 0 && m_placed.Count < m_maxRooms)
        {
            KeyValuePair<int, RoomConnection> next = open[0];
            open.RemoveAt(0);
            Placement from = m_placed[next.Key];
            Vector3 doorPosition = from.Position + from.Rotation * LocalPosition(from.Template, next.Value);
            Quaternion doorRotation = from.Rotation * LocalRotation(from.Template, next.Value);
            int first = random.Next(m_availableRooms.Count);
            for (int i = 0; i < m_availableRooms.Count && !TryJoin(open, m_availableRooms[(first + i) % m_availableRooms.Count], next.Value.m_type, doorPosition, doorRotation); i++)
            {
            }
        }
    }

    // Turns the candidate so one of its connections of the type faces the open one, and keeps it
    // when it overlaps no placed room.
    private bool TryJoin(List<KeyValuePair<int, RoomConnection>> open, Room candidate, string type, Vector3 doorPosition, Quaternion doorRotation)
    {
        if (!candidate || candidate.m_entrance) return false;
        foreach (RoomConnection connection in candidate.GetConnections())
        {
            if (connection.m_entrance || connection.m_type != type) continue;
            Quaternion rotation = doorRotation * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Inverse(LocalRotation(candidate, connection));
            Vector3 position = doorPosition - rotation * LocalPosition(candidate, connection);
            if (Overlaps(candidate, position, rotation)) continue;
            m_placed.Add(new Placement { Template = candidate, Position = position, Rotation = rotation });
            AddOpenConnections(open, m_placed.Count - 1, connection);
            return true;
        }
        return false;
    }

    private void AddOpenConnections(List<KeyValuePair<int, RoomConnection>> open, int index, RoomConnection used)
    {
        foreach (RoomConnection connection in m_placed[index].Template.GetConnections())
        {
            if (connection != used && !connection.m_entrance) open.Add(new KeyValuePair<int, RoomConnection>(index, connection));
        }
    }

    private static Vector3 LocalPosition(Room room, RoomConnection connection)
    {
        return Quaternion.Inverse(room.transform.rotation) * (connection.transform.position - room.transform.position);
    }

    private static Quaternion LocalRotation(Room room, RoomConnection connection)
    {
        return Quaternion.Inverse(room.transform.rotation) * connection.transform.rotation;
    }

    private bool Overlaps(Room room, Vector3 position, Quaternion rotation)
    {
        Bounds bounds = RoomBounds(room, position, rotation);
        foreach (Placement placed in m_placed)
        {
            if (bounds.Intersects(RoomBounds(placed.Template, placed.Position, placed.Rotation))) return true;
        }
        return false;
    }

    // The room's box, a little smaller so rooms that share a wall do not count as overlapping.
    private static Bounds RoomBounds(Room room, Vector3 position, Quaternion rotation)
    {
        Vector3 half = new Vector3(room.m_size.x, room.m_size.y, room.m_size.z) * 0.5f - Vector3.one * 0.1f;
        Bounds bounds = new Bounds(position, Vector3.zero);
        for (int corner = 0; corner < 8; corner++)
        {
            bounds.Encapsulate(position + rotation * new Vector3((corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z));
        }
        return bounds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn()
    {
        foreach (GameObject old in m_spawned)
        {
            if (old) Destroy(old);
        }
        m_spawned.Clear();
        foreach (Placement placement in m_placed)
        {
            GameObject room = Instantiate(placement.Template.gameObject, transform);
            room.transform.SetPositionAndRotation(placement.Position, placement.Rotation);
            room.SetActive(true);
            m_spawned.Add(room);
        }
    }
}

public class Room : MonoBehaviour
{
    public Vector3Int m_size = new Vector3Int(8, 4, 8);
    public bool m_entrance;
    public bool m_divider;
    private RoomConnection[] m_roomConnections;

    private void Awake()
    {
        m_roomConnections = GetComponentsInChildren<RoomConnection>(true);
    }

    public RoomConnection[] GetConnections()
    {
        if (m_roomConnections == null) m_roomConnections = GetComponentsInChildren<RoomConnection>(true);
        return m_roomConnections;
    }
}

// A doorway of a room: it faces out along its forward axis and spans its right axis.
public class RoomConnection : MonoBehaviour
{
    public string m_type = "";
    public bool m_entrance;
}

public class Teleport : MonoBehaviour
{
    public Transform m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_targetPoint || !(character is Player player)) return false;
        return player.TeleportTo(m_targetPoint.position, m_targetPoint.rotation, false);
    }
}
