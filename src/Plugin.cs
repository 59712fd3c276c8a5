/*
 * Registers and migrates the settings of a BepInEx plugin for Valheim, then installs Harmony
 * patches on game types that it finds by name through reflection. Awake runs in a fixed order. It
 * reads and purges orphaned file entries, binds every ConfigEntry into a static field, creates a
 * persistent CameraCullController, and only then patches. The static entries and the computed
 * *Enabled properties are the shared state. Most properties combine the master switch with a
 * per-feature building-hammer option, and ask the controller whether a hammer is held. A patch
 * whose target is not found is skipped, and exceptions in the two patching methods are logged.
 * OnDestroy undoes the patches, the collider state and the controller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CameraCull
{
    /// <summary>
    /// BepInProcess restricts loading to a process named valheim.exe.
    /// </summary>
    [BepInPlugin(Id, "Immersive Camera Enhanced", Version)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is the BepInEx plugin GUID and the Harmony instance id created in Awake.
        /// Because of that, UnpatchSelf in OnDestroy removes only the patches made under this id,
        /// and leaves other Harmony users alone.
        /// </summary>
        public const string Id = "com.welvato.valheim.cameracull";
        public const string Version = "1.6.1";

        /// <summary>
        /// Set as the first step of Awake and cleared last in OnDestroy. Report, Debug and
        /// TryInstallBowTrajectoryCompatibility all test it, so calls made before Awake or after
        /// teardown do nothing instead of throwing.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Created in Awake before any patch is installed, and destroyed in OnDestroy. While it is
        /// null, every hammer check in this class treats the hammer as not equipped. Those checks
        /// are IsHammerSuppressionActive, CameraCylinderCollisionEnabled and
        /// ShouldBlockCameraDistanceScrollWhileBuildingHammerEquipped.
        /// </summary>
        internal static CameraCullController Controller;
        /// <summary>
        /// -1 has every bit set, so a Unity layer mask built from it includes colliders on all 32
        /// layers.
        /// </summary>
        internal const int CameraCollisionMask = -1;

        /// <summary>
        /// Read through ModEnabled rather than directly, so a read before binding yields false. Its
        /// default comes from the hidden legacy "Camera occlusion/Enabled" key bound just before it
        /// in Awake.
        /// </summary>
        internal static ConfigEntry<bool> EnableMod;
        /// <summary>
        /// A hidden legacy entry. Awake reads its value only to seed the defaults of four
        /// per-feature hammer options. Nothing in this class reads it after that.
        /// </summary>
        internal static ConfigEntry<bool> DisableModWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> DisableCameraCullWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> DisableCameraCollisionWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> DisableCameraImprovementsWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> DisableDamageIndicatorWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> DisableBrightnessAdjustmentWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> BlockCameraDistanceScrollWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> DisableBowTrajectoryCompatibilityWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> DisableBowCrosshairMouseAimWhileBuildingHammerEquipped;
        internal static ConfigEntry<bool> DisableCrosshairWhileBuildingHammerEquipped;
        /// <summary>
        /// Only the ConfigFile.SettingChanged handler attached in Awake changes these, and it only
        /// increments them, using Interlocked. RuntimeSettingsRevision advances on any change.
        /// CrosshairSettingsRevision also advances when the changed entry sits in section
        /// "Crosshair". A reader can cache a value and compare it later to detect changes without
        /// subscribing. Values rewritten during Awake, before the handler exists, do not advance
        /// either counter.
        /// </summary>
        internal static int CrosshairSettingsRevision;
        internal static int RuntimeSettingsRevision;
        internal static ConfigEntry<bool> EnableCylinderOcclusion;
        internal static ConfigEntry<float> CylinderCameraWidthPercent;
        internal static ConfigEntry<float> ConeCharacterDistance;
        internal static ConfigEntry<bool> CullHousePillars;
        internal static ConfigEntry<bool> LeavesOnly;
        internal static ConfigEntry<bool> MovementLeavesOnly;
        internal static ConfigEntry<float> MovementLeavesOnlyActivationDelay;
        internal static ConfigEntry<bool> EnableFirstPersonCamera;
        internal static ConfigEntry<bool> RequireTwoScrollsToExitFirstPerson;
        internal static ConfigEntry<bool> EnableFirstPersonCameraSway;
        internal static ConfigEntry<bool> EnableFirstPersonCameraAnimations;
        internal static ConfigEntry<bool> ShowFirstPersonWeaponsAndTools;
        internal static ConfigEntry<bool> HideFirstPersonHeldItemsWhenZoomed;
        internal static ConfigEntry<bool> EnableFirstPersonBodycam;
        internal static ConfigEntry<bool> EnableFirstPersonBodycamSteps;
        internal static ConfigEntry<bool> ShowFirstPersonBody;
        internal static ConfigEntry<bool> EnableFirstPersonCameraFov;
        internal static ConfigEntry<bool> EnableThirdPersonCameraFov;
        internal static ConfigEntry<float> FirstPersonCameraFov;
        internal static ConfigEntry<float> ThirdPersonCameraFov;
        internal static ConfigEntry<bool> EnableCameraZoom;
        internal static ConfigEntry<KeyboardShortcut> CameraZoomKey;
        internal static ConfigEntry<float> CameraZoomDefaultMagnification;
        internal static ConfigEntry<float> CameraZoomMagnificationStep;
        internal static ConfigEntry<float> CameraZoomMaxMagnification;
        internal static ConfigEntry<float> CameraZoomSmoothSpeed;
        internal static ConfigEntry<float> CameraZoomMouseSensitivityFactor;
        internal static ConfigEntry<float> CameraDistanceSmoothSpeed;
        internal static ConfigEntry<bool> EnableCameraDistanceSmoothing;
        internal static ConfigEntry<bool> EnableCameraScrollDistanceStep;
        internal static ConfigEntry<float> CameraScrollDistanceStepMeters;
        internal static ConfigEntry<float> AdvancedCameraScrollDistanceStepMeters;
        internal static ConfigEntry<bool> EnableCameraDistanceLimits;
        internal static ConfigEntry<bool> EnableNewCameraCollision;
        internal static ConfigEntry<bool> EnableCameraBasePosition;
        internal static ConfigEntry<float> CameraBasePositionFullStrengthDistance;
        internal static ConfigEntry<bool> EnableAutomaticCrosshairPosition;
        internal static ConfigEntry<bool> EnableCustomCrosshair;
        internal static ConfigEntry<bool> ShowVanillaInteractionCrosshair;
        internal static ConfigEntry<bool> EnableBowCrosshairMouseAim;
        internal static ConfigEntry<bool> EnableAimAlongCrosshairDirection;
        internal static ConfigEntry<bool> EnableBowTrajectoryCompatibility;
        internal static ConfigEntry<bool> EnableBetterArcheryCrosshairCompatibility;
        internal static ConfigEntry<bool> EnableBetterArcheryBowZoomCompatibility;
        internal static ConfigEntry<bool> EnableHeadLookAtCameraDirection;
        internal static ConfigEntry<bool> EnableBowDrawCrosshairAnimation;
        internal static ConfigEntry<CrosshairStyle> CrosshairStyleDefault;
        internal static ConfigEntry<CrosshairStyle> CrosshairStyleMelee;
        internal static ConfigEntry<CrosshairStyle> CrosshairStyleBow;
        internal static ConfigEntry<CrosshairStyle> CrosshairStyleMagic;
        internal static ConfigEntry<CrosshairStyle> CrosshairStyleTools;
        internal static ConfigEntry<float> CrosshairPositionXPercent;
        internal static ConfigEntry<float> CrosshairPositionYPercent;
        internal static ConfigEntry<float> CrosshairPositionMeleeXPercent;
        internal static ConfigEntry<float> CrosshairPositionMeleeYPercent;
        internal static ConfigEntry<float> CrosshairPositionBowXPercent;
        internal static ConfigEntry<float> CrosshairPositionBowYPercent;
        internal static ConfigEntry<float> CrosshairPositionMagicXPercent;
        internal static ConfigEntry<float> CrosshairPositionMagicYPercent;
        internal static ConfigEntry<float> CrosshairPositionToolsXPercent;
        internal static ConfigEntry<float> CrosshairPositionToolsYPercent;
        internal static ConfigEntry<string> CustomCrosshairImage;
        internal static ConfigEntry<float> CrosshairSizeDefault;
        internal static ConfigEntry<float> CrosshairSizeMelee;
        internal static ConfigEntry<float> CrosshairSizeBow;
        internal static ConfigEntry<float> CrosshairSizeMagic;
        internal static ConfigEntry<float> CrosshairSizeTools;
        internal static ConfigEntry<float> CrosshairThickness;
        internal static ConfigEntry<float> CrosshairGap;
        internal static ConfigEntry<float> CrosshairColorRed;
        internal static ConfigEntry<float> CrosshairColorGreen;
        internal static ConfigEntry<float> CrosshairColorBlue;
        internal static ConfigEntry<float> CrosshairColorMeleeRed;
        internal static ConfigEntry<float> CrosshairColorMeleeGreen;
        internal static ConfigEntry<float> CrosshairColorMeleeBlue;
        internal static ConfigEntry<float> CrosshairColorBowRed;
        internal static ConfigEntry<float> CrosshairColorBowGreen;
        internal static ConfigEntry<float> CrosshairColorBowBlue;
        internal static ConfigEntry<float> CrosshairColorMagicRed;
        internal static ConfigEntry<float> CrosshairColorMagicGreen;
        internal static ConfigEntry<float> CrosshairColorMagicBlue;
        internal static ConfigEntry<float> CrosshairColorToolsRed;
        internal static ConfigEntry<float> CrosshairColorToolsGreen;
        internal static ConfigEntry<float> CrosshairColorToolsBlue;
        /// <summary>
        /// Hidden pixel-based offsets. MigrateLegacyCrosshairPosition reads them once, and only
        /// when the matching percent key was absent from the file at startup.
        /// </summary>
        internal static ConfigEntry<float> LegacyCrosshairPositionX;
        internal static ConfigEntry<float> LegacyCrosshairPositionY;
        /// <summary>
        /// Set in Awake to true only when the percent key did not exist in the file before binding.
        /// Each flag is cleared by the first MigrateLegacyCrosshairPosition call that gets a camera
        /// with a non-empty pixel rect, so each axis converts at most once per session.
        /// </summary>
        internal static bool MigrateCrosshairPositionXFromPixels;
        internal static bool MigrateCrosshairPositionYFromPixels;
        internal static ConfigEntry<float> CrosshairAimMouseSensitivity;
        internal static ConfigEntry<float> CrosshairAimAltHoldDuration;
        internal static ConfigEntry<float> CrosshairAimMouseResumeDelay;
        internal static ConfigEntry<bool> CrosshairAimMouseInvertX;
        internal static ConfigEntry<bool> CrosshairAimMouseInvertY;
        internal static ConfigEntry<float> CameraBasePositionY;
        internal static ConfigEntry<bool> EnableFirstPersonFreeLook;
        internal static ConfigEntry<KeyboardShortcut> FirstPersonFreeLookKey;
        internal static ConfigEntry<bool> EnableAdvancedCamera;
        internal static ConfigEntry<KeyboardShortcut> AdvancedCameraTemporaryDisableKey;
        internal static ConfigEntry<float> AdvancedCameraActivationInterval;
        internal static ConfigEntry<float> AdvancedCameraDeactivationInterval;
        internal static ConfigEntry<bool> EnableCaveMap;
        internal static ConfigEntry<bool> EnableCaveMapSatelliteCompatibility;
        internal static ConfigEntry<bool> EnableAdvancedCameraHeightClearance;
        internal static ConfigEntry<float> AdvancedCameraHeightFreedomPercent;
        internal static ConfigEntry<bool> EnableDamageDirectionIndicator;
        internal static ConfigEntry<bool> DamageDirectionIndicatorPointToSource;
        internal static ConfigEntry<float> DamageDirectionIndicatorDuration;
        internal static ConfigEntry<float> DamageDirectionIndicatorSourceUpdateInterval;
        internal static ConfigEntry<float> DamageDirectionIndicatorThirdPersonSize;
        internal static ConfigEntry<float> DamageDirectionIndicatorFirstPersonSize;
        internal static ConfigEntry<float> DamageDirectionIndicatorRed;
        internal static ConfigEntry<float> DamageDirectionIndicatorGreen;
        internal static ConfigEntry<float> DamageDirectionIndicatorBlue;
        internal static ConfigEntry<float> DamageDirectionIndicatorWorldPositionX;
        internal static ConfigEntry<float> DamageDirectionIndicatorWorldPositionY;
        internal static ConfigEntry<float> DamageDirectionIndicatorWorldPositionZ;
        internal static ConfigEntry<float> DamageDirectionIndicatorFirstPersonPositionX;
        internal static ConfigEntry<float> DamageDirectionIndicatorFirstPersonPositionY;
        internal static ConfigEntry<float> DamageDirectionIndicatorFirstPersonPositionZ;
        internal static ConfigEntry<float> ThirdPersonCameraDistance;
        internal static ConfigEntry<float> BoatCameraDistance;
        internal static ConfigEntry<bool> IgnoreVegetationCollision;
        internal static ConfigEntry<bool> IgnoreHousePillarCollision;
        internal static ConfigEntry<bool> IgnoreMovingDoorCollision;
        internal static ConfigEntry<bool> IgnoreHouseLightCollision;
        internal static ConfigEntry<bool> IgnoreEntityCollision;
        internal static ConfigEntry<bool> IgnoreBoatCollision;
        /// <summary>
        /// The const CameraCylinder* fields here and below carry the same names as keys that
        /// RemoveRetiredCameraConfiguration strips from the "Camera" section. Their values are
        /// therefore fixed in code. CameraCylinderGrowthExponent (2.4) is also the default of the
        /// ConeGrowthExponent entry.
        /// </summary>
        internal const float CameraCylinderCameraSideDiameterOffset = -0.7f;
        internal static ConfigEntry<float> CameraCollisionRecoverySpeed;
        internal static ConfigEntry<float> CameraGroundCollisionMinimumDistancePercent;
        internal const float CameraCylinderCharacterTipX = 0.0f;
        internal const float CameraCylinderCharacterTipY = -0.7f;
        internal const float CameraCylinderCharacterTipZ = 0.0f;
        internal const float CameraCylinderCameraEndOffset = 0.0f;
        internal const float CameraCylinderCharacterSideWidthPercent = 0.0f;
        internal const float CameraCylinderGrowthExponent = 2.4f;
        internal const float CameraCylinderVerticalFlattenPercent = 0.0f;
        internal const bool CameraCylinderFlattenBottom = false;
        internal const float CameraCylinderHorizontalFlattenPercent = 0.0f;
        internal static ConfigEntry<bool> EnableCollisionDistanceTransition;
        internal static ConfigEntry<float> CollisionDistanceMinimumPercent;
        internal static ConfigEntry<float> CollisionDistanceMinimumAbsoluteReduction;
        internal static ConfigEntry<bool> ShowCameraDistanceHud;
        internal static ConfigEntry<float> CameraDistanceHudX;
        internal static ConfigEntry<float> CameraDistanceHudY;
        internal static ConfigEntry<bool> EnableAdvancedCameraEdgeClearance;
        internal static ConfigEntry<bool> KeepFoundationFloorRoofCollision;
        internal static ConfigEntry<float> BackCylinderLength;
        internal static ConfigEntry<float> ConeGrowthExponent;
        internal static ConfigEntry<float> ConeRearRadiusMultiplier;
        internal static ConfigEntry<float> CylinderVerticalFlattenPercent;
        internal static ConfigEntry<bool> CylinderFlattenBottom;
        internal static ConfigEntry<float> CylinderHorizontalFlattenPercent;
        internal static ConfigEntry<float> CylinderTopFlattenPercent;
        internal static ConfigEntry<float> CylinderSlicesPerMeter;
        internal static ConfigEntry<float> CylinderExponentInfluencePercent;
        internal static ConfigEntry<float> CylinderCheckInterval;
        internal static ConfigEntry<float> CylinderRestoreDelay;
        internal static ConfigEntry<bool> PreserveVegetationShadows;
        internal static ConfigEntry<bool> EnableBrightnessAdjustment;
        internal static ConfigEntry<float> DayBrightnessPercent;
        internal static ConfigEntry<float> NightBrightnessPercent;
        internal static ConfigEntry<float> FogCaveBrightnessPercent;
        /// <summary>
        /// One comma-separated, lowercase string with no spaces. A new token has to follow the same
        /// form, ",name", because any reader has to split on commas to get whole tokens.
        /// </summary>
        internal const string VegetationNameTokens =
            "tree,beech,birch,oak,pine,fir,ash,juniper,yggdrasil,stubbe,stump,treestump,tree_stump,ashlandstump,swamptree,sapling,bush,shrub,berry,raspberry,blueberry,cloudberry,mushroom,thistle,dandelion,grass,plant,fern,reed,vine,root,trunk,branch,treelog,treebase,foliage,leaf,leaves,flax,barley,carrot,turnip,onion,guck,gucksack";
        /// <summary>
        /// Same format as VegetationNameTokens: comma-separated, lowercase, without spaces.
        /// </summary>
        internal const string ProtectedNameTokens =
            "terrain,water,ocean,seafloor,sky,sun,moon,fog,minimap,map,loading,menu,ui,hud,player,character,creature,enemy,boss,vfx,particle,smoke,projectile,itemdrop,pickup,portal,rock,stone,boulder,ore,oredeposit,flint";
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> ShowOcclusionCylinder;
        internal static ConfigEntry<float> CylinderDebugOpacity;
        internal static ConfigEntry<bool> ShowCameraCollisionColliders;
        internal static ConfigEntry<bool> ShowCameraCollisionVolume;
        /// <summary>
        /// These three category strings contain no " / ", so UiDescription passes them through
        /// unchanged. GetUnifiedUiOrder matches none of its named categories for them. Toggles here
        /// get 10000 plus their order, for example "Enable Custom Crosshair" becomes 10200, and
        /// other entries keep their own order.
        /// </summary>
        private const string CrosshairPositionCategory = "25 - Crosshair Position and Mouse Aim";
        private const string CrosshairAppearanceCategory = "26 - Crosshair Appearance (Style and Color)";
        private const string CompatibilityCategory = "27 - Compatibility";

        /// <summary>
        /// Null until Awake has bound every setting, and null again after OnDestroy.
        /// TryInstallBowTrajectoryCompatibility checks it, so a call outside that window patches
        /// nothing.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// The null check lets code that runs before Awake has bound EnableMod get false instead of
        /// a NullReferenceException.
        /// </summary>
        internal static bool ModEnabled
        {
            get { return EnableMod != null && EnableMod.Value; }
        }

        /// <summary>
        /// Reads no feature toggle of its own; EnableCylinderOcclusion is not consulted here. It
        /// only combines the master switch with the cull hammer option.
        /// </summary>
        internal static bool CameraCullEnabled
        {
            get
            {
                return ModEnabled && !IsHammerSuppressionActive(DisableCameraCullWhileBuildingHammerEquipped);
            }
        }

        /// <summary>
        /// Shares its hammer option with CameraCylinderCollisionEnabled. That property additionally
        /// requires EnableNewCameraCollision.
        /// </summary>
        internal static bool CameraCollisionEnabled
        {
            get
            {
                return ModEnabled && !IsHammerSuppressionActive(DisableCameraCollisionWhileBuildingHammerEquipped);
            }
        }

        /// <summary>
        /// Applies the same hammer rule as IsHammerSuppressionActive, written inline with the
        /// conditions negated. The cylinder stays on when no controller exists, when no hammer is
        /// held, or when the suppression entry is unbound or false. Unlike CameraCollisionEnabled,
        /// it also needs EnableNewCameraCollision to be bound and true.
        /// </summary>
        internal static bool CameraCylinderCollisionEnabled
        {
            get
            {
                return ModEnabled
                    && EnableNewCameraCollision != null
                    && EnableNewCameraCollision.Value
                    && (Controller == null
                        || !Controller.IsBuildingHammerEquipped()
                        || DisableCameraCollisionWhileBuildingHammerEquipped == null
                        || !DisableCameraCollisionWhileBuildingHammerEquipped.Value);
            }
        }

        /// <summary>
        /// BowCrosshairMouseAimEnabled includes this property. Suppressing camera improvements
        /// while a hammer is held therefore also stops bow mouse aim.
        /// </summary>
        internal static bool CameraImprovementsEnabled
        {
            get
            {
                return ModEnabled && !IsHammerSuppressionActive(DisableCameraImprovementsWhileBuildingHammerEquipped);
            }
        }

        /// <summary>
        /// Combines the master switch with the damage indicator's hammer option. The arrow's on/off
        /// entry, EnableDamageDirectionIndicator, is not part of this check.
        /// </summary>
        internal static bool DamageIndicatorEnabled
        {
            get
            {
                return ModEnabled && !IsHammerSuppressionActive(DisableDamageIndicatorWhileBuildingHammerEquipped);
            }
        }

        /// <summary>
        /// The only gate here that does not include ModEnabled. Brightness follows
        /// EnableBrightnessAdjustment and its own hammer option even while the master switch is
        /// off. The hammer option defaults to false, so by default holding a hammer leaves
        /// brightness adjusted.
        /// </summary>
        internal static bool BrightnessAdjustmentEnabled
        {
            get
            {
                return EnableBrightnessAdjustment != null
                    && EnableBrightnessAdjustment.Value
                    && !IsHammerSuppressionActive(DisableBrightnessAdjustmentWhileBuildingHammerEquipped);
            }
        }

        /// <summary>
        /// All four conditions must hold. The entry check comes before the hammer check, so the
        /// controller is only asked when the crosshair is actually enabled.
        /// </summary>
        internal static bool CrosshairEnabled
        {
            get
            {
                return ModEnabled
                    && EnableCustomCrosshair != null
                    && EnableCustomCrosshair.Value
                    && !IsHammerSuppressionActive(DisableCrosshairWhileBuildingHammerEquipped);
            }
        }

        /// <summary>
        /// Two hammer options can turn this off: the camera-improvements one, through
        /// CameraImprovementsEnabled, and the bow mouse-aim one. Either, when set while a hammer is
        /// held, suppresses mouse aim.
        /// </summary>
        internal static bool BowCrosshairMouseAimEnabled
        {
            get
            {
                return ModEnabled
                    && CameraImprovementsEnabled
                    && EnableBowCrosshairMouseAim != null
                    && EnableBowCrosshairMouseAim.Value
                    && !IsHammerSuppressionActive(DisableBowCrosshairMouseAimWhileBuildingHammerEquipped);
            }
        }

        /// <summary>
        /// Combines the master switch, the compatibility toggle and its own hammer option.
        /// TryInstallBowTrajectoryCompatibility installs the patch regardless of this value, so
        /// this property decides only whether the feature is in effect.
        /// </summary>
        internal static bool BowTrajectoryCompatibilityEnabled
        {
            get
            {
                return ModEnabled
                    && EnableBowTrajectoryCompatibility != null
                    && EnableBowTrajectoryCompatibility.Value
                    && !IsHammerSuppressionActive(DisableBowTrajectoryCompatibilityWhileBuildingHammerEquipped);
            }
        }

        /// <summary>
        /// Opposite polarity to the other gates: it is true only while a hammer is held, the mod is
        /// on and the block option is set. With no controller it is false, so the scroll is never
        /// blocked before the controller exists.
        /// </summary>
        internal static bool ShouldBlockCameraDistanceScrollWhileBuildingHammerEquipped
        {
            get
            {
                return ModEnabled
                    && BlockCameraDistanceScrollWhileBuildingHammerEquipped != null
                    && BlockCameraDistanceScrollWhileBuildingHammerEquipped.Value
                    && Controller != null
                    && Controller.IsBuildingHammerEquipped();
            }
        }

        /// <summary>
        /// True only when the option is bound and set, and the controller reports a building
        /// hammer. The config flag is tested first, so IsBuildingHammerEquipped is not called at
        /// all when the option is off.
        /// </summary>
        private static bool IsHammerSuppressionActive(ConfigEntry<bool> setting)
        {
            return setting != null
                && setting.Value
                && Controller != null
                && Controller.IsBuildingHammerEquipped();
        }

        /// <summary>
        /// Binds one 0-to-1 colour channel in the "Crosshair" section. For category "Melee" and
        /// channel "Red", the display name is "Melee Crosshair Color - Red". That name does not
        /// start with a toggle prefix, so GetUnifiedUiOrder leaves the given order, for example 59,
        /// unchanged.
        /// </summary>
        private ConfigEntry<float> BindCrosshairColor(
            string setting,
            float defaultValue,
            string category,
            string channel,
            int order)
        {
            return Config.Bind(
                "Crosshair",
                setting,
                defaultValue,
                UiDescription(
                    channel + " channel for the " + category + " reticle color.",
                    CrosshairAppearanceCategory,
                    order,
                    category + " Crosshair Color - " + channel,
                    new AcceptableValueRange<float>(0.0f, 1.0f)));
        }

        /// <summary>
        /// The 4-to-100 pixel range matches the clamp Awake applies when it migrates the legacy
        /// single CrosshairSize value. Migrated sizes therefore always pass validation.
        /// </summary>
        private ConfigEntry<float> BindCrosshairSize(
            string setting,
            float defaultValue,
            string category,
            int order)
        {
            return Config.Bind(
                "Crosshair",
                setting,
                defaultValue,
                UiDescription(
                    "Base diameter or arm length for this weapon category in pixels. Bow size tightens as the weapon's actual accuracy improves.",
                    CrosshairAppearanceCategory,
                    order,
                    category + " Crosshair Size (px)",
                    new AcceptableValueRange<float>(4.0f, 100.0f)));
        }

        /// <summary>
        /// An axis of exactly "X" selects the horizontal description, and any other string selects
        /// the vertical one. The range of -50 to 50 percent spans centre to screen edge. The
        /// default of 0 keeps the reticle centred; Awake passes 6 only for the bow Y offset.
        /// </summary>
        private ConfigEntry<float> BindCrosshairPosition(
            string setting,
            string category,
            string axis,
            int order,
            float defaultValue = 0.0f)
        {
            return Config.Bind(
                "Crosshair",
                setting,
                defaultValue,
                UiDescription(
                    axis == "X"
                        ? "Horizontal reticle offset for this item category, as a percentage of the gameplay viewport width from screen center."
                        : "Vertical reticle offset for this item category, as a percentage of the gameplay viewport height from screen center.",
                    CrosshairPositionCategory,
                    order,
                    category + " Crosshair Position " + axis + " (%)",
                    new AcceptableValueRange<float>(-50.0f, 50.0f)));
        }

        /// <summary>
        /// Converts a legacy pixel offset to a percentage of the camera's pixel rect: pixels / size
        /// * 100, clamped to ±50. For example, an X of 96 on a 1920-pixel-wide viewport becomes 5%.
        /// An X of 1200 gives 62.5 and is clamped to 50. The Y axis divides by height, not width.
        /// </summary>
        internal static void MigrateLegacyCrosshairPosition(Camera camera)
        {
            // `!camera` uses Unity's object truth test, so a destroyed camera is also rejected. On
            // this early return both flags stay set, and the conversion is retried on the next
            // call with a usable camera.
            if (!camera || camera.pixelRect.width <= 0.0f || camera.pixelRect.height <= 0.0f)
            {
                return;
            }

            Rect viewport = camera.pixelRect;
            // The X and Y axes are handled independently. A file that had only one percent key
            // converts only the other axis.
            if (MigrateCrosshairPositionXFromPixels)
            {
                if (CrosshairPositionXPercent != null && LegacyCrosshairPositionX != null)
                {
                    CrosshairPositionXPercent.Value = Mathf.Clamp(
                        LegacyCrosshairPositionX.Value / viewport.width * 100f,
                        -50f,
                        50f);
                }

                // Cleared even when either entry is unbound. The conversion is then abandoned
                // rather than retried.
                MigrateCrosshairPositionXFromPixels = false;
            }

            if (MigrateCrosshairPositionYFromPixels)
            {
                if (CrosshairPositionYPercent != null && LegacyCrosshairPositionY != null)
                {
                    // Setting Value raises the ConfigFile's SettingChanged. This entry's section
                    // is "Crosshair", so the handler from Awake advances both revision counters.
                    CrosshairPositionYPercent.Value = Mathf.Clamp(
                        LegacyCrosshairPositionY.Value / viewport.height * 100f,
                        -50f,
                        50f);
                }

                MigrateCrosshairPositionYFromPixels = false;
            }
        }

        /// <summary>
        /// Uses the live Harmony instance owned by the plugin. Without an Instance or after
        /// OnDestroy has cleared harmony, nothing is installed. Awake calls this once after
        /// PatchGameCamera.
        /// </summary>
        internal static void TryInstallBowTrajectoryCompatibility()
        {
            if (Instance != null && Instance.harmony != null)
            {
                BowTrajectoryCompatibility.TryInstall(Instance.harmony);
            }
        }

        /// <summary>
        /// Builds the ConfigDescription used by every visible setting. A category such as "20 -
        /// Camera Improvements / First Person" is cut at the first " / " to "20 - Camera
        /// Improvements", so the sub-group text is discarded. The order is then remapped from that
        /// stripped category and the display name. Configuration managers that honour
        /// ConfigurationManagerAttributes list larger Order values higher within a category.
        /// </summary>
        private static ConfigDescription UiDescription(string description, string category, int order, string displayName = null, AcceptableValueBase acceptableValues = null)
        {
            if (!string.IsNullOrEmpty(category))
            {
                // The search is ordinal, so only the exact three-character separator with spaces
                // splits the string. A bare "/" is kept.
                int separator = category.IndexOf(" / ", StringComparison.Ordinal);
                if (separator >= 0)
                {
                    category = category.Substring(0, separator);
                }
            }
            // The order must be remapped after the category is stripped. GetUnifiedUiOrder
            // compares exact category strings and would match nothing with the " / ..." suffix
            // still attached.
            order = GetUnifiedUiOrder(category, displayName, order);
            return new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { Category = category, Order = order, DispName = displayName });
        }

        /// <summary>
        /// Classifies a setting as an on/off switch purely from its display name. Most checks are
        /// case-insensitive prefixes, so "Leaves Only While Moving Toward Camera" counts as a
        /// toggle. "Temporary Disable Key (Double-tap)" does not, because "Disable" is not at its
        /// start. Two names are matched exactly because they carry no such prefix. Null or empty
        /// names are never toggles.
        /// </summary>
        private static bool IsToggleDisplayName(string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return false;
            }
            return displayName.StartsWith("Enable ", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Disable ", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Ignore ", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Leaves Only", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Cull ", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Preserve ", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Block ", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Show ", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Point to ", StringComparison.OrdinalIgnoreCase)
                || displayName.StartsWith("Flatten Lower Side", StringComparison.OrdinalIgnoreCase)
                || string.Equals(displayName, "Automatic Crosshair Position", StringComparison.OrdinalIgnoreCase)
                || string.Equals(displayName, "Advanced Camera Corner Clearance", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a setting to a sort band so that, within a category, toggles sit above their
        /// adjustment values. The rules depend on the category. Camera Improvements and Camera
        /// Collision toggles get 30000 to 36000 and their values 14000 to 19000. General gets
        /// 1000000. Camera Cull toggles get 34000 to 36000. Toggles in other categories get 10000,
        /// and anything unmatched keeps originalOrder. The band is added to the original order, so
        /// relative order inside a band is preserved.
        /// </summary>
        private static int GetUnifiedUiOrder(string category, string displayName, int originalOrder)
        {
            string name = displayName ?? string.Empty;
            bool isToggle = IsToggleDisplayName(name);

            // Within Camera Improvements toggles, the first match wins, so the order of the tests
            // decides the band. "Enable First Person FOV" contains "FOV" and gets 35000 + 100 =
            // 35100, although it also contains "First Person". "Enable Hold-to-Zoom" gets 34100,
            // and "Show Camera Distance HUD" gets 33060.
            if (string.Equals(category, "20 - Camera Improvements", StringComparison.Ordinal))
            {
                if (isToggle)
                {
                    if (name.IndexOf("FOV", StringComparison.OrdinalIgnoreCase) >= 0) return 35000 + originalOrder;
                    if (name.IndexOf("First Person", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Free Look", StringComparison.OrdinalIgnoreCase) >= 0) return 36000 + originalOrder;
                    if (name.IndexOf("Zoom", StringComparison.OrdinalIgnoreCase) >= 0) return 34000 + originalOrder;
                    if (name.IndexOf("Camera Distance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Distance HUD", StringComparison.OrdinalIgnoreCase) >= 0) return 33000 + originalOrder;
                    if (name.IndexOf("Camera Position", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Crosshair", StringComparison.OrdinalIgnoreCase) >= 0) return 32000 + originalOrder;
                    if (name.IndexOf("Advanced Camera", StringComparison.OrdinalIgnoreCase) >= 0) return 31000 + originalOrder;
                    return 30000 + originalOrder;
                }

                // For non-toggles, "First Person" is tested before "FOV". "First Person Camera
                // FOV" (order 100) therefore gets 19100, while "Third Person Camera FOV" (order
                // 90) gets 18090. "Zoom Hold Key" gets 17100, and "Free Look Hold Key" gets 19100.
                if (name.IndexOf("First Person", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Free Look", StringComparison.OrdinalIgnoreCase) >= 0) return 19000 + originalOrder;
                if (name.IndexOf("FOV", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Field of View", StringComparison.OrdinalIgnoreCase) >= 0) return 18000 + originalOrder;
                if (name.IndexOf("Zoom", StringComparison.OrdinalIgnoreCase) >= 0) return 17000 + originalOrder;
                // "Advanced Camera" is tested before "Camera Distance". "Advanced Camera Distance
                // per Scroll (m)" with order 30 gets 14030, while "Camera Distance per Scroll (m)"
                // gets 16030. A non-toggle that matches none of these falls through and keeps its
                // order, for example "Temporary Disable Key (Double-tap)" stays at 110.
                if (name.IndexOf("Advanced Camera", StringComparison.OrdinalIgnoreCase) >= 0) return 14000 + originalOrder;
                if (name.IndexOf("Camera Distance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Distance HUD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Boat Camera Distance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Scroll", StringComparison.OrdinalIgnoreCase) >= 0) return 16000 + originalOrder;
                if (name.IndexOf("Camera Base Position", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Crosshair", StringComparison.OrdinalIgnoreCase) >= 0) return 15000 + originalOrder;
            }

            // For Camera Collision, "Enable New Camera Collision" gets 36130 and "Enable Collision
            // Distance Cut" gets 35120. The "Ignore ..." toggles get 33000 plus their order, for
            // example 33100 for vegetation.
            if (string.Equals(category, "10 - Camera Collision", StringComparison.Ordinal))
            {
                if (isToggle)
                {
                    if (name.IndexOf("New Camera Collision", StringComparison.OrdinalIgnoreCase) >= 0) return 36000 + originalOrder;
                    if (name.IndexOf("Collision Distance Cut", StringComparison.OrdinalIgnoreCase) >= 0) return 35000 + originalOrder;
                    if (name.IndexOf("Progressive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Flatten Lower Side", StringComparison.OrdinalIgnoreCase) >= 0) return 34000 + originalOrder;
                    return 33000 + originalOrder;
                }

                // Non-toggles here always return a value, with 17000 as the fallback. "Minimum
                // Distance Reduction (m)" gets 19079, "Camera Return Smooth Speed (m/s)" gets
                // 19070, and "Minimum Distance After Cut (%)" gets 17080.
                if (name.IndexOf("Distance Reduction", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Camera Return", StringComparison.OrdinalIgnoreCase) >= 0) return 19000 + originalOrder;
                if (name.IndexOf("Floor Collision", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Clearance Margin", StringComparison.OrdinalIgnoreCase) >= 0) return 18000 + originalOrder;
                return 17000 + originalOrder;
            }

            // The single visible General entry, the master switch, gets 1000100. That places it
            // far above everything else regardless of toggle status.
            if (string.Equals(category, "00 - General", StringComparison.Ordinal)) return 1000000 + originalOrder;
            // For "01 - Camera Cull", "Enable Cylinder Occlusion" gets 35100. Other toggles such
            // as "Leaves Only" (34090) and "Preserve Vegetation Shadows" (34060) get 34000 plus
            // their order. Toggles in any remaining category get 10000 plus their order, for
            // example "Disable Camera Cull" gets 10040.
            if (isToggle)
            {
                if (string.Equals(category, "01 - Camera Cull", StringComparison.Ordinal))
                {
                    if (name.IndexOf("Enable Immersive", StringComparison.OrdinalIgnoreCase) >= 0) return 36000 + originalOrder;
                    if (name.IndexOf("Enable Cylinder", StringComparison.OrdinalIgnoreCase) >= 0) return 35000 + originalOrder;
                    return 34000 + originalOrder;
                }
                return 10000 + originalOrder;
            }
            // Non-toggles outside the two special categories keep their order unchanged. For
            // example, "Cylinder Camera Width" stays at 100, and the debug entries without a
            // display name stay at 0 and 1.
            return originalOrder;
        }

        /// <summary>
        /// Order matters throughout. Instance is set first so Debug and Report work. Orphaned
        /// values are read before the purge that deletes some of them. Presence checks happen
        /// before binding. Every entry is bound before the controller exists and before any patch
        /// runs, so the patches never see unbound settings.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Must run before RemoveRetiredCameraConfiguration, which deletes this orphaned key.
            // Reading it later would always return null.
            float? legacyCrosshairSize = ReadOrphanedFloatConfiguration("Crosshair", "CrosshairSize");
            // These presence checks record whether each per-category size was already in the file.
            // Only categories without a stored value receive the migrated legacy size further
            // down.
            bool hasDefaultCrosshairSize = HasConfigDefinition("Crosshair", "CrosshairSizeDefault");
            bool hasMeleeCrosshairSize = HasConfigDefinition("Crosshair", "CrosshairSizeMelee");
            bool hasBowCrosshairSize = HasConfigDefinition("Crosshair", "CrosshairSizeBow");
            bool hasMagicCrosshairSize = HasConfigDefinition("Crosshair", "CrosshairSizeMagic");
            bool hasToolsCrosshairSize = HasConfigDefinition("Crosshair", "CrosshairSizeTools");
            // Its result only decides whether Config.Save is called at the end of Awake.
            bool removedRetiredConfiguration = RemoveRetiredCameraConfiguration();
            // Checked before the percent entries are bound, since afterwards they would always
            // exist. A false result arms the one-time pixel-to-percent migration.
            bool hasCrosshairPositionX = HasConfigDefinition("Crosshair", "CrosshairPositionXPercent");
            bool hasCrosshairPositionY = HasConfigDefinition("Crosshair", "CrosshairPositionYPercent");
            // Bound only to read the old master-switch value. Browsable = false hides it from the
            // configuration UI, and its value becomes the default for both EnableMod and
            // EnableCylinderOcclusion.
            ConfigEntry<bool> legacyEnableMod = Config.Bind(
                "Camera occlusion",
                "Enabled",
                true,
                new ConfigDescription(
                    "Legacy key retained for migration.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -100, Browsable = false }));
            // The default is used only when "EnableMod" is not yet in the file. A profile that
            // only ever had the old "Enabled" key keeps its on/off state, and an existing
            // EnableMod value wins over the legacy one.
            EnableMod = Config.Bind(
                "Camera occlusion",
                "EnableMod",
                legacyEnableMod.Value,
                UiDescription("Master switch. When disabled, all mod features are inactive. While the building hammer is held, brightness is unaffected by the individual feature toggles.", "00 - General", 100, "Enable Immersive Camera Enhanced"));
            DisableModWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableModWhileBuildingHammerEquipped",
                true,
                new ConfigDescription(
                    "Legacy hammer setting retained to initialize the individual hammer options.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -60, Browsable = false }));
            // The old single hammer switch seeds the defaults of the cull, collision,
            // camera-improvements and damage-indicator hammer options. Each of those uses it only
            // when its own key is missing from the file.
            bool migratedHammerDefault = DisableModWhileBuildingHammerEquipped.Value;
            DisableCameraCullWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableCameraCullWhileBuildingHammerEquipped",
                migratedHammerDefault,
                UiDescription("Temporarily disables Camera Cull while a building hammer is equipped. Enabled by default.", "05 - Building Hammer Behavior", 40, "Disable Camera Cull"));
            DisableCameraCollisionWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableCameraCollisionWhileBuildingHammerEquipped",
                migratedHammerDefault,
                UiDescription("Restores Valheim's original camera collision while the building hammer is equipped. Disable this only to keep the new collision cylinder active during building.", "05 - Building Hammer Behavior", 30, "Disable New Camera Collision"));
            DisableCameraImprovementsWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableCameraImprovementsWhileBuildingHammerEquipped",
                migratedHammerDefault,
                UiDescription("Temporarily disables camera improvements, including zoom, first person, and Advanced Camera, while a building hammer is equipped. Enabled by default.", "05 - Building Hammer Behavior", 20, "Disable Camera Improvements"));
            DisableDamageIndicatorWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableDamageIndicatorWhileBuildingHammerEquipped",
                migratedHammerDefault,
                UiDescription("Temporarily disables the damage-direction indicator while a building hammer is equipped. Enabled by default.", "05 - Building Hammer Behavior", 10, "Disable Damage Direction Indicator"));
            // Not seeded from the legacy switch. Its default of false means brightness stays
            // adjusted while a hammer is held unless the user opts in.
            DisableBrightnessAdjustmentWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableBrightnessAdjustmentWhileBuildingHammerEquipped",
                false,
                UiDescription("Temporarily disables brightness adjustment while a building hammer is equipped. Disabled by default.", "05 - Building Hammer Behavior", 5, "Disable Brightness Adjustment"));
            // This entry and the next three use a fixed default of true rather than the legacy
            // hammer value.
            BlockCameraDistanceScrollWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "BlockCameraDistanceScrollWhileBuildingHammerEquipped",
                true,
                UiDescription("Stops the scroll wheel from changing third-person camera distance while the building hammer is equipped. The wheel remains available to rotate construction pieces.", "05 - Building Hammer Behavior", 50, "Block Camera Distance Scroll"));
            DisableBowTrajectoryCompatibilityWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableBowTrajectoryCompatibilityWhileBuildingHammerEquipped",
                true,
                UiDescription("Temporarily disables the Bow Trajectory compatibility patch while a building hammer is equipped.", "05 - Building Hammer Behavior", 60, "Disable Bow Trajectory Compatibility"));
            DisableBowCrosshairMouseAimWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableBowCrosshairMouseAimWhileBuildingHammerEquipped",
                true,
                UiDescription("Temporarily disables bow/crossbow mouse aiming while a building hammer is equipped.", "05 - Building Hammer Behavior", 55, "Disable Bow Mouse Aim"));
            DisableCrosshairWhileBuildingHammerEquipped = Config.Bind(
                "Camera",
                "DisableCrosshairWhileBuildingHammerEquipped",
                true,
                UiDescription("Temporarily disables the custom crosshair and reticle-based aiming while a building hammer is equipped. Restores the vanilla reticle.", "05 - Building Hammer Behavior", 65, "Disable Custom Crosshair"));
            // The key name is "EnableCameraCull", although the field is EnableCylinderOcclusion.
            // It is seeded from the same legacy master switch as EnableMod.
            EnableCylinderOcclusion = Config.Bind(
                "Camera occlusion",
                "EnableCameraCull",
                legacyEnableMod.Value,
                UiDescription("Enable or disable V1 cylinder visual culling. The global Enable Mod switch controls the whole mod.", "01 - Camera Cull", 100, "Enable Cylinder Occlusion"));
            LeavesOnly = Config.Bind(
                "Camera occlusion",
                "LeavesOnly",
                false,
                UiDescription("V1 only: hides identified leaves on large trees; trunks and branches remain visible.", "01 - Camera Cull", 90, "Leaves Only"));
            MovementLeavesOnly = Config.Bind(
                "Camera occlusion",
                "MovementLeavesOnly",
                true,
                UiDescription("Temporarily uses Leaves Only while the character walks toward the camera. Direction detection is local and does not scan the scene.", "01 - Camera Cull", 80, "Leaves Only While Moving Toward Camera"));
            // Bound without keeping the returned entry. The key stays in the file as a hidden
            // bound entry and is not purged as an orphan; nothing in this class reads its 1.5
            // value.
            Config.Bind(
                "Camera occlusion",
                "MovementLeavesOnlyDuration",
                1.5f,
                new ConfigDescription(
                    "Legacy value retained for compatibility; it is not used as the activation delay.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -70, Browsable = false }));
            // The AcceptableValueRange limits the delay to 0.1 to 5 seconds. Out-of-range values
            // are clamped by BepInEx.
            MovementLeavesOnlyActivationDelay = Config.Bind(
                "Camera occlusion",
                "MovementLeavesOnlyActivationDelay",
                0.5f,
                UiDescription("Continuous movement time toward the camera before Leaves Only becomes active.", "01 - Camera Cull / Adjustments", 120, "Movement Leaves Only Activation Delay", new AcceptableValueRange<float>(0.1f, 5.0f)));
            EnableFirstPersonCamera = Config.Bind(
                "Camera",
                "EnableFirstPersonCamera",
                true,
                UiDescription("Enables first person at the minimum scroll distance, with optional Bodycam, body and held-equipment rendering. Scroll outward to return to third person.", "20 - Camera Improvements / First Person", 100, "Enable First Person"));
            RequireTwoScrollsToExitFirstPerson = Config.Bind(
                "Camera",
                "RequireTwoScrollsToExitFirstPerson",
                true,
                UiDescription("Requires two outward wheel steps to leave first person. Entering first person still takes one step at the minimum distance. Scrolling inward cancels the pending exit.", "20 - Camera Improvements / First Person", 95, "Require Two Scrolls to Exit First Person"));
            EnableFirstPersonCameraSway = Config.Bind(
                "Camera",
                "EnableFirstPersonCameraSway",
                true,
                UiDescription("Adds lightweight first-person rotation sway. In Bodycam this replaces native head roll; mouse yaw and pitch remain direct.", "20 - Camera Improvements / First Person", 90, "Enable First Person Camera Sway"));
            EnableFirstPersonCameraAnimations = Config.Bind(
                "Camera",
                "EnableFirstPersonCameraAnimations",
                false,
                UiDescription("Smoothly lowers and raises the first-person camera while crouching. Bodycam Footsteps follows native head height instead when enabled. Does not add walking bob.", "20 - Camera Improvements / First Person", 80, "Enable First Person Crouch"));
            ShowFirstPersonWeaponsAndTools = Config.Bind(
                "Camera",
                "ShowFirstPersonWeaponsAndTools",
                true,
                UiDescription("Shows everything equipped in either hand in first person, including weapons, shields, tools and mod-added items, with their original animations. Show First Person Body controls the body and worn equipment separately.", "20 - Camera Improvements / First Person", 75, "Show First Person Held Items"));
            EnableFirstPersonBodycam = Config.Bind(
                "Camera",
                "EnableFirstPersonBodycam",
                true,
                UiDescription("Follows the animated head position with direct mouse yaw and pitch. Follow Footsteps independently controls vertical head movement; Camera Sway replaces native head roll.", "20 - Camera Improvements / First Person", 74, "Enable First Person Bodycam"));
            EnableFirstPersonBodycamSteps = Config.Bind(
                "Camera",
                "EnableFirstPersonBodycamSteps",
                true,
                UiDescription("Lets Bodycam follow animated head height while walking and crouching. Disabled keeps walking height stable; the separate Crouch option can lower the camera. Only affects Bodycam.", "20 - Camera Improvements / First Person", 73, "Enable First Person Bodycam Footsteps"));
            ShowFirstPersonBody = Config.Bind(
                "Camera",
                "ShowFirstPersonBody",
                true,
                UiDescription("Shows the body and worn equipment with a closed neck cut, hiding the head, hair, beard and helmet. Independent of Bodycam and held-item visibility. Disable for a held-item-only view.", "20 - Camera Improvements / First Person", 72, "Show First Person Body"));
            HideFirstPersonHeldItemsWhenZoomed = Config.Bind(
                "Camera",
                "HideFirstPersonHeldItemsWhenZoomed",
                true,
                UiDescription("Temporarily hides everything equipped in either hand while first-person optical zoom is above 5x, including weapons, shields, tools and mod-added items. Restores the existing held-item visibility at 5x or below, on zoom release, and when leaving first person. Body visibility and attacks are unchanged.", "20 - Camera Improvements / First Person", 71, "Hide Held Items Above 5x Zoom"));
            EnableFirstPersonCameraFov = Config.Bind(
                "Camera",
                "EnableFirstPersonCameraFov",
                true,
                UiDescription("Applies the configured field of view while first person is active.", "20 - Camera Improvements / Field of View", 100, "Enable First Person FOV"));
            // Limited to 30 to 120 degrees. The same applies to ThirdPersonCameraFov below.
            FirstPersonCameraFov = Config.Bind(
                "Camera",
                "FirstPersonCameraFov",
                80.0f,
                UiDescription("Local field of view used only while vanilla first person is active. This client value overrides server and external camera settings.", "20 - Camera Improvements / Field of View / Adjustments", 100, "First Person Camera FOV", new AcceptableValueRange<float>(30.0f, 120.0f)));
            // Each startup, a stored value approximately equal to 65 is rewritten to 80. This
            // happens before the SettingChanged handler is attached, so no revision counter moves.
            if (Mathf.Approximately(FirstPersonCameraFov.Value, 65.0f))
            {
                FirstPersonCameraFov.Value = 80.0f;
            }
            ThirdPersonCameraFov = Config.Bind(
                "Camera",
                "ThirdPersonCameraFov",
                80.0f,
                UiDescription("Local field of view used in third person. Applies immediately and overrides server or other camera-mod values while this mod is enabled.", "20 - Camera Improvements / Field of View / Adjustments", 90, "Third Person Camera FOV", new AcceptableValueRange<float>(30.0f, 120.0f)));
            EnableThirdPersonCameraFov = Config.Bind(
                "Camera",
                "EnableThirdPersonCameraFov",
                true,
                UiDescription("Applies the configured field of view while the camera is in third person.", "20 - Camera Improvements / Field of View", 90, "Enable Third Person FOV"));
            // The same 65-to-80 rewrite, applied to the third-person value after both FOV entries
            // are bound.
            if (Mathf.Approximately(ThirdPersonCameraFov.Value, 65.0f))
            {
                ThirdPersonCameraFov.Value = 80.0f;
            }
            EnableCameraZoom = Config.Bind(
                "Camera",
                "EnableCameraZoom",
                true,
                UiDescription("Hold the configured key to magnify the view toward the crosshair in third or first person. The wheel adjusts magnification while held; releasing the key restores the normal view.", "20 - Camera Improvements / Camera Distance", 100, "Enable Hold-to-Zoom"));
            // Unity's KeyCode.Mouse3 is the fourth mouse button, as the description text says.
            CameraZoomKey = Config.Bind(
                "Camera",
                "CameraZoomKey",
                new KeyboardShortcut(KeyCode.Mouse3),
                UiDescription("Key held for temporary camera zoom. The default is Mouse4 (Unity Mouse3).", "20 - Camera Improvements / Camera Distance / Adjustments", 100, "Zoom Hold Key"));
            // A zoom key of Mouse2 with an empty modifier list, where the enumerator yields
            // nothing, is replaced by Mouse3 on every load. A Mouse2 binding with any modifier is
            // left as it is.
            if (CameraZoomKey.Value.MainKey == KeyCode.Mouse2 && CameraZoomKey.Value.Modifiers.GetEnumerator().MoveNext() == false)
            {
                CameraZoomKey.Value = new KeyboardShortcut(KeyCode.Mouse3);
            }
            CameraZoomDefaultMagnification = Config.Bind(
                "Camera",
                "CameraZoomDefaultMagnification",
                2.0f,
                UiDescription("Initial optical magnification when the zoom key is held.", "20 - Camera Improvements / Camera Distance / Adjustments", 90, "Default Zoom Magnification", new AcceptableValueRange<float>(1.0f, 40.0f)));
            CameraZoomMagnificationStep = Config.Bind(
                "Camera",
                "CameraZoomMagnificationStep",
                0.5f,
                UiDescription("Change in optical magnification per scroll notch while the zoom key is held.", "20 - Camera Improvements / Camera Distance / Adjustments", 80, "Zoom Magnification per Scroll", new AcceptableValueRange<float>(0.1f, 2.0f)));
            // The maximum is limited to 2 to 40. CameraZoomDefaultMagnification allows 1 to 40, so
            // a default above the configured maximum is possible through configuration.
            CameraZoomMaxMagnification = Config.Bind(
                "Camera",
                "CameraZoomMaxMagnification",
                20f,
                UiDescription("Maximum optical magnification while zooming. Values up to 40 are supported.", "20 - Camera Improvements / Camera Distance / Adjustments", 70, "Maximum Zoom Magnification", new AcceptableValueRange<float>(2.0f, 40.0f)));
            CameraZoomSmoothSpeed = Config.Bind(
                "Camera",
                "CameraZoomSmoothSpeed",
                14f,
                UiDescription("Speed used to smooth optical zoom changes while the zoom key is held.", "20 - Camera Improvements / Camera Distance / Adjustments", 60, "Zoom Smooth Speed", new AcceptableValueRange<float>(1f, 40f)));
            CameraZoomMouseSensitivityFactor = Config.Bind(
                "Camera",
                "CameraZoomMouseSensitivityFactor",
                0.20f,
                UiDescription("Multiplier applied to mouse sensitivity while zooming. Lower values slow the view more; 0.20 is five times slower than the unscaled response.", "20 - Camera Improvements / Camera Distance / Adjustments", 50, "Zoom Mouse Sensitivity Factor", new AcceptableValueRange<float>(0.01f, 1f)));
            CameraDistanceSmoothSpeed = Config.Bind(
                "Camera",
                "CameraDistanceSmoothSpeed",
                4f,
                UiDescription("Speed used to smooth normal third-person distance changes from the scroll wheel.", "20 - Camera Improvements / Camera Distance / Adjustments", 40, "Camera Distance Smooth Speed", new AcceptableValueRange<float>(1f, 40f)));
            // A stored smoothing speed approximately equal to 12 is rewritten to 4 on every
            // startup.
            if (Mathf.Approximately(CameraDistanceSmoothSpeed.Value, 12f))
            {
                CameraDistanceSmoothSpeed.Value = 4f;
            }
            EnableCameraDistanceSmoothing = Config.Bind(
                "Camera",
                "EnableCameraDistanceSmoothing",
                true,
                UiDescription("Smooths normal third-person camera-distance changes after scrolling.", "20 - Camera Improvements / Camera Distance", 90, "Enable Camera Distance Smoothing"));
            EnableCameraScrollDistanceStep = Config.Bind(
                "Camera",
                "EnableCameraScrollDistanceStep",
                true,
                UiDescription("Uses the configured metres-per-notch value for normal camera-distance scrolling. Optical zoom keeps its separate wheel control.", "20 - Camera Improvements / Camera Distance", 80, "Enable Camera Distance per Scroll"));
            CameraScrollDistanceStepMeters = Config.Bind(
                "Camera",
                "CameraScrollDistanceStepMeters",
                2f,
                UiDescription("Distance in metres added or removed from the selected camera orbit for one normal scroll notch. The setting also controls first-person transitions; the held optical-zoom wheel remains separate.", "20 - Camera Improvements / Camera Distance / Adjustments", 30, "Camera Distance per Scroll (m)", new AcceptableValueRange<float>(0.1f, 10f)));
            // The step range of 0.05 to 3 metres stays within the 3-metre indoor limit described
            // for Advanced Camera.
            AdvancedCameraScrollDistanceStepMeters = Config.Bind(
                "Camera",
                "AdvancedCameraScrollDistanceStepMeters",
                0.75f,
                UiDescription("Distance added or removed per scroll notch while Advanced Camera is active. Uses Enable Camera Distance per Scroll and retains the 3 m indoor limit. Optical zoom remains separate.", "20 - Camera Improvements / Advanced Camera / Adjustments", 30, "Advanced Camera Distance per Scroll (m)", new AcceptableValueRange<float>(0.05f, 3f)));
            EnableCameraDistanceLimits = Config.Bind(
                "Camera",
                "EnableCameraDistanceLimits",
                true,
                UiDescription("Enforces the configured maximum orbit distances for the player and boats.", "20 - Camera Improvements / Camera Distance", 70, "Enable Camera Distance Limits"));
            EnableCameraBasePosition = Config.Bind(
                "Camera",
                "EnableCameraBasePosition",
                true,
                UiDescription("Enables the third-person vertical camera pivot offset in metres. Its strength fades from zero at 1 metre to full at the configured distance, then stays full. First person is unchanged.", "20 - Camera Improvements / Camera Position", 100, "Enable Camera Base Position"));
            CameraBasePositionFullStrengthDistance = Config.Bind(
                "Camera",
                "CameraBasePositionFullStrengthDistance",
                6f,
                UiDescription("Camera distance in metres at which the configured Y offset reaches 100%. Strength blends linearly from 0% at 1 metre and remains at 100% beyond this distance.", "20 - Camera Improvements / Camera Position / Adjustments", 90, "Camera Base Position Full Strength Distance (m)", new AcceptableValueRange<float>(2f, 20f)));
            EnableAutomaticCrosshairPosition = Config.Bind(
                "Camera",
                "EnableAutomaticCrosshairPosition",
                true,
                UiDescription("With Custom Crosshair disabled, moves the third-person HUD crosshair to the character's aim point to compensate for the camera's base offset. A custom crosshair keeps its configured position; the vanilla interaction indicator stays at the native center.", CrosshairPositionCategory, 150, "Automatic Crosshair Position"));
            // Section "Crosshair" means any change here advances CrosshairSettingsRevision. UI
            // category CrosshairPositionCategory only affects where the entry is listed.
            EnableCustomCrosshair = Config.Bind(
                "Crosshair",
                "EnableCustomCrosshair",
                true,
                UiDescription("Draws a configurable screen-space crosshair. Normal attacks follow the reticle's viewing direction without selecting objects or mobs. Target convergence is available only during Alt mouse-aim. It is drawn independently from Valheim's HUD crosshair, so mods that hide the vanilla reticle do not hide this one.", CrosshairPositionCategory, 200, "Enable Custom Crosshair"));
            ShowVanillaInteractionCrosshair = Config.Bind(
                "Crosshair",
                "ShowVanillaInteractionCrosshair",
                true,
                UiDescription("Shows the original vanilla interaction reticle alongside an offset custom crosshair. Visual only: interactions and attack direction are unchanged. Hidden when both reticles coincide, and in Esc unless Configuration Manager is open.", CrosshairPositionCategory, 195, "Show Vanilla Interaction Crosshair"));
            EnableBowCrosshairMouseAim = Config.Bind(
                "Crosshair",
                "EnableBowCrosshairMouseAim",
                true,
                UiDescription("Hold the configured Alt/free-look key while drawing a bow or crossbow to steer the reticle with the mouse. Releasing the key immediately returns mouse control to the camera; the configured delay applies only after firing.", CrosshairPositionCategory, 190, "Hold Alt to Aim with Mouse"));
            EnableBowTrajectoryCompatibility = Config.Bind(
                "Crosshair",
                "EnableBowTrajectoryCompatibility",
                true,
                UiDescription("Keeps Bow Trajectory aligned with the selected bow aim method and supported live arrow physics. With Better Archery, its crosshair compatibility toggle selects the preview aim; Alt mouse-aim remains available in either mode.", CompatibilityCategory, 80, "Enable Bow Trajectory Compatibility"));
            EnableAimAlongCrosshairDirection = Config.Bind(
                "Crosshair",
                "EnableAimAlongCrosshairDirection",
                false,
                UiDescription("During Alt mouse-aim, enabled follows the crosshair's viewing direction and disabled converges on the object hit by its ray. Normal attacks always follow the reticle viewing direction without target convergence.", CrosshairPositionCategory, 170, "Aim Along Crosshair Direction"));
            // These two compatibility entries live in section "Compatibility", not "Crosshair", so
            // changing them advances only RuntimeSettingsRevision.
            EnableBetterArcheryCrosshairCompatibility = Config.Bind(
                "Compatibility",
                "EnableBetterArcheryCrosshairCompatibility",
                true,
                UiDescription("When Better Archery is detected, selects Immersive Camera's reticle and aim direction, which Bow Trajectory also follows when its compatibility is enabled. Disable to use Better Archery's native reticle and aim; ICE Alt mouse-aim remains available while drawing a bow.", CompatibilityCategory, 100, "Use Immersive Camera Crosshair with Better Archery"));
            EnableBetterArcheryBowZoomCompatibility = Config.Bind(
                "Compatibility",
                "EnableBetterArcheryBowZoomCompatibility",
                true,
                UiDescription("When Better Archery is detected, enables its bow zoom and coordinates its FOV with the selected reticle. Disable to restore vanilla right-click bow cancel and suppress Better Archery bow-zoom input and breathing sounds.", CompatibilityCategory, 90, "Enable Better Archery Bow Zoom Compatibility"));
            EnableHeadLookAtCameraDirection = Config.Bind(
                "Crosshair",
                "EnableHeadLookAtCameraDirection",
                true,
                UiDescription("Keeps the character's head looking in the camera's view direction instead of turning toward the offset crosshair. Attacks follow the reticle viewing direction; target convergence is limited to Alt mouse-aim.", CrosshairPositionCategory, 160, "Head Follows Camera Direction"));
            EnableBowDrawCrosshairAnimation = Config.Bind(
                "Crosshair",
                "EnableBowDrawCrosshairAnimation",
                true,
                UiDescription("Shrinks the Bow/Crossbow crosshair as Valheim's draw percentage rises, indicating improved shot accuracy.", CrosshairAppearanceCategory, 85, "Bow Draw Accuracy Animation"));
            CrosshairStyleDefault = Config.Bind(
                "Crosshair",
                "CrosshairStyleDefault",
                CrosshairStyle.CrossDot,
                UiDescription("Preset used when the held item does not match a specific weapon category.", CrosshairAppearanceCategory, 100, "Default Crosshair Style"));
            CrosshairStyleMelee = Config.Bind(
                "Crosshair",
                "CrosshairStyleMelee",
                CrosshairStyle.Cross,
                UiDescription("Preset used for melee weapons.", CrosshairAppearanceCategory, 95, "Melee Crosshair Style"));
            CrosshairStyleBow = Config.Bind(
                "Crosshair",
                "CrosshairStyleBow",
                CrosshairStyle.Bow,
                UiDescription("Preset used for bows and crossbows. The draw animation applies to this category.", CrosshairAppearanceCategory, 90, "Bow / Crossbow Crosshair Style"));
            CrosshairStyleMagic = Config.Bind(
                "Crosshair",
                "CrosshairStyleMagic",
                CrosshairStyle.Dot,
                UiDescription("Preset used for staves and other magic weapons.", CrosshairAppearanceCategory, 85, "Magic Crosshair Style"));
            CrosshairStyleTools = Config.Bind(
                "Crosshair",
                "CrosshairStyleTools",
                CrosshairStyle.Circle,
                UiDescription("Preset used for tools such as the hammer, pickaxe, hoe, and cultivator.", CrosshairAppearanceCategory, 80, "Tool Crosshair Style"));
            // Both legacy pixel entries are hidden and default to 0. A profile that never had them
            // converts 0 pixels to 0%, which leaves the centred default unchanged.
            LegacyCrosshairPositionX = Config.Bind(
                "Crosshair",
                "CrosshairPositionX",
                0.0f,
                new ConfigDescription(
                    "Legacy pixel value retained for migration to percentage-based positioning.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -20, Browsable = false }));
            LegacyCrosshairPositionY = Config.Bind(
                "Crosshair",
                "CrosshairPositionY",
                0.0f,
                new ConfigDescription(
                    "Legacy pixel value retained for migration to percentage-based positioning.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -19, Browsable = false }));
            CrosshairPositionXPercent = Config.Bind(
                "Crosshair",
                "CrosshairPositionXPercent",
                0.0f,
                UiDescription("Horizontal reticle offset as a percentage of the gameplay viewport width, measured from screen center. +50% reaches the right edge; -50% reaches the left edge.", CrosshairPositionCategory, 85, "Default Crosshair Position X (%)", new AcceptableValueRange<float>(-50.0f, 50.0f)));
            CrosshairPositionYPercent = Config.Bind(
                "Crosshair",
                "CrosshairPositionYPercent",
                0.0f,
                UiDescription("Vertical reticle offset as a percentage of the gameplay viewport height, measured from screen center. +50% reaches the top edge; -50% reaches the bottom edge.", CrosshairPositionCategory, 80, "Default Crosshair Position Y (%)", new AcceptableValueRange<float>(-50.0f, 50.0f)));
            // Flags are set only after the legacy and percent entries are bound, so
            // MigrateLegacyCrosshairPosition never finds them unbound in normal startup.
            MigrateCrosshairPositionXFromPixels = !hasCrosshairPositionX;
            MigrateCrosshairPositionYFromPixels = !hasCrosshairPositionY;
            CrosshairPositionMeleeXPercent = BindCrosshairPosition(
                "CrosshairPositionMeleeXPercent",
                "Melee",
                "X",
                75);
            CrosshairPositionMeleeYPercent = BindCrosshairPosition(
                "CrosshairPositionMeleeYPercent",
                "Melee",
                "Y",
                74);
            CrosshairPositionBowXPercent = BindCrosshairPosition(
                "CrosshairPositionBowXPercent",
                "Bow / Crossbow",
                "X",
                73);
            // The only per-category position with a non-zero default. Bow and crossbow reticles
            // start 6% of viewport height above centre.
            CrosshairPositionBowYPercent = BindCrosshairPosition(
                "CrosshairPositionBowYPercent",
                "Bow / Crossbow",
                "Y",
                72,
                6.0f);
            CrosshairPositionMagicXPercent = BindCrosshairPosition(
                "CrosshairPositionMagicXPercent",
                "Magic",
                "X",
                71);
            CrosshairPositionMagicYPercent = BindCrosshairPosition(
                "CrosshairPositionMagicYPercent",
                "Magic",
                "Y",
                70);
            CrosshairPositionToolsXPercent = BindCrosshairPosition(
                "CrosshairPositionToolsXPercent",
                "Tools",
                "X",
                69);
            CrosshairPositionToolsYPercent = BindCrosshairPosition(
                "CrosshairPositionToolsYPercent",
                "Tools",
                "Y",
                68);
            CustomCrosshairImage = Config.Bind(
                "Crosshair",
                "CustomCrosshairImage",
                "crosshair.png",
                UiDescription("PNG filename for the Custom Image preset. Search order: plugin folder, plugin/Crosshairs, BepInEx/config, then BepInEx/config/ImmersiveCameraEnhanced/Crosshairs. Use a transparent PNG, up to 1024x1024.", CrosshairAppearanceCategory, 70, "Custom Crosshair PNG Filename"));
            // Bound with category defaults first. The legacy migration below may then overwrite
            // them, for categories whose key was absent from the file.
            CrosshairSizeDefault = BindCrosshairSize("CrosshairSizeDefault", 18f, "Default", 60);
            CrosshairSizeMelee = BindCrosshairSize("CrosshairSizeMelee", 18f, "Melee", 55);
            CrosshairSizeBow = BindCrosshairSize("CrosshairSizeBow", 36f, "Bow / Crossbow", 50);
            CrosshairSizeMagic = BindCrosshairSize("CrosshairSizeMagic", 18f, "Magic", 45);
            CrosshairSizeTools = BindCrosshairSize("CrosshairSizeTools", 18f, "Tools", 40);
            // A legacy single size is clamped to 4 to 100 and copied into each category that had
            // no stored value. The bow gets twice the value, clamped again. For example, a legacy
            // size of 18 gives 18 for the others and 36 for the bow. A legacy size of 60 gives 60
            // and a bow size of 120 clamped to 100.
            if (legacyCrosshairSize.HasValue)
            {
                float migratedSize = Mathf.Clamp(legacyCrosshairSize.Value, 4.0f, 100.0f);
                if (!hasDefaultCrosshairSize) CrosshairSizeDefault.Value = migratedSize;
                if (!hasMeleeCrosshairSize) CrosshairSizeMelee.Value = migratedSize;
                if (!hasBowCrosshairSize) CrosshairSizeBow.Value = Mathf.Clamp(migratedSize * 2f, 4.0f, 100.0f);
                if (!hasMagicCrosshairSize) CrosshairSizeMagic.Value = migratedSize;
                if (!hasToolsCrosshairSize) CrosshairSizeTools.Value = migratedSize;
            }
            CrosshairThickness = Config.Bind(
                "Crosshair",
                "CrosshairThickness",
                2f,
                UiDescription("Thickness of crosshair arms and ring in pixels.", CrosshairPositionCategory, 105, "Crosshair Thickness (px)", new AcceptableValueRange<float>(1f, 12f)));
            CrosshairGap = Config.Bind(
                "Crosshair",
                "CrosshairGap",
                5f,
                UiDescription("Gap between the center and the four crosshair arms in pixels.", CrosshairPositionCategory, 100, "Crosshair Center Gap (px)", new AcceptableValueRange<float>(0f, 30f)));
            // The default-category channels are bound inline rather than through
            // BindCrosshairColor. They have the same section, range and display-name pattern, but
            // a different description text.
            CrosshairColorRed = Config.Bind("Crosshair", "CrosshairColorRed", 1f, UiDescription("Red channel for the default-category reticle color.", CrosshairAppearanceCategory, 69, "Default Crosshair Color - Red", new AcceptableValueRange<float>(0f, 1f)));
            CrosshairColorGreen = Config.Bind("Crosshair", "CrosshairColorGreen", 1f, UiDescription("Green channel for the default-category reticle color.", CrosshairAppearanceCategory, 68, "Default Crosshair Color - Green", new AcceptableValueRange<float>(0f, 1f)));
            CrosshairColorBlue = Config.Bind("Crosshair", "CrosshairColorBlue", 1f, UiDescription("Blue channel for the default-category reticle color.", CrosshairAppearanceCategory, 67, "Default Crosshair Color - Blue", new AcceptableValueRange<float>(0f, 1f)));
            CrosshairColorMeleeRed = BindCrosshairColor(
                "CrosshairColorMeleeRed",
                1f,
                "Melee",
                "Red",
                59);
            CrosshairColorMeleeGreen = BindCrosshairColor(
                "CrosshairColorMeleeGreen",
                1f,
                "Melee",
                "Green",
                58);
            CrosshairColorMeleeBlue = BindCrosshairColor(
                "CrosshairColorMeleeBlue",
                1f,
                "Melee",
                "Blue",
                57);
            CrosshairColorBowRed = BindCrosshairColor(
                "CrosshairColorBowRed",
                1f,
                "Bow / Crossbow",
                "Red",
                49);
            CrosshairColorBowGreen = BindCrosshairColor(
                "CrosshairColorBowGreen",
                1f,
                "Bow / Crossbow",
                "Green",
                48);
            CrosshairColorBowBlue = BindCrosshairColor(
                "CrosshairColorBowBlue",
                1f,
                "Bow / Crossbow",
                "Blue",
                47);
            CrosshairColorMagicRed = BindCrosshairColor(
                "CrosshairColorMagicRed",
                1f,
                "Magic",
                "Red",
                39);
            CrosshairColorMagicGreen = BindCrosshairColor(
                "CrosshairColorMagicGreen",
                1f,
                "Magic",
                "Green",
                38);
            CrosshairColorMagicBlue = BindCrosshairColor(
                "CrosshairColorMagicBlue",
                1f,
                "Magic",
                "Blue",
                37);
            CrosshairColorToolsRed = BindCrosshairColor(
                "CrosshairColorToolsRed",
                1f,
                "Tools",
                "Red",
                29);
            CrosshairColorToolsGreen = BindCrosshairColor(
                "CrosshairColorToolsGreen",
                1f,
                "Tools",
                "Green",
                28);
            CrosshairColorToolsBlue = BindCrosshairColor(
                "CrosshairColorToolsBlue",
                1f,
                "Tools",
                "Blue",
                27);
            CrosshairAimMouseSensitivity = Config.Bind(
                "Crosshair",
                "CrosshairAimMouseSensitivity",
                4.0f,
                UiDescription("Mouse sensitivity multiplier while aiming with a bow or crossbow. 4.0 is the default; lower values move the reticle less for the same mouse motion.", CrosshairPositionCategory, 125, "Bow Aim Mouse Sensitivity", new AcceptableValueRange<float>(0.01f, 10.0f)));
            // A stored value approximately equal to 2 is rewritten to 4 on every startup.
            if (Mathf.Approximately(CrosshairAimMouseSensitivity.Value, 2.0f))
            {
                CrosshairAimMouseSensitivity.Value = 4.0f;
            }
            CrosshairAimAltHoldDuration = Config.Bind(
                "Crosshair",
                "CrosshairAimAltHoldDuration",
                2.0f,
                UiDescription("Hold the configured Alt key this long while drawing a bow or crossbow to keep mouse-aim active for the rest of the draw without continuing to hold Alt.", CrosshairPositionCategory, 115, "Alt Hold to Keep Bow Aim (s)", new AcceptableValueRange<float>(0.0f, 10.0f)));
            CrosshairAimMouseResumeDelay = Config.Bind(
                "Crosshair",
                "CrosshairAimMouseResumeDelay",
                0.25f,
                UiDescription("After firing a bow or crossbow while mouse-aim was used, ignores residual mouse movement for this long. Releasing Alt never starts this delay.", CrosshairPositionCategory, 120, "Post-shot Mouse Delay (s)", new AcceptableValueRange<float>(0.0f, 2.0f)));
            CrosshairAimMouseInvertX = Config.Bind(
                "Crosshair",
                "CrosshairAimMouseInvertX",
                false,
                UiDescription("Reverses horizontal mouse movement while aiming with a drawn bow or crossbow. Off by default: moving the mouse right moves the reticle right.", CrosshairPositionCategory, 140, "Invert Aim Mouse X"));
            CrosshairAimMouseInvertY = Config.Bind(
                "Crosshair",
                "CrosshairAimMouseInvertY",
                false,
                UiDescription("Reverses vertical mouse movement while aiming with a drawn bow or crossbow. Off by default: moving the mouse up moves the reticle up.", CrosshairPositionCategory, 130, "Invert Aim Mouse Y"));
            CameraBasePositionY = Config.Bind(
                "Camera",
                "CameraBasePositionY",
                0f,
                UiDescription("Vertical third-person pivot offset in metres. Positive values move upward. Its strength blends from 0% at 1 metre camera distance to 100% at the configured full-strength distance.", "20 - Camera Improvements / Camera Position / Adjustments", 100, "Camera Base Position Y (m)", new AcceptableValueRange<float>(-2f, 10f)));
            EnableFirstPersonFreeLook = Config.Bind(
                "Camera",
                "EnableFirstPersonFreeLook",
                true,
                UiDescription("Allows looking around freely while the configured Alt key is held without changing the character's movement direction.", "20 - Camera Improvements / First Person", 70, "Enable Alt Free Look"));
            FirstPersonFreeLookKey = Config.Bind(
                "Camera",
                "FirstPersonFreeLookKey",
                new KeyboardShortcut(KeyCode.LeftAlt),
                UiDescription("Key held for free look. The default is Left Alt.", "20 - Camera Improvements / First Person / Adjustments", 100, "Free Look Hold Key"));
            // The default LeftAlt is shared with FirstPersonFreeLookKey below. One key press can
            // therefore feed both the free-look hold and the double-tap toggle.
            EnableAdvancedCamera = Config.Bind(
                "Camera",
                "EnableAdvancedCamera",
                true,
                UiDescription("Activates only with vanilla Shelter status and a player-placed building piece overhead; natural caves and dungeons do not qualify. Applies an indoor-only three-metre camera limit.", "20 - Camera Improvements / Advanced Camera", 100, "Enable Advanced Camera"));
            AdvancedCameraTemporaryDisableKey = Config.Bind(
                "Camera",
                "AdvancedCameraTemporaryDisableKey",
                new KeyboardShortcut(KeyCode.LeftAlt),
                UiDescription("Double-tap this key within 2 seconds to toggle Advanced Camera off or back on while inside a qualifying player-built shelter. If left off, it automatically reactivates after you have spent 1 minute outside that shelter.", "20 - Camera Improvements / Advanced Camera / Adjustments", 110, "Temporary Disable Key (Double-tap)"));
            EnableCaveMap = Config.Bind(
                "Camera",
                "EnableCaveMap",
                true,
                UiDescription("Inside a cave or dungeon, replaces the outdoor minimap image with a zoomed cave map of explored cells on the current floor. Restores the normal minimap when you leave.", "50 - Cave Map", 100, "Enable Cave Mapping"));
            EnableCaveMapSatelliteCompatibility = Config.Bind(
                "Camera",
                "EnableCaveMapSatelliteCompatibility",
                true,
                UiDescription("When Satellite Map is detected, hides its terrain tiles while the cave plan is active, then restores them on exit. Other map markers and shared exploration are preserved.", "50 - Cave Map", 90, "Satellite Map Compatibility"));
            AdvancedCameraActivationInterval = Config.Bind(
                "Camera",
                "AdvancedCameraActivationInterval",
                1.0f,
                UiDescription("How often to check for vanilla Shelter status and a player-placed building piece overhead. Natural caves and dungeons do not activate the feature.", "20 - Camera Improvements / Advanced Camera / Adjustments", 100, "Advanced Camera Activation Interval", new AcceptableValueRange<float>(0.25f, 10.0f)));
            AdvancedCameraDeactivationInterval = Config.Bind(
                "Camera",
                "AdvancedCameraDeactivationInterval",
                3.0f,
                UiDescription("How often to recheck an active house session. After Shelter ends, a player-placed overhead piece within camera distance keeps Advanced Camera active until this check clears.", "20 - Camera Improvements / Advanced Camera / Adjustments", 90, "Advanced Camera Deactivation Interval", new AcceptableValueRange<float>(0.25f, 10.0f)));
            EnableAdvancedCameraHeightClearance = Config.Bind(
                "Camera",
                "EnableAdvancedCameraHeightClearance",
                true,
                UiDescription("Enables vertical mouse travel indoors. Height is limited to a fixed 50% of the shared free floor-to-ceiling space. Collision shortens the route toward the character.", "20 - Camera Improvements / Advanced Camera", 90, "Enable Advanced Camera Height Clearance"));
            EnableAdvancedCameraEdgeClearance = Config.Bind(
                "Camera",
                "EnableAdvancedCameraEdgeClearance",
                true,
                UiDescription("Keeps a rounded clearance around the camera at wall corners, raised obstacles, and changes in floor or ceiling height while Advanced Camera is active.", "20 - Camera Improvements / Advanced Camera", 80, "Advanced Camera Corner Clearance"));
            AdvancedCameraHeightFreedomPercent = Config.Bind(
                "Camera",
                "AdvancedCameraHeightFreedomPercent",
                60f,
                UiDescription("Vertical mouse travel as a percentage of the selected indoor camera distance. Advanced Height clamps travel to a fixed 50% of free floor-to-ceiling space; collision retracts toward the character.", "20 - Camera Improvements / Advanced Camera / Adjustments", 80, "Advanced Camera Vertical Travel (%)", new AcceptableValueRange<float>(0f, 100f)));
            EnableDamageDirectionIndicator = Config.Bind(
                "Camera",
                "EnableDamageDirectionIndicator",
                true,
                UiDescription("Shows a local damage-direction arrow for the configured duration. Third person uses a world marker; first person pins the same 3D marker to the camera.", "40 - Damage Direction Indicator", 100, "Enable Damage Direction Indicator"));
            DamageDirectionIndicatorPointToSource = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorPointToSource",
                true,
                UiDescription("When enabled, resolve the attacker's network object and point the arrow toward that character or entity.", "40 - Damage Direction Indicator", 90, "Point to Damage Source"));
            DamageDirectionIndicatorDuration = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorDuration",
                4.0f,
                UiDescription("How long the damage-direction arrow remains visible after a hit.", "40 - Damage Direction Indicator / Adjustments", 120, "Indicator Duration", new AcceptableValueRange<float>(0.5f, 10.0f)));
            DamageDirectionIndicatorSourceUpdateInterval = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorSourceUpdateInterval",
                0.5f,
                UiDescription("How often to refresh the arrow toward the moving attacker while the marker is visible.", "40 - Damage Direction Indicator / Adjustments", 115, "Attacker Direction Update Interval", new AcceptableValueRange<float>(0.1f, 5.0f)));
            DamageDirectionIndicatorThirdPersonSize = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorSize",
                0.45f,
                UiDescription("Size multiplier for the 3D arrow beside the character in third person.", "40 - Damage Direction Indicator / Adjustments", 110, "Third Person Arrow Size", new AcceptableValueRange<float>(0.01f, 2.0f)));
            DamageDirectionIndicatorFirstPersonSize = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorFirstPersonSize",
                0.25f,
                UiDescription("Size multiplier for the camera-fixed 3D arrow in first person.", "40 - Damage Direction Indicator / Adjustments", 105, "First Person Arrow Size", new AcceptableValueRange<float>(0.01f, 2.0f)));
            DamageDirectionIndicatorRed = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorRed",
                0.66f,
                UiDescription("Red channel of the arrow color (0 to 1).", "40 - Damage Direction Indicator / Adjustments", 100, "Arrow Color - Red", new AcceptableValueRange<float>(0f, 1f)));
            DamageDirectionIndicatorGreen = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorGreen",
                0.25f,
                UiDescription("Green channel of the arrow color (0 to 1).", "40 - Damage Direction Indicator / Adjustments", 90, "Arrow Color - Green", new AcceptableValueRange<float>(0f, 1f)));
            DamageDirectionIndicatorBlue = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorBlue",
                0.21f,
                UiDescription("Blue channel of the arrow color (0 to 1).", "40 - Damage Direction Indicator / Adjustments", 80, "Arrow Color - Blue", new AcceptableValueRange<float>(0f, 1f)));
            DamageDirectionIndicatorWorldPositionX = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorWorldPositionX",
                0.0f,
                UiDescription("Horizontal offset from the player, in local metres.", "40 - Damage Direction Indicator / Adjustments", 70, "Third Person Position X", new AcceptableValueRange<float>(-1.0f, 1.0f)));
            DamageDirectionIndicatorWorldPositionY = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorWorldPositionY",
                1.4f,
                UiDescription("Height above the player origin, in metres.", "40 - Damage Direction Indicator / Adjustments", 60, "Third Person Position Y", new AcceptableValueRange<float>(0.5f, 2.2f)));
            DamageDirectionIndicatorWorldPositionZ = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorWorldPositionZ",
                0.0f,
                UiDescription("Forward offset from the player, in local metres.", "40 - Damage Direction Indicator / Adjustments", 50, "Third Person Position Z", new AcceptableValueRange<float>(-1.0f, 1.0f)));
            DamageDirectionIndicatorFirstPersonPositionX = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorFirstPersonPositionX",
                0.24f,
                UiDescription("Horizontal camera-local position in metres. Positive values move the arrow to the right.", "40 - Damage Direction Indicator / Adjustments", 40, "First Person Position X", new AcceptableValueRange<float>(-0.8f, 0.8f)));
            DamageDirectionIndicatorFirstPersonPositionY = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorFirstPersonPositionY",
                -0.18f,
                UiDescription("Vertical camera-local position in metres. Negative values move the arrow down.", "40 - Damage Direction Indicator / Adjustments", 30, "First Person Position Y", new AcceptableValueRange<float>(-0.8f, 0.8f)));
            DamageDirectionIndicatorFirstPersonPositionZ = Config.Bind(
                "Camera",
                "DamageDirectionIndicatorFirstPersonPositionZ",
                1.5f,
                UiDescription("Distance in front of the first-person camera, in metres.", "40 - Damage Direction Indicator / Adjustments", 20, "First Person Position Z", new AcceptableValueRange<float>(0.15f, 2.0f)));
            // Attached to the whole ConfigFile, so it also fires for entries bound after this
            // line, and for hidden ones. The order is: both counters advance, then the controller
            // is told. A controller reading the counters inside OnRuntimeSettingChanged already
            // sees the new values. Before the controller exists, only the counters move.
            Config.SettingChanged += delegate(object sender, SettingChangedEventArgs args)
            {
                Interlocked.Increment(ref RuntimeSettingsRevision);
                if (args.ChangedSetting.Definition.Section == "Crosshair")
                {
                    Interlocked.Increment(ref CrosshairSettingsRevision);
                }
                Controller?.OnRuntimeSettingChanged();
            };
            // A colour change raises both this per-entry handler and the file-wide one above. The
            // controller therefore gets ApplyDamageDirectionArrowColors as well as
            // OnRuntimeSettingChanged.
            DamageDirectionIndicatorRed.SettingChanged += OnDamageDirectionIndicatorColorChanged;
            DamageDirectionIndicatorGreen.SettingChanged += OnDamageDirectionIndicatorColorChanged;
            DamageDirectionIndicatorBlue.SettingChanged += OnDamageDirectionIndicatorColorChanged;
            ThirdPersonCameraDistance = Config.Bind(
                "Camera",
                "ThirdPersonCameraDistance",
                6.0f,
                UiDescription("Maximum local third-person distance for the character. This client value overrides server-side camera distance settings.", "20 - Camera Improvements / Camera Distance / Adjustments", 20, "Third Person Camera Distance", new AcceptableValueRange<float>(1.0f, 35.0f)));
            // Shares the 1-to-35 metre range of ThirdPersonCameraDistance but is a separate entry
            // with its own default of 6.
            BoatCameraDistance = Config.Bind(
                "Camera",
                "BoatCameraDistance",
                6.0f,
                UiDescription("Hard maximum local camera distance while attached to or controlling a boat or raft. It caps both boat camera limits and the live camera distance, overriding server and other-mod values.", "20 - Camera Improvements / Camera Distance / Adjustments", 10, "Boat Camera Distance", new AcceptableValueRange<float>(1.0f, 35.0f)));
            CullHousePillars = Config.Bind(
                "Camera occlusion",
                "CullHousePillars",
                false,
                UiDescription("Also hides player-built support pillars and stone arches that intersect the cylinder.", "01 - Camera Cull", 70, "Cull Supports & Stone Arches"));
            IgnoreVegetationCollision = Config.Bind(
                "Camera occlusion",
                "IgnoreVegetationCollision",
                true,
                UiDescription("Prevents camera collision from stopping on recognized vegetation.", "10 - Camera Collision", 100, "Ignore Vegetation Collision"));
            // Hidden and never stored, so its value has no effect on collision in this class.
            Config.Bind(
                "Camera occlusion",
                "IgnoreRockCollision",
                false,
                new ConfigDescription(
                    "Legacy key retained for migration. Terrain, rocks, ores, and boulders always stop the camera.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -90, Browsable = false }));
            IgnoreHousePillarCollision = Config.Bind(
                "Camera occlusion",
                "IgnoreHousePillarCollision",
                true,
                UiDescription("Allows the camera to pass through player-built support pillars and stone arches. Walls, foundations, floors, and roofs remain solid.", "10 - Camera Collision", 90, "Ignore Support & Arch Collision"));
            IgnoreMovingDoorCollision = Config.Bind(
                "Camera",
                "IgnoreMovingDoorCollision",
                true,
                UiDescription("Lets the camera pass through doors only while they open or close. Fully open and fully closed doors collide normally. Works with custom and native camera collision without changing player or projectile collision.", "10 - Camera Collision", 85, "Ignore Moving Door Collision"));
            IgnoreHouseLightCollision = Config.Bind(
                "Camera occlusion",
                "IgnoreHouseLightCollision",
                true,
                UiDescription("Allows the camera to pass through wall sconces, all torches, light fixtures, and tables.", "10 - Camera Collision", 80, "Ignore Props & Lights Collision"));
            IgnoreEntityCollision = Config.Bind(
                "Camera occlusion",
                "IgnoreEntityCollision",
                true,
                UiDescription("Allows the camera to pass through players, animals, enemies, and other entities.", "10 - Camera Collision", 70, "Ignore Entity Collision"));
            IgnoreBoatCollision = Config.Bind(
                "Camera occlusion",
                "IgnoreBoatCollision",
                false,
                UiDescription("When enabled, camera collision queries ignore entire native and modded boats. The bypass also activates temporarily while controlling a helm or attached to a mast; simply standing on a boat keeps normal camera collision. Player and boat physics are unchanged.", "10 - Camera Collision", 60, "Ignore All Boat Collision"));
            // Hidden but kept as a bound entry with a 0-to-95 range. The field stays available
            // although the UI no longer shows it.
            CameraGroundCollisionMinimumDistancePercent = Config.Bind(
                "Camera",
                "CameraGroundCollisionMinimumDistancePercent",
                15f,
                new ConfigDescription(
                    "Legacy floor-orbit minimum retained for config compatibility. Only the custom cylinder retracts the new camera. Advanced Height uses fixed floor-to-ceiling clearance.",
                    new AcceptableValueRange<float>(0f, 95f),
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -99, Browsable = false }));
            EnableNewCameraCollision = Config.Bind(
                "Camera",
                "EnableNewCameraCollision",
                true,
                UiDescription("Enables the mod-owned collision cylinder. When disabled, Valheim's native collision runs. Advanced Camera works with either collision backend.", "10 - Camera Collision", 130, "Enable New Camera Collision"));
            EnableCollisionDistanceTransition = Config.Bind(
                "Camera",
                "EnableCollisionDistanceTransition",
                true,
                UiDescription("After two seconds of stable collision, commits the shortest safe distance while respecting the configured minimum distance after cut and minimum reduction in metres. Disable this to keep the selected zoom unchanged and let the collision cylinder constrain the view.", "10 - Camera Collision", 120, "Enable Collision Distance Cut"));
            CollisionDistanceMinimumPercent = Config.Bind(
                "Camera",
                "CollisionDistanceMinimumPercent",
                10f,
                UiDescription("Minimum selected camera distance after a collision cut, as a percentage of the configured maximum distance. At a 35 m maximum, 10% means a 3.5 m zoom floor even if the current zoom is 10 m. Physical collision safety can still bring the rendered camera closer. The two-second stable window selects the shortest safe reading.", "10 - Camera Collision / Adjustments", 80, "Minimum Distance After Cut (%)", new AcceptableValueRange<float>(0f, 100f)));
            CollisionDistanceMinimumAbsoluteReduction = Config.Bind(
                "Camera",
                "CollisionDistanceMinimumAbsoluteReduction",
                2f,
                UiDescription("After a cut, the committed distance becomes the new baseline. A later cut must shorten that baseline by at least this many metres while keeping the selected distance above Minimum Distance After Cut (%).", "10 - Camera Collision / Adjustments", 79, "Minimum Distance Reduction (m)", new AcceptableValueRange<float>(0f, 50f)));
            CameraCollisionRecoverySpeed = Config.Bind(
                "Camera",
                "CameraCollisionRecoverySpeed",
                20f,
                UiDescription("Speed in metres per second at which the camera returns to its selected distance after the collision path clears. Each outward step is still checked against the wall before it is applied.", "10 - Camera Collision / Adjustments", 70, "Camera Return Smooth Speed (m/s)", new AcceptableValueRange<float>(0.1f, 30f)));
            // A stored value approximately equal to 3 is rewritten to 20 on every startup.
            if (Mathf.Approximately(CameraCollisionRecoverySpeed.Value, 3.0f))
            {
                CameraCollisionRecoverySpeed.Value = 20f;
            }
            ShowCameraDistanceHud = Config.Bind(
                "Camera",
                "ShowCameraDistanceHud",
                true,
                UiDescription("Shows the selected third-person camera distance after scroll changes it or a distance limit blocks outward scroll; hides after two seconds. Wall contact does not change the selected distance.", "20 - Camera Improvements / Camera Distance", 60, "Show Camera Distance HUD"));
            CameraDistanceHudX = Config.Bind(
                "Camera",
                "CameraDistanceHudX",
                50f,
                UiDescription("Horizontal HUD position as a percentage of screen width, measured from the left.", "20 - Camera Improvements / Camera Distance / Adjustments", 5, "Distance HUD Horizontal Position", new AcceptableValueRange<float>(0f, 100f)));
            CameraDistanceHudY = Config.Bind(
                "Camera",
                "CameraDistanceHudY",
                75f,
                UiDescription("Vertical HUD position as a percentage of screen height, measured from the top.", "20 - Camera Improvements / Camera Distance / Adjustments", 0, "Distance HUD Vertical Position", new AcceptableValueRange<float>(0f, 100f)));
            // Hidden. The entry stays bound and accessible through the field.
            KeepFoundationFloorRoofCollision = Config.Bind(
                "Camera occlusion",
                "KeepFoundationFloorRoofCollision",
                true,
                new ConfigDescription(
                    "Retained for profile compatibility. The new camera cylinder always treats floors, foundations, ceilings, and roofs as solid.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -98, Browsable = false }));
            PreserveVegetationShadows = Config.Bind(
                "Camera occlusion",
                "PreserveVegetationShadows",
                true,
                UiDescription("Hides vegetation color while keeping shadows.", "01 - Camera Cull", 60, "Preserve Vegetation Shadows"));
            CylinderCameraWidthPercent = Config.Bind(
                "Camera occlusion",
                "CylinderCameraWidthPercent",
                25f,
                UiDescription("Camera-side width as a screen percentage; the apex closes to zero.", "01 - Camera Cull / Adjustments", 100, "Cylinder Camera Width", new AcceptableValueRange<float>(0f, 100f)));
            ConeCharacterDistance = Config.Bind(
                "Camera occlusion",
                "ConeCharacterDistance",
                0.5f,
                UiDescription("Distance from the character center to the cylinder apex; the apex points toward the camera.", "01 - Camera Cull / Adjustments", 110, "Cylinder Character Distance", new AcceptableValueRange<float>(0f, 5f)));
            BackCylinderLength = Config.Bind(
                "Camera occlusion",
                "BackCylinderLength",
                10f,
                UiDescription("Additional cylinder length in metres beyond the camera.", "01 - Camera Cull / Adjustments", 90, "Cylinder Length Behind Camera", new AcceptableValueRange<float>(0.5f, 30f)));
            // Defaults to the CameraCylinderGrowthExponent constant, 2.4. The range of 1 to 6
            // keeps the profile from shrinking toward the camera.
            ConeGrowthExponent = Config.Bind(
                "Camera occlusion",
                "ConeGrowthExponent",
                CameraCylinderGrowthExponent,
                UiDescription("Cylinder radius curvature; values above 1 keep the start narrow and expand near the camera.", "01 - Camera Cull / Adjustments", 80, "Cylinder Growth Exponent", new AcceptableValueRange<float>(1f, 6f)));
            ConeRearRadiusMultiplier = Config.Bind(
                "Camera occlusion",
                "ConeRearRadiusMultiplier",
                1.75f,
                UiDescription("Radius multiplier at the rear tip beyond the camera.", "01 - Camera Cull / Adjustments", 60, "Cylinder Rear Radius Multiplier", new AcceptableValueRange<float>(1f, 4f)));
            // A hidden entry whose value seeds the default of CylinderVerticalFlattenPercent. If
            // the file holds a top value of 45 and no vertical key, the vertical setting starts at
            // 45. With neither key, both are 30. Once the vertical key exists, the top value no
            // longer matters.
            CylinderTopFlattenPercent = Config.Bind(
                "Camera occlusion",
                "CylinderTopFlattenPercent",
                30f,
                new ConfigDescription(
                    "Legacy value migrated to CylinderVerticalFlattenPercent.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -100, Browsable = false }));
            CylinderVerticalFlattenPercent = Config.Bind(
                "Camera occlusion",
                "CylinderVerticalFlattenPercent",
                CylinderTopFlattenPercent.Value,
                UiDescription("Flattens the upper vertical side of the cylinder after applying the growth exponent.", "01 - Camera Cull / Adjustments", 40, "Cylinder Vertical Flatten", new AcceptableValueRange<float>(0f, 100f)));
            CylinderFlattenBottom = Config.Bind(
                "Camera occlusion",
                "CylinderFlattenBottom",
                false,
                UiDescription("Also applies the vertical flattening limit to the lower side of the cylinder.", "01 - Camera Cull / Adjustments", 30, "Flatten Bottom"));
            CylinderHorizontalFlattenPercent = Config.Bind(
                "Camera occlusion",
                "CylinderHorizontalFlattenPercent",
                0f,
                UiDescription("Flattens the horizontal width of the cylinder after applying the growth exponent.", "01 - Camera Cull / Adjustments", 20, "Cylinder Horizontal Flatten", new AcceptableValueRange<float>(0f, 100f)));
            CylinderSlicesPerMeter = Config.Bind(
                "Camera occlusion",
                "CylinderSlicesPerMeter",
                2f,
                UiDescription("Curved-cylinder profile cuts per metre. Higher values make the stepped profile denser.", "01 - Camera Cull / Adjustments", 50, "Cylinder Cuts Per Metre", new AcceptableValueRange<float>(0.5f, 12f)));
            CylinderExponentInfluencePercent = Config.Bind(
                "Camera occlusion",
                "CylinderExponentInfluencePercent",
                100f,
                UiDescription("Percentage of the growth exponent applied at each profile cut.", "01 - Camera Cull / Adjustments", 70, "Growth Exponent Influence", new AcceptableValueRange<float>(0f, 100f)));
            // Both timing entries are in the "90 - Performance" category. A longer check interval
            // means fewer contact tests, and the restore delay holds objects hidden for that many
            // seconds after they leave.
            CylinderCheckInterval = Config.Bind(
                "Camera occlusion",
                "CylinderCheckInterval",
                0.6f,
                UiDescription("Seconds between cylinder contact checks. The cylinder transform still follows the camera every frame.", "90 - Performance", 100, "Cylinder Check Interval", new AcceptableValueRange<float>(0.05f, 2f)));
            CylinderRestoreDelay = Config.Bind(
                "Camera occlusion",
                "CylinderRestoreDelay",
                0.6f,
                UiDescription("Seconds an object must remain outside the cylinder before it is restored. Set to 0 for immediate restoration.", "90 - Performance", 90, "Cylinder Restore Delay", new AcceptableValueRange<float>(0f, 2f)));
            // This and the three percentage sliders sit in section "Visual". Their changes advance
            // only RuntimeSettingsRevision.
            EnableBrightnessAdjustment = Config.Bind(
                "Visual",
                "EnableBrightnessAdjustment",
                false,
                UiDescription("Enables the local darkness, cave, and fog brightness adjustment.", "30 - Visual", 100, "Enable Brightness Adjustment"));
            Config.Bind(
                "Visual",
                "BrightnessBoostPercent",
                25.0f,
                new ConfigDescription(
                    "Legacy key retained for compatibility. Brightness sliders now have independent neutral defaults.",
                    null,
                    new ConfigurationManagerAttributes { Category = "99 - Legacy", Order = -80, Browsable = false }));
            DayBrightnessPercent = Config.Bind(
                "Visual",
                "DayBrightnessPercent",
                0f,
                UiDescription("Signed daylight brightness. Negative values darken, zero keeps vanilla daylight, and values above 100 apply stronger HDR light.", "30 - Visual", 90, "Day Brightness", new AcceptableValueRange<float>(-100f, 300f)));
            NightBrightnessPercent = Config.Bind(
                "Visual",
                "NightBrightnessPercent",
                0f,
                UiDescription("Signed brightness used at night and by always-dark environments. Negative values darken; values above 100 apply stronger HDR light.", "30 - Visual", 80, "Night Brightness", new AcceptableValueRange<float>(-100f, 300f)));
            FogCaveBrightnessPercent = Config.Bind(
                "Visual",
                "FogCaveBrightnessPercent",
                0f,
                UiDescription("Signed brightness for dense fog, mist, caves, crypts, and dungeons. Negative values darken; values above 100 apply stronger HDR light.", "30 - Visual", 70, "Fog & Cave Brightness", new AcceptableValueRange<float>(-100f, 300f)));
            // The key is "VerboseLogging" and no display name is given. Debug, below, prints only
            // while this entry is true.
            DebugLogging = Config.Bind("Debug", "VerboseLogging", false, UiDescription("Writes diagnostic information to the BepInEx log.", "99 - Debug", 0));
            // Without a display name, these two entries are not toggles for ordering purposes and
            // keep orders 1 and 0 in "99 - Debug".
            ShowOcclusionCylinder = Config.Bind("Debug", "ShowOcclusionCylinder", false, UiDescription("Draws the curved cylinder in green for calibration.", "99 - Debug", 1));
            CylinderDebugOpacity = Config.Bind("Debug", "CylinderOpacity", 0.2f, UiDescription("Diagnostic outline opacity; 0 is invisible and 1 is fully opaque.", "99 - Debug", 2, "Cylinder Outline Opacity", new AcceptableValueRange<float>(0f, 1f)));
            ShowCameraCollisionColliders = Config.Bind(
                "Debug",
                "ShowCameraCollisionColliders",
                false,
                UiDescription("Shows world colliders touched by the active native or custom camera collision in pink for thirty seconds. The white cross marks contact. Diagnostic only.", "99 - Debug", 3, "Show Camera Collision Colliders"));
            ShowCameraCollisionVolume = Config.Bind(
                "Debug",
                "ShowCameraCollisionVolume",
                false,
                UiDescription("Draws the active camera collision in pink: the custom cylinder when enabled, otherwise Valheim's actual native ray/sphere probes. Off by default; separate from V1 vegetation culling.", "99 - Debug", 4, "Show Camera Collision Volume"));
            // Removing keys from OrphanedEntries does not touch the file by itself. Save rewrites
            // it, so the purged retired keys stop appearing. Nothing is written when no key was
            // removed.
            if (removedRetiredConfiguration)
            {
                Config.Save();
            }

            // DontDestroyOnLoad keeps the controller alive across scene loads. It therefore exists
            // for the plugin's whole lifetime and must be destroyed explicitly in OnDestroy.
            GameObject controllerObject = new GameObject("ImmersiveCameraEnhancedController");
            DontDestroyOnLoad(controllerObject);
            Controller = controllerObject.AddComponent<CameraCullController>();

            // Created only after every setting is bound and the controller exists. Any patch can
            // then read its settings and the controller from its first call.
            harmony = new Harmony(Id);
            // Installation order: cave/dungeon tracking, the compatibility detection and patches,
            // construction colliders, then camera, bow-trajectory and environment patches. The
            // colliders get their enabled state before their patches are installed. A failure
            // inside PatchGameCamera does not stop the later installers.
            CaveDungeonTracking.Install();
            BetterArcheryCompatibility.RefreshDetection();
            BetterArcheryCompatibility.Install(harmony);
            NativeConstructionColliders.SetEnabled(ModEnabled);
            NativeConstructionColliders.Install(harmony);
            PatchGameCamera();
            TryInstallBowTrajectoryCompatibility();
            PatchEnvironmentManager();
            // Logged at info level, not through Debug, so it appears whether or not verbose
            // logging is on.
            Logger.LogInfo(ModEnabled
                ? "Immersive Camera Enhanced 1.6.1 loaded and active."
                : "Immersive Camera Enhanced 1.6.1 loaded, but disabled by Camera occlusion/EnableMod=false.");
        }

        /// <summary>
        /// True when the key is already bound, or when the file holds it and nothing has bound it
        /// yet. File values that no entry has claimed sit in the OrphanedEntries dictionary, which
        /// is reached by reflection. If that property cannot be read, only bound keys count.
        /// </summary>
        private bool HasConfigDefinition(string section, string key)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (Config.Keys.Contains(definition))
            {
                return true;
            }

            // The property is looked up by name on ConfigFile. A null result from lookup or from
            // the cast makes the method report the key as absent instead of throwing.
            System.Collections.IDictionary orphanedEntries = AccessTools.Property(
                typeof(ConfigFile),
                "OrphanedEntries")?.GetValue(Config, null) as System.Collections.IDictionary;
            return orphanedEntries != null && orphanedEntries.Contains(definition);
        }

        /// <summary>
        /// Returns the raw file value of an unbound key as a float, or null when the dictionary is
        /// unavailable, the key is absent or the text does not parse. Bound keys are not in
        /// OrphanedEntries, so this sees only values that no entry has bound yet.
        /// </summary>
        private float? ReadOrphanedFloatConfiguration(string section, string key)
        {
            System.Collections.IDictionary orphanedEntries = AccessTools.Property(
                typeof(ConfigFile),
                "OrphanedEntries")?.GetValue(Config, null) as System.Collections.IDictionary;
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (orphanedEntries == null || !orphanedEntries.Contains(definition))
            {
                return null;
            }

            float value;
            // Parsing uses the invariant culture with NumberStyles.Float. "18.5" yields 18.5, but
            // "18,5" or a value with thousands separators fails and gives null. In that case no
            // size migration happens.
            if (!float.TryParse(
                    Convert.ToString(orphanedEntries[definition], CultureInfo.InvariantCulture),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Deletes retired keys from the orphaned entries and reports whether any were removed.
        /// Awake calls it before binding, so each listed key is still orphaned if present. Four
        /// groups are purged: the listed "Camera" keys, one "Crosshair" toggle, every key in
        /// section "Detection", and two more "Crosshair" keys.
        /// </summary>
        private bool RemoveRetiredCameraConfiguration()
        {
            System.Collections.IDictionary orphanedEntries = AccessTools.Property(
                typeof(ConfigFile),
                "OrphanedEntries")?.GetValue(Config, null) as System.Collections.IDictionary;
            if (orphanedEntries == null)
            {
                return false;
            }

            bool removed = false;
            // Each name is looked up in section "Camera" only. The same name in another section is
            // left alone.
            foreach (string key in new[]
            {
                "CameraCylinderCharacterTipX",
                "CameraCylinderCharacterTipY",
                "CameraCylinderCharacterTipZ",
                "CameraCylinderCameraEndOffset",
                "CameraCylinderCharacterSideWidthPercent",
                "CameraCylinderGrowthExponent",
                "CameraCylinderVerticalFlattenPercent",
                "CameraCylinderFlattenBottom",
                "CameraCylinderHorizontalFlattenPercent",
                "CameraCylinderCameraSideDiameterOffset",
                "CameraCylinderCameraSideDiameter",
                "CameraCylinderDiameter",
                "EnableCameraCylinderProgressiveGrowth",
                "UseVanillaCylinderRepositioning",
                "DisableCameraLensMarginsWhileBuildingHammerEquipped",
                "EnableCameraLensMargins",
                "EnableFirstPersonCameraSphereSizeOverride",
                "EnableThirdPersonCameraSphereSizeOverride",
                "FirstPersonCameraSphereRadiusMeters",
                "ThirdPersonCameraSphereRadiusMeters",
                "CameraCylinderClearanceMarginMeters",
                "CameraFirstPersonClearanceMarginMeters",
                "ShowFirstPersonArms"
            })
            {
                ConfigDefinition definition = new ConfigDefinition("Camera", key);
                if (orphanedEntries.Contains(definition))
                {
                    orphanedEntries.Remove(definition);
                    removed = true;
                }
            }

            ConfigDefinition retiredCrosshairKey = new ConfigDefinition(
                "Crosshair",
                "EnableBowAimCrosshairLimit");
            if (orphanedEntries.Contains(retiredCrosshairKey))
            {
                orphanedEntries.Remove(retiredCrosshairKey);
                removed = true;
            }

            // Keys are collected first and removed afterwards. Removing from the dictionary while
            // enumerating its Keys collection would invalidate the enumeration.
            var retiredDetectionKeys = new List<ConfigDefinition>();
            foreach (object orphanedKey in orphanedEntries.Keys)
            {
                ConfigDefinition definition = orphanedKey as ConfigDefinition;
                if (definition != null && definition.Section == "Detection")
                {
                    retiredDetectionKeys.Add(definition);
                }
            }
            foreach (ConfigDefinition definition in retiredDetectionKeys)
            {
                orphanedEntries.Remove(definition);
                removed = true;
            }

            // Includes the legacy "CrosshairSize", so Awake has to read that value before this
            // method runs, or the size migration never sees it.
            foreach (ConfigDefinition definition in new[]
            {
                new ConfigDefinition("Crosshair", "CrosshairSize"),
                new ConfigDefinition("Crosshair", "BowDrawCrosshairMinimumScale")
            })
            {
                if (orphanedEntries.Contains(definition))
                {
                    orphanedEntries.Remove(definition);
                    removed = true;
                }
            }

            return removed;
        }

        /// <summary>
        /// Applies every camera, player, attack and collision patch from inside one try block. A
        /// missing target type or method is skipped, with a Debug message in most cases. An
        /// exception stops all patches after the failing one, leaves earlier ones in place, and is
        /// logged through Report.
        /// </summary>
        private void PatchGameCamera()
        {
            try
            {
                // Game types are resolved by name, so this code needs no compile-time reference to
                // them. If GameCamera is absent, none of the patches below are installed.
                Type cameraType = AccessTools.TypeByName("GameCamera");
                if (cameraType == null)
                {
                    Debug("GameCamera was not found; using only the render callback.");
                    return;
                }

                // LateUpdate is preferred, and Update is patched only when no LateUpdate is found.
                // The postfix therefore runs after whichever per-frame camera update exists.
                MethodInfo updateMethod = AccessTools.Method(cameraType, "LateUpdate") ?? AccessTools.Method(cameraType, "Update");
                if (updateMethod == null)
                {
                    Debug("No GameCamera update method was found.");
                    return;
                }

                MethodInfo postfix = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.Postfix));
                harmony.Patch(updateMethod, postfix: new HarmonyMethod(postfix));
                Debug("GameCamera patched at " + updateMethod.Name + ".");

                // UpdateCamera is the vanilla method that owns debug,
                // first-person and boat distance assignments. Clamping at its
                // output keeps the viewpoint and attack origin in alignment.
                MethodInfo updateCameraMethod = cameraType.GetMethod("UpdateCamera", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(float) }, null);
                // The lookup requires exactly one float parameter. If the method's signature
                // differs, the result is null and the distance clamps are skipped.
                if (updateCameraMethod != null)
                {
                    MethodInfo prefix = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PrefixUpdateCamera));
                    MethodInfo postfixUpdate = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PostfixUpdateCamera));
                    MethodInfo transpiler = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.TranspileUpdateCamera));
                    // Positional arguments: prefix, postfix, then transpiler, all applied to the
                    // same method.
                    harmony.Patch(updateCameraMethod, new HarmonyMethod(prefix), new HarmonyMethod(postfixUpdate), new HarmonyMethod(transpiler));
                    Debug("Local camera distance limits patched.");
                }

                System.Reflection.BindingFlags instanceMemberFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                MethodInfo worldToScreen = typeof(Camera).GetMethod("WorldToScreenPoint", new[] { typeof(Vector3) });
                MethodInfo worldToViewport = typeof(Camera).GetMethod("WorldToViewportPoint", new[] { typeof(Vector3) });
                // Patched only when reflection reports a managed IL body. A method implemented
                // without one is left unpatched rather than handed to Harmony. The same check
                // guards WorldToViewportPoint below.
                if (worldToScreen != null && worldToScreen.GetMethodBody() != null)
                {
                    harmony.Patch(
                        worldToScreen,
                        prefix: new HarmonyMethod(AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.PrefixZoomWorldToScreen))));
                }
                if (worldToViewport != null && worldToViewport.GetMethodBody() != null)
                {
                    harmony.Patch(
                        worldToViewport,
                        prefix: new HarmonyMethod(AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.PrefixZoomWorldToViewport))));
                }
                // instanceMemberFlags is the instance, public and non-public flag set shared by
                // the member lookups below.
                MethodInfo updateNearClipping = cameraType.GetMethod(
                    "UpdateNearClipping",
                    instanceMemberFlags,
                    null,
                    new[] { typeof(Vector3), typeof(Vector3), typeof(float) },
                    null);
                // Needs the exact (Vector3, Vector3, float) signature; otherwise the near-clipping
                // prefix is not installed.
                if (updateNearClipping != null)
                {
                    harmony.Patch(
                        updateNearClipping,
                        prefix: new HarmonyMethod(AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.PrefixFirstPersonNearClipping))));
                }

                // The zoomed preference is applied after the vanilla mouse
                // invert properties and affects only local PlayerController
                // look input.
                Type playerControllerType = AccessTools.TypeByName("PlayerController");
                // The null-conditional makes a missing PlayerController type yield null, so the
                // transpiler is skipped rather than throwing.
                MethodInfo playerControllerLateUpdate = playerControllerType?.GetMethod(
                    "LateUpdate",
                    instanceMemberFlags,
                    null,
                    Type.EmptyTypes,
                    null);
                if (playerControllerLateUpdate != null)
                {
                    MethodInfo mouseLookTranspiler = AccessTools.Method(
                        typeof(GameCameraPatch),
                        nameof(GameCameraPatch.TranspilePlayerControllerMouseInput));
                    harmony.Patch(
                        playerControllerLateUpdate,
                        transpiler: new HarmonyMethod(mouseLookTranspiler));
                    Debug("Zoomed mouse sensitivity patched at PlayerController.LateUpdate.");
                }

                // Harmony runs the finalizer even when the original method or another patch
                // throws. State that the prefix sets can therefore be cleaned up on every exit
                // path. The liquid-level clamp below is installed only inside this branch.
                MethodInfo getPosition = AccessTools.Method(cameraType, "GetCameraPosition");
                if (getPosition != null)
                {
                    MethodInfo prefix = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PrefixGetCameraPosition));
                    MethodInfo postfixCamera = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PostfixGetCameraPosition));
                    MethodInfo finalizer = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.FinalizerGetCameraPosition));
                    harmony.Patch(getPosition, new HarmonyMethod(prefix), new HarmonyMethod(postfixCamera), null, new HarmonyMethod(finalizer));
                    // The render origin and shoot spawn method use vanilla's
                    // water-level comparison. Clamping only while swimming
                    // prevents the land-surface cut from being reported as a
                    // false underwater transition.
                    Type floatingType = AccessTools.TypeByName("Floating");
                    MethodInfo getLiquidLevel = null;
                    if (floatingType != null)
                    {
                        // The flags add Static to the instance, public and non-public set, so both
                        // static and instance overloads are candidates.
                        MethodInfo[] floatingMethods = floatingType.GetMethods(System.Reflection.BindingFlags.Static | instanceMemberFlags);
                        for (int index = 0; index < floatingMethods.Length; index++)
                        {
                            MethodInfo candidate = floatingMethods[index];
                            // The first method named GetLiquidLevel that returns float and takes
                            // three parameters is used. Parameter types are not checked, so only
                            // the count distinguishes overloads.
                            if (candidate.Name == "GetLiquidLevel" && candidate.ReturnType == typeof(float) && candidate.GetParameters().Length == 3)
                            {
                                getLiquidLevel = candidate;
                                break;
                            }
                        }
                    }
                    if (getLiquidLevel != null)
                    {
                        MethodInfo swimClamp = AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.PrefixGetLiquidLevel));
                        harmony.Patch(getLiquidLevel, new HarmonyMethod(swimClamp));
                        Debug("Water-surface camera clamp now follows the local swimming state.");
                    }
                    else
                    {
                        Debug("Floating.GetLiquidLevel was not found; vanilla water-camera handling remains active.");
                    }
                    Debug("Vanilla first-person camera mode patched.");
                }

                // CollideRay2 owns engine collision/debug probes.
                MethodInfo nativeCollision = cameraType.GetMethod(
                    "CollideRay2",
                    instanceMemberFlags,
                    null,
                    new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3).MakeByRefType() },
                    null);
                // The native collision method is handed to GameCameraPatch before it is patched,
                // so that information is in place before the prefix or postfix first runs.
                if (nativeCollision != null)
                {
                    GameCameraPatch.ConfigureNativeCollisionMethod(nativeCollision);
                    MethodInfo nativePrefix = AccessTools.Method(
                        typeof(GameCameraPatch),
                        nameof(GameCameraPatch.PrefixCollideRay2));
                    MethodInfo nativePostfix = AccessTools.Method(
                        typeof(GameCameraPatch),
                        nameof(GameCameraPatch.PostfixCollideRay2));
                    harmony.Patch(nativeCollision, new HarmonyMethod(nativePrefix), new HarmonyMethod(nativePostfix));
                    Debug("Native camera collision response and debug probes patched.");
                }

                Type playerType = AccessTools.TypeByName("Player");

                // Every matching damage method found on Player and its base types gets the same
                // postfix. The Debug message lists each patched signature, separated by
                // semicolons.
                List<MethodInfo> damageMethods = FindPlayerDamageMethods(playerType, instanceMemberFlags);
                if (damageMethods.Count > 0)
                {
                    MethodInfo damagePostfix = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PostfixPlayerDamaged));
                    for (int index = 0; index < damageMethods.Count; index++)
                    {
                        harmony.Patch(damageMethods[index], postfix: new HarmonyMethod(damagePostfix));
                    }
                    Debug("Local damage direction indicator patched at " + string.Join("; ", damageMethods) + ".");
                }
                else
                {
                    Debug("Player damage callback was not found; damage direction indicator is unavailable.");
                }

                // If Player was not found, playerType is null, the null-conditional yields null,
                // and this patch and the next few are skipped.
                MethodInfo dodge = playerType?.GetMethod("Dodge", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(Vector3) }, null);
                if (dodge != null)
                {
                    MethodInfo dodgePrefix = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PrefixPlayerDodge));
                    harmony.Patch(dodge, new HarmonyMethod(dodgePrefix));
                    Debug("First-person roll direction patched.");
                }

                MethodInfo setMouseLook = playerType?.GetMethod("SetMouseLook", instanceMemberFlags, null, new[] { typeof(Vector2) }, null);
                if (setMouseLook != null)
                {
                    MethodInfo mouseLookPrefix = AccessTools.Method(
                        typeof(GameCameraPatch),
                        nameof(GameCameraPatch.PrefixPlayerSetMouseLook));
                    harmony.Patch(setMouseLook, new HarmonyMethod(mouseLookPrefix));
                    Debug("Alt free-look movement heading patched before Player.SetMouseLook.");
                }

                Type characterType = AccessTools.TypeByName("Character");

                MethodInfo alwaysRotateCamera = playerType?.GetMethod(
                    "AlwaysRotateCamera",
                    instanceMemberFlags,
                    null,
                    Type.EmptyTypes,
                    null);
                if (alwaysRotateCamera != null)
                {
                    harmony.Patch(
                        alwaysRotateCamera,
                        postfix: new HarmonyMethod(AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.PostfixFirstPersonCameraFacing))));
                }

                // A transpiler on ZSyncAnimation.SetFloat(int, float) rewrites the IL of that
                // method itself. The change applies to every caller, not only to the local player.
                MethodInfo syncAnimationSetFloat = AccessTools.TypeByName("ZSyncAnimation")
                    ?.GetMethod(
                        "SetFloat",
                        instanceMemberFlags,
                        null,
                        new[] { typeof(int), typeof(float) },
                        null);
                if (syncAnimationSetFloat != null)
                {
                    harmony.Patch(
                        syncAnimationSetFloat,
                        transpiler: new HarmonyMethod(AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.TranspilerFirstPersonLocomotion))));
                }

                MethodInfo setVisible = characterType?.GetMethod(
                    "SetVisible",
                    instanceMemberFlags,
                    null,
                    new[] { typeof(bool) },
                    null);
                if (setVisible != null)
                {
                    harmony.Patch(
                        setVisible,
                        prefix: new HarmonyMethod(AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.PrefixFirstPersonCharacterVisibility))));
                }

                MethodInfo refreshEquipment = AccessTools.TypeByName("VisEquipment")
                    ?.GetMethod(
                        "UpdateLodgroup",
                        instanceMemberFlags,
                        null,
                        Type.EmptyTypes,
                        null);
                if (refreshEquipment != null)
                {
                    harmony.Patch(
                        refreshEquipment,
                        postfix: new HarmonyMethod(AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.PostfixFirstPersonEquipmentChanged))));
                }

                // Unlike its neighbours, GetLookDir is resolved by name alone, without a parameter
                // list.
                MethodInfo lookDirection = AccessTools.Method(characterType, "GetLookDir");
                MethodInfo lookPostfix = AccessTools.Method(
                    typeof(GameCameraPatch),
                    nameof(GameCameraPatch.PostfixCharacterLookDirection));
                if (lookDirection != null)
                {
                    harmony.Patch(lookDirection, postfix: new HarmonyMethod(lookPostfix));
                }

                MethodInfo aimDirection = AccessTools.TypeByName("Humanoid")
                    ?.GetMethod(
                        "GetAimDir",
                        instanceMemberFlags,
                        null,
                        new[] { typeof(Vector3) },
                        null);
                MethodInfo aimPostfix = AccessTools.Method(
                    typeof(GameCameraPatch),
                    nameof(GameCameraPatch.PostfixAimDirection));
                if (aimDirection != null)
                {
                    harmony.Patch(aimDirection, postfix: new HarmonyMethod(aimPostfix));
                }

                Type attackType = AccessTools.TypeByName("Attack");
                // MakeByRefType matches out and ref parameters alike, so the two Vector3 outputs
                // are found whichever modifier they use.
                MethodInfo projectileSpawn = attackType?.GetMethod(
                    "GetProjectileSpawnPoint",
                    instanceMemberFlags,
                    null,
                    new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType() },
                    null);
                if (projectileSpawn != null)
                {
                    MethodInfo spawnPostfix = AccessTools.Method(
                        typeof(GameCameraPatch),
                        nameof(GameCameraPatch.PostfixProjectileSpawnPoint));
                    harmony.Patch(projectileSpawn, postfix: new HarmonyMethod(spawnPostfix));

                    // Looked up only when GetProjectileSpawnPoint was found, so its absence is
                    // logged only in that case.
                    MethodInfo fireProjectileBurst = attackType?.GetMethod(
                        "FireProjectileBurst",
                        instanceMemberFlags,
                        null,
                        Type.EmptyTypes,
                        null);
                    if (fireProjectileBurst != null)
                    {
                        MethodInfo ballisticCorrectionPrefix = AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.PrefixFireProjectileBurst));
                        MethodInfo ballisticCorrectionFinalizer = AccessTools.Method(
                            typeof(GameCameraPatch),
                            nameof(GameCameraPatch.FinalizerFireProjectileBurst));
                        // The prefix and the finalizer form a pair. The finalizer runs even if the
                        // burst throws, so whatever the prefix sets up for a shot is always
                        // undone.
                        harmony.Patch(
                            fireProjectileBurst,
                            prefix: new HarmonyMethod(ballisticCorrectionPrefix),
                            finalizer: new HarmonyMethod(ballisticCorrectionFinalizer));
                        Debug("Reticle ballistic correction is applied only inside actual projectile bursts; trajectory previews remain unmodified.");
                    }
                    else
                    {
                        Debug("Attack.FireProjectileBurst was not found; shot-only ballistic correction is unavailable.");
                    }
                }
                // This message is logged unconditionally, apart from the verbose-logging check in
                // Debug.
                Debug("Local aim follows the reticle viewing direction; only Alt mouse-aim converges on a world target.");

                // One HarmonyMethod instance is shared by the two RayTestPoint overloads and
                // RayTest, so the same debug transpiler is applied to all three.
                MethodInfo probeTranspiler = AccessTools.Method(
                    typeof(GameCameraPatch),
                    nameof(GameCameraPatch.TranspileNativeCameraProbeDebug));
                HarmonyMethod probeTranspilerPatch = new HarmonyMethod(probeTranspiler);

                // The four-argument overload ends in a ref Vector3, while the five-argument
                // overload below ends in a ref float. Each gets its own prefix, chosen to match
                // its parameters.
                MethodInfo rayPoint = cameraType.GetMethod(
                    "RayTestPoint",
                    instanceMemberFlags,
                    null,
                    new[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(Vector3).MakeByRefType() },
                    null);
                if (rayPoint != null)
                {
                    MethodInfo prefix = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PrefixRayTestPoint4));
                    harmony.Patch(rayPoint, new HarmonyMethod(prefix), null, probeTranspilerPatch);
                    Debug("Camera collision (RayTestPoint) patched.");
                }

                MethodInfo rayPointFloat = cameraType.GetMethod(
                    "RayTestPoint",
                    instanceMemberFlags,
                    null,
                    new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float).MakeByRefType() },
                    null);
                if (rayPointFloat != null)
                {
                    MethodInfo prefix = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PrefixRayTestPoint5));
                    harmony.Patch(rayPointFloat, new HarmonyMethod(prefix), null, probeTranspilerPatch);
                }

                MethodInfo rayTest = cameraType.GetMethod(
                    "RayTest",
                    instanceMemberFlags,
                    null,
                    new[] { typeof(Vector3), typeof(Vector3), typeof(float) },
                    null);
                if (rayTest != null)
                {
                    MethodInfo prefix = AccessTools.Method(typeof(GameCameraPatch), nameof(GameCameraPatch.PrefixRayTest));
                    harmony.Patch(rayTest, new HarmonyMethod(prefix), null, probeTranspilerPatch);
                }
            }
            catch (Exception exception)
            {
                // Logged as an error even when verbose logging is off. Whatever was patched before
                // the exception stays active.
                Report(exception);
            }
        }

        /// <summary>
        /// Installs a single postfix on EnvMan.SetEnv for brightness. A missing type or method only
        /// produces a Debug message, and exceptions are reported instead of propagating out of
        /// Awake.
        /// </summary>
        private void PatchEnvironmentManager()
        {
            try
            {
                Type environmentType = AccessTools.TypeByName("EnvMan");
                if (environmentType == null)
                {
                    Debug("EnvMan was not found; brightness controls are unavailable.");
                    return;
                }

                // Selected by name and parameter count, six. The first matching overload in
                // reflection order is the one patched.
                MethodInfo setEnvironment = FindEnvironmentMethod(environmentType, "SetEnv", 6);
                if (setEnvironment != null)
                {
                    MethodInfo postfix = AccessTools.Method(typeof(EnvironmentPatch), nameof(EnvironmentPatch.Postfix));
                    harmony.Patch(setEnvironment, postfix: new HarmonyMethod(postfix));
                    Debug("Client brightness patched at " + setEnvironment + ".");
                }
                else
                {
                    Debug("EnvMan.SetEnv was not found; brightness controls are unavailable.");
                }

            }
            catch (Exception exception)
            {
                Report(exception);
            }
        }

        /// <summary>
        /// Searches instance methods, public and non-public, and returns the first with the given
        /// name and parameter count. Parameter types are not compared, and a null type yields null.
        /// </summary>
        private static MethodInfo FindEnvironmentMethod(Type type, string name, int parameterCount)
        {
            if (type == null)
            {
                return null;
            }

            MethodInfo[] methods = type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo candidate = methods[index];
                if (candidate.Name == name && candidate.GetParameters().Length == parameterCount)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects instance methods named OnDamaged, Damage or RPC_Damage that take a HitData
        /// parameter, walking from Player up through each base type. Abstract methods and repeats
        /// are excluded. A null type gives an empty list, which the caller reports as "damage
        /// direction indicator is unavailable".
        /// </summary>
        private static List<MethodInfo> FindPlayerDamageMethods(Type playerType, System.Reflection.BindingFlags flags)
        {
            List<MethodInfo> methods = new List<MethodInfo>();
            if (playerType == null)
            {
                return methods;
            }

            Type currentType = playerType;
            while (currentType != null)
            {
                // DeclaredOnly makes each level return only its own declarations. That includes
                // private methods of base classes, which GetMethods on the derived type would not
                // return.
                MethodInfo[] declaredMethods = currentType.GetMethods(flags | System.Reflection.BindingFlags.DeclaredOnly);
                for (int methodIndex = 0; methodIndex < declaredMethods.Length; methodIndex++)
                {
                    MethodInfo candidate = declaredMethods[methodIndex];
                    if (candidate.Name != "OnDamaged" && candidate.Name != "Damage" && candidate.Name != "RPC_Damage")
                    {
                        continue;
                    }

                    // HitData is matched by type name rather than by a direct type reference.
                    ParameterInfo[] parameters = candidate.GetParameters();
                    bool hasHitData = false;
                    for (int parameterIndex = 0; parameterIndex < parameters.Length; parameterIndex++)
                    {
                        Type parameterType = parameters[parameterIndex].ParameterType;
                        // A ref or out HitData parameter is unwrapped to its element type before
                        // its name is compared.
                        if (parameterType.IsByRef)
                        {
                            parameterType = parameterType.GetElementType();
                        }
                        if (parameterType != null && parameterType.Name == "HitData")
                        {
                            hasHitData = true;
                            break;
                        }
                    }

                    // The Contains check keeps the same MethodInfo from being added twice, so it
                    // is not patched twice.
                    if (hasHitData && !candidate.IsAbstract && !methods.Contains(candidate))
                    {
                        methods.Add(candidate);
                    }
                }

                // Stops after the root type, whose BaseType is null.
                currentType = currentType.BaseType;
            }

            return methods;
        }

        /// <summary>
        /// Errors are written only while a plugin instance exists. Before Awake or after OnDestroy
        /// the exception is dropped.
        /// </summary>
        internal static void Report(Exception exception)
        {
            if (Instance != null)
            {
                Instance.Logger.LogError(exception);
            }
        }

        /// <summary>
        /// Messages appear only when an instance exists, VerboseLogging is bound and true. They
        /// carry a fixed prefix that identifies the plugin in the BepInEx log.
        /// </summary>
        internal static void Debug(string message)
        {
            if (Instance != null && DebugLogging != null && DebugLogging.Value)
            {
                Instance.Logger.LogInfo("[Immersive Camera Enhanced] " + message);
            }
        }

        /// <summary>
        /// Attached to each of the three arrow colour entries in Awake. Before the controller
        /// exists, a change takes effect only when the controller reads the values itself.
        /// </summary>
        private static void OnDamageDirectionIndicatorColorChanged(object sender, EventArgs args)
        {
            if (Controller != null)
            {
                Controller.ApplyDamageDirectionArrowColors();
            }
        }

        /// <summary>
        /// Undoes what Awake set up. The construction colliders are restored first, then patches
        /// are removed, then the persistent controller object is destroyed and the statics are
        /// cleared. With the statics cleared, every *Enabled property and hammer check reads as if
        /// nothing was loaded.
        /// </summary>
        private void OnDestroy()
        {
            NativeConstructionColliders.RestoreAll();
            if (harmony != null)
            {
                // An unpatch failure is reported, not rethrown, so the controller and statics are
                // still cleaned up.
                try { harmony.UnpatchSelf(); }
                catch (Exception exception) { Report(exception); }
                // Nulling harmony makes any later TryInstallBowTrajectoryCompatibility call a
                // no-op.
                harmony = null;
            }
            // Unity's object truth test is false for a controller that is already destroyed, so
            // Destroy is not called on a dead object.
            if (Controller)
            {
                Destroy(Controller.gameObject);
            }
            Controller = null;
            Instance = null;
        }
    }
}
