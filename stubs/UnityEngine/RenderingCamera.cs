// Stand-in for Unity's Camera and Light: a camera keeps its settings, its command buffers per
// CameraEvent and the static onPreCull/onPostRender callbacks that the host fires (Render does both);
// a light keeps its settings. Nothing is culled or drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        static readonly List<Camera> cameras = new List<Camera>();
        readonly List<KeyValuePair<CameraEvent, CommandBuffer>> buffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();
        float aspectValue;
        public Camera() { cameras.Add(this); }

        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public float fieldOfView { get; set; } = 60;
        public bool orthographic { get; set; }
        public bool allowHDR { get; set; } = true;
        /// <summary>The stand-in's screen is 1920 x 1080 unless the host sets the rectangle.</summary>
        public Rect pixelRect { get; set; } = new Rect(0, 0, 1920, 1080);
        public int pixelWidth { get { return (int)pixelRect.width; } }
        public int pixelHeight { get { return (int)pixelRect.height; } }
        public float aspect { get { return aspectValue > 0 ? aspectValue : pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1; } set { aspectValue = value; } }
        /// <summary>As in Unity: the transform's position and rotation, with camera space looking down -z.</summary>
        public Matrix4x4 cameraToWorldMatrix { get { return Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1, 1, -1)); } }

        /// <summary>The enabled cameras on active objects, by depth.</summary>
        public static Camera[] allCameras { get { cameras.RemoveAll(c => c == null); return cameras.Where(c => c.gameObject != null && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray(); } }

        /// <summary>Not Unity's rendering: fires onPreCull then onPostRender for this camera; an exception is logged, as Unity does.</summary>
        public void Render()
        {
            try { if (onPreCull != null) onPreCull(this); } catch (Exception e) { Debug.LogException(e); }
            try { if (onPostRender != null) onPostRender(this); } catch (Exception e) { Debug.LogException(e); }
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new NullReferenceException("buffer is null");
            buffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(evt, buffer));
        }
        /// <summary>Removes every attachment of the buffer at that event.</summary>
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { buffers.RemoveAll(p => p.Key == evt && p.Value == buffer); }
        /// <summary>Not Unity's: every attached buffer with its event, in the order they were added.</summary>
        public KeyValuePair<CameraEvent, CommandBuffer>[] CommandBuffers { get { return buffers.ToArray(); } }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }
}
