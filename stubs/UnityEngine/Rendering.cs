// Stand-in for the game engine (Unity): cameras, textures, sprites, lights, renderers and the quality/render pipeline
// settings. Nothing is drawn; settings are plain values.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool allowMSAA { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
    }

    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }
        public TextureFormat format { get; }
        /// <summary>
        /// Copies as many pixels as both arrays allow and stays silent on a size mismatch, while
        /// Unity reports an error when the array does not hold width times height pixels.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Empty here, since pixels never reach a GPU, while Unity uploads them in Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, int depthBufferBits = 0)
        {
            this.width = width; this.height = height; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; enableRandomWrite = false; useMipMap = false; autoGenerateMips = true;
        }
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int depthBufferBits { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        bool created;
        public RenderTexture(RenderTextureDescriptor desc) { descriptor = desc; }
        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, depth)) { }

        public RenderTextureDescriptor descriptor
        {
            get => new(width, height, depth)
            {
                msaaSamples = antiAliasing, enableRandomWrite = enableRandomWrite, useMipMap = useMipMap, autoGenerateMips = autoGenerateMips
            };
            set
            {
                width = value.width; height = value.height; depth = value.depthBufferBits;
                antiAliasing = Math.Max(1, value.msaaSamples); enableRandomWrite = value.enableRandomWrite;
                useMipMap = value.useMipMap; autoGenerateMips = value.autoGenerateMips;
            }
        }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// Only a flag is set and success is always reported, while Unity allocates the texture on
        /// the GPU and can fail.
        /// </summary>
        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
        internal override void DestroyNow() { created = false; base.DestroyNow(); }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Light : Behaviour
    {
        public float shadowNearPlane { get; set; } = 0.2f;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public enum ShadowQuality { Disable, All = 2 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
        public static int antiAliasing { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto, FSR = 3 }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public enum AntialiasingQuality { Medium = 1, High }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public bool fsrOverrideSharpness { get; set; }
        public float fsrSharpness { get; set; } = 0.92f;
        public int msaaSampleCount { get; set; } = 1;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 1;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
