// Stand-in for the game's third-person camera (GameCamera): zoom by the mouse wheel between its
// distance limits, a spot behind the player's eye over the shoulder, pulled in by sphere and ray
// probes against the world and kept above water, and the near clip plane eased near walls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;

    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 10f;
    public float m_zoomSens = 10f;
    public float m_fov = 65f;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_nearClipPlaneMax = 0.5f;
    public float m_raycastWidth = 0.35f;
    public float m_minWaterDistance = 0.3f;
    public Vector3 m_3rdOffset = new Vector3(0.25f, 0.25f, 0f);
    public int m_blockCameraMask = ~((1 << 2) | (1 << 4) | (1 << Character.CharacterLayer));
    public bool m_freeFly;
    private Camera m_camera;
    private float m_distance = 4f;
    private Vector3 m_currentBaseOffset;
    // How far falling snow draws the camera in towards the player.
    private float m_snowDistTarget;
    private float m_freeFlyYaw;
    private float m_freeFlyPitch;

    public static GameCamera instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        m_camera = GetComponentInChildren<Camera>();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        float scroll = Mathf.Clamp(ZInput.GetMouseScrollWheel(), -0.05f, 0.05f);
        Vector2 mouseDelta = ZInput.GetMouseDelta();
        if (m_freeFly)
        {
            m_freeFlyYaw += mouseDelta.x;
            m_freeFlyPitch = Mathf.Clamp(m_freeFlyPitch - mouseDelta.y, -89f, 89f);
            transform.rotation = Quaternion.Euler(m_freeFlyPitch, m_freeFlyYaw, 0f);
            transform.position += transform.forward * scroll * m_zoomSens * 10f;
            return;
        }

        Player player = Player.m_localPlayer;
        if (!player) return;
        float maxDistance = player.GetStandingOnShip() != null ? m_maxDistanceBoat : m_maxDistance;
        if (!InventoryGui.IsVisible() && !Minimap.IsOpen())
        {
            m_distance -= scroll * m_zoomSens;
        }
        m_distance = Mathf.Clamp(m_distance, m_minDistance, maxDistance);

        EnvSetup environment = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment() : null;
        m_snowDistTarget = environment != null && environment.m_name.Contains("Snow") ? 1f : 0f;

        GetCameraPosition(dt, out Vector3 position, out Quaternion rotation);
        transform.SetPositionAndRotation(position, rotation);
        Vector3 eye = player.transform.position + m_currentBaseOffset;
        UpdateNearClipping(eye, position, dt);
        player.SetVisible(Vector3.Distance(position, eye) > 0.5f);
        if (m_camera) m_camera.fieldOfView = m_fov;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        rot = player.m_eye ? player.m_eye.rotation : player.transform.rotation;
        Vector3 baseOffset = (player.m_eye ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f) - player.transform.position;
        m_currentBaseOffset = m_currentBaseOffset == Vector3.zero ? baseOffset : m_currentBaseOffset + (baseOffset - m_currentBaseOffset) * Mathf.Clamp01(dt * 10f);
        Vector3 eye = player.transform.position + m_currentBaseOffset;

        Vector3 offset = GetCameraOffset(player);
        float offsetLength = offset.magnitude;
        Vector3 offsetEye = offsetLength > 0.001f ? eye + offset / offsetLength * RayTest(eye, offset / offsetLength, offsetLength) : eye;

        Vector3 end = offsetEye - rot * Vector3.forward * m_distance;
        CollideRay2(eye, offsetEye, ref end);
        // Floating's stub ignores the Water type and the wave factor. So the floor here is the top
        // of any water box under the camera, and it never moves with waves.
        float liquid = Floating.GetLiquidLevel(end, 1f, LiquidType.Water);
        if (end.y < liquid + m_minWaterDistance) end.y = liquid + m_minWaterDistance;
        pos = end;
    }

    // The shoulder offset, turned with the player's view.
    public Vector3 GetCameraOffset(Player player)
    {
        return player.GetLookYaw() * m_3rdOffset;
    }

    public Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        return player ? player.transform.position + m_currentBaseOffset + GetCameraOffset(player) : transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CollideRay2(Vector3 eyePos, Vector3 offsetedEyePos, ref Vector3 end)
    {
        Vector3 direction = end - offsetedEyePos;
        float maxDistance = direction.magnitude;
        if (maxDistance < 0.001f) return;
        direction /= maxDistance;
        RayTestPoint(eyePos, offsetedEyePos, direction, maxDistance, out float distance);
        end = offsetedEyePos + direction * Mathf.Max(0f, distance - m_snowDistTarget);
    }

    // Sweeps the camera sphere from the offset eye and a ray from the eye; the nearer contact wins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RayTestPoint(Vector3 p, Vector3 offsetP, Vector3 dir, float maxDist, out float distance)
    {
        distance = maxDist;
        bool hit = false;
        if (Physics.SphereCast(offsetP, m_raycastWidth, dir, out RaycastHit sphereHit, maxDist, m_blockCameraMask))
        {
            distance = sphereHit.distance;
            hit = true;
        }
        if (Physics.Raycast(p, dir, out RaycastHit rayHit, maxDist, m_blockCameraMask) && rayHit.distance < distance)
        {
            distance = rayHit.distance;
            hit = true;
        }
        return hit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RayTestPoint(Vector3 point, Vector3 dir, float maxDist, out Vector3 hitPoint)
    {
        if (Physics.SphereCast(point, m_raycastWidth, dir, out RaycastHit hit, maxDist, m_blockCameraMask))
        {
            hitPoint = point + dir * hit.distance;
            return true;
        }
        hitPoint = Vector3.zero;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float RayTest(Vector3 point, Vector3 dir, float maxDist)
    {
        return Physics.SphereCast(point, m_raycastWidth, dir, out RaycastHit hit, maxDist, m_blockCameraMask) ? hit.distance : maxDist;
    }

    // Something solid just in front of the lens, or the eye itself, brings the near plane in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNearClipping(Vector3 eyePos, Vector3 cameraPos, float dt)
    {
        if (!m_camera) return;
        bool close = RayTestPoint(cameraPos, m_camera.transform.forward, m_nearClipPlaneMax, out Vector3 _) || Vector3.Distance(eyePos, cameraPos) < m_nearClipPlaneMax;
        float target = close ? m_nearClipPlaneMin : m_nearClipPlaneMax;
        m_camera.nearClipPlane = Mathf.Lerp(m_camera.nearClipPlane, target, Mathf.Clamp01(dt * 10f));
    }
}
