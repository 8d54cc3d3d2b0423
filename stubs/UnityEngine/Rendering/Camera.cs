/* Stand-in for Unity's Camera, Plane and GeometryUtility: Camera.main, the view settings, and the
   view frustum built from the camera's transform and settings, so lights out of view can be culled
   for real. Nothing renders. */
using System;

namespace UnityEngine
{
    public enum CameraType
    {
        Game = 1,
    }

    public class Camera : Behaviour
    {
        private float? _aspect;

        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        // Vertical, in degrees.
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;

        // Follows the screen until set.
        public float aspect
        {
            get => _aspect ?? Screen.width / (float)Screen.height;
            set => _aspect = value;
        }

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main =>
            Array.Find(FindObjectsByType<Camera>(FindObjectsSortMode.None),
                c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }

        // Positive on the side the normal points to.
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public static class GeometryUtility
    {
        // Unity's order: left, right, bottom, top, near, far; every normal points into the frustum.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 eye = t.position, forward = t.forward, right = t.right, up = t.up;
            float tanV = MathF.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanH = tanV * camera.aspect;
            // A side plane holds the eye and one edge of the view; its normal leans into the view
            // by the tangent of the half angle.
            planes[0] = new Plane(right + forward * tanH, eye);
            planes[1] = new Plane(forward * tanH - right, eye);
            planes[2] = new Plane(up + forward * tanV, eye);
            planes[3] = new Plane(forward * tanV - up, eye);
            planes[4] = new Plane(forward, eye + forward * camera.nearClipPlane);
            planes[5] = new Plane(-forward, eye + forward * camera.farClipPlane);
        }

        // False only when the box lies wholly behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 center = bounds.center, extents = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                // How far the box reaches toward the plane's normal from its centre.
                float reach = extents.x * Math.Abs(n.x) + extents.y * Math.Abs(n.y) + extents.z * Math.Abs(n.z);
                if (plane.GetDistanceToPoint(center) + reach < 0f) return false;
            }
            return true;
        }
    }
}
