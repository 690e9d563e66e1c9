// Stand-in for the engine's Camera: view settings kept as set, Camera.main/current/allCameras, and a render pass that
// runs after each frame for every enabled camera (built-in pipeline: onPreCull/onPreRender/onPostRender;
// render pipeline: RenderPipelineManager.begin/endCameraRendering around the pipeline's own per-camera work).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

public sealed class Camera : Behaviour
{
    public delegate void CameraCallback(Camera cam);
    public static CameraCallback onPreCull, onPreRender, onPostRender;

    static readonly List<Camera> created = new();
    static Camera() => EngineLoop.AfterFrame += RenderFrame;
    public Camera() { lock (created) created.Add(this); }

    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
    public float depth { get; set; }
    public float aspect { get; set; } = 16f / 9f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public bool useOcclusionCulling { get; set; } = true;
    public int pixelWidth => 1920;
    public int pixelHeight => 1080;

    public static Camera current { get; private set; }
    public static Camera[] allCameras
    {
        get
        {
            lock (created)
            {
                created.RemoveAll(c => c is null || c.destroyed);
                return created.Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
            }
        }
    }
    public static int allCamerasCount => allCameras.Length;
    public static Camera main
    {
        get
        {
            var cameras = allCameras;
            return cameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? cameras.FirstOrDefault();
        }
    }

    static void RenderFrame()
    {
        Graphics.drawnMeshes.Clear();
        var pipeline = GraphicsSettings.currentRenderPipeline;
        var context = new ScriptableRenderContext();
        foreach (var camera in allCameras)
        {
            if (camera == null || !camera.isActiveAndEnabled) continue;
            current = camera;
            try
            {
                if (pipeline == null) { onPreCull?.Invoke(camera); onPreRender?.Invoke(camera); onPostRender?.Invoke(camera); }
                else
                {
                    RenderPipelineManager.RaiseBeginCamera(context, camera);
                    pipeline.RenderCamera(camera);
                    RenderPipelineManager.RaiseEndCamera(context, camera);
                }
            }
            finally { current = null; }
        }
    }
}
