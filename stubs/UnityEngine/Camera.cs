// Stand-in for the engine's Camera: view settings kept as set, Camera.main/current/allCameras, and a render pass that
// runs after each frame for every enabled camera (built-in pipeline: onPreCull/onPreRender/onPostRender;
// render pipeline: RenderPipelineManager.begin/endCameraRendering around the pipeline's own per-camera work).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Camera : Behaviour
{
    public delegate void CameraCallback(Camera cam);
    public static CameraCallback onPreCull, onPreRender, onPostRender;

    static readonly List<Camera> created = new();
    static Camera() => EngineLoop.AfterFrame += RenderFrame;
    public Camera() { lock (created) created.Add(this); }

    public float farClipPlane { get; set; } = 1000f;
    public float depth { get; set; }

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
    public static Camera main
    {
        get
        {
            var cameras = allCameras;
            // When no camera is tagged MainCamera, this falls back to the enabled camera with the
            // lowest depth; Unity returns null in that case.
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
