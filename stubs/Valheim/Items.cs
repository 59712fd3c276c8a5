// Stand-in for the game's items and attacks (ItemDrop, Attack, Projectile, VisEquipment,
// ZSyncAnimation): item data, the shot of a drawn bow or staff with its spread and launch tilt,
// projectiles that fly under gravity and drag, held item visuals and the animator's parameters.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Ammo,
            Customization,
            TwoHandedWeapon,
            Torch,
            Misc,
            Tool
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public string m_ammoType = "";
            public float m_damage;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }
}

[Serializable]
public class Attack
{
    /// <summary>
    /// Seeded with 1, so every run draws the same spread sequence; the game's attack draws its
    /// spread from Unity's random generator instead.
    /// </summary>
    private static readonly System.Random s_spread = new System.Random(1);
    private static readonly Collider[] s_meleeHits = new Collider[32];

    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public bool m_skillAccuracy;
    public Skills.SkillType m_skillType;
    public AnimationCurve m_drawVelocityCurve;
    public bool m_bowDraw;
    public float m_drawDurationMin = 1f;
    public float m_launchAngle;
    public int m_projectiles = 1;
    public float m_attackHeight = 1.5f;
    public float m_attackRange = 0.5f;
    public float m_attackOffset;
    public float m_attackDrawPercentage;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_attackDrawPercentage = 0f;
        m_ammoItem = null;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
            if (m_ammoItem == null) return false;
        }
        return true;
    }

    public void OnAttackTrigger()
    {
        Attack ammoAttack = m_ammoItem?.m_shared.m_attack;
        if (m_attackProjectile || (ammoAttack != null && ammoAttack.m_attackProjectile)) FireProjectileBurst();
        else DoMeleeAttack();
        (m_character as Player)?.RaiseSkill(m_skillType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform body = m_character.transform;
        spawnPoint = body.position + Vector3.up * m_attackHeight + body.forward * m_attackRange + body.right * m_attackOffset;
        aimDir = m_character.GetAimDir(spawnPoint);
    }

    // The ammo's projectile and speeds add to the weapon's; a bow's draw sets the speed along its
    // draw curve and narrows the spread.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        GameObject prefab = m_attackProjectile;
        float velocity = m_projectileVel;
        float velocityMin = m_projectileVelMin;
        AnimationCurve curve = m_drawVelocityCurve;
        Attack ammoAttack = m_ammoItem?.m_shared.m_attack;
        if (ammoAttack != null && ammoAttack.m_attackProjectile)
        {
            prefab = ammoAttack.m_attackProjectile;
            velocity += ammoAttack.m_projectileVel;
            velocityMin += ammoAttack.m_projectileVelMin;
            if (ammoAttack.m_drawVelocityCurve != null) curve = ammoAttack.m_drawVelocityCurve;
        }

        float draw = m_bowDraw ? Mathf.Clamp01(m_attackDrawPercentage) : 1f;
        float drawValue = curve != null && curve.length > 0 ? curve.Evaluate(draw) : draw;
        float speed = m_bowDraw ? Mathf.Lerp(velocityMin, velocity, drawValue) : velocity;
        float spread = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, Mathf.Sqrt(draw));
        if (m_skillAccuracy)
        {
            spread = m_projectileAccuracyMin + (spread - m_projectileAccuracyMin) * m_character.GetSkillFactor(m_skillType);
        }
        // Damage is one float here, the weapon's plus the ammo's; the game's items carry separate
        // damage types that are applied apart.
        float damage = m_weapon.m_shared.m_damage + (m_ammoItem != null ? m_ammoItem.m_shared.m_damage : 0f);

        for (int i = 0; i < m_projectiles; i++)
        {
            GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
            Vector3 right = Vector3.Cross(Vector3.up, aimDir);
            right = right.sqrMagnitude > 0.000001f ? right.normalized : m_character.transform.right;
            aimDir = Quaternion.AngleAxis(m_launchAngle, right) * aimDir;
            float yaw = (float)(s_spread.NextDouble() * 2.0 - 1.0) * spread;
            float pitch = (float)(s_spread.NextDouble() * 2.0 - 1.0) * spread;
            aimDir = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, right) * aimDir;
            GameObject shot = Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir));
            shot.SetActive(true);
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile) projectile.Setup(m_character, aimDir * speed, damage, m_weapon);
        }
        if (m_ammoItem != null) m_character.GetInventory().RemoveOneItem(m_ammoItem);
    }

    // Strikes every other creature in reach in front of the attacker.
    private void DoMeleeAttack()
    {
        Transform body = m_character.transform;
        Vector3 center = body.position + Vector3.up * m_attackHeight + body.forward * m_attackRange;
        int count = Physics.OverlapSphereNonAlloc(center, Mathf.Max(0.5f, m_attackRange), s_meleeHits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Character target = s_meleeHits[i].GetComponentInParent<Character>();
            if (!target || target == m_character) continue;
            HitData hit = new HitData { m_damage = m_weapon.m_shared.m_damage, m_point = s_meleeHits[i].ClosestPoint(center), m_dir = body.forward, m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
            hit.SetAttacker(m_character);
            target.Damage(hit);
        }
    }
}

public class Projectile : MonoBehaviour
{
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];

    public float m_gravity = 5f;
    public float m_drag;
    public float m_ttl = 8f;
    public float m_stayTTL = 10f;
    private Vector3 m_vel;
    private Character m_owner;
    private float m_damage;
    private float m_age;
    private float m_pendingTime;
    private bool m_didHit;
    private float m_stuckTime;

    public void Setup(Character owner, Vector3 velocity, float damage, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = damage;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public Vector3 GetVelocity()
    {
        return m_vel;
    }

    // Steps once per fixed step: gravity, then drag against the square of the speed, then the
    // move, for as long as the age stays within the lifetime.
    private void Update()
    {
        if (m_didHit)
        {
            m_stuckTime += Time.deltaTime;
            if (m_stuckTime >= m_stayTTL) Destroy(gameObject);
            return;
        }
        float step = Time.fixedDeltaTime;
        m_pendingTime += Time.deltaTime;
        while (!m_didHit && m_pendingTime >= step)
        {
            m_pendingTime -= step;
            if (m_age + step > m_ttl + 0.0001f)
            {
                Destroy(gameObject);
                return;
            }
            m_age += step;
            m_vel += Vector3.down * m_gravity * step;
            float speed = m_vel.magnitude;
            if (speed > 0f) m_vel -= m_vel / speed * speed * speed * m_drag * step;
            Vector3 move = m_vel * step;
            if (FindHit(transform.position, move, out RaycastHit hit))
            {
                transform.position = hit.point;
                OnHit(hit.collider, hit.point);
                return;
            }
            transform.position += move;
            if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
        }
    }

    private bool FindHit(Vector3 from, Vector3 move, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        float distance = move.magnitude;
        if (distance <= 0f) return false;
        int count = Physics.RaycastNonAlloc(from, move / distance, s_hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        bool found = false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit candidate = s_hits[i];
            if (!candidate.collider || (m_owner && candidate.collider.transform.IsChildOf(m_owner.transform))) continue;
            if (!found || candidate.distance < hit.distance)
            {
                hit = candidate;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Only a Character takes damage in this stub. A hit on anything else leaves the projectile
    /// stuck until m_stayTTL runs out, while the game's projectile also damages other destructible
    /// objects it strikes.
    /// </summary>
    private void OnHit(Collider collider, Vector3 point)
    {
        m_didHit = true;
        Character target = collider.GetComponentInParent<Character>();
        if (target)
        {
            HitData hit = new HitData { m_damage = m_damage, m_point = point, m_dir = m_vel.normalized, m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
            Destroy(gameObject);
            return;
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_helmet;
    public SkinnedMeshRenderer m_bodyModel;
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_helmetItemInstance;
    private GameObject m_hairItemInstance;
    private GameObject m_beardItemInstance;
    private LODGroup m_lodGroup;

    private void Awake()
    {
        m_lodGroup = GetComponent<LODGroup>();
    }

    /// <summary>
    /// Shown only on this machine. The game's equipment visuals are also written to the object's
    /// ZDO so that other peers see them.
    /// </summary>
    public void SetRightItem(ItemDrop.ItemData item)
    {
        m_rightItemInstance = AttachItem(m_rightItemInstance, item?.m_dropPrefab, m_rightHand);
    }

    public void SetLeftItem(ItemDrop.ItemData item)
    {
        m_leftItemInstance = AttachItem(m_leftItemInstance, item?.m_dropPrefab, m_leftHand);
    }

    public void SetHelmetItem(string name)
    {
        m_helmetItemInstance = AttachItem(m_helmetItemInstance, GetItemPrefab(name), m_helmet);
    }

    public void SetHairItem(string name)
    {
        m_hairItemInstance = AttachItem(m_hairItemInstance, GetItemPrefab(name), m_helmet);
    }

    public void SetBeardItem(string name)
    {
        m_beardItemInstance = AttachItem(m_beardItemInstance, GetItemPrefab(name), m_helmet);
    }

    private static GameObject GetItemPrefab(string name)
    {
        return ObjectDB.instance && !string.IsNullOrEmpty(name) ? ObjectDB.instance.GetItemPrefab(name) : null;
    }

    // An item shows its child named "attach" on the joint, or the whole item when it has none.
    private GameObject AttachItem(GameObject current, GameObject prefab, Transform joint)
    {
        if (current)
        {
            current.SetActive(false);
            Destroy(current);
        }
        GameObject instance = null;
        if (prefab && joint)
        {
            Transform attach = prefab.transform.Find("attach");
            instance = Instantiate(attach ? attach.gameObject : prefab, joint);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.SetActive(true);
        }
        UpdateLodgroup();
        return instance;
    }

    // The character's level of detail covers the body and every item it shows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLodgroup()
    {
        if (!m_lodGroup) return;
        LOD[] lods = m_lodGroup.GetLODs();
        if (lods.Length == 0) lods = new[] { new LOD(0.1f, null) };
        lods[0].renderers = GetComponentsInChildren<Renderer>();
        m_lodGroup.SetLODs(lods);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public bool m_smoothCharacterSpeeds = true;
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    /// <summary>
    /// Sets only the local Animator here; the game's version also shares the value with other
    /// peers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(int hash, float value)
    {
        if (!m_animator) m_animator = GetComponentInChildren<Animator>();
        if (!m_animator) return;
        if (m_smoothCharacterSpeeds)
        {
            m_animator.SetFloat(hash, value, 0.1f, Time.deltaTime);
        }
        else
        {
            m_animator.SetFloat(hash, value);
        }
    }
}
