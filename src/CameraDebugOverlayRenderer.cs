using UnityEngine;

namespace CameraCull
{
    // Draws the runtime debug overlay from Unity's OnRenderObject callback.
    internal sealed class CameraDebugOverlayRenderer : MonoBehaviour
    {
        internal CameraCullController Owner { get; set; }
        /// <summary>
        /// OnRenderObject runs once for each camera that renders.
        /// </summary>
        private void OnRenderObject() { if (Owner) Owner.DrawRuntimeDebugOverlay(); }
    }
}
