// Stand-in for Unity's rendering enums (texture and render-texture formats, wrap and filter modes,
// light settings, mesh topology, and UnityEngine.Rendering's camera events, blend, cull, compare,
// stencil and colour-mask states): the members the plug-ins name, with Unity's numbers.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RHalf = 15, RGBAHalf = 17, RFloat = 18, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7, ARGBFloat = 11, RFloat = 14, RHalf = 15, R8 = 16, RGB111110Float = 22 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LightRenderMode { ForcePixel = 1 }
    public enum MeshTopology { Triangles = 0 }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeForwardAlpha = 16 }
    public enum BuiltinRenderTextureType { RenderTexture = -2, CameraTarget = 2 }
    public enum CullMode { Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2 }
    public enum CompareFunction { LessEqual = 4, Always = 8 }
    public enum StencilOp { Keep = 0 }
    /// <summary>As in Unity, there is no RGB member.</summary>
    [Flags] public enum ColorWriteMask { Blue = 2, Green = 4, Red = 8 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
