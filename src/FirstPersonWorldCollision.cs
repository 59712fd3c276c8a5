/*
 * Places a camera between an anchor and a desired point so that a sphere of the given radius stays
 * out of solid, enabled, non-ignored colliders. Resolve sphere-casts from the anchor toward the
 * desired point and stops just short of the nearest blocking hit. MakeClear then pushes that point
 * out of overlaps in at most four rounds. If that fails, Resolve retries from the last clear
 * position when it lies within 2 units of the anchor, and finally from the anchor itself. Results
 * are cached per frame for matching inputs. Invalidate drops that cache, and Reset also destroys
 * the hidden probe collider.
 */
using UnityEngine;

namespace CameraCull;

internal sealed class FirstPersonWorldCollision
{
    private readonly RaycastHit[] hits = new RaycastHit[64];
    private readonly Collider[] overlaps = new Collider[64];
    private SphereCollider probe;
    private GameObject probeObject;
    private bool hasSafePosition;
    private Vector3 safePosition;
    private int lastFrame = -1;
    private Vector3 lastAnchor;
    private Vector3 lastDesired;
    private Vector3 lastResult;
    private float lastRadius;

    /// <summary>
    /// Distance from the eye to a near-plane corner, plus 0.01, clamped to 0.035..0.25. For near
    /// 0.05, fov 60 and aspect 16/9, halfHeight is 0.0289 and halfWidth is 0.0513, so the distance
    /// is sqrt(0.005967), about 0.0773, and the result is about 0.087.
    /// </summary>
    internal static float LensRadius(float nearClip, float fieldOfView, float aspect)
    {
        var near = Mathf.Clamp(nearClip, 0.01f, 0.1f);
        var halfHeight = near * Mathf.Tan(Mathf.Clamp(fieldOfView, 1f, 150f) * Mathf.Deg2Rad * 0.5f);
        var halfWidth = halfHeight * Mathf.Clamp(aspect, 0.2f, 5f);
        return Mathf.Clamp(Mathf.Sqrt((near * near) + (halfHeight * halfHeight) + (halfWidth * halfWidth)) + 0.01f, 0.035f, 0.25f);
    }

    internal Vector3 Resolve(Vector3 anchor, Vector3 desired, float radius,
        System.Predicate<Collider> ignored)
    {
        // Same frame with anchor and desired within 0.0001 and radius within 0.00001 returns the
        // cached result; the ignored predicate is not compared.
        if (lastFrame == Time.frameCount && ((anchor - lastAnchor).sqrMagnitude < 0.00000001f &&
                ((desired - lastDesired).sqrMagnitude < 0.00000001f &&
                    Mathf.Abs(radius - lastRadius) < 0.00001f)))
            return lastResult;
        var result = desired;
        var segment = desired - anchor;
        var distance = segment.magnitude;
        if (distance > 0.0001f)
        {
            var direction = segment / distance;
            var count = Physics.SphereCastNonAlloc(anchor, radius, direction, hits,
                distance, ~0, QueryTriggerInteraction.Ignore);
            var allowed = distance;
            for (var i = 0; i < count; i++)
            {
                if (!Blocks(hits[i].collider, ignored)) continue;
                // Stops 0.01 before the hit, never behind the anchor.
                allowed = Mathf.Min(allowed, Mathf.Max(0f, hits[i].distance - 0.01f));
            }
            // A full buffer may have dropped nearer hits, so the camera stays at the anchor.
            if (count == hits.Length) allowed = 0f;
            result = anchor + (direction * allowed);
        }
        var clear = MakeClear(ref result, radius, ignored);
        if (!clear)
        {
            // The last clear position is used only when within 2 units of the anchor (squared
            // distance below 4).
            result = hasSafePosition && ((safePosition - anchor).sqrMagnitude < 4f) ?
                safePosition : anchor;
            clear = MakeClear(ref result, radius, ignored);
            if (!clear)
            {
                result = anchor;
                clear = MakeClear(ref result, radius, ignored);
            }
        }
        if (clear) safePosition = result;
        // When every attempt fails the anchor is still returned, but no safe position is kept for
        // later frames.
        hasSafePosition = clear;
        lastFrame = Time.frameCount;
        lastAnchor = anchor;
        lastDesired = desired;
        lastRadius = radius;
        return lastResult = result;
    }

    private bool MakeClear(ref Vector3 point, float radius,
        System.Predicate<Collider> ignored)
    {
        for (var iteration = 0; iteration < 4; iteration++)
        {
            var count = Physics.OverlapSphereNonAlloc(point, radius, overlaps, ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer may hide overlaps, so clearance cannot be proven.
            if (count == overlaps.Length) return false;
            var moved = false;
            for (var i = 0; i < count; i++)
            {
                var collider = overlaps[i];
                if (!Blocks(collider, ignored)) continue;
                // ComputePenetration needs a collider shape; the probe is a disabled trigger
                // resized to the query radius, and Blocks excludes it from the results.
                EnsureProbe(radius);
                if (!Physics.ComputePenetration(probe, point, Quaternion.identity,
                        collider, collider.transform.position, collider.transform.rotation,
                        out var direction, out var amount))
                    continue;
                // Fails when overlap remains in the fourth round, or when a push would exceed 1.5
                // or is not finite.
                if (iteration == 3 || amount > 1.5f ||
                    float.IsNaN(amount) || float.IsInfinity(amount))
                    return false;
                // Each blocker pushes the point in turn with a 0.01 margin, and the next round
                // re-queries at the new point.
                point += direction * (amount + 0.01f);
                moved = true;
            }
            if (!moved) return true;
        }
        return false;
    }

    private bool Blocks(Collider collider, System.Predicate<Collider> ignored)
    {
        return collider && collider != probe && collider.enabled &&
            !collider.isTrigger && (ignored == null || !ignored(collider));
    }

    private void EnsureProbe(float radius)
    {
        if (!probe)
        {
            // HideAndDontSave keeps the probe out of the hierarchy and out of saved scenes.
            probeObject = new GameObject("ImmersiveCameraEnhanced First Person Lens Query")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            probe = probeObject.AddComponent<SphereCollider>();
            probe.enabled = false;
            probe.isTrigger = true;
        }
        probe.radius = radius;
    }

    internal void Reset()
    {
        hasSafePosition = false;
        lastFrame = -1;
        if (probeObject) Object.Destroy(probeObject);
        probe = null;
        probeObject = null;
    }

    internal void Invalidate()
    {
        lastFrame = -1;
    }
}
