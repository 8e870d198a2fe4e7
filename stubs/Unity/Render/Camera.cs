// Stand-in for UnityEngine.Camera: no rendering, but the perspective projection math (world <-> screen,
// viewport, rays) from the camera's transform, field of view, near plane and the screen or target size.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera camera in allCameras)
                {
                    if (camera.gameObject.tag == "MainCamera") return camera;
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var cameras = new List<Camera>();
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.isActiveAndEnabled) cameras.Add(camera);
                }
                return cameras.ToArray();
            }
        }

        private float TanHalfFov => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>
        /// Perspective only: Unity switches to an orthographic projection for orthographic cameras,
        /// which this stub has no setting for.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = TanHalfFov;
            float x = local.x / (local.z * tan * aspect);
            float y = local.y / (local.z * tan);
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float tan = TanHalfFov;
            var local = new Vector3((position.x * 2f - 1f) * tan * aspect * position.z,
                (position.y * 2f - 1f) * tan * position.z, position.z);
            return transform.position + transform.rotation * local;
        }

        // The ray starts on the near plane and runs through the screen point.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = TanHalfFov;
            var local = new Vector3((pos.x / pixelWidth * 2f - 1f) * tan * aspect, (pos.y / pixelHeight * 2f - 1f) * tan, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction.normalized);
        }
    }
}
