// Stand-in for Unity's rendering types and HDRP: data holders, nothing is drawn.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class Renderer : Component { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Material : Object { }
    public class Mesh : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Light : Behaviour { }
    public enum LightShadows { None, Hard, Soft }
    public class Camera : Behaviour { }
    public class ParticleSystem : Component { }
}

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour { }
    public struct ScriptableRenderContext { }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : MonoBehaviour { }
    public class HDAdditionalCameraData : MonoBehaviour { }
    public class HDRenderPipelineAsset : ScriptableObject { }
    public class DecalProjector : MonoBehaviour { }
    public enum FrameSettingsField { }
    public enum ShadowUpdateMode { EveryFrame, OnEnable, OnDemand }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour { }
}
