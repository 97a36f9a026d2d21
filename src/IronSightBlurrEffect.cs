/*
 * Camera post-process that runs each frame through a material built from the shader given to
 * Initialize. Until Initialize runs, frames are copied unchanged; while Active, OnPreCull asks the
 * camera for a depth texture and OnRenderImage sends the public fields to the material.
 */
using UnityEngine;

namespace Soltemex.IronSightBlur
{
    [RequireComponent(typeof(Camera))]
    public sealed class IronSightBlurrEffect : MonoBehaviour
    {
        public bool Active;
        public bool VisualizeNear;

        public int RenderCalls;
        public int ProcessedCalls;
        public int DebugView;

        public string DepthTextureInfo = "Not rendered";

        public float Distance;
        public float Transition;
        public float Radius;

        Material material;
        Camera owner;

        public void Initialize(Shader shader)
        {
            owner = GetComponent<Camera>();
            material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        void OnPreCull()
        {
            if (Active && owner != null) owner.depthTextureMode |= DepthTextureMode.Depth;
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            RenderCalls++;

            // Because && binds tighter than ||, the last part reads (Radius <= 0 &&
            // !VisualizeNear) && DebugView == 0, so Radius 0 with DebugView 2 still goes through
            // the material.
            if (!Active || material == null || (Radius <= 0f && !VisualizeNear) && DebugView == 0)
            {
                Graphics.Blit(source, destination);
                return;
            }

            ProcessedCalls++;

            // Refreshes the depth texture description on the first processed frame and then every
            // 120th.
            if (ProcessedCalls == 1 || ProcessedCalls % 120 == 0)
            {
                var depth = Shader.GetGlobalTexture("_CameraDepthTexture");
                DepthTextureInfo = depth != null ? depth.name + " " + depth.width + "x" + depth.height : "null";
            }

            material.SetFloat("_BlurEnd", Distance);
            // Keeps the value positive even when Transition is zero or negative.
            material.SetFloat("_Transition", Mathf.Max(0.001f, Transition));
            material.SetFloat("_Radius", Radius);
            material.SetFloat("_VisualizeNear", VisualizeNear ? 1f : 0f);
            material.SetFloat("_DebugView", DebugView);
            Graphics.Blit(source, destination, material);
        }

        void OnDisable()
        {
            // Re-enabling the component leaves it off until Active is set again.
            Active = false;
        }

        void OnDestroy()
        {
            // HideAndDontSave keeps the material out of scene cleanup, so it is destroyed here.
            if (material != null) Destroy(material);
        }
    }
}
