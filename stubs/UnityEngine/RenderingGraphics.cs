// Stand-in for Unity's Graphics (Blit), GL (sRGBWrite), SystemInfo (format support) and Canvas (its
// default material): Blit copies the source's uploaded pixels into the destination, resampled to its
// size with the source's filter and wrap modes; every format is supported.
namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Copies source into dest (a null dest is the screen, which keeps nothing) and makes dest active, as Unity does.</summary>
        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null); }
        /// <summary>The material's shader is not run: the pixels are just copied.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            RenderTexture.active = dest;
            if (source == null || dest == null) return;
            var from = source.Uploaded(); var to = dest.Uploaded(); bool bilinear = source.filterMode != FilterMode.Point;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    to[y * dest.width + x] = dest.Encode(source.Sample(from, (x + .5f) / dest.width, (y + .5f) / dest.height, bilinear));
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class SystemInfo
    {
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
        public static bool SupportsTextureFormat(TextureFormat format) { return true; }
    }

    public sealed class Canvas : Behaviour
    {
        static Material defaultMaterial;
        /// <summary>One shared material with Unity's "UI/Default" shader.</summary>
        public static Material GetDefaultCanvasMaterial()
        {
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
            return defaultMaterial;
        }
    }
}
