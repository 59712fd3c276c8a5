/*
 * Camera policies that keep their own state but take the current time and world readings as
 * arguments. They cover a height clamp between floor and ceiling, a shelter flag rechecked on a
 * timer with hysteresis, a double-tap temporary disable that lapses after a minute outside
 * shelter, and a rest test from posture flags or attachment animation names.
 */
using BepInEx.Configuration;
using System;

namespace CameraCull
{
  internal static class AdvancedCameraHeightSpace
  {
    internal const float TravelFraction = 0.5f;

    /// <summary>
    /// Keeps the result within clearance of floor and ceiling and within a quarter of the free span
    /// around the reference. Floor 0, ceiling 4, clearance 0.5 and reference 2 give a safe range of
    /// 0.5..3.5 and travel 0.75, so a request of 3 returns 2.75. An infinite bound returns
    /// reference, and too little room returns the midpoint.
    /// </summary>
    internal static float Clamp(float requested, float reference, float floor, float ceiling, float clearance)
    {
      if (float.IsInfinity(floor) || float.IsInfinity(ceiling)) return reference;
      float safeFloor = floor + Math.Max(0.0f, clearance);
      float safeCeiling = ceiling - Math.Max(0.0f, clearance);
      if (safeFloor > safeCeiling) return (floor + ceiling) * 0.5f;

      float safeReference = Math.Max(safeFloor, Math.Min(safeCeiling, reference));
      float travel = (safeCeiling - safeFloor) * 0.5f * TravelFraction;
      return Math.Max(Math.Max(safeFloor, safeReference - travel),
        Math.Min(Math.Min(safeCeiling, safeReference + travel), requested));
    }
  }

  internal sealed class AdvancedCameraShelterState
  {
    private bool checkedOnce;
    private float nextCheckAt;

    internal bool Active { get; private set; }

    internal bool IsCheckDue(float now) => !checkedOnce || now >= nextCheckAt;
    internal bool NeedsOverheadCheck(bool sheltered) => Active && !sheltered;

    internal void CompleteCheck(float now, bool sheltered, bool overhead,
      float activationInterval, float deactivationInterval)
    {
      // Shelter activates the state, while an overhead hit alone only keeps an active state alive.
      Active = sheltered || (Active && overhead);
      float interval = Active ? deactivationInterval : activationInterval;
      if (float.IsNaN(interval) || float.IsInfinity(interval)) interval = Active ? 3.0f : 1.0f;
      // Intervals are clamped to 0.25..10 seconds; NaN or infinite ones fall back to 3 while
      // active and 1 otherwise.
      nextCheckAt = now + Math.Max(0.25f, Math.Min(10.0f, interval));
      checkedOnce = true;
    }

    internal void Reset()
    {
      Active = false;
      checkedOnce = false;
      nextCheckAt = 0.0f;
    }
  }

  internal sealed class AdvancedCameraTemporaryDisableState
  {
    private const float DoubleTapWindowSeconds = 2.0f;
    private const float ResumeDelayOutsideShelterSeconds = 60.0f;
    private float secondTapDeadline = -1.0f;
    private float outsideShelterSince = -1.0f;

    internal bool IsDisabled { get; private set; }
    internal bool HasPendingTap(float now) => secondTapDeadline >= now;

    /// <summary>
    /// A first tap opens a two-second window. A second tap inside it disables, or re-enables only
    /// when shelteredForReactivation, and returns true when the state flips; a refused re-enable
    /// still uses up the window.
    /// </summary>
    internal bool RegisterTap(float now, bool shelteredForReactivation)
    {
      if (secondTapDeadline >= now)
      {
        secondTapDeadline = -1.0f;
        if (IsDisabled)
        {
          if (!shelteredForReactivation) return false;
          Reset();
          return true;
        }

        IsDisabled = true;
        outsideShelterSince = -1.0f;
        return true;
      }

      secondTapDeadline = now + DoubleTapWindowSeconds;
      return false;
    }

    /// <summary>
    /// While disabled, shelter resets the outside timer, and 60 continuous unsheltered seconds
    /// re-enable. The first unsheltered call only starts the timer; the result says whether the
    /// state is still disabled.
    /// </summary>
    internal bool Update(float now, bool sheltered)
    {
      if (!IsDisabled) return false;
      if (sheltered)
      {
        outsideShelterSince = -1.0f;
        return true;
      }
      if (outsideShelterSince < 0.0f) outsideShelterSince = now;
      else if (now - outsideShelterSince >= ResumeDelayOutsideShelterSeconds) Reset();
      return IsDisabled;
    }

    internal void Reset()
    {
      IsDisabled = false;
      secondTapDeadline = -1.0f;
      outsideShelterSince = -1.0f;
    }
  }

  internal static class AdvancedCameraRestPolicy
  {
    private static readonly string[] restAnimations =
    {
      "bed", "chair", "stool", "bench", "throne",
      "sit", "sitting", "lay", "lie", "lying",
      "rest", "sleep", "sleeping"
    };

    internal static bool IsResting(bool sitting, bool sleeping, bool inBed,
      bool attached, string attachmentAnimation)
    {
      if (sitting || sleeping || inBed) return true;
      if (!attached || string.IsNullOrEmpty(attachmentAnimation)) return false;

      for (int index = 0; index < restAnimations.Length; index++)
      {
        string token = restAnimations[index];
        int start = attachmentAnimation.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (start < 0) continue;
        // Tokens must match whole words bounded by non-alphanumerics, so "Sit_Chair" matches but
        // "bedroll" does not.
        bool boundaryBefore = start == 0 || !char.IsLetterOrDigit(attachmentAnimation[start - 1]);
        int end = start + token.Length;
        bool boundaryAfter = end == attachmentAnimation.Length || !char.IsLetterOrDigit(attachmentAnimation[end]);
        if (boundaryBefore && boundaryAfter) return true;
      }
      return false;
    }
  }
}
