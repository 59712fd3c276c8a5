// Stand-in for the game's creatures (Character, Humanoid, HitData, Skills, Inventory): walking with
// collision on the ground, in water and on boats, looking through the eye, damage, equipment and
// the bow draw that starts an attack.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Moves each unattached character every frame by casting for walls and ground, then turns the eye
/// to the stored yaw and pitch and sways the head bone. Humanoid keeps the two hand slots and
/// clears any draw when an item leaves them. It drives attacks from the held weapon, counting draw
/// time for a bow until the attack is released.
/// </summary>
public class Character : MonoBehaviour
{
    internal const int CharacterLayer = 9;

    private static readonly int s_forwardSpeed = Animator.StringToHash("forward_speed");
    private static readonly int s_sidewaySpeed = Animator.StringToHash("sideway_speed");
    private static readonly int s_turnSpeed = Animator.StringToHash("turn_speed");
    private static readonly RaycastHit[] s_hits = new RaycastHit[64];

    public string m_name = "";
    public Transform m_eye;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_turnSpeed = 300f;
    public float m_jumpForce = 8f;
    public float m_swimDepth = 1.5f;
    public float m_health = 100f;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected ZNetView m_nview;
    protected LODGroup m_lodGroup;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected float m_lookPitch;
    protected Vector3 m_moveDir;
    protected Vector3 m_currentVel;
    protected bool m_run;
    protected bool m_crouchToggled;
    protected bool m_swimming;
    protected bool m_onGround;
    protected Collider m_groundCollider;
    private Transform m_head;
    private Vector3 m_headRest;
    private float m_headCrouch;
    private float m_stepDistance;
    private bool m_visible = true;

    public static bool InInterior(Vector3 position)
    {
        return position.y > 3000f;
    }

    protected virtual void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_nview = GetComponent<ZNetView>();
        m_lodGroup = GetComponent<LODGroup>();
        if (!m_eye) m_eye = FindChild(transform, "EyePos");
        m_head = FindChild(transform, "Head");
        if (m_head) m_headRest = m_head.localPosition;
        m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            if (collider.gameObject.layer == 0) collider.gameObject.layer = CharacterLayer;
        }
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (!IsAttached()) UpdateMotion(dt);
        UpdateEyeRotation();
        AnimateHead(dt);
    }

    // What the game's animation does to the head bone, as far as a camera sees it: walking, it
    // sinks up to 3 cm at each footfall (one every 0.8 m) and rolls up to 2 degrees to the
    // stepping side; crouching, it sinks 0.5 m over a quarter second.
    private void AnimateHead(float dt)
    {
        if (!m_head) return;
        float speed = m_onGround ? new Vector2(m_currentVel.x, m_currentVel.z).magnitude : 0f;
        m_stepDistance = speed > 0.1f ? m_stepDistance + speed * dt : 0f;
        float stride = Mathf.Sin(m_stepDistance * Mathf.PI / 0.8f);
        m_headCrouch = Mathf.Clamp(m_headCrouch + (IsCrouching() ? 2f : -2f) * dt, 0f, 0.5f);
        m_head.localPosition = m_headRest + Vector3.down * (m_headCrouch + 0.03f * Mathf.Abs(stride));
        m_head.localRotation = Quaternion.Euler(0f, 0f, 2f * stride);
    }

    protected void UpdateEyeRotation()
    {
        if (m_eye) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    protected virtual float GetMoveSpeed()
    {
        return m_swimming ? m_swimSpeed : IsCrouching() ? m_crouchSpeed : m_run ? m_runSpeed : m_speed;
    }

    protected virtual bool FacesLookDirection()
    {
        return false;
    }

    // Moves along the ground and stops at walls; steps up to half a metre, falls under gravity
    // and floats at swimming depth in water.
    private void UpdateMotion(float dt)
    {
        // The game's characters move a Rigidbody. This stub sets the transform directly, so
        // nothing pushes them except these casts, gravity and the water level.
        Vector3 move = Vector3.ProjectOnPlane(m_moveDir, Vector3.up);
        if (move.sqrMagnitude > 1f) move.Normalize();
        Quaternion facing = FacesLookDirection() ? m_lookYaw
            : move.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(move) : transform.rotation;
        Quaternion before = transform.rotation;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, m_turnSpeed * dt);

        Vector3 position = transform.position;
        Vector3 step = move * GetMoveSpeed() * dt;
        float length = step.magnitude;
        if (length > 0.0001f && Cast(position + Vector3.up * 1f, 0.3f, step / length, length + 0.05f, out RaycastHit wall))
        {
            step = step / length * Mathf.Max(0f, wall.distance - 0.05f);
        }
        position += step;

        float fall = m_currentVel.y;
        if (fall <= 0f && Cast(position + Vector3.up * 0.5f, 0f, Vector3.down, 0.8f - fall * dt, out RaycastHit ground))
        {
            position.y = ground.point.y;
            fall = 0f;
            m_onGround = true;
            m_groundCollider = ground.collider;
        }
        else
        {
            fall -= 20f * dt;
            position.y += fall * dt;
            m_onGround = false;
            m_groundCollider = null;
        }

        float liquid = Floating.GetLiquidLevel(position, 1f, LiquidType.Water);
        m_swimming = liquid - position.y > m_swimDepth;
        if (m_swimming)
        {
            position.y = liquid - m_swimDepth;
            fall = 0f;
        }

        m_currentVel = new Vector3(step.x / Mathf.Max(dt, 0.0001f), fall, step.z / Mathf.Max(dt, 0.0001f));
        transform.position = position;
        if (m_zanim)
        {
            Vector3 local = transform.InverseTransformDirection(m_currentVel);
            m_zanim.SetFloat(s_forwardSpeed, local.z);
            m_zanim.SetFloat(s_sidewaySpeed, local.x);
            m_zanim.SetFloat(s_turnSpeed, Quaternion.Angle(before, transform.rotation) / Mathf.Max(dt, 0.0001f));
        }
    }

    protected void Jump()
    {
        if (m_onGround && !IsAttached()) m_currentVel.y = m_jumpForce;
    }

    // The nearest solid hit that is not part of this character.
    internal bool Cast(Vector3 origin, float radius, Vector3 direction, float distance, out RaycastHit hit)
    {
        int count = radius > 0f
            ? Physics.SphereCastNonAlloc(origin, radius, direction, s_hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            : Physics.RaycastNonAlloc(origin, direction, s_hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        hit = default(RaycastHit);
        bool found = false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit candidate = s_hits[i];
            if (!candidate.collider || candidate.collider.transform.IsChildOf(transform) || candidate.distance <= 0f) continue;
            if (!found || candidate.distance < hit.distance)
            {
                hit = candidate;
                found = true;
            }
        }
        return found;
    }

    internal static Transform FindChild(Transform root, string name)
    {
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == name) return child;
        }
        return null;
    }

    public Quaternion GetLookYaw()
    {
        return m_lookYaw;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetLookDir()
    {
        return m_eye ? m_eye.forward : transform.forward;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible)
    {
        if (m_visible == visible) return;
        m_visible = visible;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = visible;
        }
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public bool IsCrouching()
    {
        return m_crouchToggled && m_onGround && !m_swimming;
    }

    public bool IsSwimming()
    {
        return m_swimming;
    }

    public virtual Ship GetStandingOnShip()
    {
        return m_groundCollider ? m_groundCollider.GetComponentInParent<Ship>() : null;
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    public ZDOID GetZDOID()
    {
        return m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        OnDamaged(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDamaged(HitData hit)
    {
        // The game scales damage by the target's resistances and sends it to the owning client
        // over the network. This stub takes the raw amount straight off health.
        m_health = Mathf.Max(0f, m_health - hit.m_damage);
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected Attack m_currentAttack;
    protected VisEquipment m_visEquipment;
    protected Inventory m_inventory = new Inventory();
    protected float m_attackDrawTime;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem ?? m_leftItem;
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem);
                m_leftItem = item;
                break;
            // Every other item type, armour included, goes to the right hand in this stub. The
            // game gives helmets, chest and leg armour, capes and utility items their own slots.
            default:
                UnequipItem(m_rightItem);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow))
                {
                    UnequipItem(m_leftItem);
                }
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        m_currentAttack = null;
        m_attackDrawTime = 0f;
        SetupVisEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem);
        UnequipItem(m_leftItem);
    }

    private void SetupVisEquipment()
    {
        if (!m_visEquipment) return;
        m_visEquipment.SetRightItem(m_rightItem);
        m_visEquipment.SetLeftItem(m_leftItem);
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        float duration = weapon.m_shared.m_attack.m_drawDurationMin;
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    public bool IsDrawingBow()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        return m_attackDrawTime > 0f && weapon != null && weapon.m_shared.m_attack.m_bowDraw;
    }

    // Aims from the given point at whatever lies under the centre of the view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetAimDir(Vector3 fromPoint)
    {
        GameCamera gameCamera = GameCamera.instance;
        if (!gameCamera) return GetLookDir();
        Transform view = gameCamera.transform;
        Vector3 target = Cast(view.position, 0f, view.forward, 1000f, out RaycastHit hit)
            ? hit.point
            : view.position + view.forward * 1000f;
        Vector3 direction = target - fromPoint;
        return direction.sqrMagnitude > 0.0001f ? direction.normalized : GetLookDir();
    }

    // A bow is drawn while the attack is held and shoots on release; other weapons strike at once.
    protected void UpdateAttack(float dt, bool attack, bool attackHold)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null) return;
        if (!weapon.m_shared.m_attack.m_bowDraw)
        {
            if (attack && StartAttack(weapon))
            {
                m_currentAttack.OnAttackTrigger();
                m_currentAttack = null;
            }
            return;
        }

        if (attackHold && (m_attackDrawTime > 0f || (attack && StartAttack(weapon))))
        {
            m_attackDrawTime += dt;
            m_currentAttack.m_attackDrawPercentage = GetAttackDrawPercentage();
        }
        else if (m_attackDrawTime > 0f)
        {
            m_currentAttack.m_attackDrawPercentage = GetAttackDrawPercentage();
            m_attackDrawTime = 0f;
            m_currentAttack.OnAttackTrigger();
            m_currentAttack = null;
        }
    }

    private bool StartAttack(ItemDrop.ItemData weapon)
    {
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Impact,
        Boat
    }

    public float m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || !ZNetScene.instance) return null;
        GameObject instance = ZNetScene.instance.FindInstance(m_attacker);
        return instance ? instance.GetComponent<Character>() : null;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows
    }

    public float m_skillGain = 1f;
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillFactor(SkillType skill)
    {
        return m_levels.TryGetValue(skill, out float level) ? level / 100f : 0f;
    }

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        m_levels.TryGetValue(skill, out float level);
        // This stub adds the gain straight onto the level, capped at 100. The game gathers
        // progress and raises a level only once enough has built up.
        m_levels[skill] = Mathf.Min(100f, level + factor * m_skillGain);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Any item that is not null is accepted here and appended as its own entry. The game's
    /// inventory is a fixed grid that can be full, and it merges items into existing stacks.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        m_inventory.Add(item);
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName)
    {
        if (string.IsNullOrEmpty(ammoName)) return null;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoName && item.m_stack > 0) return item;
        }
        return null;
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (item != null && --item.m_stack <= 0) m_inventory.Remove(item);
    }
}
