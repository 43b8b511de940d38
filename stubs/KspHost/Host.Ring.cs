// Kerbin's ring for the stand-in host: a scene's RING node (innerRadius and outerRadius in metres,
// tiles, color, texture and backlitTexture as PNG paths under the root, or none) builds a Kopernicus
// ring (stubs/Kopernicus) on its own game object under the body's scaled body. Every line that
// touches a Kopernicus type is in a method of its own, called only when the scene has a RING node, so
// without one the Kopernicus assembly stays unloaded and the plug-ins run as when Kopernicus is absent.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KspHost
{
    public sealed partial class Host
    {
        /// <summary>The scene's Kopernicus.Components.Ring, held as object so that Host does not load Kopernicus.</summary>
        object ring;

        partial void OpenRing(ConfigNode scene)
        {
            var node = scene.GetNode("RING");
            ring = node == null ? null : MakeRing(node);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        object MakeRing(ConfigNode node)
        {
            var body = FlightGlobals.GetBodyByName(node.GetValue("body") ?? "Kerbin");
            var go = new GameObject(body.bodyName + " ring");
            go.transform.SetParent(body.scaledBody.transform, false);
            var r = go.AddComponent<Kopernicus.Components.Ring>();
            // The scaled mesh has radius 1000, so one local unit is Radius / 1000 metres.
            double unit = body.Radius / 1000;
            r.referenceBody = body;
            r.innerRadius = (float)(double.Parse(node.GetValue("innerRadius"), CultureInfo.InvariantCulture) / unit);
            r.outerRadius = (float)(double.Parse(node.GetValue("outerRadius"), CultureInfo.InvariantCulture) / unit);
            r.tiles = int.Parse(node.GetValue("tiles") ?? "0", CultureInfo.InvariantCulture);
            if (node.HasValue("color")) { var c = Vec4(node.GetValue("color")); r.color = new Color(c[0], c[1], c[2], c[3]); }
            r.texture = Png(node.GetValue("texture"));
            r.backlitTexture = Png(node.GetValue("backlitTexture") ?? node.GetValue("texture"));
            return r;
        }

        static float[] Vec4(string text) { return text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray(); }

        Texture2D Png(string path)
        {
            if (path == null || path == "none") return null;
            var t = new Texture2D(2, 2) { name = Path.GetFileName(path) };
            if (!t.LoadImage(File.ReadAllBytes(Path.Combine(root, path)))) throw new InvalidDataException("not a PNG: " + path);
            return t;
        }

        partial void RingState(TextWriter w) { if (ring != null) RingLines(w); }

        /// <summary>The ring's mesh, and the colour its textures show at eight angles (0° along the ring's x axis, towards z) near the outer edge, in the middle and near the inner edge.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RingLines(TextWriter w)
        {
            var r = (Kopernicus.Components.Ring)ring;
            if (r == null) return;
            var filter = r.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) { w.WriteLine("ring " + r.name + " tiles " + r.tiles + " not built yet"); return; }
            var mesh = filter.sharedMesh;
            w.WriteLine("ring " + r.name + " tiles " + r.tiles + " mesh '" + mesh.name + "' " + mesh.vertexCount + " vertices");
            var renderer = r.GetComponent<MeshRenderer>();
            var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block);
            foreach (var property in new[] { "_MainTex", "_BacklitTexture" })
            {
                var texture = block.GetTexture(property) ?? renderer.sharedMaterial.GetTexture(property);
                if (texture == null) { w.WriteLine("  " + property + " none"); continue; }
                var copy = Readable(texture);
                for (int a = 0; a < 360; a += 45)
                    w.WriteLine("  " + property + " " + a.ToString(CultureInfo.InvariantCulture).PadLeft(3) + "° " + string.Join(" ", new[] { .1, .5, .9 }.Select(f =>
                    {
                        double radius = r.outerRadius - (r.outerRadius - r.innerRadius) * f, angle = a * Math.PI / 180;
                        var uv = UvAt(mesh, (float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
                        return uv == null ? "off-mesh" : Rgb(copy.GetPixelBilinear(uv.Value.x, uv.Value.y));
                    })));
                UnityEngine.Object.Destroy(copy);
            }
        }

        /// <summary>What the GPU holds of a texture (its uploaded pixels), as a readable copy with the same sampling.</summary>
        static Texture2D Readable(Texture t)
        {
            var previous = RenderTexture.active; var rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(t, rt);
            var copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false) { wrapModeU = t.wrapModeU, wrapModeV = t.wrapModeV, filterMode = t.filterMode };
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            RenderTexture.active = previous; RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        /// <summary>The interpolated uv of the triangle that covers the local point (x, 0, z), or null.</summary>
        static Vector2? UvAt(Mesh mesh, float x, float z)
        {
            var v = mesh.vertices; var uv = mesh.uv; var t = mesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Math.Abs(d) < 1e-12f) continue;
                float l1 = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d, l2 = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d, l3 = 1 - l1 - l2;
                if (l1 >= -1e-5f && l2 >= -1e-5f && l3 >= -1e-5f) return uv[t[i]] * l1 + uv[t[i + 1]] * l2 + uv[t[i + 2]] * l3;
            }
            return null;
        }
    }
}
