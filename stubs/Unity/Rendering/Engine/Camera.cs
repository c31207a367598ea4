// Stand-in for Unity's Camera (stubs/Unity): only the members this project calls; its matrices and screen/world conversions are computed for real, rendering goes to the URP stand-in.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds the view matrix from the transform with the view-space z row negated, and the
    /// orthographic or perspective projection from the clip planes and aspect. WorldToScreenPoint
    /// and ScreenToWorldPoint run points through these and pixelRect, which is sized from the
    /// target texture or else the screen. main scans the active, enabled cameras on every read for
    /// the MainCamera tag, and Render hands the camera to UniversalRenderPipeline.Render instead of
    /// drawing.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        float m_Aspect = -1f;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        // Normalized viewport rect, kept within 0..1 as Unity keeps it.
        Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
        public Rect rect
        {
            get => m_Rect;
            set => m_Rect = Rect.MinMaxRect(Mathf.Clamp01(value.xMin), Mathf.Clamp01(value.yMin), Mathf.Clamp01(value.xMax), Mathf.Clamp01(value.yMax));
        }

        // The target's pixels: the target texture's, else the screen's.
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(m_Rect.x * w, m_Rect.y * h, m_Rect.width * w, m_Rect.height * h);
            }
        }
        public int pixelWidth => (int)Math.Round(pixelRect.width);
        public int pixelHeight => (int)Math.Round(pixelRect.height);
        public float aspect { get => m_Aspect > 0f ? m_Aspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set => m_Aspect = value; }

        public static Camera main
        {
            get
            {
                foreach (var camera in allCameras) if (camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }
        public static Camera[] allCameras
        {
            get
            {
                var live = new List<Camera>();
                foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (camera.isActiveAndEnabled) live.Add(camera);
                return live.ToArray();
            }
        }

        // OpenGL conventions, as Unity reports them: the camera looks down its -z in view space.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect);
                    m.m11 = 1f / orthographicSize;
                    m.m22 = -2f / (f - n);
                    m.m23 = -(f + n) / (f - n);
                    m.m33 = 1f;
                }
                else
                {
                    float cot = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                    m.m00 = cot / aspect;
                    m.m11 = cot;
                    m.m22 = -(f + n) / (f - n);
                    m.m23 = -2f * f * n / (f - n);
                    m.m32 = -1f;
                }
                return m;
            }
        }

        // z of a screen point is the distance in front of the camera in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            var r = pixelRect;
            return new Vector3(r.x + (clip.x / clip.w + 1f) * 0.5f * r.width, r.y + (clip.y / clip.w + 1f) * 0.5f * r.height, -view.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var r = pixelRect;
            float nx = (position.x - r.x) / r.width * 2f - 1f, ny = (position.y - r.y) / r.height * 2f - 1f;
            float halfH = orthographic ? orthographicSize : position.z * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            var view = new Vector3(nx * halfH * aspect, ny * halfH, -position.z);
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }

        public void Render() => Rendering.Universal.UniversalRenderPipeline.Render(this);
    }
}
