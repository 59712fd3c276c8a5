using UnityEngine;

namespace CameraCull
{
    // MonoBehaviour OnGUI is Unity's native overlay callback; it forwards to the owning controller.
    internal sealed class CameraConfigurationReticle : MonoBehaviour
    {
        internal CameraCullController Owner { get; set; }
        /// <summary>
        /// Unity can call OnGUI several times per frame, once per event.
        /// </summary>
        private void OnGUI() { if (Owner) Owner.DrawConfigurationReticle(); }
    }
}
