// Stand-in for Unity's Mesh, MeshFilter, Renderer, MeshRenderer and Bounds: a mesh keeps its vertex
// arrays, sub-mesh indices and bounds; a renderer keeps its materials and a copy of its property
// block. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * .5f; center = min + extents; }
        public override string ToString() { return "Center: " + center + ", Extents: " + extents; }
    }

    /// <summary>
    /// Getters hand out copies and setters take copies, as Unity's do. A channel (normals, uv, colours)
    /// must be empty or as long as the vertices; a vertex count change drops channels that no longer fit.
    /// Refused data is reported with Debug.LogError, as Unity does, not thrown.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] points = new Vector3[0], normalData = new Vector3[0];
        Color[] colorData = new Color[0];
        Vector2[][] uvData = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        int[][] submeshes = { new int[0] };
        public Mesh() { }
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return points.Length; } }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices
        {
            get { return (Vector3[])points.Clone(); }
            set
            {
                points = (Vector3[])(value ?? new Vector3[0]).Clone();
                if (normalData.Length != points.Length) normalData = new Vector3[0];
                if (colorData.Length != points.Length) colorData = new Color[0];
                for (int i = 0; i < uvData.Length; i++) if (uvData[i].Length != points.Length) uvData[i] = new Vector2[0];
            }
        }
        public Vector3[] normals { get { return (Vector3[])normalData.Clone(); } set { normalData = Channel(value, normalData, "normals"); } }
        public Vector2[] uv { get { return (Vector2[])uvData[0].Clone(); } set { uvData[0] = Channel(value, uvData[0], "uv"); } }
        public Color[] colors { get { return (Color[])colorData.Clone(); } set { colorData = Channel(value, colorData, "colors"); } }
        /// <summary>Every sub-mesh's triangles, in order; setting makes one sub-mesh.</summary>
        public int[] triangles { get { return submeshes.SelectMany(s => s).ToArray(); } set { subMeshCount = 1; SetTriangles(value, 0); } }
        public int subMeshCount
        {
            get { return submeshes.Length; }
            set { var resized = new int[Math.Max(0, value)][]; for (int i = 0; i < resized.Length; i++) resized[i] = i < submeshes.Length ? submeshes[i] : new int[0]; submeshes = resized; }
        }
        public MeshTopology GetTopology(int submesh) { Submesh(submesh); return MeshTopology.Triangles; }
        public int[] GetTriangles(int submesh) { return Submesh(submesh) ? (int[])submeshes[submesh].Clone() : new int[0]; }
        /// <summary>As in Unity, indices outside the vertices (or past 65535 with 16-bit indices) are refused with an error.</summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (!Submesh(submesh)) return;
            var t = triangles ?? new int[0];
            if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            if (t.Any(i => i < 0 || i >= points.Length)) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            if (indexFormat == IndexFormat.UInt16 && t.Any(i => i > 65535)) { Debug.LogError("Failed setting triangles. Indices past 65535 need IndexFormat.UInt32."); return; }
            submeshes[submesh] = (int[])t.Clone();
        }
        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { uvData[channel] = Channel(uvs.ToArray(), uvData[channel], "uv" + (channel + 1)); }
        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = points[0], hi = points[0];
            foreach (var p in points) { lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z)); hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z)); }
            var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b;
        }
        public void MarkDynamic() { }
        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout) { submeshes = new[] { new int[0] }; vertices = new Vector3[0]; bounds = new Bounds(); }
        /// <summary>As in Unity, a channel of the wrong length is refused with an error and the old one kept.</summary>
        T[] Channel<T>(T[] value, T[] old, string channel)
        {
            var v = value ?? new T[0];
            if (v.Length == 0 || v.Length == points.Length) return (T[])v.Clone();
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return old;
        }
        bool Submesh(int i) { if (i >= 0 && i < submeshes.Length) return true; Debug.LogError("Failed getting triangles. Submesh index is out of bounds."); return false; }
        /// <summary>The sub-mesh arrays are shared with the copy, which is safe because they are never written in place.</summary>
        protected override Object CloneObject() { var copy = (Mesh)base.CloneObject(); copy.uvData = (Vector2[][])uvData.Clone(); copy.submeshes = (int[][])submeshes.Clone(); return copy; }
    }

    public sealed class MeshFilter : Component
    {
        Mesh own;
        public Mesh sharedMesh { get; set; }
        /// <summary>As in Unity, the first read makes the filter's own copy of a shared mesh.</summary>
        public Mesh mesh
        {
            get { if (sharedMesh != null && sharedMesh != own) { own = Instantiate(sharedMesh); own.name = sharedMesh.name + " Instance"; sharedMesh = own; } return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0], own = new Material[0];
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        /// <summary>Stand-in: visible while enabled on an active object (there are no cameras that cull).</summary>
        public bool isVisible { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])shared.Clone(); } set { shared = (Material[])(value ?? new Material[0]).Clone(); } }
        /// <summary>As in Unity, reading makes the renderer's own copy of each shared material once.</summary>
        public Material material { get { return shared.Length > 0 ? Own(0) : null; } set { sharedMaterial = value; } }
        public Material[] materials { get { for (int i = 0; i < shared.Length; i++) Own(i); return sharedMaterials; } set { sharedMaterials = value; } }
        Material Own(int i)
        {
            if (own.Length < shared.Length) Array.Resize(ref own, shared.Length);
            if (shared[i] != null && shared[i] != own[i]) { own[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" }; shared[i] = own[i]; }
            return shared[i];
        }
        /// <summary>Keeps a copy of the block; null removes it.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : properties.Copy(); }
        /// <summary>Fills dest with a copy of the renderer's block (empty when it has none).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (block == null) dest.Clear(); else dest.values.CopyFrom(block.values); }
        public bool HasPropertyBlock() { return block != null; }
    }

    public sealed class MeshRenderer : Renderer { }
}
