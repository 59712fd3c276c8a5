using System;
using System.Collections.Generic;
using UnityEngine;

namespace CameraCull
{
    internal static class CameraRuntimeCameraIdentity
    {
        // Camera.allCameras can contain overlay cameras during the same evaluation pass. A small
        // cache keeps the minimap and UI-name decisions for the duration of one pass.
        private static readonly Dictionary<Camera, bool> classification = new Dictionary<Camera, bool>(8);

        // The cache is valid only for one camera-enumeration pass, matching any renames or recreations.
        internal static void BeginPass()
        {
            classification.Clear();
        }

        internal static bool IsGameplay(Camera camera)
        {
            // A destroyed or disabled camera is rejected without being cached, so it is classified
            // again once enabled.
            if (!camera || !camera.enabled) return false;

            if (classification.TryGetValue(camera, out bool value)) return value;

            string name = camera.name;
            // The match is by case-insensitive substring: "GUI Camera" and "MapCam" are excluded,
            // while "Main Camera" counts as gameplay.
            value = name.IndexOf("minimap", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("map", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("ui", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("loading", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("preview", StringComparison.OrdinalIgnoreCase) < 0;
            classification.Add(camera, value);
            return value;
        }
    }
}
