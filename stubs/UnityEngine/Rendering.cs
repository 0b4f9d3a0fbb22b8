// Stand-in for Unity's rendering types and HDRP: data holders, nothing is drawn.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool own;
        Bounds? b;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Bounds bounds { get => b ?? new Bounds(transform.position, Vector3.zero); set => b = value; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material material { get { Own(); return sharedMaterial; } set { own = true; sharedMaterial = value; } }
        public Material[] materials { get { Own(); return sharedMaterials; } set { own = true; sharedMaterials = value; } }
        void Own()
        {
            if (mats.Length == 0) mats = new[] { new Material(Shader.Find("Standard")) };
            if (own) return;
            own = true; mats = mats.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> blend = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public void SetBlendShapeWeight(int index, float value) => blend[index] = value;
    }
    public class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[0];
        public int positionCount { get => pts.Length; set { var p = pts; Array.Resize(ref p, Math.Max(0, value)); pts = p; } }
        public void SetPosition(int index, Vector3 position) { var p = (Vector3[])pts.Clone(); p[index] = position; pts = p; }
        public void SetPositions(Vector3[] positions) { var p = (Vector3[])pts.Clone(); for (int i = 0; i < Math.Min(p.Length, positions.Length); i++) p[i] = positions[i]; pts = p; }
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
    public class Mesh : Object { public bool isReadable { get; set; } = true; }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader, made and cached on first request, whereas Unity's Shader.Find
        /// gives null for a shader that does not exist.
        /// </summary>
        public static Shader Find(string name) { if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name }; return s; }
    }

    // Properties live in a dictionary that is replaced, not changed, on each write, so a copy made by
    // Instantiate (a shallow clone) never shares later changes with its original.
    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; props = source.props; }
        void Put(string key, object v) => props = new Dictionary<string, object>(props) { [key] = v };
        T Get<T>(string key, T def) => props.TryGetValue(key, out var v) && v is T t ? t : def;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// HasProperty is true only after a value was set under that name, unlike Unity, where it
        /// is true for every property the shader declares.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetColor(string name, Color value) => Put(name, value);
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => Put(name, value);
        public float GetFloat(string name) => Get(name, 0f);
        public void SetTextureOffset(string name, Vector2 value) => Put(name + "_ST.offset", value);
        public void SetTextureScale(string name, Vector2 value) => Put(name + "_ST.scale", value);
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", new Vector2(1f, 1f));
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }
    // Pixels are copied on the first write by a copy that Instantiate made, so copies do not share them.
    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] px; int owner;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width; base.height = height; format = textureFormat;
            px = new Color[Math.Max(0, width * height)]; owner = GetInstanceID();
        }
        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4); white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return white; } }
        void Mine() { if (owner != GetInstanceID()) { px = (Color[])px.Clone(); owner = GetInstanceID(); } }
        public void SetPixel(int x, int y, Color color) { if (x < 0 || y < 0 || x >= width || y >= height) return; Mine(); px[y * width + x] = color; }
        public void SetPixels(Color[] colors) { Mine(); Array.Copy(colors, px, Math.Min(colors.Length, px.Length)); }
        public void SetPixels32(Color32[] colors) { Mine(); for (int i = 0; i < Math.Min(colors.Length, px.Length); i++) px[i] = colors[i]; }
        /// <summary>
        /// Apply does nothing in this stub: pixels stay in the array, while Unity uploads them to
        /// the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }
    // A created texture keeps its size until it is released, as the callers expect.
    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public override int width { get => base.width; set { if (!created) base.width = value; } }
        public override int height { get => base.height; set { if (!created) base.height = value; } }
        bool created;
        /// <summary>
        /// Create always succeeds, and Release only clears the flag, so no GPU memory is involved.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera main => Engine.Live<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        public void ResetAspect() { }
        // Viewport x, y in 0..1 across the view; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hh = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z;
            float hw = hh * aspect;
            return new Vector3(hw == 0 ? 0.5f : 0.5f + 0.5f * l.x / hw, hh == 0 ? 0.5f : 0.5f + 0.5f * l.y / hh, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
    }

    public static class GeometryUtility
    {
        // Order: left, right, bottom, top, near, far; normals point into the view.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var t = camera.transform; Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            if (camera.orthographic)
            {
                float hh = camera.orthographicSize, hw = hh * camera.aspect;
                planes[0] = new Plane(r, p - r * hw); planes[1] = new Plane(-r, p + r * hw);
                planes[2] = new Plane(u, p - u * hh); planes[3] = new Plane(-u, p + u * hh);
            }
            else
            {
                float tv = (float)Math.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), th = tv * camera.aspect;
                planes[0] = new Plane(r + f * th, p); planes[1] = new Plane(-r + f * th, p);
                planes[2] = new Plane(u + f * tv, p); planes[3] = new Plane(-u + f * tv, p);
            }
            planes[4] = new Plane(f, p + f * camera.nearClipPlane); planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }
        public static Plane[] CalculateFrustumPlanes(Camera camera) { var a = new Plane[6]; CalculateFrustumPlanes(camera, a); return a; }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var pl in planes)
            {
                var n = pl.normal; var c = bounds.center; var e = bounds.extents;
                var v = new Vector3(c.x + (n.x >= 0 ? e.x : -e.x), c.y + (n.y >= 0 ? e.y : -e.y), c.z + (n.z >= 0 ? e.z : -e.z));
                if (pl.GetDistanceToPoint(v) < 0f) return false;
            }
            return true;
        }
    }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    // Modules are views onto their system, so setting a value on a copied module changes the system.
    public class ParticleSystem : Component
    {
        bool playing;
        internal ParticleSystemStopAction stopAction;
        internal bool collisionOn;
        internal LayerMask collidesWith = -1;
        internal bool subOn = true;
        internal ParticleSystem[] subs = new ParticleSystem[0];
        internal SkinnedMeshRenderer shapeSkin;
        public bool isPlaying => playing;
        public bool isEmitting => playing;
        public bool isStopped => !playing;
        /// <summary>
        /// Play and Stop only flip one flag, and no particles exist. Unity's isPlaying stays true
        /// after Stop until the particles die, and its stopAction then runs, whereas here the stop
        /// action is only stored.
        /// </summary>
        public void Play() => playing = true;
        public void Play(bool withChildren) => playing = true;
        public void Stop() => playing = false;
        public void Stop(bool withChildren) => playing = false;
        public MainModule main => new MainModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem s; internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.collisionOn; set => s.collisionOn = value; }
            public LayerMask collidesWith { get => s.collidesWith; set => s.collidesWith = value; }
        }
        public struct SubEmittersModule
        {
            readonly ParticleSystem s; internal SubEmittersModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.subOn; set => s.subOn = value; }
            public int subEmittersCount => s.subs.Length;
            public ParticleSystem GetSubEmitterSystem(int index) => s.subs[index];
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.shapeSkin; set => s.shapeSkin = value; }
        }
    }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
    }

    public enum LODFadeMode { None, CrossFade, SpeedTree }
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public LODFadeMode fadeMode { get; set; }
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
        public void SetLODs(LOD[] lods) => this.lods = lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
    }

    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public struct ScriptableRenderContext { }
    public abstract class RenderPipelineAsset : ScriptableObject { }
    public abstract class RenderPipeline { }
    public static class RenderPipelineManager
    {
        public static RenderPipeline currentPipeline { get; set; }
        /// <summary>
        /// Neither event is raised anywhere in this stub because nothing renders, while Unity
        /// raises them around each camera's render.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }
    public static class GraphicsSettings
    {
        static RenderPipelineAsset asset; static bool set;
        // The game runs on HDRP, so an HDRP asset is there unless a test sets another.
        public static RenderPipelineAsset defaultRenderPipeline
        {
            get { if (!set) { set = true; asset = ScriptableObject.CreateInstance<HighDefinition.HDRenderPipelineAsset>(); } return asset; }
            set { set = true; asset = value; }
        }
    }
    public static class SplashScreen
    {
        public enum StopBehavior { StopImmediate, FadeOut }
        /// <summary>
        /// The splash screen always counts as finished, and Stop does nothing.
        /// </summary>
        public static bool isFinished => true;
        public static void Stop(StopBehavior stopBehavior) { }
    }

    public class VolumeParameter { public bool overrideState; internal virtual object Boxed { get; set; } }
    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        internal override object Boxed { get => value; set => this.value = (T)value; }
    }
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        internal IEnumerable<FieldInfo> Params() => GetType().GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType));
    }
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = ScriptableObject.CreateInstance<T>();
            if (overrides) foreach (var f in c.Params()) ((VolumeParameter)f.GetValue(c)).overrideState = true;
            components.Add(c);
            return c;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent { component = components.OfType<T>().FirstOrDefault(); return component != null; }
        public bool Has<T>() where T : VolumeComponent => components.OfType<T>().Any();
    }
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        void OnEnable() { }
    }
    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; } = new VolumeStack();
    }
    // GetComponent blends simply: each overridden parameter of the active volumes' components, in
    // rising priority, replaces the default.
    public sealed class VolumeStack
    {
        readonly Dictionary<Type, (VolumeComponent def, VolumeComponent cur)> cache = new Dictionary<Type, (VolumeComponent, VolumeComponent)>();
        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!cache.TryGetValue(typeof(T), out var e)) cache[typeof(T)] = e = (ScriptableObject.CreateInstance<T>(), ScriptableObject.CreateInstance<T>());
            foreach (var f in e.cur.Params()) ((VolumeParameter)f.GetValue(e.cur)).Boxed = ((VolumeParameter)f.GetValue(e.def)).Boxed;
            // Volume weight, isGlobal, distance to local volumes and camera layer masks are all
            // ignored, and the last overriding volume by priority wins outright. Unity instead
            // interpolates each parameter by weight.
            foreach (var v in Engine.Live<Volume>().Where(v => v.isActiveAndEnabled && v.sharedProfile != null).OrderBy(v => v.priority))
                if (v.sharedProfile.TryGet<T>(out var c) && c.active)
                    foreach (var f in c.Params()) { var p = (VolumeParameter)f.GetValue(c); if (p.overrideState) ((VolumeParameter)f.GetValue(e.cur)).Boxed = p.Boxed; }
            return (T)e.cur;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ShadowUpdateMode { EveryFrame, OnEnable, OnDemand }
    public struct IntScalableSettingValue
    {
        public int level; public bool useOverride; public int @override;
    }
    public class IntScalableSetting
    {
        readonly int[] values;
        public IntScalableSetting(int[] values) { this.values = values; }
        public int this[int index] => values[index];
    }
    public class HDAdditionalLightData : MonoBehaviour
    {
        IntScalableSettingValue res = new IntScalableSettingValue { level = 1 };
        internal int requests;
        public float intensity { get; set; }
        public float range { get; set; } = 10f;
        public ShadowUpdateMode shadowUpdateMode { get; set; }
        public IntScalableSettingValue shadowResolution => res;
        public void SetShadowResolution(int resolution) => res.@override = resolution;
        public void SetShadowResolutionOverride(bool useOverride) => res.useOverride = useOverride;
        /// <summary>
        /// A shadow request only raises the counter that HDCachedShadowManager reads, and no shadow
        /// map is rendered.
        /// </summary>
        public void RequestShadowMapRendering() => requests++;
        public void RequestSubShadowMapRendering(int shadowIndex) => requests++;
        void OnEnable() { }
    }
    // A light counts as placed once it is on demand and its shadow has been asked for.
    public class HDCachedShadowManager
    {
        public static HDCachedShadowManager instance { get; } = new HDCachedShadowManager();
        public bool LightHasBeenPlacedInAtlas(HDAdditionalLightData lightData) => lightData != null && lightData.shadowUpdateMode != ShadowUpdateMode.EveryFrame && lightData.requests > 0;
    }

    public enum FrameSettingsField { ShadowMaps = 1, Volumetrics = 2, CustomPass = 3, Antialiasing = 4, Bloom = 5, Vignette = 6 }
    public struct BitArray128
    {
        ulong lo, hi;
        public bool this[uint index]
        {
            get => index < 64 ? (lo & (1UL << (int)index)) != 0 : (hi & (1UL << (int)(index - 64))) != 0;
            set { if (index < 64) lo = value ? lo | (1UL << (int)index) : lo & ~(1UL << (int)index); else hi = value ? hi | (1UL << (int)(index - 64)) : hi & ~(1UL << (int)(index - 64)); }
        }
    }
    public struct FrameSettings
    {
        public BitArray128 bitDatas;
        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;
    }
    public struct FrameSettingsOverrideMask { public BitArray128 mask; }
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }
        public bool customRenderingSettings;
        public AntialiasingMode antialiasing;
        public LayerMask volumeLayerMask = 1;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        void Awake() { }
    }

    public struct HDShadowInitParameters
    {
        public int maxPunctualShadowMapResolution, maxDirectionalShadowMapResolution, cachedPunctualLightShadowAtlas;
        public IntScalableSetting shadowResolutionPunctual, shadowResolutionDirectional;
    }
    public struct RenderPipelineSettings { public HDShadowInitParameters hdShadowInitParams; }
    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        RenderPipelineSettings m_RenderPipelineSettings = new RenderPipelineSettings
        {
            hdShadowInitParams = new HDShadowInitParameters
            {
                maxPunctualShadowMapResolution = 2048, maxDirectionalShadowMapResolution = 2048, cachedPunctualLightShadowAtlas = 2048,
                shadowResolutionPunctual = new IntScalableSetting(new[] { 256, 512, 1024, 2048 }),
                shadowResolutionDirectional = new IntScalableSetting(new[] { 256, 512, 1024, 2048 }),
            }
        };
        /// <summary>
        /// These shadow settings are fixed values of this stub, not the project's HDRP asset.
        /// </summary>
        public RenderPipelineSettings currentPlatformRenderPipelineSettings => m_RenderPipelineSettings;
    }

    public static class HDMaterial
    {
        public static void SetAlphaClipping(Material material, bool value) => material.SetFloat("_AlphaCutoffEnable", value ? 1f : 0f);
    }
    public class DecalProjector : MonoBehaviour { }
    public class Fog : VolumeComponent { }
    public class MotionBlur : VolumeComponent { }
    public class FilmGrain : VolumeComponent { }
    public class HDShadowSettings : VolumeComponent
    {
        public VolumeParameter<int> cascadeShadowSplitCount = new VolumeParameter<int>(4);
        public VolumeParameter<float> maxShadowDistance = new VolumeParameter<float>(150f);
        public VolumeParameter<float> cascadeShadowSplit0 = new VolumeParameter<float>(0.05f);
        public VolumeParameter<float> cascadeShadowSplit1 = new VolumeParameter<float>(0.15f);
        public VolumeParameter<float> cascadeShadowSplit2 = new VolumeParameter<float>(0.3f);
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        /// <summary>
        /// Play and Stop do nothing, and no effect runs.
        /// </summary>
        public void Play() { }
        public void Stop() { }
    }
}

namespace UnityEngine.Video { public class VideoPlayer : Behaviour { } }
namespace UnityEngine.Experimental.Rendering { public enum GraphicsFormat { None } }
namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        /// <summary>
        /// The marker records nothing, and Auto returns a scope whose Dispose is empty.
        /// </summary>
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;
        public struct AutoScope : IDisposable { public void Dispose() { } }
    }
}
