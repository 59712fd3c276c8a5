// Stand-in for the Bow Trajectory plug-in: while the local player draws a bow, it works out the
// shot the draw would make from the bow, the ammo and the arrow, steps that arrow the way the game
// does, and draws its path as a line up to where it would land.
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BowTrajectory
{
    [BepInPlugin("bowtrajectory", "Bow Trajectory", "1.0.0")]
    public class BowTrajectoryPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> MaxPoints;
        private GameObject rendererObject;

        private void Awake()
        {
            MaxPoints = Config.Bind("General", "MaxPoints", 200, new ConfigDescription("Most points drawn along the path.", new AcceptableValueRange<int>(2, 65536)));
            rendererObject = new GameObject("BowTrajectory");
            DontDestroyOnLoad(rendererObject);
            rendererObject.AddComponent<TrajectoryRenderer>();
        }

        private void OnDestroy()
        {
            if (rendererObject) Destroy(rendererObject);
        }
    }

    public class TrajectoryRenderer : MonoBehaviour
    {
        private static readonly RaycastHit[] hits = new RaycastHit[32];
        private Vector3[] _points;
        private LineRenderer line;

        private void Awake()
        {
            line = gameObject.AddComponent<LineRenderer>();
            line.startWidth = line.endWidth = 0.03f;
            line.positionCount = 0;
            _points = new Vector3[BowTrajectoryPlugin.MaxPoints.Value];
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player ? player.GetCurrentWeapon() : null;
            if (!IsAimingForPreview(player) || weapon == null
                || !ResolveLaunch(player, weapon, weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow, player.GetAttackDrawPercentage(),
                    out Vector3 spawn, out Vector3 direction, out float speed, out float gravity, out float drag, out float lifetime))
            {
                line.positionCount = 0;
                return;
            }
            Simulate(player, spawn, direction, speed, gravity, drag, lifetime);
        }

        private static bool IsAimingForPreview(Player player)
        {
            return player && player.IsDrawingBow();
        }

        // The bow's speeds plus the ammo's along the ammo's draw curve, and the arrow's own flight.
        private bool ResolveLaunch(Player player, ItemDrop.ItemData weapon, bool isBow, float draw, out Vector3 spawn, out Vector3 direction, out float speed, out float gravity, out float drag, out float lifetime)
        {
            Attack attack = weapon.m_shared.m_attack;
            ItemDrop.ItemData ammo = FindAmmo(player, weapon);
            Attack ammoAttack = ammo?.m_shared.m_attack;
            GameObject prefab = ammoAttack != null && ammoAttack.m_attackProjectile ? ammoAttack.m_attackProjectile : attack.m_attackProjectile;
            Projectile projectile = prefab ? prefab.GetComponent<Projectile>() : null;
            Transform body = player.transform;
            spawn = body.position + Vector3.up * attack.m_attackHeight + body.forward * attack.m_attackRange + body.right * attack.m_attackOffset;
            direction = player.GetAimDir(spawn);
            speed = gravity = drag = lifetime = 0f;
            if (!projectile) return false;
            float maximum = attack.m_projectileVel + (ammoAttack != null ? ammoAttack.m_projectileVel : 0f);
            float minimum = attack.m_projectileVelMin + (ammoAttack != null ? ammoAttack.m_projectileVelMin : 0f);
            AnimationCurve curve = ammoAttack?.m_drawVelocityCurve;
            float value = curve != null && curve.length > 0 ? curve.Evaluate(draw) : draw;
            speed = isBow ? Mathf.Lerp(minimum, maximum, value) : maximum;
            gravity = projectile.m_gravity;
            drag = projectile.m_drag;
            lifetime = projectile.m_ttl;
            return speed > 0f;
        }

        // Steps like the game's projectile, once per fixed step, until it hits something or its
        // lifetime or the points run out.
        private void Simulate(Player player, Vector3 spawn, Vector3 direction, float speed, float gravity, float drag, float lifetime)
        {
            float step = Time.fixedDeltaTime;
            Vector3 position = spawn;
            Vector3 velocity = direction.normalized * speed;
            int count = 0;
            _points[count++] = position;
            for (float age = step; count < _points.Length && age <= lifetime + 0.0001f; age += step)
            {
                velocity += Vector3.down * gravity * step;
                float magnitude = velocity.magnitude;
                if (magnitude > 0f) velocity -= velocity / magnitude * magnitude * magnitude * drag * step;
                Vector3 move = velocity * step;
                if (Hit(player, position, move, out Vector3 point))
                {
                    _points[count++] = point;
                    break;
                }
                position += move;
                _points[count++] = position;
            }
            line.positionCount = count;
            for (int i = 0; i < count; i++) line.SetPosition(i, _points[i]);
        }

        private static bool Hit(Player player, Vector3 from, Vector3 move, out Vector3 point)
        {
            point = from;
            float distance = move.magnitude;
            if (distance <= 0f) return false;
            int count = Physics.RaycastNonAlloc(from, move / distance, hits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                if (!hits[i].collider || hits[i].collider.transform.IsChildOf(player.transform) || hits[i].distance >= nearest) continue;
                nearest = hits[i].distance;
                point = hits[i].point;
            }
            return nearest < float.MaxValue;
        }

        public static ItemDrop.ItemData FindAmmo(Player player, ItemDrop.ItemData weapon)
        {
            return player.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
        }
    }

    // Better Archery shoots its own way while it is loaded.
    public static class BetterArcheryCompat
    {
        public static bool AppliesTo(Player player)
        {
            return player && Chainloader.PluginInfos.ContainsKey("ishid4.mods.betterarchery");
        }
    }
}
