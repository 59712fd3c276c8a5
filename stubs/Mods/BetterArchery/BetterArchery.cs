// Stand-in for the Better Archery plug-in: while a bow is drawn, holding the block button zooms the
// game camera in, and releasing it zooms back out; its bow crosshair gives way while zoomed. Each
// of its four game patches first reads its bow-zoom setting.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    public enum ZoomState
    {
        Fixed,
        ZoomingIn,
        ZoomingOut
    }

    [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "1.0.0")]
    public class BetterArchery : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ConfigBowZoomEnabled;
        public static ConfigEntry<float> ConfigBowZoomFactor;
        public static ConfigEntry<float> ConfigBowZoomSpeed;
        internal static ZoomState __ZoomState;
        internal static float __BaseFov;
        internal static float __NewZoomFov;
        private Harmony harmony;

        private void Awake()
        {
            ConfigBowZoomEnabled = Config.Bind("Bow Zoom", "Enabled", true, "Zoom in while drawing a bow and holding the block button.");
            ConfigBowZoomFactor = Config.Bind("Bow Zoom", "Factor", 2f, new ConfigDescription("How many times closer the zoom brings the view.", new AcceptableValueRange<float>(1f, 8f)));
            ConfigBowZoomSpeed = Config.Bind("Bow Zoom", "Speed", 120f, "Degrees of field of view per second while zooming.");
            __ZoomState = ZoomState.Fixed;
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(BetterArchery).Assembly);
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class Player_SetControls_Patch
    {
        public static void Prefix(Player __instance, ref bool blockHold)
        {
            if (__instance != Player.m_localPlayer) return;
            if (BetterArchery.ConfigBowZoomEnabled.Value && __instance.IsDrawingBow() && blockHold)
            {
                BetterArchery.__ZoomState = ZoomState.ZoomingIn;
                blockHold = false;
            }
            else if (BetterArchery.__ZoomState == ZoomState.ZoomingIn)
            {
                BetterArchery.__ZoomState = ZoomState.ZoomingOut;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    public static class Player_UpdateCrosshair_Patch
    {
        public static void Postfix(Hud __instance)
        {
            if (BetterArchery.ConfigBowZoomEnabled.Value && BetterArchery.__ZoomState == ZoomState.ZoomingIn && __instance.m_crosshairBow)
            {
                __instance.m_crosshairBow.color = Color.clear;
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    public static class Player_GameCamera_UpdateCamera
    {
        public static void Prefix(GameCamera __instance, float dt)
        {
            if (!BetterArchery.ConfigBowZoomEnabled.Value) return;
            if (BetterArchery.__ZoomState == ZoomState.Fixed)
            {
                BetterArchery.__BaseFov = __instance.m_fov;
                return;
            }
            BetterArchery.__NewZoomFov = BetterArchery.__BaseFov / BetterArchery.ConfigBowZoomFactor.Value;
            float target = BetterArchery.__ZoomState == ZoomState.ZoomingIn ? BetterArchery.__NewZoomFov : BetterArchery.__BaseFov;
            float step = BetterArchery.ConfigBowZoomSpeed.Value * dt;
            __instance.m_fov = Mathf.Abs(target - __instance.m_fov) <= step ? target : __instance.m_fov + (target > __instance.m_fov ? step : -step);
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    public static class Player_GameCamera_Patch
    {
        public static void Postfix(GameCamera __instance)
        {
            if (BetterArchery.ConfigBowZoomEnabled.Value && BetterArchery.__ZoomState == ZoomState.ZoomingOut && Mathf.Abs(__instance.m_fov - BetterArchery.__BaseFov) < 0.01f)
            {
                BetterArchery.__ZoomState = ZoomState.Fixed;
            }
        }
    }
}
