/*
 * Keeps the local player's own model out of the way of a close first-person camera. It forces the
 * player's renderers off and leaves equipped ones drawn, while a dictionary records each
 * renderer's original forceRenderingOff flag so RestoreFirstPersonPlayerRendering can put
 * everything back. At render time it rebuilds the camera pose from base position, bodycam pose,
 * crouch offset and sway, then pushes the result out of world geometry through a collision
 * resolver. Per-frame caches hold the eye position the game camera renders from and the renderers
 * near the camera for environment culling. Physics helpers run sphere and ray queries with
 * backface hits turned on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using CameraCull;
using UnityEngine;

namespace CameraCull;

internal sealed partial class CameraCullController : MonoBehaviour
{
	/// <summary>
	/// Starts a render-heading adjustment only when the player, equipment animator and yaw reader
	/// exist, the animator updates in Normal mode without root motion, and the player is not
	/// attached (when that check is available); otherwise the heading is left untouched.
	/// </summary>
	private void ApplyFirstPersonRenderHeading(Camera camera)
	{
		if (!firstPersonRenderingPlayer || !firstPersonEquipmentAnimator || firstPersonReadLookYaw == null || firstPersonEquipmentAnimator.updateMode != AnimatorUpdateMode.Normal || firstPersonEquipmentAnimator.applyRootMotion || (firstPersonIsAttached != null && firstPersonIsAttached(firstPersonRenderingPlayer)))
		{
			return;
		}
		firstPersonRenderHeading.Begin(camera, firstPersonRenderingPlayer.transform, firstPersonEquipmentAnimator.transform, firstPersonReadLookYaw(firstPersonRenderingPlayer), firstPersonPresentationRootOffset);
	}

	/// <summary>
	/// True only for the current first-person player while distance mode, owned LOD and camera
	/// improvements are all on. Equipment then stays visible when equipped items are shown with the
	/// weapons-and-tools setting on, or when the body is visible; failing both, the bodycam flag
	/// decides.
	/// </summary>
	internal bool KeepsFirstPersonEquipmentVisible(object character)
	{
		if (character == firstPersonRenderingPlayer && firstPersonDistanceApplied && firstPersonOwnedLod && Plugin.CameraImprovementsEnabled)
		{
			if (!firstPersonShowEquipped || Plugin.ShowFirstPersonWeaponsAndTools == null || !Plugin.ShowFirstPersonWeaponsAndTools.Value)
			{
				if (!firstPersonBody.Visible)
				{
					return firstPersonBodycamEnabled;
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Acts only for the equipment currently tracked. Zeroing the refresh deadline makes the next
	/// SetFirstPersonPlayerRendering call rescan renderers at once instead of waiting out the 0.5 s
	/// throttle.
	/// </summary>
	internal void InvalidateFirstPersonEquipment(object equipment)
	{
		if (equipment == firstPersonVisEquipment)
		{
			firstPersonRenderHeading.Reset();
			firstPersonEquipmentReadFrame = -1;
			nextFirstPersonRendererRefreshAt = 0f;
			firstPersonBodycam.Reset();
		}
	}

	/// <summary>
	/// A null config entry counts as off, so the check fails rather than throwing.
	/// </summary>
	internal bool KeepsFirstPersonCameraFacing(object character)
	{
		if (firstPersonDistanceApplied && Plugin.CameraImprovementsEnabled && Plugin.EnableFirstPersonCamera != null && Plugin.EnableFirstPersonCamera.Value)
		{
			return character == firstPersonRenderingPlayer;
		}
		return false;
	}

	/// <summary>
	/// Passing hidden false or a destroyed player restores every recorded renderer instead of
	/// hiding.
	/// </summary>
	private void SetFirstPersonPlayerRendering(Component player, bool hidden)
	{
		if (!hidden || !player)
		{
			RestoreFirstPersonPlayerRendering();
			return;
		}
		Transform transform = player.transform;
		EnsureReflection();
		// Reuses the cached player when its transform matches; otherwise re-reads the local player
		// through reflection, so a component that is not the local player's fails the check below.
		player = ((!firstPersonRenderingPlayer || firstPersonRenderingPlayer.transform != transform) ? (ReadStaticMember(localPlayerMember) as Component) : firstPersonRenderingPlayer);
		if (!player || player.transform != transform)
		{
			RestoreFirstPersonPlayerRendering();
			return;
		}
		// Switching to a new root restores the previous player's renderers first, so saved flags
		// from two players never share the dictionary.
		if (firstPersonHiddenPlayerRoot != transform)
		{
			RestoreFirstPersonPlayerRendering();
			firstPersonHiddenPlayerRoot = transform;
			firstPersonRenderingPlayer = player;
		}
		RefreshFirstPersonEquipment(player);
		// The renderer scan is throttled to once every 0.5 s of unscaled time, and the sets from
		// the last scan drive the visibility pass in between. For example, a scan at 10.0 s sets
		// the next one for 10.5 s.
		if (Time.unscaledTime >= nextFirstPersonRendererRefreshAt)
		{
			nextFirstPersonRendererRefreshAt = Time.unscaledTime + 0.5f;
			firstPersonPlayerCurrentRenderers.Clear();
			firstPersonEquippedRenderers.Clear();
			firstPersonHeldRenderers.Clear();
			firstPersonHasHeldGeometry = false;
			firstPersonRendererQuery.Clear();
			player.GetComponentsInChildren(includeInactive: true, firstPersonRendererQuery);
			for (int i = 0; i < firstPersonRendererQuery.Count; i++)
			{
				Renderer renderer = firstPersonRendererQuery[i];
				if (renderer && renderer.transform.IsChildOf(transform))
				{
					firstPersonPlayerCurrentRenderers.Add(renderer);
					// Saves the flag only the first time a renderer is seen, so the stored value
					// is the one from before hiding and later scans never capture a flag this code
					// set.
					if (!firstPersonPlayerOriginalForceRenderingOff.ContainsKey(renderer))
					{
						firstPersonPlayerOriginalForceRenderingOff[renderer] = renderer.forceRenderingOff;
					}
					// A renderer counts as held only while equipped items are shown; the
					// held-geometry flag turns true only for an enabled held renderer.
					bool isHeld = firstPersonShowEquipped && IsFirstPersonHeldRenderer(renderer);
					if (isHeld)
					{
						firstPersonHeldRenderers.Add(renderer);
					}
					firstPersonHasHeldGeometry |= isHeld && renderer.enabled;
					// Body renderers join the shown set only while the body is visible; held
					// renderers always join it.
					if (isHeld || (firstPersonBody.Visible && IsFirstPersonBodyRenderer(renderer)))
					{
						firstPersonEquippedRenderers.Add(renderer);
					}
				}
			}
			firstPersonRendererQuery.Clear();
			firstPersonPlayerRendererScratch.Clear();
			UpdateFirstPersonEquipmentAnimator(player);
			// Finds recorded renderers that this scan no longer found under the player. They go
			// into a scratch list because the dictionary cannot be changed while it is being
			// enumerated.
			foreach (KeyValuePair<Renderer, bool> item in firstPersonPlayerOriginalForceRenderingOff)
			{
				if (!firstPersonPlayerCurrentRenderers.Contains(item.Key))
				{
					firstPersonPlayerRendererScratch.Add(item.Key);
				}
			}
			for (int j = 0; j < firstPersonPlayerRendererScratch.Count; j++)
			{
				Renderer staleRenderer = firstPersonPlayerRendererScratch[j];
				// A destroyed renderer fails Unity's bool check, so only its entry is dropped and
				// no flag is written.
				if (staleRenderer)
				{
					staleRenderer.forceRenderingOff = firstPersonPlayerOriginalForceRenderingOff[staleRenderer];
				}
				firstPersonPlayerOriginalForceRenderingOff.Remove(staleRenderer);
			}
			firstPersonPlayerRendererScratch.Clear();
		}
		// Held items hide only when the setting is on and zoom is active above 5x magnification.
		// For example, 4x leaves them visible and 6x hides them.
		bool hideHeldWhenZoomed = Plugin.HideFirstPersonHeldItemsWhenZoomed != null && Plugin.HideFirstPersonHeldItemsWhenZoomed.Value && cameraZoomActive && cameraZoomMagnification > 5f;
		firstPersonVisibleGeometry = false;
		foreach (KeyValuePair<Renderer, bool> entry in firstPersonPlayerOriginalForceRenderingOff)
		{
			if (entry.Key)
			{
				// Shown renderers get their original flag back, so one that was already forced off
				// stays off; every other recorded renderer is forced off. The write is skipped
				// when the value is unchanged.
				bool shown = firstPersonEquippedRenderers.Contains(entry.Key) && (!hideHeldWhenZoomed || !firstPersonHeldRenderers.Contains(entry.Key));
				bool forceOff = (shown ? entry.Value : true);
				if (entry.Key.forceRenderingOff != forceOff)
				{
					entry.Key.forceRenderingOff = forceOff;
				}
				// Set when at least one shown renderer actually draws, meaning it was not
				// originally forced off and is enabled; BeginFirstPersonMotionBlurGuard reads this
				// flag.
				firstPersonVisibleGeometry |= shown && !entry.Value && entry.Key.enabled;
			}
		}
	}

	/// <summary>
	/// The known body renderer always counts. Anything under the bodycam head, helmet, hair or
	/// beard does not, and neither does a held renderer. Everything else counts, and the head test
	/// runs before the others.
	/// </summary>
	private bool IsFirstPersonBodyRenderer(Renderer renderer)
	{
		if (renderer == firstPersonBody.Renderer)
		{
			return true;
		}
		if (firstPersonBodycam.Head && renderer.transform.IsChildOf(firstPersonBodycam.Head))
		{
			return false;
		}
		if ((firstPersonHelmet && renderer.transform.IsChildOf(firstPersonHelmet)) || (firstPersonHair && renderer.transform.IsChildOf(firstPersonHair)) || (firstPersonBeard && renderer.transform.IsChildOf(firstPersonBeard)))
		{
			return false;
		}
		if (IsFirstPersonHeldRenderer(renderer))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// A renderer is held when it sits under either hand visual or either hand transform. Destroyed
	/// or unset anchors are skipped rather than matched.
	/// </summary>
	private bool IsFirstPersonHeldRenderer(Renderer renderer)
	{
		Transform transform = renderer.transform;
		if ((!firstPersonRightVisual || !transform.IsChildOf(firstPersonRightVisual)) && (!firstPersonLeftVisual || !transform.IsChildOf(firstPersonLeftVisual)) && (!firstPersonRightHand || !transform.IsChildOf(firstPersonRightHand)))
		{
			if (!firstPersonLeftHand)
			{
				return false;
			}
			return transform.IsChildOf(firstPersonLeftHand);
		}
		return true;
	}

	/// <summary>
	/// Writes each recorded renderer's original forceRenderingOff back, skipping destroyed ones,
	/// then clears every set and cached transform. It also resets firstPersonTemporalLogged, which
	/// lets the motion-blur log line print again.
	/// </summary>
	private void RestoreFirstPersonPlayerRendering()
	{
		RestoreFirstPersonEquipmentAnimator();
		firstPersonBody.Reset();
		firstPersonBodycam.Reset();
		firstPersonMotionBlur.Reset();
		firstPersonVisibleGeometry = (firstPersonBodycamEnabled = (firstPersonTemporalLogged = false));
		firstPersonHelmet = (firstPersonHair = (firstPersonBeard = null));
		foreach (KeyValuePair<Renderer, bool> item in firstPersonPlayerOriginalForceRenderingOff)
		{
			if (item.Key)
			{
				item.Key.forceRenderingOff = item.Value;
			}
		}
		firstPersonPlayerOriginalForceRenderingOff.Clear();
		firstPersonPlayerCurrentRenderers.Clear();
		firstPersonPlayerRendererScratch.Clear();
		firstPersonEquippedRenderers.Clear();
		firstPersonHeldRenderers.Clear();
		firstPersonRendererQuery.Clear();
		firstPersonHiddenPlayerRoot = null;
		firstPersonRenderingPlayer = null;
		firstPersonVisEquipment = null;
		firstPersonLeftVisual = (firstPersonRightVisual = (firstPersonLeftHand = (firstPersonRightHand = null)));
		firstPersonOwnedLod = (firstPersonShowEquipped = false);
		firstPersonHasHeldGeometry = false;
		firstPersonEquipmentReadFrame = -1;
		nextFirstPersonRendererRefreshAt = 0f;
	}

	/// <summary>
	/// Returns false for any camera other than the tracked first-person one. When first-person mode
	/// is off it restores the original near clip; true means the near clip was applied to a
	/// gameplay camera.
	/// </summary>
	internal bool TryApplyFirstPersonNearClip(object gameCamera)
	{
		if (gameCamera != firstPersonCameraInstance)
		{
			return false;
		}
		if (!firstPersonDistanceApplied || !Plugin.CameraImprovementsEnabled || Plugin.EnableFirstPersonCamera == null || !Plugin.EnableFirstPersonCamera.Value)
		{
			RestoreFirstPersonNearClip();
			return false;
		}
		Camera cameraFromGameCamera = GetCameraFromGameCamera(gameCamera);
		if (!cameraFromGameCamera || !IsGameplayCamera(cameraFromGameCamera))
		{
			return false;
		}
		ApplyFirstPersonNearClip(cameraFromGameCamera);
		return true;
	}

	/// <summary>
	/// The original near clip is captured only when the target camera changes, after the previous
	/// camera is restored. Repeated calls therefore derive from the unmodified value instead of
	/// compounding.
	/// </summary>
	private void ApplyFirstPersonNearClip(Camera camera)
	{
		if (firstPersonNearClipCamera != camera)
		{
			RestoreFirstPersonNearClip();
			firstPersonNearClipCamera = camera;
			firstPersonOriginalNearClip = camera.nearClipPlane;
		}
		camera.nearClipPlane = FirstPersonEquipmentPolicy.StableNearClip(firstPersonOriginalNearClip);
	}

	private void RestoreFirstPersonNearClip()
	{
		if (firstPersonNearClipCamera)
		{
			firstPersonNearClipCamera.nearClipPlane = firstPersonOriginalNearClip;
		}
		firstPersonNearClipCamera = null;
	}

	/// <summary>
	/// Returns worldPosition in the local space of the ship or boat parent the player stands on, or
	/// unchanged when there is none. The platform lookup refreshes when the rendering player
	/// changes or after the interval held in CameraCylinderSafetySkin elapses.
	/// </summary>
	private Vector3 GetFirstPersonAnimationReference(Vector3 worldPosition, Transform player)
	{
		EnsureFirstPersonEquipmentReflection();
		if (firstPersonAnimationPlayer != firstPersonRenderingPlayer || Time.unscaledTime >= firstPersonNextPlatformReadAt)
		{
			firstPersonAnimationPlayer = firstPersonRenderingPlayer;
			firstPersonNextPlatformReadAt = Time.unscaledTime + CameraCylinderSafetySkin;
			Component ship = null;
			// An exception from the standing-ship lookup leaves ship null, so the parent-boat
			// fallback applies.
			try
			{
				if (firstPersonStandingShip != null)
				{
					ship = firstPersonStandingShip(firstPersonRenderingPlayer);
				}
			}
			catch
			{
			}
			Transform platform = (ship ? ship.transform : null);
			if (!platform && player.parent && IsBoatObject(player.parent))
			{
				platform = player.parent;
			}
			// A platform change resets sway state, so sway is not carried between two coordinate
			// spaces.
			if (platform != firstPersonAnimationPlatform)
			{
				firstPersonAnimationPlatform = platform;
				firstPersonSwayPositionReady = false;
				firstPersonSwaySpeed = 0f;
			}
		}
		if (!firstPersonAnimationPlatform)
		{
			return worldPosition;
		}
		return firstPersonAnimationPlatform.InverseTransformPoint(worldPosition);
	}

	/// <summary>
	/// Clearing the player and zeroing the deadline forces the next
	/// GetFirstPersonAnimationReference call to look the platform up again.
	/// </summary>
	private void ResetFirstPersonAnimationReference()
	{
		firstPersonAnimationPlatform = null;
		firstPersonAnimationPlayer = null;
		firstPersonNextPlatformReadAt = 0f;
	}

	/// <summary>
	/// Only the tracked equipment animator in active first-person mode is queued. False tells the
	/// caller the parameter was not taken.
	/// </summary>
	internal bool QueueFirstPersonLocomotion(Animator animator, int hash, float value, float damp)
	{
		if ((object)animator == firstPersonEquipmentAnimator && firstPersonDistanceApplied && Plugin.CameraImprovementsEnabled)
		{
			return firstPersonAnimationParameters.Queue(animator, hash, value, damp);
		}
		return false;
	}

	internal void CancelFirstPersonLocomotion(Animator animator, int hash)
	{
		firstPersonAnimationParameters.Cancel(animator, hash);
	}

	/// <summary>
	/// Outside active composed zoom, or with improvements off, result stays the zero vector and the
	/// method returns false.
	/// </summary>
	internal bool TryProjectZoomWorldAnchor(Camera camera, Vector3 point, bool viewport, out Vector3 result)
	{
		result = default(Vector3);
		if (!IsComposedCameraZoomActive(camera) || !Plugin.CameraImprovementsEnabled)
		{
			return false;
		}
		return cameraZoomHudProjection.TryProject(camera, cameraZoomAppliedFov, point, viewport, out result);
	}

	/// <summary>
	/// When the bodycam pose succeeds, its position replaces the base position. Its rotation is
	/// composed only while sway is off, since sway rotation is applied otherwise. The crouch offset
	/// is dropped when bodycam steps are on. The final position goes through the world-collision
	/// constraint after the vertical offset is added.
	/// </summary>
	private void ApplyFirstPersonPresentationPose(Camera camera)
	{
		ApplyFirstPersonRenderHeading(camera);
		bool swayEnabled = Plugin.EnableFirstPersonCameraSway != null && Plugin.EnableFirstPersonCameraSway.Value;
		float verticalOffset = firstPersonCrouchOffset;
		Vector3 worldPosition = firstPersonPresentationBasePosition;
		Quaternion presentationRotation = firstPersonPresentationBaseRotation;
		Vector3 position = Vector3.zero;
		Quaternion rotation = Quaternion.identity;
		bool bodycamStepsEnabled = Plugin.EnableFirstPersonBodycamSteps != null && Plugin.EnableFirstPersonBodycamSteps.Value;
		firstPersonBodycamPoseApplied = Plugin.EnableFirstPersonBodycam != null && Plugin.EnableFirstPersonBodycam.Value && firstPersonBodycam.TryGetPose(!bodycamStepsEnabled, presentationRotation, out position, out rotation);
		if (firstPersonBodycamPoseApplied)
		{
			worldPosition = position;
			if (!swayEnabled)
			{
				presentationRotation *= rotation;
			}
			verticalOffset = (bodycamStepsEnabled ? 0f : firstPersonCrouchOffset);
		}
		camera.transform.position = ConstrainFirstPersonWorldPosition(camera, worldPosition + Vector3.up * verticalOffset);
		camera.transform.rotation = presentationRotation * (swayEnabled ? firstPersonSwayRotation : Quaternion.identity);
	}

	/// <summary>
	/// Runs only for the effects camera in active first-person mode. Invalidating collision makes
	/// the constraint recompute against this render's position. The full pose is reapplied when the
	/// bodycam is on or its pose was applied last time; otherwise only the current position is
	/// constrained.
	/// </summary>
	private void RefreshFirstPersonPresentationAtRender(Camera camera)
	{
		if (!(camera != firstPersonEffectsCamera) && firstPersonDistanceApplied && Plugin.CameraImprovementsEnabled)
		{
			firstPersonWorldCollision.Invalidate();
			if (firstPersonBodycamEnabled || firstPersonBodycamPoseApplied)
			{
				ApplyFirstPersonPresentationPose(camera);
			}
			else
			{
				camera.transform.position = ConstrainFirstPersonWorldPosition(camera, camera.transform.position);
			}
			// Starts after the final camera position is set for this render.
			BeginFirstPersonMotionBlurGuard(camera);
		}
	}

	private void BeginFirstPersonMotionBlurGuard(Camera camera)
	{
		firstPersonMotionBlur.BeginRender(camera, firstPersonDistanceApplied && firstPersonVisibleGeometry);
		// Logs once per restore cycle, because only RestoreFirstPersonPlayerRendering clears
		// firstPersonTemporalLogged.
		if (!firstPersonTemporalLogged && firstPersonVisibleGeometry)
		{
			firstPersonTemporalLogged = true;
			Plugin.Debug($"First-person render: native motion vectors retained; motion blur suppression={firstPersonMotionBlur.Suppressed}, bodycam={firstPersonBodycamEnabled}.");
		}
	}

	/// <summary>
	/// Ignores the player's own colliders, placement-preview colliders and water surfaces. A null
	/// collider, or no local player, means the collider is not ignored.
	/// </summary>
	private bool ShouldIgnoreFirstPersonCollider(Collider collider)
	{
		if (!collider)
		{
			return false;
		}
		if (!TryGetLocalPlayer(out var player))
		{
			return false;
		}
		if (!IsOwnCollider(collider, player) && !IsPlacementPreviewCollider(collider, player))
		{
			return IsWaterSurfaceCollider(collider);
		}
		return true;
	}

	/// <summary>
	/// Pulls the requested position back along the path from the player center plus root offset.
	/// The sphere radius comes from the near clip, field of view and aspect. When first-person mode
	/// is off or there is no local player, the position passes through unchanged.
	/// </summary>
	private Vector3 ConstrainFirstPersonWorldPosition(Camera camera, Vector3 requested)
	{
		if (!camera || !firstPersonDistanceApplied || !Plugin.CameraImprovementsEnabled || !TryGetLocalPlayer(out var player))
		{
			return requested;
		}
		// A different player resets collision state and forces a new environment scan.
		if (firstPersonWorldPlayer != player)
		{
			firstPersonWorldCollision.Reset();
			firstPersonWorldPlayer = player;
			cameraEnvironmentScanReady = false;
		}
		// The predicate is created once and cached, so later calls do not allocate a delegate.
		firstPersonWorldIgnored = firstPersonWorldIgnored ?? new Predicate<Collider>(ShouldIgnoreFirstPersonCollider);
		Vector3 start = GetPlayerCenter(player) + firstPersonPresentationRootOffset;
		float radius = FirstPersonWorldCollision.LensRadius(FirstPersonEquipmentPolicy.StableNearClip(camera.nearClipPlane), camera.fieldOfView, camera.aspect);
		return firstPersonWorldCollision.Resolve(start, requested, radius, firstPersonWorldIgnored);
	}

	private void ResetFirstPersonWorld()
	{
		cameraEnvironmentCull.End(null);
		firstPersonWorldCollision.Reset();
		firstPersonWorldPlayer = null;
	}

	/// <summary>
	/// Collects renderers within 4 units of the camera for environment culling. It rescans when not
	/// ready, after 0.2 s, or after the camera moves at least 0.5 units (square magnitude 0.25);
	/// otherwise the previous list is reused.
	/// </summary>
	private void BeginCameraEnvironmentRender(Camera camera, Transform player)
	{
		Vector3 cameraPosition = camera.transform.position;
		if (!cameraEnvironmentScanReady || Time.unscaledTime >= cameraEnvironmentNextScan || (cameraPosition - cameraEnvironmentScanPosition).sqrMagnitude >= 0.25f)
		{
			cameraEnvironmentScanReady = true;
			cameraEnvironmentScanPosition = cameraPosition;
			cameraEnvironmentNextScan = Time.unscaledTime + 0.2f;
			cameraEnvironmentRenderers.Clear();
			if (!cameraEnvironmentRootTypeReady)
			{
				cameraEnvironmentRootTypeReady = true;
				cameraEnvironmentNetViewType = AccessTools.TypeByName("ZNetView");
			}
			// Colliders beyond the fixed buffer's length are dropped from this scan.
			int hitCount = Physics.OverlapSphereNonAlloc(cameraPosition, 4f, cameraEnvironmentHits, -1, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < hitCount; i++)
			{
				Collider collider = cameraEnvironmentHits[i];
				if (!collider || IsOwnCollider(collider, player) || IsPlacementPreviewCollider(collider, player))
				{
					continue;
				}
				// Picks a root from the LODGroup ancestor first, then a ZNetView ancestor (type
				// found once by name), then the collider's parent, then the collider itself.
				LODGroup lodGroup = collider.GetComponentInParent<LODGroup>();
				Transform root = (lodGroup ? lodGroup.transform : null);
				if (!root && cameraEnvironmentNetViewType != null)
				{
					Component netView = collider.GetComponentInParent(cameraEnvironmentNetViewType);
					if (netView)
					{
						root = netView.transform;
					}
				}
				if (!root)
				{
					root = (collider.transform.parent ? collider.transform.parent : collider.transform);
				}
				// Renderer arrays are cached per root, holding only the renderers active when
				// first cached. The cache is wiped whole once it reaches 512 roots to bound its
				// growth.
				if (!cameraEnvironmentRoots.TryGetValue(root, out var renderers))
				{
					if (cameraEnvironmentRoots.Count >= 512)
					{
						cameraEnvironmentRoots.Clear();
					}
					cameraEnvironmentRoots[root] = (renderers = root.GetComponentsInChildren<Renderer>(false));
				}
				for (int j = 0; j < renderers.Length; j++)
				{
					if (renderers[j])
					{
						cameraEnvironmentRenderers.Add(renderers[j]);
					}
				}
			}
		}
		cameraEnvironmentCull.Begin(camera, cameraEnvironmentRenderers);
	}

	private void ResetCameraEnvironment()
	{
		cameraEnvironmentCull.End(null);
		cameraEnvironmentRenderers.Clear();
		cameraEnvironmentRoots.Clear();
		cameraEnvironmentScanReady = false;
	}

	private static bool UsesAdvancedHeightCollision(bool advancedActive)
	{
		if (advancedActive && Plugin.EnableAdvancedCameraHeightClearance != null)
		{
			return Plugin.EnableAdvancedCameraHeightClearance.Value;
		}
		return false;
	}

	/// <summary>
	/// Converts to System.Numerics for CameraCollisionOrbit and back to Unity's vector type.
	/// </summary>
	private static Vector3 GetCameraCollisionOrbitAnchor(Vector3 eye, Vector3 requested, bool horizontalOnly)
	{
		System.Numerics.Vector3 anchor = CameraCollisionOrbit.GetAnchor(ContactVector(eye), ContactVector(requested), horizontalOnly);
		return new Vector3(anchor.X, anchor.Y, anchor.Z);
	}

	private static Vector3 RetractCameraCollisionOrbit(Vector3 anchor, Vector3 requested, float safeDistance)
	{
		System.Numerics.Vector3 retracted = CameraCollisionOrbit.Retract(ContactVector(anchor), ContactVector(requested), safeDistance);
		return new Vector3(retracted.X, retracted.Y, retracted.Z);
	}

	/// <summary>
	/// Cached per frame and camera instance. The default is the character eye. When the offset
	/// method and pivot eye are available, the eye is the pivot minus the camera offset; for
	/// example, pivot (0,2,0) and offset (0,0.3,-1) give (0,1.7,1). Any exception falls back to the
	/// raw eye and player position.
	/// </summary>
	private bool TryGetCameraRenderEyePosition(object gameCameraInstance, out Vector3 position)
	{
		position = Vector3.zero;
		if (gameCameraInstance == null)
		{
			return false;
		}
		if (cameraRenderAnchorFrame == Time.frameCount && cameraRenderAnchorInstance == gameCameraInstance)
		{
			position = cameraRenderEyePosition;
			return true;
		}
		if (!TryGetCharacterEyePosition(out var eyePosition) || !TryGetLocalPlayer(out var player))
		{
			return false;
		}
		EnsureGameCameraReflection(gameCameraInstance.GetType());
		position = eyePosition;
		cameraRenderedPlayerPosition = player.position;
		try
		{
			if (gameCameraGetCameraOffsetMethod != null && TryGetCameraPivotEyePosition(gameCameraInstance, out var pivotEyePosition))
			{
				cameraRenderOffsetArguments[0] = ReadStaticMember(localPlayerMember);
				if (gameCameraGetCameraOffsetMethod.Invoke(gameCameraInstance, cameraRenderOffsetArguments) is Vector3 cameraOffset)
				{
					position = pivotEyePosition - cameraOffset;
					// The rendered player position comes from the base-offset field when readable;
					// otherwise the player position is shifted by the same delta the eye moved.
					cameraRenderedPlayerPosition = ((gameCameraCurrentBaseOffsetField != null && CameraRuntimeAccess.TryValue<Vector3>(gameCameraCurrentBaseOffsetField, gameCameraInstance, out var baseOffset)) ? (position - baseOffset) : (player.position + position - eyePosition));
				}
			}
		}
		catch
		{
			position = eyePosition;
			cameraRenderedPlayerPosition = player.position;
		}
		finally
		{
			// Clears the shared argument slot so the array holds no reference to the player
			// between calls.
			cameraRenderOffsetArguments[0] = null;
		}
		cameraRenderAnchorInstance = gameCameraInstance;
		cameraRenderAnchorFrame = Time.frameCount;
		cameraRenderEyePosition = position;
		return true;
	}

	/// <summary>
	/// Falls back to the transform position when no render eye can be computed.
	/// </summary>
	private Vector3 GetCameraRenderedPlayerPosition(object gameCameraInstance, Transform player)
	{
		if (!TryGetCameraRenderEyePosition(gameCameraInstance, out var _))
		{
			return player.position;
		}
		return cameraRenderedPlayerPosition;
	}

	/// <summary>
	/// Places the anchor at eye height above the rendered player position.
	/// </summary>
	private Vector3 GetCameraRenderCharacterSideAnchor(object gameCameraInstance, Vector3 eye)
	{
		if (!TryGetCameraRenderEyePosition(gameCameraInstance, out var _))
		{
			return GetCameraCharacterSideAnchor(eye);
		}
		return new Vector3(cameraRenderedPlayerPosition.x, eye.y, cameraRenderedPlayerPosition.z);
	}

	private void ResetCameraRenderAnchor()
	{
		cameraRenderAnchorInstance = null;
		cameraRenderAnchorFrame = -1;
		cameraRenderEyePosition = (cameraRenderedPlayerPosition = Vector3.zero);
	}

	private static System.Numerics.Vector3 ContactVector(Vector3 p)
	{
		return new System.Numerics.Vector3(p.x, p.y, p.z);
	}

	/// <summary>
	/// Backface hits are enabled only for the query, and the previous setting is restored. A full
	/// buffer may mean truncated results, so the allocating query runs again and hits then refers
	/// to the new array, not buffer. For example, a 16-slot buffer with 16 hits triggers the
	/// re-query.
	/// </summary>
	private static int QueryCameraSurfaces(Vector3 origin, Vector3 direction, float distance, float radius, RaycastHit[] buffer, int mask, out RaycastHit[] hits)
	{
		bool queriesHitBackfaces = Physics.queriesHitBackfaces;
		Physics.queriesHitBackfaces = true;
		try
		{
			hits = buffer;
			int hitCount = ((radius > 0f) ? Physics.SphereCastNonAlloc(origin, radius, direction, buffer, distance, mask, QueryTriggerInteraction.Ignore) : Physics.RaycastNonAlloc(origin, direction, buffer, distance, mask, QueryTriggerInteraction.Ignore));
			if (hitCount < buffer.Length)
			{
				return hitCount;
			}
			hits = ((radius > 0f) ? Physics.SphereCastAll(origin, radius, direction, distance, mask, QueryTriggerInteraction.Ignore) : Physics.RaycastAll(origin, direction, distance, mask, QueryTriggerInteraction.Ignore));
			return hits.Length;
		}
		finally
		{
			Physics.queriesHitBackfaces = queriesHitBackfaces;
		}
	}

	private static bool RaycastCameraSurface(Collider collider, Ray ray, float distance, out RaycastHit hit)
	{
		bool queriesHitBackfaces = Physics.queriesHitBackfaces;
		Physics.queriesHitBackfaces = true;
		try
		{
			bool result = collider.Raycast(ray, out hit, distance);
			// A backface hit has a normal pointing along the ray; flipping it makes every reported
			// normal face back toward the ray origin.
			if (result && Vector3.Dot(hit.normal, ray.direction) > 0f)
			{
				hit.normal = -hit.normal;
			}
			return result;
		}
		finally
		{
			Physics.queriesHitBackfaces = queriesHitBackfaces;
		}
	}

	/// <summary>
	/// False when the local player or its eye transform is missing.
	/// </summary>
	private bool TryGetCharacterEyePosition(out Vector3 position)
	{
		position = Vector3.zero;
		EnsureReflection();
		Component localPlayer = ReadStaticMember(localPlayerMember) as Component;
		if (!localPlayer)
		{
			return false;
		}
		Transform eye = ReadMember(playerEyeMember, localPlayer) as Transform;
		if (!eye)
		{
			return false;
		}
		position = eye.position;
		return true;
	}

	/// <summary>
	/// Uses this frame's rendered player position when the render anchor was computed this frame;
	/// otherwise the local player's position; with neither, the eye itself.
	/// </summary>
	private Vector3 GetCameraCharacterSideAnchor(Vector3 eyePosition)
	{
		if (cameraRenderAnchorFrame == Time.frameCount && cameraRenderAnchorInstance != null)
		{
			return new Vector3(cameraRenderedPlayerPosition.x, eyePosition.y, cameraRenderedPlayerPosition.z);
		}
		if (!TryGetLocalPlayer(out var player))
		{
			return eyePosition;
		}
		return new Vector3(player.position.x, eyePosition.y, player.position.z);
	}

	/// <summary>
	/// Lazily creates a hidden, unsaved, disabled trigger sphere on layer 2, used only as a shape
	/// for ComputePenetration. The radius is clamped to at least 0.001, and properties are written
	/// only when they differ. Always returns true.
	/// </summary>
	private bool PrepareCameraContactSphereProbe(float radius)
	{
		if (!cameraContactSphereProbe)
		{
			cameraContactSphereProbeObject = new GameObject("ImmersiveCameraEnhancedContactProbe")
			{
				hideFlags = HideFlags.HideAndDontSave,
				layer = 2
			};
			cameraContactSphereProbe = cameraContactSphereProbeObject.AddComponent<SphereCollider>();
			cameraContactSphereProbe.enabled = false;
			cameraContactSphereProbe.isTrigger = true;
		}
		float clampedRadius = Mathf.Max(0.001f, radius);
		if (cameraContactSphereProbe.radius != clampedRadius)
		{
			cameraContactSphereProbe.radius = clampedRadius;
		}
		if (cameraContactSphereProbe.center != Vector3.zero)
		{
			cameraContactSphereProbe.center = Vector3.zero;
		}
		Transform transform = cameraContactSphereProbe.transform;
		if (transform.localScale != Vector3.one)
		{
			transform.localScale = Vector3.one;
		}
		return true;
	}

	private bool TryGetCameraSpherePenetration(Collider collider, Vector3 position, float radius, out Vector3 normal, out float depth)
	{
		normal = Vector3.zero;
		depth = 0f;
		if (!collider || !PrepareCameraContactSphereProbe(radius))
		{
			return false;
		}
		// Uses the collider's current pose; normal and depth give the direction and distance that
		// separate the probe from the collider.
		return Physics.ComputePenetration(cameraContactSphereProbe, position, Quaternion.identity, collider, collider.transform.position, collider.transform.rotation, out normal, out depth);
	}

	/// <summary>
	/// Casts from the character side toward position against one collider, with 0.01 extra distance
	/// to catch a surface at the endpoint. Offsets of 0.001 or less return false before the
	/// direction is normalized.
	/// </summary>
	private static bool TryGetCharacterSideSurface(Collider collider, Vector3 position, Vector3 characterSide, out RaycastHit hit)
	{
		hit = default(RaycastHit);
		Vector3 offset = position - characterSide;
		float distance = offset.magnitude;
		if (distance <= 0.001f)
		{
			return false;
		}
		return RaycastCameraSurface(collider, new Ray(characterSide, offset / distance), distance + 0.01f, out hit);
	}
}
