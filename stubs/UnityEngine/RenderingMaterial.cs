// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: a shader is a name with a property
// list in a registry that the host and other stand-ins add to (Shader.Register); a material and a block
// keep the values and keywords set on them; global shader values read as unset. Nothing compiles
// or draws.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Not Unity's: the values a material, a property block or the global state hold, by property id.</summary>
    internal sealed class PropertySheet
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public int Count { get { return values.Count; } }
        public bool Has(int id) { return values.ContainsKey(id); }
        public void Clear() { values.Clear(); }
        public void CopyFrom(PropertySheet other) { values.Clear(); foreach (var p in other.values) values[p.Key] = p.Value; }
        /// <summary>A matrix is copied, because the stand-in's Matrix4x4 keeps its numbers in an array.</summary>
        public void Set(int id, object value) { values[id] = value is Matrix4x4 ? Copy((Matrix4x4)value) : value; }
        object Get(int id) { object v; return values.TryGetValue(id, out v) ? v : null; }
        public float Float(int id) { var v = Get(id); return v is float ? (float)v : 0; }
        public Vector4 Vector(int id)
        {
            var v = Get(id);
            return v is Vector4 ? (Vector4)v : v is Color ? (Vector4)(Color)v : v is float ? new Vector4((float)v, 0, 0, 0) : Vector4.zero;
        }
        public Color Color(int id) { var v = Get(id); return v is Color ? (Color)v : v is Vector4 ? (Color)(Vector4)v : UnityEngine.Color.clear; }
        public Texture Texture(int id) { return Get(id) as Texture; }
        public Matrix4x4 Matrix(int id) { var v = Get(id); return v is Matrix4x4 ? Copy((Matrix4x4)v) : Matrix4x4.identity; }
        /// <summary>Every value by property name: float, Color, Vector4, Matrix4x4 or Texture.</summary>
        public IReadOnlyDictionary<string, object> Named()
        {
            var named = new SortedDictionary<string, object>(StringComparer.Ordinal);
            foreach (var p in values) named[Shader.NameOf(p.Key)] = p.Value is Matrix4x4 ? Copy((Matrix4x4)p.Value) : p.Value;
            return named;
        }
        internal static Matrix4x4 Copy(Matrix4x4 m) { var r = new Matrix4x4(); for (int i = 0; i < 16; i++) r[i / 4, i % 4] = m[i / 4, i % 4]; return r; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly List<string> names = new List<string> { "" };
        static readonly Dictionary<string, Shader> registry = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly PropertySheet globals = new PropertySheet();
        readonly HashSet<int> declared = new HashSet<int>();

        /// <summary>Unity's built-in shaders that the plug-ins find by name.</summary>
        static Shader()
        {
            Register("Hidden/Internal-Colored", "_Color", "_SrcBlend", "_DstBlend", "_SrcAlphaBlend", "_DstAlphaBlend", "_ZWrite", "_ZTest", "_Cull", "_ZBias");
            Register("UI/Default", "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_StencilWriteMask", "_StencilReadMask", "_ColorMask", "_UseUIAlphaClip");
        }
        Shader() { }

        /// <summary>Not Unity's: makes the named shader findable (or adds to its properties) and returns it.</summary>
        public static Shader Register(string name, params string[] properties)
        {
            Shader s;
            if (!registry.TryGetValue(name, out s) || s == null) registry[name] = s = new Shader { name = name };
            foreach (var p in properties) s.declared.Add(PropertyToID(p));
            return s;
        }
        public static Shader Find(string name) { Shader s; return name != null && registry.TryGetValue(name, out s) && s != null ? s : null; }
        /// <summary>Set is not Unity's: a host can make a shader unsupported.</summary>
        public bool isSupported { get; set; } = true;
        internal bool Declares(int id) { return declared.Contains(id); }

        /// <summary>The same id for the same name for the whole run; ids start at 1.</summary>
        public static int PropertyToID(string name)
        {
            int id;
            if (ids.TryGetValue(name, out id)) return id;
            ids[name] = id = names.Count; names.Add(name);
            return id;
        }
        internal static string NameOf(int id) { return id > 0 && id < names.Count ? names[id] : "#" + id; }

        public static float GetGlobalFloat(string name) { return GetGlobalFloat(PropertyToID(name)); }
        public static float GetGlobalFloat(int id) { return globals.Float(id); }
        public static Vector4 GetGlobalVector(string name) { return GetGlobalVector(PropertyToID(name)); }
        public static Vector4 GetGlobalVector(int id) { return globals.Vector(id); }
    }

    public class Material : Object
    {
        PropertySheet values = new PropertySheet();
        List<string> keywords = new List<string>();
        int queue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>A copy of the source's shader, values, keywords and render queue.</summary>
        public Material(Material source) { name = source.name; shader = source.shader; CopyPropertiesFromMaterial(source); queue = source.queue; }
        /// <summary>Set values, else 2000 (Geometry), as for a shader without a queue tag.</summary>
        public int renderQueue { get { return queue >= 0 ? queue : 2000; } set { queue = value; } }
        /// <summary>True when the shader declares the property or a value was set for it.</summary>
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public bool HasProperty(int id) { return shader != null && shader.Declares(id) || values.Has(id); }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int id, float value) { values.Set(id, value); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int id) { return values.Float(id); }
        /// <summary>As in Unity, an int is kept as a float.</summary>
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int id, Color value) { values.Set(id, value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int id) { return values.Color(id); }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int id, Vector4 value) { values.Set(id, value); }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int id) { return values.Vector(id); }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int id, Texture value) { values.Set(id, value); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return values.Texture(id); }
        public void SetMatrix(string name, Matrix4x4 value) { SetMatrix(Shader.PropertyToID(name), value); }
        public void SetMatrix(int id, Matrix4x4 value) { values.Set(id, value); }
        public Matrix4x4 GetMatrix(string name) { return GetMatrix(Shader.PropertyToID(name)); }
        public Matrix4x4 GetMatrix(int id) { return values.Matrix(id); }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        public string[] shaderKeywords { get { return keywords.ToArray(); } set { keywords = new List<string>((value ?? new string[0]).Distinct()); } }
        public void CopyPropertiesFromMaterial(Material source) { values.CopyFrom(source.values); keywords = new List<string>(source.keywords); }
        /// <summary>Not Unity's: every value set on the material, by property name.</summary>
        public IReadOnlyDictionary<string, object> Values { get { return values.Named(); } }
        protected override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.values = new PropertySheet(); copy.values.CopyFrom(values); copy.keywords = new List<string>(keywords);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet values = new PropertySheet();
        public void Clear() { values.Clear(); }
        public void SetTexture(int id, Texture value) { values.Set(id, value); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return values.Texture(id); }
        /// <summary>Not Unity's: every value in the block, by property name.</summary>
        public IReadOnlyDictionary<string, object> Values { get { return values.Named(); } }
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.values.CopyFrom(values); return b; }
    }
}
