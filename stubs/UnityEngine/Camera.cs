// Stand-in for the Unity engine's Camera: perspective projection from field of view, aspect and
// clip planes over the screen's pixel rectangle, the world/screen/viewport conversions, Camera.main,
// and the per-frame render step that raises the camera callbacks, OnRenderObject and OnGUI.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Camera
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private float? customAspect;
        private Matrix4x4? customProjection;
        private Matrix4x4? customNonJittered;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool stereoEnabled => false;

        public static Camera current { get; private set; }

        public static Camera main
        {
            get
            {
                foreach (Camera camera in Live<Camera>())
                    if (camera.enabled && camera.gameObject.activeInHierarchy && camera.gameObject.tag == "MainCamera") return camera;
                return null;
            }
        }

        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

        public float aspect
        {
            get
            {
                if (customAspect.HasValue) return customAspect.Value;
                Rect r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            set { customAspect = value; }
        }

        // Once assigned, the projection no longer follows fieldOfView and aspect, as in the engine.
        public Matrix4x4 projectionMatrix
        {
            get { return customProjection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); }
            set { customProjection = value; }
        }

        public Matrix4x4 nonJitteredProjectionMatrix
        {
            get { return customNonJittered ?? projectionMatrix; }
            set { customNonJittered = value; }
        }

        // Camera space looks down -z: the transform's inverse (without scale) with z flipped.
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector3 ndc = projectionMatrix.MultiplyPoint(view);
            return new Vector3((ndc.x + 1f) * 0.5f, (ndc.y + 1f) * 0.5f, -view.z);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            Rect r = pixelRect;
            return new Vector3(r.x + viewport.x * r.width, r.y + viewport.y * r.height, viewport.z);
        }

        // The ray starts on the near plane and runs through the pixel towards the far plane.
        public Ray ScreenPointToRay(Vector3 position)
        {
            Rect r = pixelRect;
            float x = 2f * (position.x - r.x) / r.width - 1f, y = 2f * (position.y - r.y) / r.height - 1f;
            Matrix4x4 unproject = projectionMatrix.inverse, toWorld = worldToCameraMatrix.inverse;
            Vector3 near = toWorld.MultiplyPoint3x4(unproject.MultiplyPoint(new Vector3(x, y, -1f)));
            Vector3 far = toWorld.MultiplyPoint3x4(unproject.MultiplyPoint(new Vector3(x, y, 1f)));
            return new Ray(near, (far - near).normalized);
        }

        // Called by the frame step after LateUpdate: every enabled camera on an active object, in
        // depth order, then one OnGUI repaint pass.
        internal static void RenderFrame()
        {
            Canvas.RebuildDirty();
            GL.Drawn.Clear();
            List<Camera> cameras = Live<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).OrderBy(c => c.depth).ToList();
            foreach (Camera camera in cameras)
            {
                if (!camera) continue;
                current = camera;
                try
                {
                    onPreCull?.Invoke(camera);
                    onPreRender?.Invoke(camera);
                    SendMessageToAll("OnRenderObject");
                    onPostRender?.Invoke(camera);
                }
                finally
                {
                    current = null;
                }
            }
            GUI.BeginPass();
            Event.current = new Event { type = EventType.Repaint };
            try
            {
                SendMessageToAll("OnGUI");
            }
            finally
            {
                Event.current = null;
            }
        }
    }
}
