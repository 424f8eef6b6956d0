// Stand-in for UnityEngine.Camera: renders nothing, but its projection is real: view and projection matrices from
// the transform, fieldOfView/orthographic size and the Screen size, so world<->screen conversions and rays are right.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> s_cameras = new List<Camera>();
        float m_aspect = -1f;
        Matrix4x4? m_projection;

        public Camera() { s_cameras.Add(this); }

        // The first enabled camera tagged MainCamera, as Unity picks it.
        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c == null);
                return s_cameras.Find(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => m_aspect > 0f ? m_aspect : (float)pixelWidth / pixelHeight; set => m_aspect = value; }

        // Camera space looks down -z (right-handed), as in Unity.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_projection.HasValue) return m_projection.Value;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            set => m_projection = value;
        }

        // x, y in pixels; z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0f ? 1f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f * pixelWidth, (clip.y / w + 1f) * 0.5f * pixelHeight, -view.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Matrix4x4 p = projectionMatrix;
            float depth = position.z, w = orthographic ? 1f : depth;
            var clip = new Vector4((2f * position.x / pixelWidth - 1f) * w, (2f * position.y / pixelHeight - 1f) * w, p.m22 * -depth + p.m23, w);
            Vector4 view = p.inverse * clip;
            return worldToCameraMatrix.inverse.MultiplyPoint3x4(new Vector3(view.x, view.y, view.z) / view.w);
        }

        // From the near plane through the screen point.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(near, far - near);
        }
    }
}
