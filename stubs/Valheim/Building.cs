// Stand-in for the game's world objects (ObjectDB, PieceTable, Piece, WearNTear, Door, Container,
// Ship, TreeBase): the item database, the hammer's build pieces, who built a piece, wear states,
// doors that swing their leaf open and shut, chests, boats and trees.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps an item register keyed by the stable hash of each prefab's name, tells player-built pieces
/// by a non-zero creator id, swaps a piece's new, worn and broken looks as damage lowers its health
/// fraction, and animates door leaves and chest looks locally each frame.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance => m_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (!item) continue;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop) drop.m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private int m_selectedPiece;

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece]
            ? m_pieces[m_selectedPiece].GetComponent<Piece>()
            : null;
    }

    // Chooses the piece the hammer builds next, by its prefab name.
    internal bool SetSelected(string pieceName)
    {
        int index = m_pieces.FindIndex(piece => piece && piece.name == pieceName);
        if (index < 0) return false;
        m_selectedPiece = index;
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    private ZNetView m_nview;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview ? m_nview.GetZDO() : null;
        m_creator = zdo != null ? zdo.GetLong("creator") : 0L;
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.GetZDO() != null) m_nview.GetZDO().Set("creator", uid);
    }

    public bool IsPlacedByPlayer()
    {
        return m_creator != 0L;
    }
}

// Shows the new, worn or broken look of a piece by its health.
public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public float m_health = 100f;
    private ZNetView m_nview;
    private float m_healthPercentage = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        UpdateVisual();
    }

    public void Damage(HitData hit)
    {
        m_healthPercentage = Mathf.Clamp01(m_healthPercentage - hit.m_damage / Mathf.Max(1f, m_health));
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (m_new) m_new.SetActive(m_healthPercentage > 0.75f || (!m_worn && !m_broken));
        if (m_worn) m_worn.SetActive(m_healthPercentage <= 0.75f && (m_healthPercentage > 0.25f || !m_broken));
        if (m_broken) m_broken.SetActive(m_healthPercentage <= 0.25f);
    }
}

// Swings its leaf, the child named "door", open away from whoever opens it, and shut again.
public class Door : MonoBehaviour
{
    public GameObject m_doorObject;
    public float m_openAngle = 90f;
    public float m_openSpeed = 180f;
    private Quaternion m_closedRotation = Quaternion.identity;
    private float m_targetAngle;
    private float m_angle;

    private void Awake()
    {
        if (!m_doorObject)
        {
            Transform leaf = Character.FindChild(transform, "door");
            m_doorObject = leaf ? leaf.gameObject : null;
        }
        if (m_doorObject) m_closedRotation = m_doorObject.transform.localRotation;
    }

    /// <summary>
    /// The open or shut target lives only in this object here, while the game keeps a door's state
    /// in its network object so every player sees the same door.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_doorObject) return false;
        if (m_targetAngle != 0f)
        {
            m_targetAngle = 0f;
        }
        else
        {
            bool inFront = character && Vector3.Dot(transform.forward, character.transform.position - transform.position) > 0f;
            m_targetAngle = inFront ? -m_openAngle : m_openAngle;
        }
        return true;
    }

    public bool IsOpen()
    {
        return m_targetAngle != 0f;
    }

    private void Update()
    {
        if (!m_doorObject || m_angle == m_targetAngle) return;
        float step = m_openSpeed * Time.deltaTime;
        m_angle = Mathf.Abs(m_targetAngle - m_angle) <= step ? m_targetAngle : m_angle + (m_targetAngle > m_angle ? step : -step);
        m_doorObject.transform.localRotation = m_closedRotation * Quaternion.Euler(0f, m_angle, 0f);
    }
}

public class Container : MonoBehaviour
{
    public GameObject m_open;
    public GameObject m_closed;

    /// <summary>
    /// Only swaps the open and closed looks in this stub; the game's chest also checks who may open
    /// it and shows its inventory.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        SetOpen(!(m_open && m_open.activeSelf));
        return true;
    }

    private void SetOpen(bool open)
    {
        if (m_open) m_open.SetActive(open);
        if (m_closed) m_closed.SetActive(!open);
    }
}

// A boat: the helm the player steers from. A Floating beside it keeps it on the water.
public class Ship : MonoBehaviour
{
    public Transform m_attachPoint;
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
}
