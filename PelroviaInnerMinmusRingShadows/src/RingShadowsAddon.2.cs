/*
 * Replaces the shading of Kerbin's ring with generated textures that are dimmed where the rings
 * are shadowed. A MonoBehaviour reaches game and Kopernicus types only through reflection. On the
 * scaled-space camera's pre-cull it rescans bodies and ring components every two seconds and swaps
 * each accepted ring's mesh for a rebuilt one whose UVs map radius to x and angle to y. It
 * reapplies its texture overrides on every such call and repaints the atlases from LightGrid rows
 * at the configured interval. Any exception latches a failure flag and rolls back every ring
 * through Release; OnDestroy unhooks the camera callbacks and releases the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Pelrovia.InnerMinmus.RingShadows
{
    /// <summary>
    /// Created in every scene; Start keeps it only in scenes whose numeric value is 5, 7 or 8, or
    /// when the scene cannot be read, and only while the settings leave it enabled.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public sealed class RingShadowsAddon : MonoBehaviour
    {
        private const string Prefix = "[bIM Rings 1.0.0] ";
        private const string Main = "_MainTex";
        private const string Back = "_BacklitTexture";
        /// <summary>
        /// Property IDs resolved once so ApplyOverrides avoids string lookups on every camera
        /// callback.
        /// </summary>
        private static readonly int MainId = Shader.PropertyToID(Main);
        private static readonly int BackId = Shader.PropertyToID(Back);
        /// <summary>
        /// Rings currently attached. BeforeCamera walks this list backwards so it can remove
        /// entries whose Unity objects have been destroyed.
        /// </summary>
        private readonly List<RingState> rings = new List<RingState>();
        /// <summary>
        /// Instance IDs of ring components attached successfully. It is never cleared, so a ring
        /// dropped after a failure is not attached again by this instance.
        /// </summary>
        private readonly HashSet<int> attempted = new HashSet<int>();
        private bool featureEnabled = true;
        /// <summary>
        /// Defaults used when the settings file is absent or omits a key; LoadSettings clamps any
        /// configured value.
        /// </summary>
        private int width = 1024, height = 512, lightingSamples = 65;
        private float interval = .2f;
        /// <summary>
        /// Ratio between scaled-space and full-size distances, overwritten from
        /// ScaledSpace.ScaleFactor whenever Bodies can read it.
        /// </summary>
        private double strength = 1, floor = .03, scaleFactor = 6000;
        /// <summary>
        /// Cache of successful lookups only; a name that is not found triggers a fresh scan of all
        /// assemblies on every call.
        /// </summary>
        private static readonly Dictionary<string, Type> knownTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Resolves a type by full name across every loaded assembly, returning the first match or
        /// null.
        /// </summary>
        internal static Type TypeNamed(string name)
        {
            Type known;
            if (knownTypes.TryGetValue(name, out known))
            {
                return known;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null)
                {
                    knownTypes[name] = type;
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a field, or else a property, by name, public or not. Passing a Type reads a static
        /// member; any other object reads an instance member. Returns null for a null object or
        /// when no member matches.
        /// </summary>
        internal static object Read(object o, string name)
        {
            if (o == null)
            {
                return null;
            }
            var t = o as Type ?? o.GetType();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            var f = t.GetField(name, flags);
            if (f != null)
            {
                return f.GetValue(o is Type ? null : o);
            }
            var p = t.GetProperty(name, flags);
            return p == null ? null : p.GetValue(o is Type ? null : o, null);
        }
        /// <summary>
        /// Tries the member "name" first and falls back to "bodyName" only when the first read is
        /// null.
        /// </summary>
        internal static string BodyName(object o) { return Convert.ToString(Read(o, "name") ?? Read(o, "bodyName")); }
        internal static double Radius(object o) { return Convert.ToDouble(Read(o, "Radius"), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Copies the body's position into a D3 by reading x, y and z reflectively, so the position
        /// value's exact type does not matter.
        /// </summary>
        internal static D3 Position(object o)
        {
            var p = Read(o, "position");
            if (p == null)
            {
                throw new InvalidOperationException("CelestialBody.position missing");
            }
            return new D3(Convert.ToDouble(Read(p, "x")), Convert.ToDouble(Read(p, "y")), Convert.ToDouble(Read(p, "z")));
        }
        /// <summary>
        /// Returns null when the body has no scaled GameObject; Bodies and Discover both rely on
        /// this null check.
        /// </summary>
        internal static Transform Scaled(object o) { var go = Read(o, "scaledBody") as GameObject; return go != null ? go.transform : null; }

        /// <summary>
        /// Order matters here: LoadSettings sets assetRoot before the glow controller receives it,
        /// and the camera hooks are added only after both checks pass.
        /// </summary>
        private void Start()
        {
            // When the scene cannot be read, the check is skipped and the addon stays active.
            object scene = Read(TypeNamed("HighLogic"), "LoadedScene");
            if (scene != null)
            {
                int v = Convert.ToInt32(scene);
                if (v != 5 && v != 7 && v != 8)
                {
                    Destroy(this);
                    return;
                }
            }
            LoadSettings();
            if (!featureEnabled)
            {
                Destroy(this);
                return;
            }
            glow = RingGlowController.Create(gameObject, assetRoot);
            // These are static Camera events, so OnDestroy must remove the same handlers or they
            // would keep calling into a destroyed component.
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
            Debug.Log(Prefix + "ring shadows active");
        }

        private string assetRoot;
        /// <summary>
        /// Reads key = value lines from RingShadowsSettings.cfg in the parent of the assembly's
        /// folder, which also becomes assetRoot. Unknown keys, lines without '=', and values that
        /// fail to parse are ignored, and a missing file leaves every default in place.
        /// </summary>
        private void LoadSettings()
        {
            var directory = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            assetRoot = directory;
            string cfg = Path.Combine(directory, "RingShadowsSettings.cfg");
            if (!File.Exists(cfg))
            {
                return;
            }
            foreach (string raw in File.ReadAllLines(cfg))
            {
                // Anything after "//" is a comment. Splitting at the first '=' keeps any later '='
                // in the value.
                string line = raw.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim();
                int i = line.IndexOf('=');
                if (i < 0)
                {
                    continue;
                }
                string k = line.Substring(0, i).Trim();
                string v = line.Substring(i + 1).Trim();
                bool enabled;
                // "enabled" is the only boolean key. An unparseable value leaves the feature on,
                // and continue stops it being parsed again as a number.
                if (k == "enabled")
                {
                    if (bool.TryParse(v, out enabled))
                    {
                        featureEnabled = enabled;
                    }
                    continue;
                }
                double x;
                if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                {
                    continue;
                }
                if (k == "radialResolution")
                {
                    // Clamped, then truncated: 4000 gives 2048, 50 gives 128, and 300.7 gives 300.
                    width = (int)Math.Max(128, Math.Min(2048, x));
                }
                if (k == "angularResolution")
                {
                    height = (int)Math.Max(128, Math.Min(2048, x));
                }
                if (k == "lightingRadialSamples")
                {
                    // The lower bound of 2 ensures lightRow has two samples to interpolate between
                    // in Attach and Paint.
                    lightingSamples = (int)Math.Max(2, Math.Min(2049, x));
                }
                if (k == "updateInterval")
                {
                    interval = (float)Math.Max(.05, Math.Min(2, x));
                }
                if (k == "shadowStrength")
                {
                    strength = Math.Max(0, Math.Min(1, x));
                }
                if (k == "minimumLight")
                {
                    floor = Math.Max(0, Math.Min(1, x));
                }
            }
        }

        /// <summary>
        /// Forwards the current ring list and body references every frame, including before Bodies
        /// has found anything, when the references are still null.
        /// </summary>
        private void LateUpdate()
        {
            if (glow != null)
            {
                glow.Tick(rings, kerbin, sun, mun, minmus, scaleFactor);
            }
        }

        private void AfterCamera(Camera camera)
        {
            if (glow != null)
            {
                glow.EndCamera(camera);
            }
        }

        /// <summary>
        /// Body objects obtained by reflection from the game's body list. Bodies overwrites them
        /// but never clears them.
        /// </summary>
        private object kerbin, sun, mun, minmus;
        /// <summary>
        /// Deadlines measured in Time.realtimeSinceStartup seconds, for rescanning and for
        /// repainting.
        /// </summary>
        private float nextScan, nextUpdate;
        /// <summary>
        /// Once set, BeforeCamera does no more ring work for this instance's lifetime.
        /// </summary>
        private bool failure;
        private RingGlowController glow;
        /// <summary>
        /// Finds Kerbin, the Sun, the Mun and Minmus by name. Reports success only when Kerbin, the
        /// Sun, Kerbin's scaled body and a positive scale factor are all available; a missing Mun
        /// or Minmus is allowed.
        /// </summary>
        private bool Bodies()
        {
            object source = Read(TypeNamed("FlightGlobals"), "Bodies");
            IEnumerable bodies = source as IEnumerable;
            if (bodies == null)
            {
                return false;
            }
            foreach (object b in bodies)
            {
                string n = BodyName(b);
                if (n == "Kerbin")
                {
                    kerbin = b;
                }
                else if (n == "Sun")
                {
                    sun = b;
                }
                else if (n == "Mun")
                {
                    mun = b;
                }
                else if (n == "Minmus")
                {
                    minmus = b;
                }
            }
            if (kerbin == null || sun == null || Scaled(kerbin) == null)
            {
                return false;
            }
            // When ScaledSpace.ScaleFactor cannot be read, the previous value, 6000 at first, is
            // kept.
            object type = Read(TypeNamed("ScaledSpace"), "ScaleFactor");
            if (type != null)
            {
                scaleFactor = Convert.ToDouble(type);
            }
            return scaleFactor > 0;
        }

        /// <summary>
        /// Runs before every camera culls. Only the scaled-space camera drives ring work, so
        /// painting happens once per frame, in the space where the ring meshes live.
        /// </summary>
        private void BeforeCamera(Camera camera)
        {
            // The glow controller receives every camera, even after a failure.
            if (glow != null)
            {
                glow.BeginCamera(camera);
            }
            if (failure || camera == null || camera.name != "Camera ScaledSpace")
            {
                return;
            }
            try
            {
                // Rescans every two seconds. A failed body lookup ends this call before rings are
                // synchronized or painted.
                if (Time.realtimeSinceStartup >= nextScan)
                {
                    nextScan = Time.realtimeSinceStartup + 2;
                    if (!Bodies())
                    {
                        return;
                    }
                    Discover();
                }
                if (kerbin == null || sun == null)
                {
                    return;
                }
                // Runs on every scaled-camera call, not just on repaint ticks, so a mesh or
                // property block reset elsewhere is put back before the frame renders.
                foreach (RingState r in rings)
                {
                    if (r.component != null && r.renderer != null)
                    {
                        Synchronize(r);
                    }
                }
                // Example: with interval 0.2, painting runs at most five times per real-time
                // second, however high the frame rate.
                if (Time.realtimeSinceStartup < nextUpdate)
                {
                    return;
                }
                nextUpdate = Time.realtimeSinceStartup + interval;
                // Destroyed components or renderers compare equal to null in Unity; those rings
                // are rolled back and dropped.
                for (int i = rings.Count - 1; i >= 0; i--)
                {
                    RingState r = rings[i];
                    if (r.component == null || r.renderer == null)
                    {
                        Release(r);
                        rings.RemoveAt(i);
                        continue;
                    }
                    Paint(r);
                }
            }
            catch (Exception e)
            {
                // Any error, including the tiles and shader checks thrown from Discover and
                // Synchronize, turns the feature off for good and restores every ring.
                failure = true;
                Debug.LogError(Prefix + "shadows disabled: " + e);
                foreach (RingState r in rings)
                {
                    Release(r);
                }
                rings.Clear();
            }
        }

        /// <summary>
        /// Attaches to each new Kerbin ring component that passes the checks. An IOException leaves
        /// the ring unmarked so the next two-second scan retries it; any other error is rethrown to
        /// BeforeCamera, which disables everything.
        /// </summary>
        private void Discover()
        {
            Type type = TypeNamed("Kopernicus.Components.Ring");
            if (type == null)
            {
                return;
            }
            // FindObjectsOfTypeAll also returns inactive objects and assets, hence the activity,
            // renderer and hierarchy checks below.
            foreach (UnityEngine.Object raw in Resources.FindObjectsOfTypeAll(type))
            {
                Component c = raw as Component;
                if (c == null || BodyName(Read(c, "referenceBody")) != "Kerbin" || attempted.Contains(c.GetInstanceID()))
                {
                    continue;
                }
                MeshFilter f = c.GetComponent<MeshFilter>();
                MeshRenderer r = c.GetComponent<MeshRenderer>();
                // Only rings under Kerbin's scaled-space transform are accepted, because Paint
                // measures the ring's position against that transform.
                if (f == null || f.sharedMesh == null || r == null || r.sharedMaterial == null || !c.gameObject.activeInHierarchy || !r.enabled || !c.transform.IsChildOf(Scaled(kerbin)))
                {
                    continue;
                }
                // A nonzero tiles value is an exception rather than a skip, so it disables the
                // whole feature.
                if (Convert.ToInt32(Read(c, "tiles")) != 0)
                {
                    throw new InvalidOperationException("Kerbin ring tiles must be 0; late config patch missing/overridden");
                }
                var state = new RingState { component = c, filter = f, renderer = r, originalMesh = f.sharedMesh, originalMaterial = r.sharedMaterial };
                try
                {
                    Attach(state);
                }
                catch (IOException e)
                {
                    Release(state);
                    Debug.LogWarning(Prefix + "waiting for texture: " + e.Message);
                    continue;
                }
                catch (Exception)
                {
                    Release(state);
                    throw;
                }
                rings.Add(state);
                attempted.Add(c.GetInstanceID());
            }
        }

        /// <summary>
        /// Validates that the mesh is a flat annulus with radial UVs, builds a replacement mesh and
        /// both atlas textures, paints them once, and only then swaps the mesh and overrides the
        /// textures. Any throw before attached is set leaves the renderer untouched, so Release
        /// only destroys what was allocated.
        /// </summary>
        private void Attach(RingState r)
        {
            if (r.originalMaterial.shader == null || r.originalMaterial.shader.name != "Kopernicus/Rings")
            {
                throw new InvalidOperationException("requires Kopernicus/Rings shader");
            }
            // The renderer's current property block is saved so Release can restore it exactly.
            r.originalBlock = new MaterialPropertyBlock();
            r.overrides = new MaterialPropertyBlock();
            r.renderer.GetPropertyBlock(r.originalBlock);
            Vector3[] v = r.originalMesh.vertices;
            int[] it = r.originalMesh.triangles;
            Vector2[] uv = r.originalMesh.uv;
            Vector3[] n = r.originalMesh.normals;
            // The limit applies to triangle indices, which equal the rebuilt mesh's vertex count
            // because every corner gets its own vertex.
            if (it.Length > 65000)
            {
                throw new InvalidOperationException("ring mesh exceeds supported test topology size");
            }
            r.inner = double.MaxValue;
            r.outer = 0;
            // Inner and outer radii are the smallest and largest distances from the local y axis;
            // every vertex must lie in the y = 0 plane.
            foreach (Vector3 q in v)
            {
                if (Math.Abs(q.y) > 1e-4)
                {
                    throw new InvalidOperationException("requires flat tiles=0 ring mesh");
                }
                double d = Math.Sqrt(q.x * q.x + q.z * q.z);
                r.inner = Math.Min(r.inner, d);
                r.outer = Math.Max(r.outer, d);
            }
            if (r.outer <= r.inner)
            {
                throw new InvalidOperationException("ring has no radial width");
            }
            for (int i = 0; i < v.Length; i++)
            {
                double d = Math.Sqrt(v[i].x * v[i].x + v[i].z * v[i].z);
                // uv.x must run linearly from 0 at the outer edge to 1 at the inner edge, within
                // 0.1% of the outer radius, and uv.y must equal uv.x. Example: inner 1 and outer 2
                // require a vertex at distance 1.5 to have uv.x 0.5.
                double expected = r.outer - (r.outer - r.inner) * uv[i].x;
                if (Math.Abs(d - expected) > r.outer * .001 || Math.Abs(uv[i].x - uv[i].y) > .001)
                {
                    throw new InvalidOperationException("non-circular or unsupported ring UV mapping");
                }
            }
            // Vertices are unshared so that triangles straddling the angular seam can get their
            // own shifted v coordinates.
            Vector3[] vertices = new Vector3[it.Length], normals = new Vector3[it.Length];
            Vector2[] coords = new Vector2[it.Length];
            int[] tris = new int[it.Length];
            for (int t = 0; t < it.Length; t += 3)
            {
                float low = 2, high = -1;
                for (int k = 0; k < 3; k++)
                {
                    int src = it[t + k]; Vector3 p = v[src];
                    // Angle around the ring as a fraction of a turn, in [0, 1).
                    float tc = (float)(Math.Atan2(p.z, p.x) / (Math.PI * 2)); if (tc < 0) tc += 1;
                    vertices[t + k] = p; normals[t + k] = n.Length == v.Length ? n[src] : Vector3.up;
                    // Maps the radial UV onto texel centres: with width 1024, u = 0 gives 0.5/1024
                    // and u = 1 gives 1023.5/1024.
                    coords[t + k] = new Vector2((uv[src].x * (width - 1) + .5f) / width, tc); tris[t + k] = t + k;
                    low = Math.Min(low, tc); high = Math.Max(high, tc);
                }
                for (int k = 0; k < 3; k++)
                {
                    Vector2 q = coords[t + k];
                    // A triangle whose angles span more than half a turn crosses the seam, so its
                    // low corners move up by one. Example: 0.98 and 0.02 become 0.98 and 1.02, and
                    // the Repeat wrap mode samples past 1 back at the start.
                    if (high - low > .5f && q.y < .5f)
                    {
                        q.y += 1;
                    }
                    // Row y is painted for angle 2πy/height, so this half-row offset puts each
                    // row's sample at its texel centre.
                    q.y += .5f / height; coords[t + k] = q;
                }
            }
            r.mesh = new Mesh(); r.mesh.name = "bIM ring shadow atlas mesh"; r.mesh.vertices = vertices; r.mesh.triangles = tris; r.mesh.uv = coords; r.mesh.normals = normals; r.mesh.RecalculateBounds();
            // The profiles are one row of colours per radial texel, sampled once from the source
            // textures.
            Texture mainSource = ResolveSource(r, false), backSource = ResolveSource(r, true);
            r.mainProfile = ReadProfile(mainSource);
            r.backProfile = ReadProfile(backSource);
            r.sourceMain = mainSource;
            r.sourceBack = backSource;
            r.mainPixels = new Color32[width * height];
            r.backPixels = new Color32[width * height];
            // Filled with a value that marks every texel as not yet painted, so the first Paint
            // writes them.
            r.previousLevels = new ushort[width * height];
            for (int i = 0; i < r.previousLevels.Length; i++)
            {
                r.previousLevels[i] = ushort.MaxValue;
            }
            // The light row holds at most width samples. Each texel x is linearly interpolated
            // between samples a and a + 1. Example: width 1024 and 65 samples give x = 512 → p ≈
            // 32.03, a = 32, and x = 1023 → a = 63, fraction 1. The clamp to length − 2 keeps a +
            // 1 in range.
            r.lightRow = new double[Math.Min(width, lightingSamples)];
            r.radialIndices = new int[width];
            r.radialFractions = new double[width];
            for (int x = 0; x < width; x++)
            {
                double p = x * (double)(r.lightRow.Length - 1) / (width - 1);
                int a = Math.Min(r.lightRow.Length - 2, (int)p);
                r.radialIndices[x] = a;
                r.radialFractions[x] = p - a;
            }
            r.main = NewTexture("bIM ring sunlit shadow atlas");
            r.back = NewTexture("bIM ring backlit shadow atlas");
            // Cosine and sine of each row's angle, matching the atan2 angle used for the mesh
            // coordinates.
            r.cos = new double[height];
            r.sin = new double[height];
            for (int y = 0; y < height; y++)
            {
                double a = Math.PI * 2 * y / height;
                r.cos[y] = Math.Cos(a);
                r.sin[y] = Math.Sin(a);
            }
            // The textures are filled before the mesh swap, so the ring never renders with blank
            // atlases.
            Paint(r);
            r.attached = true;
            r.filter.sharedMesh = r.mesh;
            ApplyOverrides(r);
        }

        /// <summary>
        /// Reads the renderer's current block first, so properties set by others survive, then
        /// replaces only the two ring textures.
        /// </summary>
        private void ApplyOverrides(RingState r)
        {
            r.renderer.GetPropertyBlock(r.overrides);
            r.overrides.SetTexture(MainId, r.main);
            r.overrides.SetTexture(BackId, r.back);
            r.renderer.SetPropertyBlock(r.overrides);
        }

        /// <summary>
        /// Throws when the ring's shader has changed, or when its mesh has been replaced by
        /// anything other than the original mesh or an exact copy of the rebuilt one. In the
        /// allowed cases it puts the rebuilt mesh back.
        /// </summary>
        private void Synchronize(RingState r)
        {
            Material m = r.renderer.sharedMaterial;
            if (m == null || m.shader == null || m.shader.name != "Kopernicus/Rings")
            {
                throw new InvalidOperationException("live ring shader changed; restoring native ring");
            }
            if (r.filter.sharedMesh != r.mesh)
            {
                Mesh current = r.filter.sharedMesh;
                if (current != r.originalMesh && !SameMesh(current, r.mesh))
                {
                    throw new InvalidOperationException("ring geometry changed; restoring native ring");
                }
                r.filter.sharedMesh = r.mesh;
            }
            ApplyOverrides(r);
        }

        /// <summary>
        /// Compares vertex count, positions, UVs and triangle indices element by element; normals
        /// are not compared.
        /// </summary>
        private static bool SameMesh(Mesh a, Mesh b)
        {
            if (a == null || b == null || a.vertexCount != b.vertexCount)
            {
                return false;
            }
            Vector3[] av = a.vertices, bv = b.vertices;
            Vector2[] au = a.uv, bu = b.uv;
            int[] at = a.triangles, bt = b.triangles;
            if (au.Length != bu.Length || at.Length != bt.Length)
            {
                return false;
            }
            for (int i = 0; i < av.Length; i++)
                if (av[i] != bv[i] || au[i] != bu[i])
                {
                    return false;
                }
            for (int i = 0; i < at.Length; i++)
                if (at[i] != bt[i])
                {
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Repeat wrapping is needed for the seam coordinates above 1. Textures have no mipmaps,
        /// matching the Apply calls in Paint.
        /// </summary>
        private Texture2D NewTexture(string name)
        {
            Texture2D t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.name = name;
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        /// <summary>
        /// Prefers the texture the ring component already holds. Otherwise it loads the PNG from
        /// the Textures folder under assetRoot into a texture that this ring owns.
        /// </summary>
        private Texture ResolveSource(RingState r, bool backlit)
        {
            Texture ksp = Read(r.component, backlit ? "backlitTexture" : "texture") as Texture;
            if (ksp != null)
            {
                return ksp;
            }
            string path = Path.Combine(assetRoot, "Textures/" + (backlit ? "KerbinRings_Backlit.png" : "KerbinRings.png"));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("bIM source PNG unavailable: " + path);
            }
            // Ownership is recorded before decoding, so Release destroys the texture even when
            // LoadImage fails.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (backlit)
            {
                r.ownedBackSource = t;
            }
            else
            {
                r.ownedMainSource = t;
            }
            if (!t.LoadImage(File.ReadAllBytes(path), false))
            {
                throw new IOException("could not decode bIM source PNG: " + path);
            }
            t.name = "bIM source copy " + Path.GetFileName(path);
            t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        /// <summary>
        /// Copies the source into a temporary render texture so it can be read even when the source
        /// is not CPU-readable. It then samples width colours along the diagonal, u = v, matching
        /// the uv.x = uv.y rule checked in Attach.
        /// </summary>
        private Color32[] ReadProfile(Texture source)
        {
            if (source == null)
            {
                throw new InvalidOperationException("missing native ring texture");
            }
            RenderTexture previous = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            Texture2D pixels = null;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                pixels = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                pixels.wrapMode = TextureWrapMode.Clamp;
                pixels.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                pixels.Apply();
                Color32[] profile = new Color32[width];
                for (int i = 0; i < width; i++)
                {
                    // Example: with width 1024, i = 0 samples u = 0 (the outer edge) and i = 1023
                    // samples u = 1 (the inner edge).
                    float u = i / (float)(width - 1);
                    profile[i] = pixels.GetPixelBilinear(u, u);
                }
                return profile;
            }
            finally
            {
                // The previous active render texture is restored and the temporaries freed whether
                // or not reading succeeds.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                if (pixels != null) { UnityEngine.Object.Destroy(pixels); }
            }
        }

        /// <summary>
        /// Converts a scaled-space vector to full-size units by multiplying by the scale factor.
        /// </summary>
        internal static D3 FromV(Vector3 v, double scale) { return new D3(v.x * scale, v.y * scale, v.z * scale); }
        /// <summary>
        /// Recomputes both atlases. Positions are relative to Kerbin's centre, and each texture row
        /// gets one LightGrid row along its ring direction. A texel's channels change only when its
        /// quantised light level changes, and the textures are uploaded only when some texel
        /// changed.
        /// </summary>
        private void Paint(RingState r)
        {
            D3 center = Position(kerbin);
            D3 sn = Position(sun) - center;
            // A missing moon becomes a zero offset with zero radius.
            D3 muo = mun == null ? new D3() : Position(mun) - center;
            D3 mino = minmus == null ? new D3() : Position(minmus) - center;
            double sr = Radius(sun);
            double mur = mun == null ? 0 : Radius(mun);
            double mir = minmus == null ? 0 : Radius(minmus);
            Transform t = r.component.transform;
            // The ring's offset from Kerbin's scaled transform, converted to full-size units.
            D3 origin = FromV(t.position - Scaled(kerbin).position, scaleFactor);
            // The ring's local x and z axes in world space, so row y points along cos·x + sin·z,
            // the same angle used for the mesh coordinates.
            D3 ur = FromV(t.TransformVector(Vector3.right), scaleFactor);
            D3 uf = FromV(t.TransformVector(Vector3.forward), scaleFactor);
            bool changed = false;
            for (int y = 0; y < height; y++)
            {
                LightGrid.BuildRow(r.lightRow, origin, ur * r.cos[y] + uf * r.sin[y], r.inner, r.outer, sn, sr, muo, mur, mino, mir, strength, floor);
                for (int x = 0; x < width; x++)
                {
                    int i0 = r.radialIndices[x];
                    double f = r.radialFractions[x];
                    // Linear interpolation between the two light samples that bracket this texel.
                    double l = r.lightRow[i0] + (r.lightRow[i0 + 1] - r.lightRow[i0]) * f;
                    int texel = y * width + x;
                    // Light is quantised to steps of 1/4096. Example: l = 0.5 gives level 2048.
                    int level = (int)(l * 4096 + .5);
                    if (r.previousLevels[texel] == level)
                    {
                        continue;
                    }
                    r.previousLevels[texel] = (ushort)level;
                    Color32 m = Dim(r.mainProfile[x], level), b = Dim(r.backProfile[x], level);
                    // Even a new level can round to the same bytes; such texels do not mark the
                    // textures as changed.
                    if (SameColor(m, r.mainPixels[texel]) && SameColor(b, r.backPixels[texel]))
                    {
                        continue;
                    }
                    changed = true;
                    r.mainPixels[texel] = m;
                    r.backPixels[texel] = b;
                }
            }
            // Apply without mipmaps and keeping CPU copies, so later SetPixels32 calls can reuse
            // the same textures.
            if (changed)
            {
                r.main.SetPixels32(r.mainPixels);
                r.main.Apply(false, false);
                r.back.SetPixels32(r.backPixels);
                r.back.Apply(false, false);
            }
        }
        /// <summary>
        /// Scales RGB by level/4096 with rounding and keeps alpha. Example: r = 200 at level 2048
        /// gives (409600 + 2048) &gt;&gt; 12 = 100.
        /// </summary>
        private static Color32 Dim(Color32 c, int level)
        {
            return new Color32((byte)((c.r * level + 2048) >> 12), (byte)((c.g * level + 2048) >> 12), (byte)((c.b * level + 2048) >> 12), c.a);
        }
        private static bool SameColor(Color32 a, Color32 b) { return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a; }

        /// <summary>
        /// Hands CleanupPolicy.Run four stages: restore the original mesh, restore the saved
        /// property block, destroy the generated objects, and a fallback that hands them to a
        /// RingSourceLease on the ring and logs a warning, plus a handler that logs stage errors.
        /// The mesh and block are restored only if Attach reached the swap.
        /// </summary>
        private void Release(RingState r)
        {
            if (r.released)
            {
                return;
            }
            CleanupPolicy.Run(() =>
            {
                if (r.attached && r.filter != null && r.originalMesh != null)
                {
                    r.filter.sharedMesh = r.originalMesh;
                }
            }, () =>
            {
                if (r.attached && r.renderer != null)
                {
                    r.renderer.SetPropertyBlock(r.originalBlock);
                }
            }, () =>
            {
                if (r.mesh != null) { Destroy(r.mesh); }
                if (r.main != null) { Destroy(r.main); }
                if (r.back != null) { Destroy(r.back); }
                if (r.ownedMainSource != null) { Destroy(r.ownedMainSource); }
                if (r.ownedBackSource != null) { Destroy(r.ownedBackSource); }
            }, () =>
            {
                if (r.component != null)
                {
                    RingSourceLease lease = r.component.GetComponent<RingSourceLease>();
                    if (lease == null)
                    {
                        lease = r.component.gameObject.AddComponent<RingSourceLease>();
                    }
                    lease.Own(r.main);
                    lease.Own(r.back);
                    lease.Own(r.mesh);
                    lease.Own(r.ownedMainSource);
                    lease.Own(r.ownedBackSource);
                }
                Debug.LogWarning(Prefix + "rollback incomplete; resources retained until ring destruction");
            }, e => Debug.LogError(Prefix + "rollback stage failed: " + e));
            // Set only after Run returns, so a throwing Run leaves the ring eligible for another
            // Release.
            r.released = true;
        }

        /// <summary>
        /// Unhooks the static camera events first, then disposes the glow controller, then releases
        /// each ring. Each ring has its own try, so one failure does not stop the others.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            if (glow != null)
            {
                glow.Dispose();
                glow = null;
            }
            foreach (RingState r in rings)
            {
                try
                {
                    Release(r);
                }
                catch (Exception clean)
                {
                    Debug.LogError(Prefix + "teardown error after rollback attempt: " + clean);
                }
            }
            rings.Clear();
        }
        /// <summary>
        /// Per-ring data that Attach builds, Paint and Synchronize update, and Release undoes.
        /// </summary>
        internal sealed class RingState
        {
            public Component component;
            public MeshFilter filter;
            public MeshRenderer renderer;
            /// <summary>
            /// originalMesh and originalBlock are what Release restores; mesh is the rebuilt mesh
            /// that Synchronize keeps in place.
            /// </summary>
            public Mesh originalMesh, mesh;
            public Material originalMaterial;
            public MaterialPropertyBlock originalBlock, overrides;
            public Texture2D main, back;
            public double[] lightRow;
            public double[] radialFractions;
            public int[] radialIndices;
            /// <summary>
            /// Last quantised light level per texel, indexed y·width + x, used by Paint to skip
            /// unchanged texels.
            /// </summary>
            public ushort[] previousLevels;
            public Color32[] mainProfile;
            public Color32[] backProfile;
            public Color32[] mainPixels;
            public Color32[] backPixels;
            public double inner,
            outer;
            public double[] cos, sin;
            /// <summary>
            /// Textures loaded from PNG files by ResolveSource; these are destroyed on release,
            /// unlike textures taken from the ring component.
            /// </summary>
            public Texture2D ownedMainSource, ownedBackSource;
            public Texture sourceMain, sourceBack;
            /// <summary>
            /// attached marks that the mesh swap happened; released makes Release run at most once
            /// per ring.
            /// </summary>
            public bool attached,
            released;
        }
    }

    /// <summary>
    /// Holds Unity objects on the ring's GameObject and destroys them when that component is
    /// destroyed.
    /// </summary>
    public sealed class RingSourceLease : MonoBehaviour
    {
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Ignores null and objects it already holds, so repeated handoffs do not destroy anything
        /// twice.
        /// </summary>
        public void Own(UnityEngine.Object texture) { if (texture != null && !owned.Contains(texture)) { owned.Add(texture); } }
        private void OnDestroy() { foreach (UnityEngine.Object o in owned) { if (o != null) { Destroy(o); } } owned.Clear(); }
    }
}
