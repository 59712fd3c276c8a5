/*
 * Builds the per-frame crosshair state for the local player: it works out what weapon is held, how
 * far a bow is drawn, and whether bow mouse aim is engaged. Game types and members are found by
 * name through reflection once. Where the member shapes match, hot reads go through delegates
 * compiled with DynamicMethod, and reflection Invoke is the fallback.
 * UpdateConfiguredCrosshairState is the entry point and runs these steps in order: resolve
 * reflection, find the held item, classify it into a weapon category, read the bow draw, refresh
 * the accuracy profile, pick the style, then update the aim-mouse state. All state lives in fields
 * shared with the rest of the partial class. Several reads are cached per frame by storing
 * Time.frameCount, and -1 is used as the "stale" stamp that forces a recompute.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace CameraCull
{
    internal sealed partial class CameraCullController
    {
        /// <summary>
        /// Resolves every game type, member and method the crosshair needs, all by name. If a type
        /// name does not resolve, AccessTools.TypeByName gives null, and the lookups on that type
        /// get null as their owner. The Hud members at the end use ??, so any already set elsewhere
        /// in the class are kept.
        /// </summary>
        private void EnsureCrosshairReflection()
        {
            if (crosshairReflectionResolved)
            {
                return;
            }

            // The flag is set before any lookup runs. If a lookup below throws, later calls still
            // return at once instead of retrying the whole resolution every frame.
            crosshairReflectionResolved = true;
            Type playerType = AccessTools.TypeByName("Player");
            // Both candidate names are handed to FindStaticMember, so the local player can be
            // reached through either naming of the static member.
            crosshairLocalPlayerMember = FindStaticMember(playerType, "m_localPlayer", "instance");
            crosshairRightItemMember = FindInstanceMember(playerType, "m_rightItem");
            crosshairLeftItemMember = FindInstanceMember(playerType, "m_leftItem");
            crosshairAttackHoldMember = FindInstanceMember(playerType, "m_attackHold");
            crosshairPlayerCurrentAttackMember = FindInstanceMember(playerType, "m_currentAttack");
            crosshairEyeMember = FindInstanceMember(playerType, "m_eye");
            Type attackType = AccessTools.TypeByName("Attack");
            crosshairAttackCharacterMember = FindInstanceMember(attackType, "m_character");
            crosshairAttackAccuracyMember = FindInstanceMember(attackType, "m_projectileAccuracy");
            crosshairAttackAccuracyMinimumMember = FindInstanceMember(attackType, "m_projectileAccuracyMin");
            crosshairAttackSkillAccuracyMember = FindInstanceMember(attackType, "m_skillAccuracy");
            crosshairAttackSkillTypeMember = FindInstanceMember(attackType, "m_skillType");
            crosshairAttackProjectileVelocityMember = FindInstanceMember(attackType, "m_projectileVel");
            crosshairAttackProjectileVelocityMinimumMember = FindInstanceMember(attackType, "m_projectileVelMin");
            crosshairAttackDrawVelocityCurveMember = FindInstanceMember(attackType, "m_drawVelocityCurve");
            crosshairAttackDrawPercentageMember = FindInstanceMember(attackType, "m_attackDrawPercentage");
            crosshairAttackBowDrawMember = FindInstanceMember(attackType, "m_bowDraw");
            crosshairAttackAmmoItemMember = FindInstanceMember(attackType, "m_ammoItem");
            crosshairAttackProjectileMember = FindInstanceMember(attackType, "m_attackProjectile");
            crosshairAttackLaunchAngleMember = FindInstanceMember(attackType, "m_launchAngle");
            crosshairProjectileType = AccessTools.TypeByName("Projectile");
            crosshairProjectileGravityMember = FindInstanceMember(crosshairProjectileType, "m_gravity");
            crosshairProjectileDragMember = FindInstanceMember(crosshairProjectileType, "m_drag");
            crosshairProjectileTtlMember = FindInstanceMember(crosshairProjectileType, "m_ttl");
            // The draw-percentage and drawing-bow methods are looked up on Humanoid, not Player.
            // They are later invoked on the player component, which only works when the player is
            // a Humanoid instance.
            crosshairDrawPercentageMethod = FindZeroArgumentMethod(
                AccessTools.TypeByName("Humanoid"), "GetAttackDrawPercentage");
            crosshairIsDrawingBowMethod = FindZeroArgumentMethod(
                AccessTools.TypeByName("Humanoid"), "IsDrawingBow");
            crosshairGetSkillFactorMethod = FindSkillFactorMethod(playerType);
            Type zInputType = AccessTools.TypeByName("ZInput");
            // The exact GetButton(string) signature is requested, so overloads are ignored. The ?.
            // leaves the method null when ZInput did not resolve.
            crosshairAttackButtonMethod = zInputType?.GetMethod(
                "GetButton",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new[] { typeof(string) },
                null);
            // Each Build helper returns null when the resolved member does not have the expected
            // shape or IL emission fails. In that case the readers below fall back to ReadMember
            // or MethodInfo.Invoke.
            crosshairAttackHoldGetter = BuildCrosshairBoolGetter(crosshairAttackHoldMember, playerType);
            crosshairDrawPercentageGetter = BuildCrosshairFloatGetter(crosshairDrawPercentageMethod);
            crosshairAttackButtonGetter = BuildCrosshairButtonGetter(crosshairAttackButtonMethod);
            crosshairIsDrawingBowGetter = BuildCrosshairBoolMethodGetter(crosshairIsDrawingBowMethod);
            MethodInfo mouseButtonMethod = zInputType?.GetMethod(
                "GetMouseButton",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new[] { typeof(int) },
                null);
            crosshairMouseButtonGetter = BuildCrosshairMouseButtonGetter(mouseButtonMethod);
            Type hudType = AccessTools.TypeByName("Hud");
            hudInstanceMember = hudInstanceMember ?? FindStaticMember(hudType, "m_instance", "instance");
            hudCrosshairMember = hudCrosshairMember ?? FindInstanceMember(hudType, "m_crosshair");
            hudCrosshairBowMember = hudCrosshairBowMember ?? FindInstanceMember(hudType, "m_crosshairBow");
        }

        /// <summary>
        /// Per-frame entry point. If the feature is disabled, it resets once and returns. If the
        /// player, camera or transform is missing, it clears all aim state. Otherwise it
        /// reclassifies the held item, reads the bow draw and accuracy, picks the style, and
        /// updates mouse aim and the interaction crosshair. It ends by invalidating the cached aim
        /// direction.
        /// </summary>
        internal void UpdateConfiguredCrosshairState(
            UnityEngine.Transform playerTransform,
            UnityEngine.Camera camera)
        {
            if (!Plugin.CrosshairEnabled)
            {
                // The reset runs only while something is still active or captured, so a disabled
                // feature does no work on later frames.
                if (crosshairFeatureActive || vanillaCrosshairStateCaptured)
                {
                    ResetConfiguredCrosshairState();
                }
                return;
            }

            EnsureCrosshairReflection();
            crosshairCamera = camera;
            crosshairPlayer = null;
            // Any exception while looking up the local player is swallowed. The player stays null,
            // and the missing-player branch below runs instead.
            try
            {
                crosshairPlayer = GetRuntimeLocalPlayer();
            }
            catch
            {
            }

            // These are Unity object truth tests, so a destroyed transform, camera or player
            // counts as missing, just like null.
            if (!playerTransform || !camera || !crosshairPlayer)
            {
                crosshairFeatureActive = false;
                crosshairAimMouseActive = false;
                crosshairWasAimMouseActive = false;
                // Besides the active flags, this clears the release tracking and any pending shot
                // point, so a shot captured before the player vanished cannot be applied later.
                ResetCrosshairBowAimTracking();
                crosshairAimMouseResumeAt = 0f;
                crosshairMouseOffset = UnityEngine.Vector2.zero;
                RestoreVanillaCrosshairVisibility();
                crosshairAimDirectionValid = false;
                // Frame -1 never matches Time.frameCount, so the next aim-direction query must
                // recompute.
                crosshairAimDirectionFrame = -1;
                crosshairAimTargetInitialized = false;
                crosshairAimTransitionActive = false;
                crosshairAimTransitionPlayer = null;
                ResetBowTrajectoryPreviewSmoothing();
                ReportCrosshairDiagnosticsIfDue();
                return;
            }

            crosshairFeatureActive = true;
            // The category from the previous update is kept so the transition checks below can
            // compare old and new categories.
            CrosshairWeaponCategory previousCategory = crosshairCategory;
            object heldItem = GetHeldCrosshairItem(crosshairPlayer);
            crosshairCategory = GetCrosshairWeaponCategory(heldItem);
            bool isDrawingBow = crosshairCategory == CrosshairWeaponCategory.Bow
                && ReadIsDrawingBow(crosshairPlayer);
            // Draw progress is read only for the bow category. Every other category gets 0, which
            // also keeps the drawn-bow override below from firing.
            crosshairDrawProgress = crosshairCategory == CrosshairWeaponCategory.Bow
                   || isDrawingBow
                ? ReadBowDrawProgress(crosshairPlayer)
                : 0f;
            if (isDrawingBow || crosshairDrawProgress > 0.001f)
            {
                // A drawn bow keeps the bow category even if the held item briefly resolves to something else.
                crosshairCategory = CrosshairWeaponCategory.Bow;
            }

            if (previousCategory == CrosshairWeaponCategory.Bow
                && crosshairCategory != CrosshairWeaponCategory.Bow)
            {
                // Do not carry a bow view offset into a sword, staff, tool, or the unarmed cursor.
                crosshairMouseOffset = UnityEngine.Vector2.zero;
                crosshairPendingShotAimPointValid = false;
                ResetBowTrajectoryPreviewSmoothing();
            }

            // When switching into the bow, the aim target and transition restart, so the bow aim
            // does not blend from a point chosen for another item.
            if (previousCategory != CrosshairWeaponCategory.Bow
                && crosshairCategory == CrosshairWeaponCategory.Bow)
            {
                crosshairAimTargetInitialized = false;
                crosshairAimTransitionActive = false;
                ResetBowTrajectoryPreviewSmoothing();
            }

            // Any category change stamps the aim-mouse cache as stale.
            // RefreshCrosshairAimMouseState then recomputes this frame instead of returning a
            // value computed under the old category.
            if (previousCategory != crosshairCategory)
            {
                crosshairAimMouseStateFrame = -1;
            }

            bool bowAccuracyCategory = crosshairCategory == CrosshairWeaponCategory.Bow;
            // The accuracy profile is refreshed in two cases. For a bow, it refreshes while
            // drawing (so the throttled skill factor updates) or when the held item reference
            // changed. For a non-bow, it refreshes only if a bow profile is still held, and
            // passing null then clears it. Holding the same bow undrawn skips the call.
            if ((bowAccuracyCategory && (isDrawingBow || !ReferenceEquals(crosshairBowAccuracyItem, heldItem))) ||
                (!bowAccuracyCategory && crosshairBowAccuracyItem != null))
            {
                RefreshBowAccuracyProfile(
                    crosshairCategory == CrosshairWeaponCategory.Bow ? heldItem : null,
                    crosshairPlayer);
            }
            // Precision is 0 until an accuracy profile has been read successfully. Otherwise it
            // combines draw progress, skill factor and the attack's accuracy range.
            crosshairBowDrawPrecision = crosshairBowAccuracyReady
                ? BowAimDirectionMath.CalculateBowDrawPrecision(
                    crosshairDrawProgress,
                    crosshairBowSkillFactor,
                    crosshairBowProjectileAccuracyMinimum,
                    crosshairBowProjectileAccuracy,
                    crosshairBowUsesSkillAccuracy)
                : 0f;
            activeCrosshairStyle = GetConfiguredCrosshairStyle(crosshairCategory);
            // The custom image is refreshed only when the style for the current category asks for
            // it.
            if (activeCrosshairStyle == CrosshairStyle.CustomImage)
            {
                RefreshCustomCrosshairImage();
            }
            // The config entry is null-checked before reading Value, so this is false whenever the
            // entry is absent.
            crosshairBowDrawAnimationActive = crosshairCategory == CrosshairWeaponCategory.Bow
                && Plugin.EnableBowDrawCrosshairAnimation != null
                && Plugin.EnableBowDrawCrosshairAnimation.Value;
            // This call can force the category back to Bow and re-read style and draw progress
            // when the live drawing-bow state says a draw is in progress.
            RefreshCrosshairAimMouseState(crosshairPlayer);
            ExpireCrosshairAimMouseResumeDelay();
            UpdateVanillaInteractionCrosshair();
            // The aim direction is invalidated after every successful update, so it is recomputed
            // against this frame's category and draw state.
            crosshairAimDirectionValid = false;
            crosshairAimDirectionFrame = -1;
            ReportCrosshairDiagnosticsIfDue();
        }

        /// <summary>
        /// True only while the feature is active, a bow is held, and the reticle aim override is
        /// active.
        /// </summary>
        internal bool IsImmersiveBowAltAimActive
        {
            get
            {
                return crosshairFeatureActive
                    && crosshairCategory == CrosshairWeaponCategory.Bow
                    && IsCrosshairReticleAimOverrideActive();
            }
        }

        internal bool IsCrosshairBowCategory
        {
            get
            {
                return crosshairFeatureActive && crosshairCategory == CrosshairWeaponCategory.Bow;
            }
        }

        /// <summary>
        /// Hands BetterArcheryCrosshairPolicy the detected-compatibility flags, whether a bow is
        /// held, and the caller's alt-aim state, and returns its decision unchanged.
        /// </summary>
        private bool ShouldUseImmersiveAimMethod(bool altAimActive)
        {
            return BetterArcheryCrosshairPolicy.UseImmersiveAim(
                BetterArcheryCompatibility.IsDetected,
                BetterArcheryCompatibility.UseImmersiveCrosshairForBowAim,
                crosshairCategory == CrosshairWeaponCategory.Bow,
                altAimActive);
        }

        /// <summary>
        /// Same policy inputs as above, except the alt-aim state is computed here from the bow
        /// category and the reticle override.
        /// </summary>
        private bool ShouldDrawImmersiveCrosshair()
        {
            bool altAimActive = crosshairCategory == CrosshairWeaponCategory.Bow
                && IsCrosshairReticleAimOverrideActive();
            return BetterArcheryCrosshairPolicy.DrawImmersiveCrosshair(
                BetterArcheryCompatibility.IsDetected,
                BetterArcheryCompatibility.UseImmersiveCrosshairForBowAim,
                crosshairCategory == CrosshairWeaponCategory.Bow,
                altAimActive);
        }

        /// <summary>
        /// Returns the right-hand item if there is one, otherwise the left-hand item. Each read has
        /// its own try, so a failure reading the right hand still lets the left hand be tried. A
        /// missing or destroyed player gives null.
        /// </summary>
        private object GetHeldCrosshairItem(UnityEngine.Component player)
        {
            if (!player)
            {
                return null;
            }

            object rightItem = null;
            try
            {
                rightItem = ReadMember(crosshairRightItemMember, player);
            }
            catch
            {
            }

            if (rightItem != null)
            {
                return rightItem;
            }

            try
            {
                return ReadMember(crosshairLeftItemMember, player);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null item maps to Default without touching the cache. Otherwise the cache holds
        /// exactly one item reference, so switching between two items recomputes on every switch.
        /// </summary>
        private CrosshairWeaponCategory GetCrosshairWeaponCategory(object item)
        {
            if (item == null)
            {
                return CrosshairWeaponCategory.Default;
            }

            // GetCrosshairWeaponCategoryUncached is pure given the item object identity.
            // Cache the result keyed on the item reference to avoid running 3-4 reflection reads
            // (shared data, type string, item name) every frame while the player holds the same item.
            if (ReferenceEquals(crosshairCachedCategoryItem, item))
            {
                return cachedCrosshairCategory;
            }

            CrosshairWeaponCategory result = GetCrosshairWeaponCategoryUncached(item);
            crosshairCachedCategoryItem = item;
            cachedCrosshairCategory = result;
            return result;
        }

        /// <summary>
        /// Classifies the item from its shared data's type string and name. Checks run in a fixed
        /// order: name contains Bow or Arbalest, then type contains Bow or Crossbow, then magic,
        /// then tools, then melee, else Default. For example, a type string of "Torch" with any
        /// name lacking Bow, Arbalest, Staff or Wand yields Tools. Any exception also yields
        /// Default.
        /// </summary>
        private CrosshairWeaponCategory GetCrosshairWeaponCategoryUncached(object item)
        {
            try
            {
                // Cache the item's type and its shared-data sub-object keyed on type.
                Type itemRuntimeType = item.GetType();
                // The m_shared member is resolved again only when the item's runtime type changes.
                // The shared-type cache is cleared so the shared members are resolved again for
                // the new item type.
                if (crosshairCachedItemType != itemRuntimeType)
                {
                    crosshairCachedItemType = itemRuntimeType;
                    crosshairItemSharedMember = FindInstanceMember(itemRuntimeType, "m_shared");
                    crosshairCachedSharedType = null;
                    crosshairSharedItemTypeMember = null;
                }

                object shared = ReadMember(crosshairItemSharedMember, item);
                if (shared == null)
                {
                    return CrosshairWeaponCategory.Default;
                }

                Type sharedType = shared.GetType();
                if (crosshairCachedSharedType != sharedType)
                {
                    crosshairCachedSharedType = sharedType;
                    crosshairSharedAttackMember = FindInstanceMember(sharedType, "m_attack");
                    crosshairSharedItemTypeMember = FindInstanceMember(sharedType, "m_itemType");
                    crosshairSharedItemNameMember = FindInstanceMember(sharedType, "m_name");
                }

                // An item whose type string is missing or empty is Default even if its name
                // mentions a bow, because this check runs before the name test.
                string itemType = ReadMember(crosshairSharedItemTypeMember, shared)?.ToString();
                if (string.IsNullOrEmpty(itemType))
                {
                    return CrosshairWeaponCategory.Default;
                }

                string itemName = ReadMember(crosshairSharedItemNameMember, shared)?.ToString()
                    ?? string.Empty;
                if (itemName.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemName.IndexOf("Arbalest", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return CrosshairWeaponCategory.Bow;
                }
                if (itemType.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return CrosshairWeaponCategory.Bow;
                }
                if (itemType.IndexOf("Staff", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Magic", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Wand", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemName.IndexOf("Staff", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemName.IndexOf("Wand", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Staffs and wands share the magic crosshair slot, matched by item type or item name.
                    return CrosshairWeaponCategory.Magic;
                }
                if (itemType.IndexOf("Tool", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Pickaxe", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Hoe", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Torch", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Torches, cultivators and hoes use the tools style, never the weapon/shield fallback.
                    return CrosshairWeaponCategory.Tools;
                }
                // Melee is the last named category. Item types matching none of these substrings
                // fall through to Default.
                if (itemType.IndexOf("Weapon", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Knife", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Spear", StringComparison.OrdinalIgnoreCase) >= 0
                    || itemType.IndexOf("Atgeir", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return CrosshairWeaponCategory.Melee;
                }
            }
            catch
            {
            }

            return CrosshairWeaponCategory.Default;
        }

        /// <summary>
        /// Maps each category to its config entry, with any unlisted category using the default
        /// entry. If that entry is null, the style falls back to CrossDot.
        /// </summary>
        private static CrosshairStyle GetConfiguredCrosshairStyle(CrosshairWeaponCategory category)
        {
            ConfigEntry<CrosshairStyle> styleEntry = category switch
            {
                CrosshairWeaponCategory.Melee => Plugin.CrosshairStyleMelee,
                CrosshairWeaponCategory.Bow => Plugin.CrosshairStyleBow,
                CrosshairWeaponCategory.Magic => Plugin.CrosshairStyleMagic,
                CrosshairWeaponCategory.Tools => Plugin.CrosshairStyleTools,
                _ => Plugin.CrosshairStyleDefault
            };
            return styleEntry?.Value ?? CrosshairStyle.CrossDot;
        }

        /// <summary>
        /// For the same item reference as last time, only the skill factor is refreshed, and that
        /// is throttled. For a new item, every field is reset to neutral values (skill factor 1,
        /// not ready) before the item's attack data is read. A null item just leaves the profile
        /// cleared.
        /// </summary>
        private void RefreshBowAccuracyProfile(object item, UnityEngine.Component player)
        {
            if (ReferenceEquals(item, crosshairBowAccuracyItem))
            {
                RefreshBowSkillFactor(player);
                return;
            }

            crosshairBowAccuracyItem = item;
            crosshairBowAccuracyReady = false;
            crosshairBowUsesSkillAccuracy = false;
            crosshairBowProjectileAccuracyMinimum = 0f;
            crosshairBowProjectileAccuracy = 0f;
            crosshairBowSkillType = null;
            crosshairBowSkillFactor = 1f;
            crosshairNextBowSkillFactorRefresh = 0f;
            if (item == null)
            {
                return;
            }

            try
            {
                // Relies on the shared and attack members having been resolved for this item's
                // type by the categorization step that ran earlier in the same update.
                object shared = ReadMember(crosshairItemSharedMember, item);
                object attack = ReadMember(crosshairSharedAttackMember, shared);
                if (attack == null)
                {
                    return;
                }

                crosshairBowProjectileAccuracyMinimum = CameraRuntimeAccess.Number(
                    crosshairAttackAccuracyMinimumMember, attack);
                crosshairBowProjectileAccuracy = CameraRuntimeAccess.Number(
                    crosshairAttackAccuracyMember, attack);
                // Skill accuracy counts as used only when the member reads back as a boxed true.
                // Anything else, including null, means unused.
                crosshairBowUsesSkillAccuracy = ReadMember(crosshairAttackSkillAccuracyMember, attack)
                    is bool used && used;
                crosshairBowSkillType = ReadMember(crosshairAttackSkillTypeMember, attack);
                crosshairBowAccuracyReady = true;
                // Forcing the refresh bypasses the one-second throttle, so a newly equipped bow
                // gets its skill factor at once.
                RefreshBowSkillFactor(player, true);
            }
            catch
            {
                crosshairBowAccuracyReady = false;
            }
        }

        /// <summary>
        /// Reads the player's skill factor for the bow's skill type, at most once per second of
        /// unscaled time unless forced. For example, a refresh at time 12.3 sets the next allowed
        /// refresh to 13.3, and unforced calls before then return early. The result is clamped to
        /// 0..1, and any failure sets it to 1.
        /// </summary>
        private void RefreshBowSkillFactor(
            UnityEngine.Component player,
            bool force = false)
        {
            if (!crosshairBowAccuracyReady
                || !crosshairBowUsesSkillAccuracy
                || !player
                || crosshairGetSkillFactorMethod == null
                || crosshairBowSkillType == null
                || (!force && UnityEngine.Time.unscaledTime < crosshairNextBowSkillFactorRefresh))
            {
                return;
            }

            crosshairNextBowSkillFactorRefresh = UnityEngine.Time.unscaledTime + 1f;
            try
            {
                // The argument array is reused across calls, so each refresh avoids allocating a
                // new one.
                crosshairSkillFactorArguments[0] = crosshairBowSkillType;
                crosshairBowSkillFactor = UnityEngine.Mathf.Clamp01(Convert.ToSingle(
                    crosshairGetSkillFactorMethod.Invoke(player, crosshairSkillFactorArguments)));
            }
            catch
            {
                crosshairBowSkillFactor = 1f;
            }
        }

        /// <summary>
        /// Picks the first instance method named GetSkillFactor that returns float and takes a
        /// single enum parameter. Overloads with other signatures are skipped.
        /// </summary>
        private static MethodInfo FindSkillFactorMethod(Type playerType)
        {
            if (playerType == null)
            {
                return null;
            }

            const BindingFlags flags = BindingFlags.Instance
                | BindingFlags.NonPublic
                | BindingFlags.Public;
            return playerType.GetMethods(flags).FirstOrDefault(method =>
                method.Name == "GetSkillFactor"
                && method.ReturnType == typeof(float)
                && method.GetParameters().Length == 1
                && method.GetParameters()[0].ParameterType.IsEnum);
        }

        /// <summary>
        /// Cached per frame: every call within one frame returns the value from that frame's first
        /// read, which keeps the update and the aim-mouse refresh consistent.
        /// </summary>
        private float ReadBowDrawProgress(UnityEngine.Component player)
        {
            if (!player)
            {
                return 0f;
            }
            if (crosshairBowDrawReadFrame == UnityEngine.Time.frameCount)
            {
                return crosshairBowDrawReadValue;
            }
            crosshairBowDrawReadFrame = UnityEngine.Time.frameCount;
            return crosshairBowDrawReadValue = ReadBowDrawProgressCore(player);
        }

        /// <summary>
        /// Prefers the compiled delegate and falls back to MethodInfo.Invoke. The result is clamped
        /// to 0..1, and any exception, including a cast failure inside the delegate, yields 0.
        /// </summary>
        private float ReadBowDrawProgressCore(UnityEngine.Component player)
        {
            if (!player || crosshairDrawPercentageMethod == null)
            {
                return 0f;
            }

            try
            {
                return UnityEngine.Mathf.Clamp01(crosshairDrawPercentageGetter != null
                    ? crosshairDrawPercentageGetter(player)
                    : Convert.ToSingle(crosshairDrawPercentageMethod.Invoke(player, null)));
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Same per-frame caching as the draw-progress read, with its own frame stamp and value.
        /// </summary>
        private bool ReadIsDrawingBow(UnityEngine.Component player)
        {
            if (!player)
            {
                return false;
            }
            if (crosshairBowDrawingReadFrame == UnityEngine.Time.frameCount)
            {
                return crosshairBowDrawingReadValue;
            }
            crosshairBowDrawingReadFrame = UnityEngine.Time.frameCount;
            return crosshairBowDrawingReadValue = ReadIsDrawingBowCore(player);
        }

        /// <summary>
        /// Uses the compiled delegate when present, otherwise MethodInfo.Invoke with
        /// Convert.ToBoolean. Any exception reads as not drawing.
        /// </summary>
        private bool ReadIsDrawingBowCore(UnityEngine.Component player)
        {
            if (!player || crosshairIsDrawingBowMethod == null)
            {
                return false;
            }

            try
            {
                return crosshairIsDrawingBowGetter != null
                    ? crosshairIsDrawingBowGetter(player)
                    : Convert.ToBoolean(crosshairIsDrawingBowMethod.Invoke(player, null));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compiles a direct field read: the object argument is cast to the field's declaring type
        /// and the bool is loaded. Properties, non-bool fields and a null owner type give null.
        /// Passing true for skipVisibility lets the method read non-public fields.
        /// </summary>
        private static Func<object, bool> BuildCrosshairBoolGetter(
            MemberInfo member,
            Type ownerType)
        {
            if (member is not FieldInfo field || ownerType == null || field.FieldType != typeof(bool))
            {
                return null;
            }

            try
            {
                var method = new System.Reflection.Emit.DynamicMethod(
                    "GetCrosshairAttackHold",
                    typeof(bool),
                    new[] { typeof(object) },
                    typeof(CameraCullController),
                    true);
                var il = method.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Castclass, field.DeclaringType);
                il.Emit(System.Reflection.Emit.OpCodes.Ldfld, field);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (Func<object, bool>)method.CreateDelegate(typeof(Func<object, bool>));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compiles a call to a zero-argument float method on the cast object. Virtual methods use
        /// callvirt so overrides are honored. A wrong object type makes castclass throw when the
        /// delegate runs, and that is caught by the reader's try.
        /// </summary>
        private static Func<object, float> BuildCrosshairFloatGetter(MethodInfo method)
        {
            if (method == null
                || method.ReturnType != typeof(float)
                || method.GetParameters().Length != 0)
            {
                return null;
            }

            try
            {
                var delegateType = typeof(Func<object, float>);
                var dynamicMethod = new System.Reflection.Emit.DynamicMethod(
                    "GetCrosshairDrawProgress",
                    typeof(float),
                    new[] { typeof(object) },
                    typeof(CameraCullController),
                    true);
                var il = dynamicMethod.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Castclass, method.DeclaringType);
                il.Emit(method.IsVirtual
                    ? System.Reflection.Emit.OpCodes.Callvirt
                    : System.Reflection.Emit.OpCodes.Call, method);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (Func<object, float>)dynamicMethod.CreateDelegate(delegateType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compiles a direct call to a static bool method that takes one string. Any other
        /// signature gives null, and the button check is then skipped.
        /// </summary>
        private static Func<string, bool> BuildCrosshairButtonGetter(MethodInfo method)
        {
            if (method == null
                || !method.IsStatic
                || method.ReturnType != typeof(bool)
                || method.GetParameters().Length != 1
                || method.GetParameters()[0].ParameterType != typeof(string))
            {
                return null;
            }

            try
            {
                var delegateType = typeof(Func<string, bool>);
                var dynamicMethod = new System.Reflection.Emit.DynamicMethod(
                    "IsCrosshairAttackButtonHeld",
                    typeof(bool),
                    new[] { typeof(string) },
                    typeof(CameraCullController),
                    true);
                var il = dynamicMethod.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Call, method);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (Func<string, bool>)dynamicMethod.CreateDelegate(delegateType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern as the float getter, for an instance bool method with no parameters. Static
        /// methods are rejected because there is no instance to cast to.
        /// </summary>
        private static Func<object, bool> BuildCrosshairBoolMethodGetter(MethodInfo method)
        {
            if (method == null
                || method.IsStatic
                || method.ReturnType != typeof(bool)
                || method.GetParameters().Length != 0)
            {
                return null;
            }

            try
            {
                var delegateType = typeof(Func<object, bool>);
                var dynamicMethod = new System.Reflection.Emit.DynamicMethod(
                    "IsCrosshairBowDrawActive",
                    typeof(bool),
                    new[] { typeof(object) },
                    typeof(CameraCullController),
                    true);
                var il = dynamicMethod.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Castclass, method.DeclaringType);
                il.Emit(method.IsVirtual
                    ? System.Reflection.Emit.OpCodes.Callvirt
                    : System.Reflection.Emit.OpCodes.Call, method);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (Func<object, bool>)dynamicMethod.CreateDelegate(delegateType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compiles a direct call to a static bool method that takes one int, used for raw
        /// mouse-button queries.
        /// </summary>
        private static Func<int, bool> BuildCrosshairMouseButtonGetter(MethodInfo method)
        {
            if (method == null
                || !method.IsStatic
                || method.ReturnType != typeof(bool)
                || method.GetParameters().Length != 1
                || method.GetParameters()[0].ParameterType != typeof(int))
            {
                return null;
            }

            try
            {
                var delegateType = typeof(Func<int, bool>);
                var dynamicMethod = new System.Reflection.Emit.DynamicMethod(
                    "IsCrosshairMouseButtonHeld",
                    typeof(bool),
                    new[] { typeof(int) },
                    typeof(CameraCullController),
                    true);
                var il = dynamicMethod.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Call, method);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (Func<int, bool>)dynamicMethod.CreateDelegate(delegateType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decides whether bow mouse aim is active this frame and returns that decision. The
        /// disable checks run before the frame cache, so turning the feature off or changing player
        /// takes effect immediately. Non-bow categories clear all aim tracking.
        /// </summary>
        private bool RefreshCrosshairAimMouseState(UnityEngine.Component player)
        {
            if (!crosshairFeatureActive
                || !player
                || player != crosshairPlayer
                || !Plugin.BowCrosshairMouseAimEnabled)
            {
                SetCrosshairAimMouseState(false, false);
                ResetCrosshairBowAimTracking();
                return false;
            }

            // Cache one frame so repeated queries in the same frame return identical values.
            if (crosshairAimMouseStateFrame == UnityEngine.Time.frameCount)
            {
                return crosshairAimMouseActive;
            }
            // The stamp is written before the work below. A second call in the same frame then
            // returns the stored active state, even if the first call ended early on the category
            // check.
            crosshairAimMouseStateFrame = UnityEngine.Time.frameCount;

            if (crosshairCategory != CrosshairWeaponCategory.Bow)
            {
                SetCrosshairAimMouseState(false, false);
                ResetCrosshairBowAimTracking();
                return false;
            }

            bool drawingBow = ReadIsDrawingBow(player);
            bool attackHeld = false;
            try
            {
                // The player's attack-hold state is combined with the raw ZInput attack button
                // and the primary mouse button.
                attackHeld = crosshairAttackHoldGetter != null
                    ? crosshairAttackHoldGetter(player)
                    : ReadMember(crosshairAttackHoldMember, player) is bool attackHold && attackHold;
                // If the hold state is false, the ZInput "Attack" button is checked next. The raw
                // mouse button 0 is queried only if both are still false.
                if (crosshairAttackButtonGetter != null)
                {
                    attackHeld = attackHeld || crosshairAttackButtonGetter("Attack");
                }

                if (!attackHeld && crosshairMouseButtonGetter != null)
                {
                    attackHeld = crosshairMouseButtonGetter(0);
                }
            }
            catch
            {
            }

            if (drawingBow)
            {
                // The live IsDrawingBow state stays authoritative for the bow category.
                crosshairCategory = CrosshairWeaponCategory.Bow;
                activeCrosshairStyle = GetConfiguredCrosshairStyle(crosshairCategory);
                crosshairDrawProgress = ReadBowDrawProgress(player);
            }

            // Aim counts as engaged while the bow category holds and either an attack input is
            // down or the bow is being drawn.
            bool bowAimEngaged = crosshairCategory == CrosshairWeaponCategory.Bow
                && (attackHeld || drawingBow);
            // Release tracking runs before the active decision, so the shot-released flag passed
            // on describes the transition in this same frame.
            bool shotReleased = UpdateCrosshairBowAimTracking(bowAimEngaged);
            bool active = IsBowMouseAimRequested(bowAimEngaged);
            SetCrosshairAimMouseState(active, shotReleased);
            if (active)
            {
                crosshairAimMouseUsedDuringDraw = true;
            }
            return active;
        }

        /// <summary>
        /// Runs once per frame and reports whether a shot was released this frame. A release means
        /// engaged last frame, not engaged now, and mouse aim used during the draw. For example,
        /// when held, held, then let go, the third frame returns true and captures the aim point. A
        /// draw made without mouse aim never reports a release.
        /// </summary>
        private bool UpdateCrosshairBowAimTracking(bool bowAimEngaged)
        {
            if (crosshairAimEngagementFrame != UnityEngine.Time.frameCount)
            {
                crosshairAimEngagementFrame = UnityEngine.Time.frameCount;
                bool wasEngaged = crosshairBowAimWasEngaged;
                crosshairAimShotReleasedThisFrame = crosshairBowAimWasEngaged
                    && !bowAimEngaged
                    && crosshairAimMouseUsedDuringDraw;
                if (crosshairAimShotReleasedThisFrame)
                {
                    CapturePendingShotAimPoint();
                }
                else if (bowAimEngaged && !wasEngaged)
                {
                    crosshairPendingShotAimPointValid = false;
                }
                crosshairBowAimWasEngaged = bowAimEngaged;

                // The used-during-draw flag is cleared after a release, so the next draw has to
                // use mouse aim again before its release counts.
                if (crosshairAimShotReleasedThisFrame)
                {
                    crosshairAimMouseUsedDuringDraw = false;
                }
                if (!bowAimEngaged)
                {
                    ResetCrosshairAimAltHold();
                }
            }
            return crosshairAimShotReleasedThisFrame;
        }

        /// <summary>
        /// Returns all release tracking to idle. The -1 stamp lets the next
        /// UpdateCrosshairBowAimTracking call run its per-frame logic even within the current
        /// frame.
        /// </summary>
        private void ResetCrosshairBowAimTracking()
        {
            crosshairBowAimWasEngaged = false;
            crosshairAimMouseUsedDuringDraw = false;
            crosshairAimShotReleasedThisFrame = false;
            crosshairPendingShotAimPointValid = false;
            crosshairAimEngagementFrame = -1;
            ResetCrosshairAimAltHold();
        }

        /// <summary>
        /// The pending point is valid only when a player exists and an aim point could be obtained
        /// for it.
        /// </summary>
        private void CapturePendingShotAimPoint()
        {
            crosshairPendingShotAimPointValid = crosshairPlayer
                && TryGetConfiguredAimPoint(crosshairPlayer, out crosshairPendingShotAimPoint);
        }

        /// <summary>
        /// Mouse aim is requested while the alt override is held, or after it has been held long
        /// enough to latch for the draw. The hold duration is clamped to 0..10 seconds and is 2
        /// seconds when the config entry is missing. For example, alt pressed at time 5 with a
        /// 2-second duration latches at time 7. After release the method keeps returning true,
        /// because it is still latched.
        /// </summary>
        private bool IsBowMouseAimRequested(bool bowAimEngaged)
        {
            if (!bowAimEngaged)
            {
                ResetCrosshairAimAltHold();
                return false;
            }

            if (crosshairAimAltHoldFrame != UnityEngine.Time.frameCount)
            {
                crosshairAimAltHoldFrame = UnityEngine.Time.frameCount;
                crosshairAimAltHeldThisFrame = IsAimOverrideAltHeld();
                if (crosshairAimAltHeldThisFrame)
                {
                    // A fresh alt press clears an existing latch. The aim stays on while alt is
                    // held, but releasing it early, before it latches again, turns it off.
                    if (!crosshairAimAltWasHeld && crosshairBowAimLatchedForDraw)
                    {
                        crosshairBowAimLatchedForDraw = false;
                    }

                    // The start time is recorded only on the first held frame. It returns to -1 on
                    // release, so each hold is timed from its own press.
                    if (crosshairAimAltHoldStartedAt < 0f)
                    {
                        crosshairAimAltHoldStartedAt = UnityEngine.Time.unscaledTime;
                    }

                    float holdDuration = Plugin.CrosshairAimAltHoldDuration != null
                        ? UnityEngine.Mathf.Clamp(Plugin.CrosshairAimAltHoldDuration.Value, 0f, 10f)
                        : 2f;
                    if (UnityEngine.Time.unscaledTime - crosshairAimAltHoldStartedAt >= holdDuration)
                    {
                        crosshairBowAimLatchedForDraw = true;
                    }
                }
                else
                {
                    crosshairAimAltHoldStartedAt = -1f;
                }
                crosshairAimAltWasHeld = crosshairAimAltHeldThisFrame;
            }

            // Default mode: only the real alt key/button provides a non-latched view preview.
            return crosshairAimAltHeldThisFrame
                || crosshairBowAimLatchedForDraw;
        }
    }
}
