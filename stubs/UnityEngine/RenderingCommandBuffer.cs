// Stand-in for Unity's CommandBuffer and RenderTargetIdentifier: a buffer records each call as a
// RenderCommand (not Unity's) with its arguments, in order, so that a host can list and print them.
// Nothing is executed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        readonly BuiltinRenderTextureType type;
        readonly Texture texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; texture = null; }
        public RenderTargetIdentifier(Texture texture) { type = BuiltinRenderTextureType.RenderTexture; this.texture = texture; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(Texture texture) { return new RenderTargetIdentifier(texture); }
        public override string ToString()
        {
            return type == BuiltinRenderTextureType.RenderTexture ? "texture '" + (texture == null ? "null" : texture.name) + "'" : type.ToString();
        }
    }

    /// <summary>Not Unity's: one recorded CommandBuffer call; Kind is the method's name, arguments keep call order.</summary>
    public sealed class RenderCommand
    {
        readonly string[] names;
        readonly object[] values;
        public string Kind { get; }
        internal RenderCommand(string kind, params object[] pairs)
        {
            Kind = kind;
            names = Enumerable.Range(0, pairs.Length / 2).Select(i => (string)pairs[2 * i]).ToArray();
            values = Enumerable.Range(0, pairs.Length / 2).Select(i => pairs[2 * i + 1]).ToArray();
        }
        /// <summary>The argument's value (null when the call has no such argument).</summary>
        public object this[string argument] { get { int i = Array.IndexOf(names, argument); return i < 0 ? null : values[i]; } }
        public override string ToString() { return Kind + "(" + string.Join(", ", names.Select((n, i) => n + "=" + Describe(values[i]))) + ")"; }
        static string Describe(object v)
        {
            if (v == null) return "null";
            if (v is Material) { var m = (Material)v; return "'" + m.name + "' (" + (m.shader == null ? "no shader" : m.shader.name) + ")"; }
            if (v is Object) return "'" + ((Object)v).name + "'";
            if (v is float) return ((float)v).ToString("G6", CultureInfo.InvariantCulture);
            if (v is MaterialPropertyBlock) return "{" + string.Join(", ", ((MaterialPropertyBlock)v).Values.Select(p => p.Key + "=" + Describe(p.Value))) + "}";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    public class CommandBuffer : IDisposable
    {
        readonly List<RenderCommand> commands = new List<RenderCommand>();
        public string name { get; set; } = "";
        /// <summary>Not Unity's: the calls recorded since the last Clear, in order.</summary>
        public IList<RenderCommand> Commands { get { return commands.AsReadOnly(); } }
        public void Clear() { commands.Clear(); }
        /// <summary>
        /// Release only empties the list and leaves the buffer usable; in Unity it frees the
        /// buffer's native resources.
        /// </summary>
        public void Release() { commands.Clear(); }
        public void Dispose() { Release(); }
        void Record(string kind, params object[] pairs) { commands.Add(new RenderCommand(kind, pairs)); }

        /// <summary>As in Unity, a null mesh or material or a sub-mesh out of range throws; the matrix and block are copied.</summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");
            if (material == null) throw new ArgumentNullException("material");
            if (submeshIndex < 0 || submeshIndex >= Math.Max(1, mesh.subMeshCount)) throw new ArgumentOutOfRangeException("submeshIndex", "submeshIndex out of range");
            Record("DrawMesh", "mesh", mesh, "matrix", PropertySheet.Copy(matrix), "material", material, "submesh", submeshIndex, "pass", shaderPass,
                "properties", properties == null ? null : properties.Copy());
        }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Blit(source, dest, null); }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1) { Record("Blit", "source", source, "dest", dest, "material", mat, "pass", pass); }
        public void SetRenderTarget(RenderTargetIdentifier rt) { Record("SetRenderTarget", "target", rt); }
        public void SetGlobalFloat(string name, float value) { SetGlobalFloat(Shader.PropertyToID(name), value); }
        public void SetGlobalFloat(int nameID, float value) { Record("SetGlobalFloat", "name", Shader.NameOf(nameID), "value", value); }
        public void SetGlobalVector(string name, Vector4 value) { SetGlobalVector(Shader.PropertyToID(name), value); }
        public void SetGlobalVector(int nameID, Vector4 value) { Record("SetGlobalVector", "name", Shader.NameOf(nameID), "value", value); }
    }
}
