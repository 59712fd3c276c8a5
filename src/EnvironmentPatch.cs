/*
 * Harmony postfix that passes the patched method's instance and first argument to the plugin
 * controller when the mod is enabled.
 */
using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace CameraCull
{
    internal static class EnvironmentPatch
    {
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(object __instance, object __0)
        {
            // Errors are reported, not thrown back into the patched method.
            try
            {
                if (Plugin.ModEnabled && Plugin.Controller)
                    Plugin.Controller.OnEnvironmentUpdated(__instance, __0);
            }
            catch (Exception ex) { Plugin.Report(ex); }
        }
    }
}
