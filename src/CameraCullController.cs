/*
 * Declares the instance state of a sealed, partial MonoBehaviour. The state includes cached
 * reflection metadata (Type, MemberInfo, MethodInfo, FieldInfo, PropertyInfo) and typed delegates.
 * It also holds references to Unity objects such as cameras, colliders, meshes, materials and
 * textures, along with Unity value types, float timestamps, counters and tuning constants. Because
 * the class is partial, each field declared here is one store shared by every member of the class,
 * wherever that member is written. Three fields are static and hold one value for all instances;
 * the rest live and die with one component instance. Apart from initializers and constants, the
 * only code is GetEffectiveCameraLensRadius, which returns CameraLensRadius.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CameraCull
{
    internal sealed partial class CameraCullController : MonoBehaviour
    {
        /// <summary>
        /// Static, so one array is shared by every controller instance and stays reachable for the
        /// life of the application domain. Type objects taken from loaded assemblies stay valid for
        /// that whole time.
        /// </summary>
        private static Type[] boatComponentTypes;
        /// <summary>
        /// A separate flag is needed because a null or empty array cannot show by itself whether a
        /// lookup has already run. Being static, the flag is also shared by every instance.
        /// </summary>
        private static bool boatComponentTypesResolved;

        /// <summary>
        /// Unity objects such as this Transform can be destroyed while the field still holds the
        /// reference. Unity's overloaded == then reports the field as equal to null, but the ?. and
        /// ?? operators and ReferenceEquals see a live C# reference and do not.
        /// </summary>
        private Transform firstPersonHiddenPlayerRoot;
        private float nextFirstPersonRendererRefreshAt;

        private GameObject occlusionCylinderObject;
        private CapsuleCollider occlusionCylinderCollider;
        /// <summary>
        /// Array fields start as null until assigned, so reading Length or indexing before
        /// assignment throws NullReferenceException.
        /// </summary>
        private GameObject[] occlusionCylinderSlices;
        private SphereCollider[] occlusionCylinderSliceColliders;
        /// <summary>
        /// A Material created in code is not reclaimed by garbage collection. It stays alive in the
        /// engine until Object.Destroy or Resources.UnloadUnusedAssets releases it, so clearing
        /// this field alone frees nothing.
        /// </summary>
        private Material debugCylinderMaterial;
        /// <summary>
        /// Vector3 fields start at Vector3.zero, which is also a valid world position. A zero value
        /// here therefore cannot show whether the field was ever written, and a bool kept beside it
        /// has to carry that information.
        /// </summary>
        private Vector3 debugCameraSweepStart;
        private Vector3 debugCameraSweepEnd;
        private Vector3 debugCameraSweepSafeLimit;
        private float debugCameraSweepRadius;
        private bool debugCameraSweepHitThisFrame;
        private bool debugCameraSweepReady;
        private bool debugCameraSweepUsesCustomCylinder;
        private Vector3 debugCylinderStart;
        private Vector3 debugCylinderEnd;
        private float debugCylinderCameraT;
        private float debugCylinderCameraRadius;
        private float debugCylinderRearRadius;
        private float debugCylinderGrowthExponent;
        private bool debugCylinderReady;
        private Vector3 mainVolumeStart;
        private Vector3 mainVolumeEnd;
        private Vector3 mainVolumeCharacterCenter;
        private float mainVolumeCameraT;
        private float mainVolumeCameraRadius;
        private float mainVolumeRearRadius;
        private float mainVolumeGrowthExponent;
        private bool mainVolumeReady;
        private Vector3 previousPlayerPosition;
        private bool previousPlayerPositionReady;
        private int spatialQueryCursor;
        private bool temporaryLeavesOnlyActive;
        private int towardCameraMovementFrames;
        private bool modResetApplied;
        /// <summary>
        /// The Coroutine handle is only needed to stop one particular run with StopCoroutine. Unity
        /// stops every coroutine of a MonoBehaviour when its GameObject is deactivated or the
        /// component is destroyed, but this field keeps its old value afterwards.
        /// </summary>
        private Coroutine scanRoutine;
        /// <summary>
        /// Set when a renderer scan starts; ResetWorldState clears it, so the next frame with a
        /// player and camera scans again.
        /// </summary>
        private bool renderersDiscovered;

        // World cells are fixed at 16 m on X and Z.
        private const float VegetationGridCellSize = 16f;

        /// <summary>
        /// A destroyed Camera, for example after a scene unload, compares equal to null under
        /// Unity's == even though this field still refers to it. Test with == rather than ?. before
        /// use.
        /// </summary>
        private Camera cachedCamera;
        private float cameraBasePositionReferenceDistance;

        /// <summary>
        /// Storing reflection handles lets one lookup by name serve many later reads. A field typed
        /// MemberInfo can hold either a FieldInfo or a PropertyInfo, so reading through it needs a
        /// check of the concrete type before GetValue is called.
        /// </summary>
        private Type hudType;
        private MemberInfo hudInstanceMember;
        private MemberInfo hudCrosshairMember;
        private MemberInfo hudCrosshairBowMember;
        /// <summary>
        /// Kept apart from the handles because a handle left null can mean either a lookup that
        /// found nothing or one that was never made.
        /// </summary>
        private bool hudReflectionResolved;
        private Component cachedHudInstance;
        private RectTransform cachedMainCrosshairRect;
        private RectTransform cachedBowCrosshairRect;
        private Vector2 mainCrosshairHomePosition;
        private Vector2 bowCrosshairHomePosition;

        private Type playerType;
        private MemberInfo localPlayerMember;
        private MemberInfo playerBoatMember;
        /// <summary>
        /// MethodInfo.Invoke needs an object[] of arguments and boxes a value-type result such as
        /// bool on every call. A typed delegate bound once with Delegate.CreateDelegate calls the
        /// same method without those allocations.
        /// </summary>
        private MethodInfo playerBoatMethod;
        private MethodInfo playerIsAttachedToShipMethod;
        private MethodInfo playerGetAttachPointMethod;
        private MethodInfo playerIsSittingMethod;
        private MemberInfo playerSeatMember;
        private MemberInfo playerSittingMember;
        private MemberInfo playerAttachedToShipMember;
        private MethodInfo playerIsCrouchingMethod;
        private MethodInfo playerIsSwimmingMethod;
        /// <summary>
        /// A parameterless Func&lt;bool&gt; bound to an instance method is fixed to that one target
        /// object. The delegate therefore answers only for the object it was made from, and this
        /// Component field records which object that was.
        /// </summary>
        private Component swimmingDelegatePlayer;
        private Func<bool> localPlayerSwimmingDelegate;
        private bool swimmingDelegateBindFailed;
        private bool swimmingDelegateFailureLogged;
        private MemberInfo playerCrouchToggledMember;
        private MemberInfo playerMoveDirMember;
        private MemberInfo playerCurrentVelocityMember;
        private MemberInfo playerRightItemMember;
        private MemberInfo playerLeftItemMember;

        /// <summary>
        /// A MemberInfo reads only objects of the type it came from or of a subclass. Passing any
        /// other object to GetValue throws, with ArgumentException for a field and TargetException
        /// for a property. Keeping the Type beside the member lets such a mismatch be detected
        /// before the read.
        /// </summary>
        private Type cachedItemDataType;
        private MemberInfo itemSharedMember;

        private Type cachedItemSharedType;
        private MemberInfo itemNameMember;

        private MemberInfo placementGhostMember;
        private Transform activePlacementGhost;

        private Type menuType;
        private MemberInfo menuInstanceMember;
        private MemberInfo menuRootMember;
        private MethodInfo menuIsVisibleMethod;
        private Type minimapType;
        /// <summary>
        /// Separate typed slots let the reader call PropertyInfo.GetValue or FieldInfo.GetValue
        /// directly. A static member is read by passing null as the target.
        /// </summary>
        private MethodInfo minimapIsOpenMethod;
        private PropertyInfo minimapInstanceProperty;
        private FieldInfo minimapInstanceField;
        private FieldInfo minimapLargeMapField;
        private bool minimapReflectionResolved;

        private Type advancedPieceType;
        private MethodInfo pieceIsPlacedByPlayerMethod;
        private bool advancedPieceReflectionResolved;
        private Func<bool> inventoryIsVisible;
        private MethodInfo inventoryIsVisibleMethod;
        private bool inventoryVisibilityResolved;
        private bool gameMenuVisible;
        private bool cameraInputBlocked;
        private Type configurationManagerType;
        private MemberInfo configurationManagerDisplayingWindowMember;
        private Component configurationManagerInstance;
        /// <summary>
        /// At a value near 100,000, a float timestamp can only step in units of 1/128, about
        /// 0.0078. Intervals of a few hundredths lose resolution once such values grow large.
        /// </summary>
        private float nextConfigurationManagerLookupAt;
        private float nextConfigurationManagerTypeLookupAt;
        private const float DefaultShapeQueryInterval = 0.6f;
        private string tokenSource = String.Empty,
            protectedTokenSource = String.Empty;
        private const float YoungTreeProbeHeight = 6f;
        private const float YoungTreeProbeRadiusMultiplier = 3f;
        private const float YoungTreeProbeMaxRadius = 4f;
        private const float OccluderExitPadding = 0.2f;
        private const float CameraPositionHistoryResetDistance = 50f;
        private const float CollisionDistanceCommitDelay = 2f;
        private const float CollisionDistanceStableRange = 5f;
        private const float CollisionDistanceMinimumSourceDistance = 5f;
        private const float CollisionDistanceMinimumTargetDistance = 3f;
        /// <summary>
        /// Internal const values are compiled into every place that reads them. Together, the
        /// radius and the skin come to 0.42 + 0.08 = 0.50.
        /// </summary>
        internal const float CameraLensRadius = 0.42f;
        internal const float CameraLensSkin = 0.08f;
        private const float CameraCollisionDebugRetention = 30f;
        private const float CameraCylinderSafetySkin = 0.1f;
        private const float CameraCollisionRecoveryMaxFrameTime = 0.05f;
        private const float AdvancedCameraEdgeRadius = 0.45f;
        private const float VegetationSideEnterThreshold = -0.25f;
        private const float VegetationSideExitThreshold = -0.8f;

        private const int MaxRendererProbesPerQuery = 0;
        private const int MaxMeshCacheEntries = 256;
        private const float VerboseStatusInterval = 15f;
        private const int MaxYoungTreeProbes = 96;
        private const float YoungTreeProbeRange = 48f;
        private const float CollisionDistancePendingGrace = 0.2f;
        private const float CollisionDistanceClearDelay = 0.2f;
        private const float CameraCylinderClearDelay = 0.2f;

        private MemberInfo gameCameraCameraMember;
        private FieldInfo gameCameraDistanceField;
        private FieldInfo gameCameraMinDistanceField;
        private FieldInfo gameCameraMaxDistanceField;
        private FieldInfo gameCameraMaxDistanceBoatField;
        /// <summary>
        /// Typed as object because the instance's type is known only through reflection.
        /// FieldInfo.GetValue and SetValue take an object target, and SetValue on a float field
        /// receives the value boxed.
        /// </summary>
        private object cameraDistanceLimitOverrideInstance;
        /// <summary>
        /// Both floats start at 0, which is also a legal distance, so they cannot show by
        /// themselves whether a value has been captured.
        /// </summary>
        private float originalCameraMaxDistance;
        private float originalCameraMaxDistanceBoat;
        private bool cameraDistanceLimitsOverridden;
        private FieldInfo gameCameraZoomSensitivityField;
        private object cameraScrollSensitivityInstance;
        private float cameraScrollReadValue;
        private float cameraScrollScaledInput;
        private float cameraScrollScaledValue;
        private object cameraZoomSensitivityInstance;
        private object cameraScrollClampInstance;
        private MethodInfo gameCameraGetOffsetedEyePosMethod;
        private MethodInfo gameCameraGetCameraOffsetMethod;
        private FieldInfo gameCameraCurrentBaseOffsetField;
        private bool gameCameraReflectionReady;
        private const float FirstPersonMinimumCameraDistance = 0.5f;
        private object firstPersonMinimumDistanceInstance;
        private float firstPersonOriginalMinimumDistance;
        private bool firstPersonMinimumDistanceOverrideApplied;
        private object firstPersonCameraInstance;
        private bool firstPersonDistanceApplied;
        private bool firstPersonScrollRequested;
        private float firstPersonScrollStartDistance;
        private float firstPersonScrollAmount;
        private Camera firstPersonEffectsCamera;
        private Vector3 firstPersonSwayPreviousPosition;
        private bool firstPersonSwayPositionReady;
        private float firstPersonSwayPhase;
        private float firstPersonSwaySpeed;
        private float firstPersonCrouchOffset;
        private Camera firstPersonFovCamera;
        private bool firstPersonFovApplied;
        private Camera thirdPersonFovCamera;
        private bool thirdPersonFovApplied;
        private bool cameraZoomActive;
        private bool cameraZoomWasHeld;
        private bool zoomInputHeldCached;
        private Camera cameraZoomFovCamera;
        private float cameraZoomOriginalFov;
        private float cameraZoomAppliedFov;
        private Camera cameraZoomProjectionCamera;
        /// <summary>
        /// Once a script assigns Camera.projectionMatrix, Unity stops recomputing it from
        /// fieldOfView and the clip planes until ResetProjectionMatrix is called. Matrix4x4 fields
        /// start as the all-zero matrix, not Matrix4x4.identity.
        /// </summary>
        private Matrix4x4 cameraZoomOriginalProjectionMatrix;
        private Matrix4x4 cameraZoomOriginalNonJitteredProjectionMatrix;
        private Matrix4x4 cameraZoomAppliedProjectionMatrix;
        private Matrix4x4 cameraZoomAppliedNonJitteredProjectionMatrix;
        private bool cameraZoomProjectionApplied;
        private object cameraDistanceStateInstance;
        private float cameraDistanceSmoothed;
        private float cameraDistanceTarget;
        private bool cameraDistanceStateReady;
        /// <summary>
        /// Starts at -1 instead of the default 0. Time.frameCount is never negative, so -1 cannot
        /// match any frame number.
        /// </summary>
        private int cameraDistanceSmoothFrame = -1;
        private bool freeLookActive;
        private bool freeLookReturning;
        private float freeLookCharacterYaw;
        private float freeLookYaw;
        private float freeLookPitch;
        private bool freeLookInitialTransformReady;
        private GameObject cameraContactSphereProbeObject;
        private SphereCollider cameraContactSphereProbe;
        private GameObject cameraCylinderProbeObject;
        private MeshCollider cameraCylinderProbeCollider;
        /// <summary>
        /// Like the material above, a Mesh created in code stays in memory until destroyed. A
        /// MeshCollider rebuilds its collision data each time its sharedMesh is assigned, which
        /// costs more than moving the collider.
        /// </summary>
        private Mesh cameraCylinderProbeMesh;
        private float cameraCylinderStableSafeDistance;
        private float cameraCylinderRequestedOrbitDistance;
        private bool cameraCylinderRequestedOrbitReady;
        private object requestedThirdPersonOrbitCameraInstance;
        private float requestedThirdPersonOrbitDistance;
        private bool requestedThirdPersonOrbitDistanceReady;
        private bool cameraCylinderContactHistoryReady;
        private bool cameraCylinderWasAdvanced;
        private bool cameraCylinderWasAdvancedHeightRadial;
        private bool cameraCylinderCollisionLogActive;
        private Collider cameraCylinderLatchedBlocker;
        private bool collisionDistanceReductionActive;
        private object collisionDistanceReductionInstance;
        private float collisionDistanceRestoreTarget;
        private float collisionDistanceLastWritten;
        private bool collisionDistancePending;
        private float collisionDistancePendingStartedAt;
        private float collisionDistancePendingLastContactAt;
        private float collisionDistancePendingMinimumSafeDistance;
        private float collisionDistancePendingMaximumSafeDistance;
        private float collisionDistancePendingSelectedDistance;
        private bool advancedCameraDisableKeyWasPressed;
        private float nextAdvancedTemporaryShelterCheckAt;
        private Component advancedShelterPlayer;
        /// <summary>
        /// Like the swimming delegate, a parameterless Func&lt;bool&gt; answers only for the object
        /// it was bound to, which is why a Component reference is kept alongside it.
        /// </summary>
        private Func<bool> advancedShelterGetter;
        private bool advancedCameraEdgePathVerifiedThisUpdate;
        private object cameraPositionSmoothingInstance;
        private Vector3 lastCameraPositionOutput;
        private Vector3 smoothedCameraPosition;
        private bool cameraPositionHistoryReady;
        private bool cameraPositionRotationReady;
        private Vector3 cameraPositionFrameStart;
        private bool cameraPositionFrameStartReady;
        private bool outdoorVerticalLookCollisionMode;
        private float outdoorVerticalLookStartPitch;
        private bool cameraCollisionDetectedThisUpdate;
        private Transform damageDirectionArrowPlayer;
        private Transform damageDirectionArrowAttacker;
        private Vector3 damageDirectionArrowDirection;
        private float damageDirectionArrowExpiresAt;
        private float nextDamageDirectionArrowSourceUpdateAt;
        private GameObject damageDirectionArrowObject;
        private Mesh damageDirectionArrowHeadMesh;
        private LineRenderer damageDirectionArrowOutlineShaft;
        private LineRenderer damageDirectionArrowShaft;
        private MeshRenderer damageDirectionArrowOutlineHead;
        private MeshRenderer damageDirectionArrowHead;
        private Material damageDirectionArrowOutlineMaterial;
        private Material damageDirectionArrowMaterial;
        private bool damageDirectionArrowShaderUnavailable;
        private Type cachedDamageDataType;
        private MemberInfo damagePointMember;
        private MemberInfo damageDirectionMember;
        private MemberInfo damageHitTypeMember;
        private MemberInfo damageAttackerIdMember;
        private MethodInfo damageAttackerMethod;
        private Type cachedDamageAttackerIdType;
        private MemberInfo zNetSceneInstanceMember;
        private MethodInfo zNetSceneFindInstanceByAttackerIdMethod;
        private MemberInfo playerEyeMember;
        private bool buildingHammerStateCached;
        private bool cachedBoatState;
        private float nextBoatStateCheck;
        private bool cachedBoatCollisionBypass;
        private float nextBoatCollisionBypassCheck;
        private MethodInfo zInputGetMouseScrollWheelMethod;
        /// <summary>
        /// A Func&lt;float&gt; bound to a static method has no target and no argument array, so a
        /// call costs about as much as a direct call. The LookupAttempted flag beside it tells a
        /// lookup that found nothing apart from one never made, since both leave the delegate null.
        /// </summary>
        private Func<float> zInputGetMouseScrollWheelDelegate;
        private bool zInputScrollLookupAttempted;
        private MethodInfo zInputGetMouseDeltaMethod;
        private Func<Vector2> zInputGetMouseDeltaDelegate;
        private bool zInputMouseDeltaLookupAttempted;
        private MethodInfo unityInputGetKeyMethod;
        /// <summary>
        /// KeyCode is an enum. Through MethodInfo.Invoke it would be boxed into an object[] on
        /// every call, whereas a Func&lt;KeyCode, bool&gt; passes it unboxed.
        /// </summary>
        private Func<KeyCode, bool> unityInputGetKeyDelegate;
        private bool unityInputGetKeyLookupAttempted;
        private MethodInfo zInputGetKeyMethod;
        private Func<KeyCode, bool> zInputGetKeyDelegate;
        private bool zInputGetKeyLookupAttempted;
        private float nextShapeQueryAt;
        private bool visualModeInitialized;
        private bool lastLeavesOnly;
        private bool lastCullHousePillars;
        private bool lastPreserveVegetationShadows;
        private float nextVerboseStatusAt;
        private int unknownCameraColliderLogCount;
        private int verboseHideTransitions;
        private int verboseRestoreTransitions;
        private float lastShapeQueryMs;
        private float peakShapeQueryMs;
        private long lastShapeQueryTicks;
        private long peakShapeQueryTicks;
        private float lastVolumeUpdateMs;
        private float peakVolumeUpdateMs;
        private long lastVolumeUpdateTicks;
        private long peakVolumeUpdateTicks;
        /// <summary>
        /// Byte counts are held in long because values above 2,147,483,647 (just under 2 GiB)
        /// overflow an int.
        /// </summary>
        private long lastManagedMemoryBytes;
        private long peakManagedMemoryBytes;
        private long lastUnityAllocatedBytes;
        private long peakUnityAllocatedBytes;
        private long lastWorkingSetBytes;
        private float lastCpuPercent;
        private int lastProcessThreadCount;
        private long cpuSampleTimestamp;
        private TimeSpan cpuSampleProcessTime;
        private int lastGc0Collections;
        private int lastGc1Collections;
        private int lastGc2Collections;
        private float peakFrameMs;
        private int framesOver16Ms;
        private int framesOver33Ms;
        private int framesOver100Ms;
        private bool environmentReflectionReady;
        private FieldInfo currentEnvironmentField;
        private FieldInfo environmentNameField;
        private FieldInfo environmentAlwaysDarkField;
        private FieldInfo environmentDirectionalLightField;
        private FieldInfo environmentAmbientShaderIdField;
        private FieldInfo environmentSunFogColorField;
        private FieldInfo environmentSunFogShaderIdField;
        private MethodInfo environmentIsNightMethod;
        private MethodInfo environmentIsDayMethod;
        /// <summary>
        /// Static, so every controller instance reads and writes the same stored value. It starts
        /// as CameraRuntimeOptions.Defaults, and destroying an instance does not by itself reset
        /// it.
        /// </summary>
        private static CameraRuntimeOptions runtimeOptions =
            CameraRuntimeOptions.Defaults;
        private CameraConfigurationReticle configurationReticle;
        private CameraDebugOverlayRenderer runtimeDebugRenderer;
        private bool drawingRetainedReticle;
        private bool runtimePlayerResolved;
        private Component runtimePlayer;
        private Transform centerPlayer;
        private CharacterController centerController;
        private CapsuleCollider centerCapsule;
        private bool centerLookupReady;
        private bool volumeGeometryReady;
        private Vector3 volumeGeometryCenter;
        private Vector3 volumeGeometryCamera;
        private float volumeGeometryFov;
        private float volumeGeometryAspect;
        private Vector2 overlayPoint;
        private float overlayPrecision;
        private CrosshairWeaponCategory overlayCategory;
        private CrosshairStyle overlayStyle;
        private Texture2D overlayImage;
        private bool overlayReady;
        private float widthAspect;
        private float widthFactor;
        private float zoomMathMagnification;
        private float zoomMathResult;
        /// <summary>
        /// A perspective matrix depends on field of view, aspect, near and far, so a stored one
        /// stays correct only while all four are unchanged. For example, a 1920 by 1080 view has an
        /// aspect of 1920 / 1080 ≈ 1.778, and resizing to 1280 by 1024 gives 1.25.
        /// </summary>
        private Matrix4x4 cachedZoomPerspective;
        private float perspectiveAspect;
        private float perspectiveNear;
        private float perspectiveFar;
        /// <summary>
        /// A long counter cannot overflow at any realistic rate. Even at one million increments a
        /// second, reaching 9,223,372,036,854,775,807 takes about 292,000 years.
        /// </summary>
        private long volumeGeometryBuilds;
        private long volumeGeometryReuses;
        private bool worldResetWhileUnavailable;
        private bool runtimeCameraCallbacks;
        /// <summary>
        /// Unity objects may only be touched on the main thread. An int thread id can be compared
        /// with Thread.CurrentThread.ManagedThreadId, and SynchronizationContext.Post queues a
        /// delegate to run on the thread that owns the context.
        /// </summary>
        private int runtimeMainThread;
        private SynchronizationContext runtimeMainContext;
        private bool retainedOverlayReady;
        private bool crosshairReflectionResolved;
        private MemberInfo crosshairLocalPlayerMember;
        private MemberInfo crosshairRightItemMember;
        private MemberInfo crosshairLeftItemMember;
        private MemberInfo crosshairAttackHoldMember;
        private MemberInfo crosshairAttackCharacterMember;
        private MemberInfo crosshairPlayerCurrentAttackMember;
        private MemberInfo crosshairEyeMember;
        private MethodInfo crosshairIsDrawingBowMethod;
        private MemberInfo crosshairItemSharedMember;
        private MemberInfo crosshairSharedAttackMember;
        private MemberInfo crosshairSharedItemTypeMember;
        private MemberInfo crosshairSharedItemNameMember;
        private MemberInfo crosshairAttackAccuracyMember;
        private MemberInfo crosshairAttackAccuracyMinimumMember;
        private MemberInfo crosshairAttackSkillAccuracyMember;
        private MemberInfo crosshairAttackSkillTypeMember;
        private MemberInfo crosshairAttackProjectileVelocityMember;
        private MemberInfo crosshairAttackProjectileVelocityMinimumMember;
        private MemberInfo crosshairAttackDrawVelocityCurveMember;
        private MemberInfo crosshairAttackDrawPercentageMember;
        private MemberInfo crosshairAttackBowDrawMember;
        private MemberInfo crosshairAttackAmmoItemMember;
        private MemberInfo crosshairAttackProjectileMember;
        private MemberInfo crosshairAttackLaunchAngleMember;
        private MemberInfo crosshairProjectileGravityMember;
        private MemberInfo crosshairProjectileDragMember;
        private MemberInfo crosshairProjectileTtlMember;
        private Type crosshairProjectileType;
        private MethodInfo crosshairDrawPercentageMethod;
        private MethodInfo crosshairGetSkillFactorMethod;
        private MethodInfo crosshairAttackButtonMethod;
        /// <summary>
        /// These getters take their target as object, so one delegate serves whatever instance is
        /// passed in. The parameterless Func&lt;bool&gt; fields above are instead fixed to a single
        /// target.
        /// </summary>
        private Func<object, bool> crosshairAttackHoldGetter;
        private Func<object, float> crosshairDrawPercentageGetter;
        private Func<string, bool> crosshairAttackButtonGetter;
        private Func<int, bool> crosshairMouseButtonGetter;
        private Func<object, bool> crosshairIsDrawingBowGetter;
        private Type crosshairCachedItemType;
        private Type crosshairCachedSharedType;
        /// <summary>
        /// The cached item is held by reference, so the garbage collector keeps that object alive
        /// for as long as this field points to it.
        /// </summary>
        private object crosshairCachedCategoryItem;
        private CrosshairWeaponCategory cachedCrosshairCategory;
        private Component crosshairPlayer;
        private Camera crosshairCamera;
        private CrosshairWeaponCategory crosshairCategory;
        private CrosshairStyle activeCrosshairStyle;
        private bool crosshairFeatureActive;
        private bool crosshairBowDrawingReadValue;
        private float crosshairBowDrawReadValue;
        private bool crosshairScreenPointCached;
        private Rect crosshairCachedViewport;
        private CrosshairWeaponCategory crosshairCachedPointCategory;
        private CrosshairStyle crosshairCachedPointStyle;
        private float crosshairCachedPointPrecision;
        private bool crosshairCachedPointAnimation;
        private bool crosshairCachedPointImageReady;
        private Vector2 crosshairCachedPointOffset;
        private Vector2 crosshairCachedScreenPoint;
        private bool crosshairAimMouseActive;
        private bool crosshairWasAimMouseActive;
        private bool crosshairBowAimWasEngaged;
        private bool crosshairAimMouseUsedDuringDraw;
        private bool crosshairAimShotReleasedThisFrame;
        private bool crosshairBowAimLatchedForDraw;
        private bool crosshairAimAltHeldThisFrame;
        private bool crosshairAimAltWasHeld;
        private float crosshairAimMouseResumeAt;
        private bool crosshairBowDrawAnimationActive;
        private float crosshairDrawProgress;
        private float crosshairBowDrawPrecision;
        private object crosshairBowAccuracyItem;
        private object crosshairBowSkillType;
        private float crosshairBowProjectileAccuracyMinimum;
        private float crosshairBowProjectileAccuracy;
        private float crosshairNextBowSkillFactorRefresh;
        private bool crosshairBowUsesSkillAccuracy;
        private bool crosshairBowAccuracyReady;
        private Vector2 crosshairMouseOffset;
        private bool crosshairAimDirectionValid;
        private Camera crosshairAimComputedCamera;
        private Vector3 crosshairAimPoint;
        private bool crosshairAimPointValid;
        private Vector3 crosshairPendingShotAimPoint;
        private bool crosshairPendingShotAimPointValid;
        private bool crosshairBallisticPreviewCacheReady;
        private object crosshairBallisticPreviewAttack;
        private Vector3 crosshairBallisticPreviewSpawnPoint;
        private Vector3 crosshairBallisticPreviewAimPoint;
        private Vector3 crosshairBallisticPreviewDirection;
        private float crosshairBallisticPreviewSpeed;
        private float crosshairBallisticPreviewGravity;
        private float crosshairBallisticPreviewDrag;
        private float crosshairBallisticPreviewLifetime;
        private float crosshairBallisticPreviewLaunchAngle;
        private bool crosshairBallisticPreviewValid;
        private Component bowTrajectoryPreviewPlayer;
        private bool bowTrajectoryPreviewDirectionReady;
        private bool bowTrajectoryPreviewSmoothingActive;
        private Vector3 bowTrajectoryPreviewAimPoint;
        private Vector3 bowTrajectoryPreviewDirection;
        private float bowTrajectoryPreviewDrawProgress;
        private Collider crosshairAimTargetCollider;
        private bool crosshairAimUsesObjectTarget;
        private bool crosshairAimTargetInitialized;
        private bool crosshairAimTransitionActive;
        private Component crosshairAimTransitionPlayer;
        /// <summary>
        /// Textures created in code, like the material and meshes above, are not freed by garbage
        /// collection and need Object.Destroy to release their memory.
        /// </summary>
        private Texture2D crosshairPixelTexture;
        private Texture2D crosshairRingTexture;
        private Texture2D customCrosshairTexture;
        private string customCrosshairConfiguredFile;
        private string customCrosshairResolvedPath;
        /// <summary>
        /// A DateTime field starts at DateTime.MinValue, which compares unequal to the last-write
        /// time of a real file.
        /// </summary>
        private DateTime customCrosshairLastWriteUtc;
        private float customCrosshairNextFileCheck;
        private float crosshairDiagnosticsNextReportAt;
        private int crosshairDiagnosticsAimQueries;
        private int crosshairDiagnosticsAimCalculations;
        private int crosshairDiagnosticsRaycasts;
        private int crosshairDiagnosticsRayHits;
        private int crosshairDiagnosticsBallisticSolves;
        private int crosshairDiagnosticsBallisticCacheHits;
        private int crosshairDiagnosticsBallisticSuccesses;
        private int crosshairDiagnosticsPreviewDirectionUpdates;
        private int crosshairDiagnosticsPhysicsReads;
        private int crosshairDiagnosticsPitchSolves;
        private int crosshairDiagnosticsMouseSamples;
        private int crosshairDiagnosticsProjectileOverrides;
        private long crosshairDiagnosticsAimTicks;
        private long crosshairDiagnosticsAimPeakTicks;
        private long crosshairDiagnosticsRayTicks;
        private long crosshairDiagnosticsRayPeakTicks;
        private long crosshairDiagnosticsBallisticTicks;
        private long crosshairDiagnosticsBallisticPeakTicks;
        private long crosshairDiagnosticsPhysicsTicks;
        private long crosshairDiagnosticsPhysicsPeakTicks;
        private long crosshairDiagnosticsPitchTicks;
        private long crosshairDiagnosticsPitchPeakTicks;
        private Vector2 crosshairDiagnosticsLastMouseDelta;
        private Vector3 crosshairDiagnosticsLastAimPoint;
        private Vector3 crosshairDiagnosticsLastAimDirection;
        private Vector3 crosshairDiagnosticsLastShotDirection;
        /// <summary>
        /// Typed as Behaviour, the Unity base class that adds the enabled switch to Component, so
        /// any component that can be enabled or disabled fits here.
        /// </summary>
        private Behaviour vanillaMainCrosshair;
        private Behaviour vanillaBowCrosshair;
        private bool vanillaMainCrosshairWasEnabled;
        private bool vanillaBowCrosshairWasEnabled;
        private bool vanillaCrosshairStateCaptured;
        private bool vanillaInteractionCrosshairTargetEnabled;
        private Component crosshairHud;
        private Func<object, Quaternion> firstPersonReadLookYaw;
        private Func<object, bool> firstPersonIsAttached;
        private MemberInfo firstPersonBodyMember;
        private MemberInfo firstPersonHelmetMember;
        private MemberInfo firstPersonHairMember;
        private MemberInfo firstPersonBeardMember;
        private Transform firstPersonHelmet;
        private Transform firstPersonHair;
        private Transform firstPersonBeard;
        private bool firstPersonBodycamEnabled;
        private bool firstPersonVisibleGeometry;
        private bool firstPersonTemporalLogged;
        private bool firstPersonEquipmentReflectionReady;
        private MemberInfo firstPersonVisEquipmentMember;
        private MemberInfo firstPersonRightVisualMember;
        private MemberInfo firstPersonLeftVisualMember;
        private MemberInfo firstPersonRightHandMember;
        private MemberInfo firstPersonLeftHandMember;
        private MemberInfo firstPersonCharacterLodMember;
        private MemberInfo firstPersonAnimatorMember;
        private Action<object, bool> firstPersonSetVisible;
        private Func<object, Component> firstPersonStandingShip;
        private Component firstPersonRenderingPlayer;
        private Component firstPersonVisEquipment;
        private Transform firstPersonRightVisual;
        private Transform firstPersonLeftVisual;
        private Transform firstPersonRightHand;
        private Transform firstPersonLeftHand;
        private bool firstPersonShowEquipped;
        private bool firstPersonHasHeldGeometry;
        private bool firstPersonOwnedLod;
        private Camera firstPersonNearClipCamera;
        /// <summary>
        /// Camera.nearClipPlane must stay above 0 for perspective rendering. Lowering it spreads
        /// depth precision thinner, because most of that precision is spent close to the near
        /// plane.
        /// </summary>
        private float firstPersonOriginalNearClip;
        private Transform firstPersonAnimationPlatform;
        private Component firstPersonAnimationPlayer;
        private float firstPersonNextPlatformReadAt;
        private Animator firstPersonEquipmentAnimator;
        /// <summary>
        /// AnimatorCullingMode values other than AlwaysAnimate let Unity skip or reduce updates for
        /// an Animator whose renderers are off screen. AnimatorUpdateMode decides whether the
        /// Animator advances with Update, with physics, or with unscaled time.
        /// </summary>
        private AnimatorCullingMode firstPersonOriginalAnimatorCulling;
        private AnimatorUpdateMode firstPersonOriginalAnimatorUpdate;
        private bool firstPersonAnimatorUpdateChanged;
        private Vector3 firstPersonPresentationBasePosition;
        private bool firstPersonBodycamPoseApplied;
        private Predicate<Collider> firstPersonWorldIgnored;
        private Transform firstPersonWorldPlayer;
        private Vector3 cameraEnvironmentScanPosition;
        private float cameraEnvironmentNextScan;
        private bool cameraEnvironmentScanReady;
        private Type cameraEnvironmentNetViewType;
        private bool cameraEnvironmentRootTypeReady;
        private const float AdvancedHeightBoundaryCacheLifetime = 0.05f;
        /// <summary>
        /// A distance test against 0.02 gives the same answer as comparing sqrMagnitude with 0.02 ×
        /// 0.02 = 0.0004, and the squared form needs no square root.
        /// </summary>
        private const float AdvancedHeightBoundaryCachePositionTolerance
            = 0.02f;
        private const float AdvancedHeightBoundaryCacheHeightTolerance = 0.02f;
        private int advancedHeightBoundaryCacheCursor;
        private Vector3 advancedCameraContactOrbitAnchor;
        private object advancedCameraRequestedOrbitInstance;
        private Vector3 advancedCameraRequestedOrbitPosition;
        private object cameraRenderAnchorInstance;
        private Vector3 cameraRenderEyePosition;
        private Vector3 cameraRenderedPlayerPosition;
        private object nativeCollisionCamera;
        private Vector3 nativeCollisionOrigin;
        private Vector3 nativeCollisionRequested;
        private bool nativeCollisionBlocked;
        private bool nativeRecoveryReady;
        private bool nativeWasAdvancedHeightRadial;
        private float nativeRecoveryDistance;
        private object nativeResponseOriginCamera;
        private Vector3 nativeResponseEye;
        private Vector3 nativeResponseOffsetEye;
        private int nativeCameraProbeCount;
        private Type restPlayerType;
        private MemberInfo restSleepingMember;
        private MethodInfo restInBedMethod;
        private MemberInfo restAttachedMember;
        private MemberInfo restAttachAnimationMember;
        private bool cachedRestState;
        /// <summary>
        /// Returns the 0.42 constant unchanged. CameraLensSkin is not added here, so a caller that
        /// wants the radius including skin must add the 0.08 itself, which gives 0.50.
        /// </summary>
        internal static float GetEffectiveCameraLensRadius()
        {
            return CameraLensRadius;
        }
    }
}
