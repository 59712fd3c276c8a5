/*
 * Loads, reloads and unloads the plug-in in the test world and checks what start-up does. That
 * covers the full set of Harmony patches under its ids, a written config file holding every bound
 * key, migration of legacy keys and old defaults, and conversion of pixel crosshair positions to
 * percent. It also checks that unloading undoes this, and that a setting changed while running
 * reaches the controller and raises the runtime settings revision. The beech renderer's shadow
 * mode shows whether culling is applied: it is shadows only while the tree is culled and On once
 * culling is undone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CameraCull.Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Xunit;

namespace CameraCull.Tests
{
    public class StartTests : TestWorld
    {
        /// <summary>
        /// Expected patched methods as type and method name. PluginPatches yields one entry per
        /// patched method, so GameCamera.RayTestPoint listed twice expects two patched methods of
        /// that name.
        /// </summary>
        private static readonly string[] Targets =
        {
            "Attack.FireProjectileBurst", "Attack.GetProjectileSpawnPoint", "Camera.WorldToScreenPoint", "Camera.WorldToViewportPoint",
            "Character.Damage", "Character.GetLookDir", "Character.OnDamaged", "Character.SetVisible",
            "DungeonGenerator.Awake", "DungeonGenerator.GenerateDungeon", "DungeonGenerator.Spawn", "EnvMan.SetEnv", "Floating.GetLiquidLevel",
            "GameCamera.CollideRay2", "GameCamera.GetCameraPosition", "GameCamera.LateUpdate", "GameCamera.RayTest", "GameCamera.RayTestPoint",
            "GameCamera.RayTestPoint", "GameCamera.UpdateCamera", "GameCamera.UpdateNearClipping", "Hud.UpdateCrosshair", "Humanoid.GetAimDir",
            "ObjectDB.Awake", "Piece.Awake", "Player.AlwaysRotateCamera", "Player.Dodge", "Player.SetMouseLook", "PlayerController.LateUpdate",
            "Player_GameCamera_Patch.Postfix", "Player_GameCamera_UpdateCamera.Prefix", "Player_SetControls_Patch.Prefix",
            "Player_UpdateCrosshair_Patch.Postfix", "TrajectoryRenderer.ResolveLaunch", "TrajectoryRenderer.Simulate",
            "VisEquipment.UpdateLodgroup", "WearNTear.Awake", "WearNTear.OnEnable", "ZNetView.Awake", "ZSyncAnimation.SetFloat"
        };

        // The methods patched under the plug-in's Harmony ids, but the cave map's input hooks,
        // which it installs later, once it finds the map.
        private static List<string> PluginPatches() => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith(Host.PluginGuid) && !o.EndsWith(".CaveMapInput")))
            .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, System.StringComparer.Ordinal).ToList();

        /// <summary>
        /// Matches by the renderer's own name, not by its path.
        /// </summary>
        private static Renderer Beech() => Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).First(r => r.name == "beech_lod0");

        [Fact]
        public void Load_InstallsEveryPatch_AgainAfterAnUnloadInTheSameProcess()
        {
            Load("all");
            // Sorting both sides ordinally makes the comparison independent of patch order; the
            // second load checks that a reload installs the same set again.
            Assert.Equal(Targets.OrderBy(n => n, System.StringComparer.Ordinal), PluginPatches());
            Load("all");
            Assert.Equal(Targets.OrderBy(n => n, System.StringComparer.Ordinal), PluginPatches());
            // After the reload the tree is culled again, as shadows only.
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Beech().shadowCastingMode);
        }

        [Fact]
        public void Load_WritesAFreshConfigFileWithEveryBoundKey()
        {
            // A null config means no file exists beforehand, so the file holds only what the
            // plug-in writes.
            LoadWithConfig(null);
            var written = new HashSet<ConfigDefinition>();
            string section = "";
            // Blank and comment lines are skipped. A bracketed line sets the section, and any
            // other line is a key made of everything before " = ", so a line without " = " makes
            // Substring throw and fails the test.
            foreach (string line in File.ReadAllLines(Host.ConfigFile).Where(l => l.Length > 0 && l[0] != '#'))
            {
                if (line[0] == '[') section = line.Trim('[', ']');
                else written.Add(new ConfigDefinition(section, line.Substring(0, line.IndexOf(" = "))));
            }
            Assert.Equal(new[] { "Camera", "Camera occlusion", "Compatibility", "Crosshair", "Debug", "Visual" }, written.Select(d => d.Section).Distinct().OrderBy(s => s));
            // Set equality means every bound key is written and no other key is.
            Assert.True(written.SetEquals(Host.Plugin.Config.Keys));
        }

        [Fact]
        public void Load_MigratesLegacyKeys_RewritesOldDefaults_AndSavesWithoutRetiredKeys()
        {
            // The text holds old keys, old default values and a section that the plug-in no longer
            // binds.
            LoadWithConfig("[Camera]\nDisableModWhileBuildingHammerEquipped = false\nFirstPersonCameraFov = 65\nThirdPersonCameraFov = 65\n"
                + "CameraDistanceSmoothSpeed = 12\nCameraZoomKey = Mouse2\nCameraCollisionRecoverySpeed = 3\nCameraCylinderDiameter = 1.5\nShowFirstPersonArms = true\n"
                + "[Camera occlusion]\nEnabled = false\nCylinderTopFlattenPercent = 45\n"
                + "[Crosshair]\nCrosshairSize = 20\nCrosshairSizeMelee = 30\nCrosshairAimMouseSensitivity = 2\nEnableBowAimCrosshairLimit = true\nBowDrawCrosshairMinimumScale = 0.5\n"
                + "[Detection]\nScanRadius = 40\n");

            // The legacy hammer flag sets the camera cull flag to false but does not carry over to
            // the crosshair flag. The legacy Enabled = false leaves both EnableMod and
            // EnableCylinderOcclusion false.
            Assert.False(Plugin.EnableMod.Value);
            Assert.False(Plugin.EnableCylinderOcclusion.Value);
            Assert.False(Plugin.DisableCameraCullWhileBuildingHammerEquipped.Value);
            Assert.True(Plugin.DisableCrosshairWhileBuildingHammerEquipped.Value);
            Assert.Equal(45f, Plugin.CylinderVerticalFlattenPercent.Value);
            // The legacy CrosshairSize of 20 reaches the default, magic and tools sizes, while
            // melee takes its own 30.
            Assert.Equal(new[] { 20f, 30f, 40f, 20f, 20f }, new[] { Plugin.CrosshairSizeDefault, Plugin.CrosshairSizeMelee, Plugin.CrosshairSizeBow, Plugin.CrosshairSizeMagic, Plugin.CrosshairSizeTools }.Select(e => e.Value));
            // Old defaults are replaced. Both fields of view go from 65 to 80, smoothing from 12
            // to 4, recovery from 3 to 20, sensitivity from 2 to 4, and the zoom key from Mouse2
            // to Mouse3.
            Assert.Equal(new[] { 80f, 80f, 4f, 20f, 4f }, new[] { Plugin.FirstPersonCameraFov, Plugin.ThirdPersonCameraFov, Plugin.CameraDistanceSmoothSpeed, Plugin.CameraCollisionRecoverySpeed, Plugin.CrosshairAimMouseSensitivity }.Select(e => e.Value));
            Assert.Equal(KeyCode.Mouse3, Plugin.CameraZoomKey.Value.MainKey);

            string saved = File.ReadAllText(ConfigFile);
            // "CrosshairSize =" keeps its " =" so that the surviving CrosshairSizeMelee and
            // similar keys do not match it.
            foreach (string retired in new[] { "CameraCylinderDiameter", "ShowFirstPersonArms", "CrosshairSize =", "EnableBowAimCrosshairLimit", "BowDrawCrosshairMinimumScale", "[Detection]", "ScanRadius" })
            {
                Assert.DoesNotContain(retired, saved);
            }
            // The saved file carries the migrated values, not only the removals.
            Assert.Contains("EnableMod = false", saved);
            Assert.Contains("FirstPersonCameraFov = 80", saved);
        }

        [Fact]
        public void Load_ConvertsPixelCrosshairPositions_OnlyWhereThePercentKeyWasMissing()
        {
            // Only CrosshairPositionYPercent is given. X is therefore converted from 96 pixels to
            // 5 percent, while Y keeps its percent of 2 and its pixel value is not used.
            LoadWithConfig("[Crosshair]\nCrosshairPositionX = 96\nCrosshairPositionY = -54\nCrosshairPositionYPercent = 2\n");
            Run("frames 2");

            Assert.Equal(5f, Plugin.CrosshairPositionXPercent.Value, 3);
            Assert.Equal(2f, Plugin.CrosshairPositionYPercent.Value, 3);
            // The converted percent is also written back to the file.
            Assert.Contains("CrosshairPositionXPercent = 5", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void Unload_RemovesThePatchesAndTheController_AndShowsWhatWasHidden()
        {
            // Kept before unloading so the test can check afterwards that the controller object
            // was destroyed.
            GameObject controller = Plugin.Controller.gameObject;
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Beech().shadowCastingMode);

            Host.Unload();

            Assert.Null(Plugin.Controller);
            Assert.Null(Plugin.Instance);
            // Unity's bool operator on the kept reference is false once the object has been
            // destroyed.
            Assert.False(controller);
            // Only the patches under the plug-in's separate ids stay, as its OnDestroy unpatches its main id alone.
            Assert.All(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Where(o => o.StartsWith(Host.PluginGuid)),
                owner => Assert.Contains(owner, new[] { Host.PluginGuid + ".DungeonTracking", Host.PluginGuid + ".CaveMapInput" }));
            // PluginPatches leaves out the CaveMapInput id, so DungeonGenerator.Spawn must still
            // be patched under the DungeonTracking id.
            Assert.Contains("DungeonGenerator.Spawn", PluginPatches());
            // Unloading undoes culling, so the tree casts normal shadows again.
            Assert.Equal(ShadowCastingMode.On, Beech().shadowCastingMode);
        }

        [Fact]
        public void ASettingChangedWhileRunning_ReachesTheController()
        {
            CameraCullController controller = Plugin.Controller;
            // The revision is read before the change so the test can see it increase.
            int revision = Plugin.RuntimeSettingsRevision;

            Run("set Camera_occlusion EnableMod false");
            // Disabling the mod disables the controller and restores the tree at once, without
            // running a frame.
            Assert.False(controller.enabled);
            Assert.Equal(ShadowCastingMode.On, Beech().shadowCastingMode);
            Assert.True(Plugin.RuntimeSettingsRevision > revision);

            // Re-enabling needs frames to run before the tree is culled again.
            Run("set Camera_occlusion EnableMod true", "frames 60");
            Assert.True(controller.enabled);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Beech().shadowCastingMode);
        }
    }
}
