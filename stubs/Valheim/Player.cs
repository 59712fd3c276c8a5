// Stand-in for the game's player (Player, PlayerController, Game): the local player's controls,
// mouse look, dodging, sitting and steering a ship, shelter, skills, and placing build pieces with
// the hammer.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_maxPlaceDistance = 8f;
    public float m_dodgeSpeed = 10f;
    public float m_dodgeTime = 0.5f;
    /// <summary>
    /// Fixed at 1 for every player; the game gives each player profile its own id.
    /// </summary>
    private long m_playerID = 1L;
    private GameObject m_placementGhost;
    private Piece m_placementPiece;
    private PieceTable m_buildPieces;
    private Transform m_attachPoint;
    private bool m_attached;
    private bool m_attachedToShip;
    private string m_attachAnimation = "";
    private bool m_sleeping;
    private Ship m_shipControl;
    private bool m_attack;
    private bool m_attackHold;
    private bool m_blocking;
    private Vector3 m_dodgeDir;
    private float m_dodgeTimer;
    private Vector3? m_walkTarget;
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        DestroyPlacementGhost();
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    protected override void Update()
    {
        float dt = Time.deltaTime;
        if (m_dodgeTimer > 0f)
        {
            m_dodgeTimer -= dt;
            m_moveDir = m_dodgeDir;
        }
        base.Update();
        if (m_attached && m_attachPoint)
        {
            transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        }

        PieceTable table = m_rightItem?.m_shared.m_buildPieces;
        if (table != m_buildPieces)
        {
            m_buildPieces = table;
            DestroyPlacementGhost();
        }
        if (InPlaceMode())
        {
            UpdatePlacement();
        }
        else
        {
            UpdateAttack(dt, m_attack, m_attackHold);
        }
        m_attack = false;
    }

    /// <summary>
    /// secondaryAttack is ignored here, unlike the game, which starts the weapon's secondary attack
    /// with it.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool block, bool blockHold, bool jump, bool crouch, bool run, bool dodge)
    {
        if (m_walkTarget.HasValue)
        {
            Vector3 toTarget = m_walkTarget.Value - transform.position;
            toTarget.y = 0f;
            if (toTarget.magnitude <= GetMoveSpeed() * Time.deltaTime)
            {
                transform.position = new Vector3(m_walkTarget.Value.x, transform.position.y, m_walkTarget.Value.z);
                m_walkTarget = null;
                movedir = Vector3.zero;
            }
            else
            {
                movedir = toTarget.normalized;
            }
        }
        if (m_attached && movedir.sqrMagnitude > 0.01f && !m_attachedToShip) AttachStop();
        m_moveDir = m_attached ? Vector3.zero : movedir;
        m_run = run;
        m_attack |= attack;
        m_attackHold = attackHold;
        m_blocking = blockHold;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (dodge && movedir.sqrMagnitude > 0.01f) Dodge(movedir);
        else if (jump) Jump();
    }

    // Walks to the point as if steered there with the movement keys.
    internal void WalkTo(Vector3 target)
    {
        m_walkTarget = target;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateEyeRotation();
    }

    /// <summary>
    /// Costs no stamina and plays no animation here, while the game's dodge uses stamina.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dodge(Vector3 dodgeDir)
    {
        if (m_attached || m_dodgeTimer > 0f || !m_onGround) return;
        m_dodgeDir = Vector3.ProjectOnPlane(dodgeDir, Vector3.up).normalized;
        m_dodgeTimer = m_dodgeTime;
    }

    public bool InDodge()
    {
        return m_dodgeTimer > 0f;
    }

    protected override float GetMoveSpeed()
    {
        return InDodge() ? m_dodgeSpeed : base.GetMoveSpeed();
    }

    // The body turns with the view while blocking, drawing a bow or building; otherwise it turns
    // towards where it walks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera()
    {
        return m_blocking || IsDrawingBow() || InPlaceMode();
    }

    protected override bool FacesLookDirection()
    {
        return AlwaysRotateCamera();
    }

    /// <summary>
    /// Moves at once and always returns true. The game's player teleports over several frames while
    /// the target area loads, and refuses a second teleport while one is running.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        AttachStop();
        m_walkTarget = null;
        transform.SetPositionAndRotation(pos, rot);
        m_lookYaw = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
        m_currentVel = Vector3.zero;
        UpdateEyeRotation();
        return true;
    }

    public void AttachStart(Transform attachPoint, bool onShip, string attachAnimation)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachedToShip = onShip;
        m_attachAnimation = attachAnimation;
        m_sleeping = false;
        m_moveDir = Vector3.zero;
        m_currentVel = Vector3.zero;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        m_attachPoint = null;
        m_attachedToShip = false;
        m_attachAnimation = "";
        m_sleeping = false;
        m_shipControl = null;
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public bool IsAttachedToShip()
    {
        return m_attached && m_attachedToShip;
    }

    public Transform GetAttachPoint()
    {
        return m_attachPoint;
    }

    public bool IsSitting()
    {
        return m_attached && m_attachAnimation == "attach_chair";
    }

    public bool InBed()
    {
        return m_attached && m_attachAnimation == "attach_bed";
    }

    public void StartShipControl(Ship ship)
    {
        AttachStart(ship.m_attachPoint ? ship.m_attachPoint : ship.transform, true, "attach_ship");
        m_shipControl = ship;
    }

    public Ship GetControlledShip()
    {
        return m_shipControl;
    }

    public override Ship GetStandingOnShip()
    {
        return m_attachedToShip && m_attachPoint ? m_attachPoint.GetComponentInParent<Ship>() : base.GetStandingOnShip();
    }

    // Under a roof when something solid is overhead.
    public bool InShelter()
    {
        Vector3 head = m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
        return Cast(head, 0f, Vector3.up, 30f, out RaycastHit _);
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills ? m_skills.GetSkillFactor(skill) : 0f;
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills) m_skills.RaiseSkill(skill, value);
    }

    public bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    // Shows the selected piece where the view meets the world within reach, and builds it there
    // on attack.
    private void UpdatePlacement()
    {
        Piece selected = m_buildPieces.GetSelectedPiece();
        if (!selected)
        {
            DestroyPlacementGhost();
            return;
        }
        if (!m_placementGhost || m_placementPiece != selected)
        {
            DestroyPlacementGhost();
            ZNetView.m_forceDisableInit = true;
            try
            {
                m_placementGhost = Instantiate(selected.gameObject);
                m_placementGhost.SetActive(true);
            }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = selected.gameObject.name;
            m_placementPiece = selected;
            foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
        }

        GameCamera gameCamera = GameCamera.instance;
        Transform view = gameCamera ? gameCamera.transform : m_eye;
        Vector3 head = m_eye ? m_eye.position : transform.position;
        bool found = Cast(view.position, 0f, view.forward, 50f, out RaycastHit hit) && Vector3.Distance(head, hit.point) <= m_maxPlaceDistance;
        m_placementGhost.SetActive(found);
        if (!found) return;
        float yaw = Mathf.Round(transform.eulerAngles.y / 22.5f) * 22.5f;
        m_placementGhost.transform.SetPositionAndRotation(hit.point, Quaternion.Euler(0f, yaw, 0f));
        if (m_attack) PlacePiece(selected);
    }

    /// <summary>
    /// Builds at the ghost's spot with no resource cost and no placement check, where the game
    /// takes the piece's resources and needs a valid spot.
    /// </summary>
    private void PlacePiece(Piece piece)
    {
        GameObject built = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        built.SetActive(true);
        Piece placed = built.GetComponent<Piece>();
        if (placed) placed.SetCreator(GetPlayerID());
    }

    private void DestroyPlacementGhost()
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        m_placementPiece = null;
    }
}

public class PlayerController : MonoBehaviour
{
    public float m_mouseSens = 1f;
    public bool m_invertMouse;
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private static bool TakeInput()
    {
        return !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
    }

    private void Update()
    {
        if (m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        bool blockHold = ZInput.GetButton("Block");
        bool jump = ZInput.GetButtonDown("Jump");
        m_character.SetControls(
            m_character.GetLookYaw() * move.normalized,
            ZInput.GetButtonDown("Attack"),
            ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"),
            ZInput.GetButtonDown("Block"),
            blockHold,
            jump,
            ZInput.GetButtonDown("Crouch"),
            ZInput.GetButton("Run"),
            blockHold && jump);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_character != Player.m_localPlayer || !TakeInput()) return;
        Vector2 mouseDelta = ZInput.GetMouseDelta() * m_mouseSens;
        if (m_invertMouse) mouseDelta.y = -mouseDelta.y;
        m_character.SetMouseLook(mouseDelta);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    public GameObject m_playerPrefab;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject spawned = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        spawned.SetActive(true);
        Player player = spawned.GetComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }
}
