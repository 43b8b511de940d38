/*
 * Computes light reflected from planetary rings onto body surfaces, the active vessel and clouds,
 * using a surface shader that it loads by reflection from the MunGlow types. Create builds an
 * instance only when those types and an enabled settings file are present. Tick is called
 * repeatedly with the ring states and bodies: each update interval it rebuilds a grid of ring
 * emitters, aims up to four directional lights at the vessel, and bakes at most one body's
 * irradiance texture into an overlay renderer parented to that body's own mesh. BeginCamera and
 * EndCamera must be paired for each camera; they push and restore the lights' culling mask and
 * enabled state. TryCloudLight serves per-height samples from the latest emitters, and Dispose
 * destroys everything the instance created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Pelrovia.InnerMinmus.RingShadows;

// Optional RingShadows-adjacent subsystem; without MunGlow only RingGlow is disabled,
// ring shadows are unaffected.
internal sealed class RingGlowController : IDisposable
{
    private const string Prefix = "[bIM RingGlow] ";

    /// <summary>
    /// Returns null instead of throwing when the MunGlow type is missing or comes from another
    /// assembly, when MoonSurface is missing (the only case that logs), when RingGlowSettings.cfg
    /// is absent, or when "enabled" is below 0.5. A file without an "enabled" key counts as
    /// enabled, and "enabled = false" parses to 0, which returns null.
    /// </summary>
    public static RingGlowController Create(GameObject owner, string root)
    {
        Type mg = RingShadowsAddon.TypeNamed("MunGlow");
        Type ms = RingShadowsAddon.TypeNamed("MoonSurface");
        if (mg == null || mg.Assembly.GetName().Name != "MunGlow") return null;
        if (ms == null) { Debug.LogWarning(Prefix + "MunGlow surface API unavailable; RingGlow disabled, ring shadows unchanged"); return null; }
        string path = Path.Combine(root, "RingGlowSettings.cfg");
        if (!File.Exists(path)) return null;
        Dictionary<string, double> c = ReadSettings(path);
        if (Value(c, "enabled", 1, 0, 1) < 0.5) return null;
        return new RingGlowController(owner, mg, ms, c);
    }

    /// <summary>
    /// Per-body receiver state. Native and Filter belong to the body's own renderer; Object,
    /// Renderer and OverlayFilter are the overlay created here. Mesh records which native mesh Map
    /// was built for, so a changed sharedMesh forces a rebuild. Skip is the blocker index handed to
    /// RingRadiance.Sample (0, 1 or 2, as passed from Tick), and Pixels is a reused width*height
    /// buffer.
    /// </summary>
    private sealed class Surface
    {
        public object Body;
        public int Skip;
        public MeshRenderer Native;
        public MeshRenderer Renderer;
        public MeshFilter Filter;
        public Mesh Mesh;
        public GameObject Object;
        public Material Material;
        public Texture2D Texture;
        public Color[] Pixels;
        public SurfaceUvMap Map;
        public readonly ReceiverRevision<Mesh, SurfaceUvMap> Revision = new ReceiverRevision<Mesh, SurfaceUvMap>();
        public bool Baked;
        public MeshFilter OverlayFilter;
        /// <summary>
        /// Realtime timestamps set by SuspendSurface to throttle retries (2 s) and warnings (10 s).
        /// </summary>
        public float RetryAfter;
        public float NextWarning;
    }
    private readonly List<Surface> surfaces = new List<Surface>();
    /// <summary>
    /// Per-body realtime before which TryAddSurface will not call AddSurface again after it threw.
    /// </summary>
    private readonly Dictionary<object, float> surfaceRetries = new Dictionary<object, float>();
    private readonly GameObject owner;
    private readonly Type munGlowType, moonSurfaceType;
    private RingCloudBridge cloudBridge;
    private object cloudHost;
    /// <summary>
    /// Disabled component added to owner only so that its non-public LoadShader can be invoked; it
    /// is destroyed in Dispose.
    /// </summary>
    private Component shaderLease;
    private Shader shader;
    private Light[] lights;
    private RingEmitter[] emitters = new RingEmitter[0];
    private readonly List<RingEmitter> emitterBuffer = new List<RingEmitter>();
    /// <summary>
    /// Fixed slots: 0 for the Kerbin body at the origin, 1 and 2 for the Mun and Minmus bodies
    /// relative to it. A slot with radius 0 is ignored when emitters are built.
    /// </summary>
    private GlowOccluder[] blockers = new GlowOccluder[3];
    private D3[] groupColours, groupDirections;
    /// <summary>
    /// cursor is the round-robin index into surfaces that picks which body Tick tries to bake next.
    /// </summary>
    private int angular = 16, radial = 2, width = 64, height = 32, groups = 2, cursor;
    private double albedo = .45, opacity = .35, surfaceExposure = 6, receiverExposure = 6, ceiling = .06, cloudExposure = 12, cloudCeiling = .12;
    private float interval = .5f, nextUpdate;
    private bool disposed, failed, active, announced;
    /// <summary>
    /// Last state applied by SetLights; BeginCamera saves it so EndCamera can restore it.
    /// </summary>
    private int currentMask; private bool currentAllowed;
    /// <summary>
    /// Keyed by the exact height value, and cleared by Tick on every update.
    /// </summary>
    private readonly Dictionary<double, CloudLight> cloudSamples = new Dictionary<double, CloudLight>();
    private struct Scope { public Camera Camera; public int Mask; public bool Allowed; }
    private readonly Stack<Scope> cameraScopes = new Stack<Scope>();

    /// <summary>
    /// Each setting is clamped by Value, overwriting the field defaults. height is always half of
    /// width, so surfaceWidth = 100 gives a 100x50 texture; fractional counts truncate, so 12.7
    /// angular samples become 12. receiverLights = 0 gives empty light arrays and no receiver
    /// lights. The cloud bridge is created only when cloudLightingEnabled exceeds 0.5.
    /// </summary>
    private RingGlowController(GameObject gameObject, Type mg, Type ms, Dictionary<string, double> settings)
    {
        owner = gameObject; munGlowType = mg; moonSurfaceType = ms;
        angular = (int)Value(settings, "angularSamples", 16, 8, 64);
        radial = (int)Value(settings, "radialSamples", 2, 1, 4);
        width = (int)Value(settings, "surfaceWidth", 64, 32, 256); height = width / 2;
        groups = (int)Value(settings, "receiverLights", 2, 0, 4);
        albedo = Value(settings, "albedo", .45, 0, 1); opacity = Value(settings, "opticalCoverage", .35, 0, 1);
        surfaceExposure = Value(settings, "surfaceExposure", 6, 0, 50); receiverExposure = Value(settings, "receiverExposure", 6, 0, 50);
        ceiling = Value(settings, "maximumReceiverIntensity", .06, 0, .25); interval = (float)Value(settings, "updateInterval", .5, .2, 5);
        lights = new Light[groups]; groupColours = new D3[groups]; groupDirections = new D3[groups];
        cloudExposure = Value(settings, "cloudExposure", 12, 0, 50); cloudCeiling = Value(settings, "maximumCloudIntensity", .12, 0, .5);
        if (Value(settings, "cloudLightingEnabled", 1, 0, 1) > .5) cloudBridge = RingCloudBridge.Create(this, mg);
        Debug.Log(Prefix + "MunGlow detected; optional bIM subsystem ready");
    }

    /// <summary>
    /// Drops text after "//", splits each line at its first '=', and matches keys
    /// case-insensitively. Values must parse as invariant-culture doubles or as true/false (stored
    /// as 1/0). Other lines are skipped, and a later duplicate key overwrites an earlier one. A
    /// missing file yields an empty dictionary, so every setting falls back to its default.
    /// </summary>
    private static Dictionary<string,double> ReadSettings(string path)
    {
        Dictionary<string,double> result = new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Split(new[]{"//"}, StringSplitOptions.None)[0].Trim();
            int equal = line.IndexOf('=');
            if (equal < 0) continue;
            string k = line.Substring(0,equal).Trim(), v = line.Substring(equal+1).Trim();
            double n;
            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) result[k] = n;
            else { bool b; if (bool.TryParse(v, out b)) result[k] = b ? 1 : 0; }
        }
        return result;
    }
    /// <summary>
    /// A missing key uses fallback, and the result is clamped to [min, max]; angularSamples = 100
    /// becomes 64, and surfaceWidth = 10 becomes 32.
    /// </summary>
    private static double Value(Dictionary<string,double> values, string key, double fallback, double min, double max)
    { double value; return Math.Max(min, Math.Min(max, values.TryGetValue(key, out value) ? value : fallback)); }

    /// <summary>
    /// False when the static "instance" is not an enabled Behaviour or its "broken" flag is true.
    /// The "on" field counts as true unless it reads as the bool false, so a missing field counts
    /// as on.
    /// </summary>
    private bool MunGlowEnabled()
    {
        object instance = RingShadowsAddon.Read(munGlowType, "instance");
        Behaviour behaviour = instance as Behaviour;
        if (behaviour == null || !behaviour.enabled) return false;
        object broken = RingShadowsAddon.Read(instance, "broken"); if (broken is bool && (bool)broken) return false;
        object on = RingShadowsAddon.Read(instance, "on"); return !(on is bool) || (bool)on;
    }

    /// <summary>
    /// Caches the shader after the first success. Every mismatch (loader signature, shader name,
    /// unsupported shader, missing _LightTex/_Brightness/_FilterColor) throws, which reaches Tick's
    /// outer catch and disables the subsystem for good. The temporary material exists only to probe
    /// those properties.
    /// </summary>
    private bool EnsureShader()
    {
        if (shader != null) return true;
        MethodInfo load = moonSurfaceType.GetMethod("LoadShader", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (load == null || load.ReturnType != typeof(Shader)) throw new NotSupportedException("MunGlow surface loader ABI changed");
        if (shaderLease == null)
        {
            // The lease is disabled and its "Active" field cleared when present, so the component
            // only hosts LoadShader.
            shaderLease = owner.AddComponent(moonSurfaceType);
            ((Behaviour)shaderLease).enabled = false;
            FieldInfo active = moonSurfaceType.GetField("Active");
            if (active != null) active.SetValue(shaderLease, false);
        }
        shader = load.Invoke(shaderLease, null) as Shader;
        if (shader == null || shader.name != "MunGlow/ReflectedSurface" || !shader.isSupported)
            throw new NotSupportedException("MunGlow reflected surface shader unavailable");
        Material material = new Material(shader);
        bool ok = material.HasProperty("_LightTex") && material.HasProperty("_Brightness") && material.HasProperty("_FilterColor");
        UnityEngine.Object.Destroy(material);
        if (!ok) throw new NotSupportedException("MunGlow surface shader ABI changed");
        return true;
    }

    /// <summary>
    /// Order matters: blockers must be filled before BuildEmitters, and emitters must exist before
    /// the receiver lights and Bake use them. Overlay visibility is resynced on every call, but the
    /// heavy work runs once per interval of realtime. An exception outside the per-surface try sets
    /// failed; from then on Tick returns at once, with surfaces and lights off.
    /// </summary>
    public void Tick(List<RingShadowsAddon.RingState> rings, object kerbin, object sun, object mun, object minmus, double scale)
    {
        if (disposed || failed) return;
        try
        {
            bool canBake = rings.Count > 0 && kerbin != null && sun != null && MunGlowEnabled();
            active = canBake;
            if (!canBake) { SetSurfaces(false); SetLights(0, false); return; }
            // An overlay shows only when it is baked, the native renderer is enabled, and the
            // native filter still holds the mesh its UV map was built from; otherwise the baked
            // texture would be drawn on a mismatched mesh.
            foreach (Surface s in surfaces) if (s.Renderer != null) s.Renderer.enabled = s.Baked && s.Native != null && s.Native.enabled && s.Filter != null && s.Filter.sharedMesh == s.Mesh;
            // With interval 0.5, an update at t = 10.0 blocks further work until t = 10.5.
            if (Time.realtimeSinceStartup < nextUpdate) return;
            nextUpdate = Time.realtimeSinceStartup + interval;
            if (!EnsureShader()) return;
            D3 centre = RingShadowsAddon.Position(kerbin), toSun = RingShadowsAddon.Position(sun) - centre;
            double sunRadius = RingShadowsAddon.Radius(sun);
            // Positions are taken relative to the Kerbin body's centre, so it sits at the origin.
            // An absent Mun or Minmus gets radius 0 and is skipped as a blocker.
            blockers[0] = new GlowOccluder(new D3(0,0,0), RingShadowsAddon.Radius(kerbin));
            blockers[1] = new GlowOccluder(mun == null ? new D3(0,0,0) : RingShadowsAddon.Position(mun) - centre, mun == null ? 0 : RingShadowsAddon.Radius(mun));
            blockers[2] = new GlowOccluder(minmus == null ? new D3(0,0,0) : RingShadowsAddon.Position(minmus) - centre, minmus == null ? 0 : RingShadowsAddon.Radius(minmus));
            BuildEmitters(rings, kerbin, toSun, sunRadius, scale);
            // cloudHost is set and the cloud cache cleared on each update, so TryCloudLight
            // samples the emitters just built.
            cloudHost = kerbin; cloudSamples.Clear(); UpdateReceiverLights(centre);
            PruneSurfaces();
            TryAddSurface(kerbin, 0);
            if (mun != null) TryAddSurface(mun, 1);
            if (minmus != null) TryAddSurface(minmus, 2);
            // cursor advances before use, so with three surfaces and cursor 0 the order tried is
            // 1, 2, 0. The break means at most one surface is baked per update. A surface whose
            // native renderer is not visible is hidden and skipped, and a surface that throws is
            // only suspended.
            for (int i = 0; i < surfaces.Count; i++)
            {
                cursor = (cursor + 1) % surfaces.Count; Surface s = surfaces[cursor];
                if (s.Native == null || !s.Native.enabled || !s.Native.gameObject.activeInHierarchy || !s.Native.isVisible)
                { if (s.Renderer != null) s.Renderer.enabled = false; continue; }
                try { if (RefreshSurface(s)) { Bake(s, centre, scale); break; } }
                catch (Exception exception) { SuspendSurface(s, exception.GetBaseException().Message); }
            }
            if (!announced) { announced = true; Debug.Log(Prefix + "active: distributed ring reflection; MunGlow surface shader + " + groups + " flight lights"); }
        }
        catch(Exception ex)
        {
            failed = true;
            active = false;
            SetSurfaces(false);
            SetLights(0, false);
            Debug.LogWarning(Prefix + "disabled without affecting ring shadows: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Splits each ring into angular x radial sectors and places an emitter at the sector's
    /// mid-angle and at the RMS of its inner and outer radii. For example, with inner 1, outer 3
    /// and radial 2, sector 0 spans 1..2 and sits at sqrt((1+4)/2) ≈ 1.58. u and v are the ring
    /// transform's right and forward vectors converted with scale, and |u×v| scales the sector area
    /// into world units.
    /// </summary>
    private void BuildEmitters(List<RingShadowsAddon.RingState> rings, object kerbin, D3 sun, double sunRadius, double scale)
    {
        emitterBuffer.Clear(); Transform k = RingShadowsAddon.Scaled(kerbin); double sunSquared = D3.Dot(sun, sun);
        foreach (RingShadowsAddon.RingState state in rings)
        {
            if (state.component == null || state.mainProfile == null) continue;
            Transform rt = state.component.transform;
            D3 centre = RingShadowsAddon.FromV(rt.position - k.position, scale), u = RingShadowsAddon.FromV(rt.TransformVector(Vector3.right), scale), v = RingShadowsAddon.FromV(rt.TransformVector(Vector3.forward), scale);
            double areaScale = D3.Cross(u,v).Length; Color tint = Color.white; object value = RingShadowsAddon.Read(state.component, "color");
            if (value is Color) tint = (Color)value;
            for (int a = 0; a < angular; a++)
            for (int r = 0; r < radial; r++)
            {
                double angle = 2*Math.PI*(a+.5)/angular, inner = state.inner + (state.outer-state.inner)*r/radial, outer = state.inner + (state.outer-state.inner)*(r+1)/radial;
                double radius = Math.Sqrt((inner*inner+outer*outer)*.5); D3 point = centre + (u*Math.Cos(angle) + v*Math.Sin(angle))*radius, toSun = sun - point;
                double distance = toSun.Length, visible = 1;
                // Visibility multiplies the sun fractions left by each active blocker, so two
                // half-eclipsing blockers give 0.25.
                foreach (GlowOccluder blocker in blockers) if (blocker.Radius > 0) visible *= EclipseMath.Visible(point, sun, sunRadius, blocker.Point, blocker.Radius);
                double area = RingRadiance.SectorArea(inner, outer, angular, areaScale);
                // Reflected strength is albedo × coverage × area / π × visibility, scaled by the
                // inverse square of the sector's own sun distance relative to the planet's.
                double constant = albedo * opacity * area / Math.PI * visible * sunSquared / (distance*distance);
                // The profile runs from the outer edge (index 0) to the inner edge (last index).
                // With 256 entries, a radius halfway across gives round(127.5) = 128, clamped to
                // the array bounds.
                int index = (int)Math.Round((state.outer-radius)/(state.outer-state.inner)*(state.mainProfile.Length-1)); index = Math.Max(0, Math.Min(state.mainProfile.Length-1, index));
                // Profile alpha and tint alpha both scale strength; each colour channel is then
                // raised to the power 2.2 before tinting.
                Color32 main = state.mainProfile[index]; constant *= main.a/255.0 * tint.a;
                emitterBuffer.Add(new RingEmitter { Point = point, ToSun = toSun * (1/distance), Radiance = new D3(Math.Pow(main.r/255.0,2.2)*tint.r*constant, Math.Pow(main.g/255.0,2.2)*tint.g*constant, Math.Pow(main.b/255.0,2.2)*tint.b*constant) });
            }
        }
        // emitterBuffer is reused between builds, while emitters receives a new array each time.
        emitters = emitterBuffer.ToArray();
    }

    /// <summary>
    /// A success clears any backoff for the body. A failure removes any partial Surface, because
    /// AddSurface adds to the list before building its map, and blocks retries for 5 s.
    /// </summary>
    private void TryAddSurface(object body, int skip)
    {
        float retry;
        if (surfaceRetries.TryGetValue(body, out retry) && Time.realtimeSinceStartup < retry) return;
        try { AddSurface(body, skip); surfaceRetries.Remove(body); }
        catch (Exception exception)
        {
            for (int i = surfaces.Count - 1; i >= 0; i--) if (surfaces[i].Body == body) { DisposeSurface(surfaces[i]); surfaces.RemoveAt(i); }
            surfaceRetries[body] = Time.realtimeSinceStartup + 5f;
            Debug.LogWarning(Prefix + RingShadowsAddon.BodyName(body) + " surface deferred; other receivers remain active: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Drops surfaces whose created objects are gone, or whose body's scaled transform now carries
    /// a different MeshRenderer; TryAddSurface can then build a fresh one in the same Tick. cursor
    /// resets when it falls out of range.
    /// </summary>
    private void PruneSurfaces()
    {
        for (int i = surfaces.Count - 1; i >= 0; i--)
        {
            Surface s = surfaces[i];
            Transform t = RingShadowsAddon.Scaled(s.Body);
            if (s.Native == null || s.Filter == null || s.Object == null || s.Renderer == null || t == null || t.GetComponent<MeshRenderer>() != s.Native)
            { DisposeSurface(s); surfaces.RemoveAt(i); }
        }
        if (cursor >= surfaces.Count) cursor = 0;
    }
    /// <summary>
    /// Returns true when the surface is ready to bake. While suspended it returns false until
    /// RetryAfter, and an unchanged mesh with a map returns true at once. A new native mesh hides
    /// the overlay, rebuilds the UV map through Revision, and points the overlay at the new mesh
    /// with one material per submesh.
    /// </summary>
    private bool RefreshSurface(Surface s)
    {
        if (Time.realtimeSinceStartup < s.RetryAfter) return false;
        Mesh mesh = s.Filter == null ? null : s.Filter.sharedMesh;
        if (mesh == null) { SuspendSurface(s, "native mesh temporarily unavailable"); return false; }
        if (mesh == s.Mesh && s.Map != null) return true;
        s.Baked = false;
        if (s.Renderer != null) s.Renderer.enabled = false;
        Exception error;
        if (!s.Revision.TryUpdate(mesh, m => new SurfaceUvMap(m, width, height), out error))
        {
            SuspendSurface(s, error == null ? "waiting for receiver mesh" : error.Message); return false;
        }
        s.Map = s.Revision.Lookup; s.Mesh = mesh; s.OverlayFilter.sharedMesh = mesh;
        Material[] materials = new Material[Math.Max(1, mesh.subMeshCount)];
        for (int i = 0; i < materials.Length; i++) materials[i] = s.Material;
        s.Renderer.sharedMaterials = materials;
        Debug.Log(Prefix + RingShadowsAddon.BodyName(s.Body) + " receiver UV map rebuilt after native mesh change");
        return true;
    }
    /// <summary>
    /// Hides and unbakes the surface and allows a retry after 2 s, but warns at most every 10 s;
    /// failures at t = 0, 2, 4 … log only at 0, 10, 20.
    /// </summary>
    private void SuspendSurface(Surface surface, string reason)
    {
        surface.Baked = false; if (surface.Renderer != null) surface.Renderer.enabled = false;
        surface.RetryAfter = Time.realtimeSinceStartup + 2f;
        if (Time.realtimeSinceStartup >= surface.NextWarning)
        {
            surface.NextWarning = Time.realtimeSinceStartup + 10f;
            Debug.LogWarning(Prefix + RingShadowsAddon.BodyName(surface.Body) + " surface waiting; RingGlow remains active: " + reason);
        }
    }
    /// <summary>
    /// Destroys only objects created here; the native renderer and mesh are untouched, and the
    /// overlay's MeshFilter and MeshRenderer go with Object.
    /// </summary>
    private static void DisposeSurface(Surface s)
    {
        if (s.Renderer != null) s.Renderer.enabled = false;
        if (s.Object != null) UnityEngine.Object.Destroy(s.Object);
        if (s.Material != null) UnityEngine.Object.Destroy(s.Material);
        if (s.Texture != null) UnityEngine.Object.Destroy(s.Texture);
    }

    /// <summary>
    /// Does nothing when the body already has a surface or lacks a scaled transform, a renderer or
    /// a mesh. It needs the shader from EnsureShader to build its material. The texture is linear
    /// RGBAHalf without mipmaps, and render queue 2900 draws after opaque geometry (2000) but
    /// before the transparent queue (3000).
    /// </summary>
    private void AddSurface(object body, int skip)
    {
        foreach (Surface old in surfaces) if (old.Body == body) return;
        Transform t = RingShadowsAddon.Scaled(body);
        if (t == null) return;
        MeshRenderer native = t.GetComponent<MeshRenderer>();
        if (native == null) return;
        MeshFilter filter = native.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null) return;
        Surface surface = new Surface { Body = body, Skip = skip, Native = native, Filter = filter, Mesh = filter.sharedMesh };
        surfaces.Add(surface);
        Exception mapError;
        if (!surface.Revision.TryUpdate(surface.Mesh, m => new SurfaceUvMap(m, width, height), out mapError))
            throw mapError ?? new InvalidOperationException("surface mesh not ready");
        surface.Map = surface.Revision.Lookup;
        surface.Pixels = new Color[width*height];
        surface.Texture = new Texture2D(width, height, TextureFormat.RGBAHalf, false, true) { name = "bIM RingGlow irradiance", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        surface.Material = new Material(shader) { name = "bIM RingGlow surface" };
        surface.Material.SetTexture("_LightTex", surface.Texture); surface.Material.SetColor("_FilterColor", Color.white); surface.Material.SetFloat("_Brightness", 1);
        surface.Material.renderQueue = 2900;
        surface.Object = new GameObject("bIM RingGlow " + RingShadowsAddon.BodyName(body)); surface.Object.layer = native.gameObject.layer;
        // worldPositionStays false keeps the overlay at the native transform's own position,
        // rotation and scale, so the shared mesh lines up with the body.
        surface.Object.transform.SetParent(native.transform, false);
        surface.OverlayFilter = surface.Object.AddComponent<MeshFilter>(); surface.OverlayFilter.sharedMesh = surface.Mesh;
        surface.Renderer = surface.Object.AddComponent<MeshRenderer>(); surface.Renderer.enabled = false;
        Material[] materials = new Material[Math.Max(1, surface.Mesh.subMeshCount)];
        for (int i = 0; i < materials.Length; i++) materials[i] = surface.Material;
        surface.Renderer.sharedMaterials = materials;
    }

    /// <summary>
    /// Black for texels with no mesh point. Otherwise the map's point and normal are carried into
    /// Kerbin-relative space, ring light is sampled and scaled by surfaceExposure, and the colour
    /// is compressed so its brightest channel stays at most 0.15 while keeping hue; a peak of 0.6
    /// is scaled by 0.25.
    /// </summary>
    private void Bake(Surface surface, D3 centre, double scale)
    {
        Transform nativeTransform = surface.Native.transform;
        D3 bodyCentre = RingShadowsAddon.Position(surface.Body) - centre;
        for (int i = 0; i < surface.Pixels.Length; i++)
        {
            if (!surface.Map.Valid[i]) { surface.Pixels[i] = Color.black; continue; }
            // TransformVector applies rotation and scale without translation, giving an offset
            // from the body centre. Normals use TransformDirection (rotation only) and are
            // renormalised.
            Vector3 local = nativeTransform.TransformVector(surface.Map.Points[i]);
            D3 point = bodyCentre + RingShadowsAddon.FromV(local, scale);
            D3 normal = RingShadowsAddon.FromV(nativeTransform.TransformDirection(surface.Map.Normals[i]).normalized, 1);
            D3 radiance = RingRadiance.Sample(emitters, point, normal, true, blockers, surface.Skip) * surfaceExposure;
            double peak = Math.Max(radiance.x, Math.Max(radiance.y, radiance.z));
            double displayCompression = peak > .15 ? .15 / peak : 1;
            surface.Pixels[i] = new Color((float)(radiance.x*displayCompression), (float)(radiance.y*displayCompression), (float)(radiance.z*displayCompression), 1);
        }
        // Apply(false, false) uploads without mipmaps and keeps the texture readable.
        surface.Texture.SetPixels(surface.Pixels); surface.Texture.Apply(false, false);
        surface.Baked = true; surface.Renderer.enabled = active && surface.Native.enabled;
    }

    /// <summary>
    /// Runs only in the flight scene outside map view, with an active vessel that exposes
    /// GetWorldPos3D; otherwise lights are switched off. Emitter i belongs to angular slot
    /// (i/radial) % angular, and group = slot × groups / angular, so with 16 slots and 2 groups,
    /// slots 0–7 feed light 0 and 8–15 feed light 1.
    /// </summary>
    private void UpdateReceiverLights(D3 centre)
    {
        object flight = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("HighLogic"), "LoadedSceneIsFlight");
        object map = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("MapView"), "MapIsEnabled");
        if (!(flight is bool) || !(bool)flight || (map is bool && (bool)map)) { SetLights(0,false); return; }
        object vessel = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("FlightGlobals"), "ActiveVessel");
        if (vessel == null) { SetLights(0,false); return; }
        MethodInfo position = vessel.GetType().GetMethod("GetWorldPos3D", Type.EmptyTypes);
        if (position == null) { SetLights(0,false); return; }
        object p = position.Invoke(vessel, null);
        D3 receiver = new D3(Convert.ToDouble(RingShadowsAddon.Read(p, "x")), Convert.ToDouble(RingShadowsAddon.Read(p, "y")), Convert.ToDouble(RingShadowsAddon.Read(p, "z"))) - centre;
        for (int g=0; g<groups; g++) { groupColours[g] = new D3(0,0,0); groupDirections[g] = new D3(0,0,0); }
        for (int i=0;i<emitters.Length;i++)
        {
            int group = groups == 0 ? 0 : ((i/radial)%angular)*groups/angular;
            if (groups == 0) break;
            D3 contribution = RingRadiance.Contribution(emitters[i], receiver, new D3(0,0,0), false, blockers, -1) * receiverExposure;
            D3 direction = emitters[i].Point - receiver;
            double distance = direction.Length, brightness = contribution.x*.2126 + contribution.y*.7152 + contribution.z*.0722;
            // A group's direction sums emitter directions weighted by Rec. 709 luminance over
            // distance; emitters within 1 unit add colour but no direction.
            groupColours[group] += contribution; if (distance > 1) groupDirections[group] += direction * (brightness/distance);
        }
        double brightest = 0;
        foreach (D3 c in groupColours) brightest += Math.Max(c.x, Math.Max(c.y, c.z));
        // When the summed group peaks exceed the ceiling, every light scales down together: with
        // ceiling 0.06 and peaks 0.05 and 0.03, tone = 0.75, giving intensities 0.0375 and 0.0225.
        double tone = brightest > ceiling ? ceiling/brightest : 1;
        for (int g=0; g<groups; g++)
        {
            double peak = Math.Max(groupColours[g].x, Math.Max(groupColours[g].y, groupColours[g].z));
            if (lights[g] == null)
            {
                GameObject light = new GameObject("bIM RingGlow receiver " + g);
                light.transform.SetParent(owner.transform, false);
                lights[g] = light.AddComponent<Light>(); lights[g].type = LightType.Directional; lights[g].shadows = LightShadows.None; lights[g].renderMode = LightRenderMode.ForcePixel; lights[g].enabled = false;
            }
            // Lights are created lazily and disabled. A near-zero group gets intensity 0, which
            // keeps it off in SetLights.
            if (peak < 1e-9 || groupDirections[g].Length < 1e-12) { lights[g].intensity = 0; continue; }
            D3 direction = groupDirections[g] * (1/groupDirections[g].Length);
            // A directional light shines along its forward axis, so the negated direction aims it
            // from the emitters toward the vessel.
            lights[g].transform.rotation = Quaternion.LookRotation(new Vector3((float)-direction.x,(float)-direction.y,(float)-direction.z));
            // The colour is normalised so its largest channel is 1, and intensity carries the
            // magnitude.
            lights[g].color = new Color((float)(groupColours[g].x/peak), (float)(groupColours[g].y/peak), (float)(groupColours[g].z/peak), 1);
            lights[g].intensity = (float)(peak*tone);
        }
    }

    /// <summary>
    /// Succeeds only while active, with emitters, positive cloud exposure and ceiling, in flight
    /// outside map view, and with the vessel's mainBody equal to cloudHost. The cache is checked
    /// before the vessel lookup, so within one update a given height returns its first sample. The
    /// sample sits along the vessel's up vector at body radius plus max(1, height); height 0
    /// samples at radius + 1.
    /// </summary>
    internal bool TryCloudLight(double height, out CloudLight light)
    {
        light = default(CloudLight);
        if (disposed || failed || !active || cloudHost == null || emitters.Length == 0 || cloudExposure <= 0 || cloudCeiling <= 0) return false;
        object flight = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("HighLogic"), "LoadedSceneIsFlight"), map = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("MapView"), "MapIsEnabled");
        if (!(flight is bool) || !(bool)flight || (map is bool && (bool)map)) return false;
        if (cloudSamples.TryGetValue(height, out light)) return true;
        object vessel = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("FlightGlobals"), "ActiveVessel");
        if (vessel == null || RingShadowsAddon.Read(vessel, "mainBody") != cloudHost) return false;
        MethodInfo position = vessel.GetType().GetMethod("GetWorldPos3D", Type.EmptyTypes);
        if (position == null) return false;
        object p = position.Invoke(vessel, null);
        D3 receiver = new D3(Convert.ToDouble(RingShadowsAddon.Read(p, "x")), Convert.ToDouble(RingShadowsAddon.Read(p, "y")), Convert.ToDouble(RingShadowsAddon.Read(p, "z"))) - RingShadowsAddon.Position(cloudHost);
        D3 up = CloudLightMath.Unit(receiver); if (up.Length < .5) return false;
        D3 point = up * (RingShadowsAddon.Radius(cloudHost) + Math.Max(1, height));
        light = CloudLightMath.Sample(emitters, point, up, blockers, cloudExposure, cloudCeiling);
        cloudSamples[height] = light; return true;
    }

    /// <summary>
    /// Pushes the prior state, then allows lights only for a flight camera (by name, or
    /// FlightCamera.fetch.mainCamera) in flight outside map view while active. Their mask is the
    /// camera's culling mask without the "Scaled Scenery" layer. It must be paired with EndCamera
    /// for the same camera.
    /// </summary>
    public void BeginCamera(Camera camera)
    {
        if (disposed || camera == null) return;
        cameraScopes.Push(new Scope { Camera = camera, Mask = currentMask, Allowed = currentAllowed });
        object map = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("MapView"), "MapIsEnabled");
        object flight = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("HighLogic"), "LoadedSceneIsFlight");
        bool flightCamera = camera.name == "Camera 00" || camera.name == "Camera 01";
        object fetch = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("FlightCamera"), "fetch");
        flightCamera = flightCamera || RingShadowsAddon.Read(fetch, "mainCamera") == camera;
        bool allowed = active && !failed && flightCamera && flight is bool && (bool)flight && !(map is bool && (bool)map);
        // Keep the receiver lights off the scaled-space layer.
        int layer = LayerMask.NameToLayer("Scaled Scenery"); int mask = camera.cullingMask; if (layer >= 0) mask &= ~(1 << layer);
        SetLights(mask, allowed);
    }

    /// <summary>
    /// A camera that is not on top of the stack is ignored, leaving the stack unchanged. Otherwise
    /// the popped state restores whatever was active before the matching BeginCamera.
    /// </summary>
    public void EndCamera(Camera camera)
    {
        if (disposed || cameraScopes.Count == 0 || cameraScopes.Peek().Camera != camera) return;
        Scope scope = cameraScopes.Pop(); SetLights(scope.Mask, scope.Allowed);
    }

    /// <summary>
    /// The state is recorded even when no lights exist, and a light with zero intensity stays off
    /// even when allowed.
    /// </summary>
    private void SetLights(int mask, bool allowed) { currentMask = mask; currentAllowed = allowed; if (lights == null) return; foreach (Light light in lights) if (light != null) { light.cullingMask = mask; light.enabled = allowed && light.intensity > 0; } }

    private void SetSurfaces(bool value) { foreach (Surface surface in surfaces) if (surface.Renderer != null) surface.Renderer.enabled = value; }

    /// <summary>
    /// Idempotent; once disposed, Tick, TryCloudLight and the camera hooks return early. It
    /// destroys light GameObjects, overlays and the shader lease but leaves the loaded shader
    /// itself.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; active = false; SetLights(0,false); SetSurfaces(false);
        if (cloudBridge != null) cloudBridge.Dispose();
        cloudSamples.Clear();
        foreach (Surface surface in surfaces)
            DisposeSurface(surface);
        surfaces.Clear();
        surfaceRetries.Clear();
        if (lights != null) foreach (Light light in lights) if (light != null) UnityEngine.Object.Destroy(light.gameObject);
        if (shaderLease != null) UnityEngine.Object.Destroy(shaderLease);
        cameraScopes.Clear();
    }
}
