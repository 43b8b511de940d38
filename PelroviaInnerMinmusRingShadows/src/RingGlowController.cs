/*
 * Reflects sunlight off the rings onto Kerbin, the Mun and Minmus, and onto the active vessel and
 * clouds, through MunGlow's reflected-surface shader, which is reached by reflection. Create reads
 * a settings file and returns null unless MunGlow and its surface type are present. Tick runs
 * every frame but does its heavy work once per interval, in a fixed order: it places the three
 * body occluders, turns the ring profiles into point emitters, relights up to eight directional
 * flight lights, then bakes one body's irradiance texture in round-robin. BeginCamera and
 * EndCamera save and restore the light mask around each camera render. TryCloudLight serves
 * per-height cloud samples, cached until the next heavy update clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Pelrovia.InnerMinmus.RingShadows {
    /// <summary>
    /// RingGlow: optional MunGlow-compatible ring reflection and cloud lighting.
    /// It owns no save data and leaves the independent ring shadow untouched.
    /// </summary>
    internal sealed class RingGlowController : IDisposable {
        /// <summary>
        /// Prepended to every log line this class writes.
        /// </summary>
        const string Prefix = "[bIM RingGlow] ";
        readonly GameObject owner;
        readonly Type munGlowType;
        readonly Type moonSurfaceType;
        RingCloudBridge cloudBridge;
        object cloudHost;
        Component shaderLease;
        Shader shader;
        Light[] lights;
        /// <summary>
        /// Smoothed per-light colour and direction, indexed like lights and sized to groups;
        /// UpdateReceiverLights eases them toward each new target.
        /// </summary>
        D3[] lightColourState;
        D3[] lightDirectionState;
        readonly List<Surface> surfaces = new List<Surface>();
        /// <summary>
        /// Maps a body to the realtime before which TryAddSurface will not try it again; a failed
        /// AddSurface sets it five seconds ahead.
        /// </summary>
        readonly Dictionary<object, float> surfaceRetries = new Dictionary<object, float>();
        /// <summary>
        /// Holds the mask and enabled state that was in force before each camera began, so nested
        /// renders restore their outer state in order.
        /// </summary>
        readonly Stack<Scope> cameraScopes = new Stack<Scope>();
        readonly List<RingEmitter> emitterBuffer = new List<RingEmitter>();
        /// <summary>
        /// Keyed by the exact height asked for; Tick clears it on each heavy update, so each height
        /// is sampled at most once against the current emitters.
        /// </summary>
        readonly Dictionary<double, CloudLight> cloudSamples = new Dictionary<double, CloudLight>();
        RingEmitter[] emitters = new RingEmitter[0];
        /// <summary>
        /// Slot 0 is Kerbin at the origin, 1 the Mun, 2 Minmus, matching the skip index each
        /// surface is added with; a slot with radius 0 is ignored in BuildEmitters.
        /// </summary>
        GlowOccluder[] blockers = new GlowOccluder[3];
        /// <summary>
        /// cursor is the index of the surface last tried for baking; the bake loop advances it
        /// before each try.
        /// </summary>
        int cursor, angular = 16, radial = 2, width = 64, height = 32, groups = 2;
        double albedo = 0.45, opacity = 0.35, surfaceExposure = 6, receiverExposure = 6,
            ceiling = 0.06, receiverSmoothing = 1.5, cloudExposure = 12, cloudCeiling = 0.12;
        /// <summary>
        /// nextUpdate is the realtime gate for heavy work; lastLightUpdate gives the elapsed time
        /// used for light smoothing.
        /// </summary>
        float interval = .5f, nextUpdate, lastLightUpdate;
        /// <summary>
        /// Nothing in this class clears failed, so after one unhandled error Tick and TryCloudLight
        /// stay inert until a new controller is made.
        /// </summary>
        bool disposed, failed, active, announced;
        /// <summary>
        /// Last mask and enabled flag given to SetLights, saved by BeginCamera so EndCamera can
        /// restore them.
        /// </summary>
        int currentMask;
        bool currentAllowed;
        /// <summary>
        /// Why TryCloudLight last returned false; a later success does not clear it.
        /// </summary>
        internal string CloudReason = "";

        /// <summary>
        /// Returns null when MunGlow is absent or from another assembly, when MoonSurface is
        /// missing, when the settings file is absent, or when enabled is below 0.5; for example
        /// "enabled = false" reads as 0 and yields null, while a file with no enabled key uses the
        /// fallback 1.
        /// </summary>
        public static RingGlowController Create(GameObject owner, string root) {
            Type munGlow = RingShadowsAddon.TypeNamed("MunGlow");
            Type moonSurface = RingShadowsAddon.TypeNamed("MoonSurface");
            if (munGlow == null || munGlow.Assembly.GetName().Name != "MunGlow") {
                // Missing MunGlow is a normal configuration, not an error.
                return null;
            }
            if (moonSurface == null) {
                Debug.LogWarning(Prefix + "MunGlow surface API unavailable; RingGlow disabled, ring shadows unchanged");
                return null;
            }
            // The settings file is looked up in the given root folder.
            string path = Path.Combine(root, "RingGlowSettings.cfg");
            if (!File.Exists(path)) return null; // absent configuration is treated as disabled
            var settings = ReadSettings(path);
            if (Value(settings, "enabled", 1, 0, 1) < .5) return null;
            return new RingGlowController(owner, munGlow, moonSurface, settings);
        }

        /// <summary>
        /// Every setting is clamped by Value; height is always half of width, so a width of 100
        /// gives a 100x50 texture.
        /// </summary>
        RingGlowController(GameObject gameObject, Type munGlow, Type moonSurface,
            Dictionary<string, double> settings) {
            owner = gameObject; munGlowType = munGlow; moonSurfaceType = moonSurface;
            // The cast truncates, so 16.9 becomes 16 samples.
            angular = (int)Value(settings, "angularSamples", 16, 8, 64);
            radial = (int)Value(settings, "radialSamples", 2, 1, 4);
            width = (int)Value(settings, "surfaceWidth", 64, 32, 256);
            height = width / 2;
            // Zero is allowed; the light arrays are then empty and no flight lights are ever made.
            groups = (int)Value(settings, "receiverLights", 2, 0, 8);
            albedo = Value(settings, "albedo", .45, 0, 1);
            opacity = Value(settings, "opticalCoverage", .35, 0, 1);
            surfaceExposure = Value(settings, "surfaceExposure", 6, 0, 50);
            receiverExposure = Value(settings, "receiverExposure", 6, 0, 50);
            ceiling = Value(settings, "maximumReceiverIntensity", .06, 0, .25);
            interval = (float)Value(settings, "updateInterval", .5, .2, 5);
            receiverSmoothing = Value(settings, "receiverSmoothing", 1.5, 0, 10);
            lights = new Light[groups];
            lightColourState = new D3[groups]; lightDirectionState = new D3[groups];
            cloudExposure = Value(settings, "cloudExposure", 12, 0, 50);
            cloudCeiling = Value(settings, "maximumCloudIntensity", .12, 0, .5);
            // Without this setting cloudBridge stays null, but Tick still sets cloudHost, so
            // TryCloudLight can still sample.
            if (Value(settings, "cloudLightingEnabled", 1, 0, 1) > .5)
                cloudBridge = RingCloudBridge.Create(this, munGlow);
            Debug.Log(Prefix + "MunGlow detected; optional bIM subsystem ready");
        }

        /// <summary>
        /// Each line loses everything after "//", splits at its first "=", and keeps the value if
        /// it parses as an invariant-culture number or as true/false (1/0); other lines are
        /// skipped. Keys ignore case and a later duplicate overwrites an earlier one. For example
        /// "albedo = 0.6 // brighter" stores albedo = 0.6, while "a = b = c" stores nothing.
        /// </summary>
        static Dictionary<string, double> ReadSettings(string path) {
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return values;
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim();
                int i = line.IndexOf('='); if (i < 0) continue;
                string key = line.Substring(0, i).Trim(), text = line.Substring(i + 1).Trim();
                double parsed;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    values[key] = parsed;
                else {
                    bool b;
                    if (bool.TryParse(text, out b)) values[key] = b ? 1 : 0;
                }
            }
            return values;
        }
        /// <summary>
        /// Uses the fallback when the key is absent, then clamps into [min, max]; albedo 1.4
        /// becomes 1 and surfaceWidth 16 becomes 32.
        /// </summary>
        static double Value(Dictionary<string, double> values, string key, double fallback,
            double min, double max) {
            double v;
            return Math.Max(min, Math.Min(max, values.TryGetValue(key, out v) ? v : fallback));
        }

        /// <summary>
        /// MunGlow counts as on only when its static instance is an enabled Behaviour and its
        /// broken flag is not true; a missing or non-bool on field is read as on.
        /// </summary>
        bool MunGlowEnabled() {
            var instance = RingShadowsAddon.Read(munGlowType, "instance");
            var behaviour = instance as Behaviour;
            if (behaviour == null || !behaviour.enabled) return false;
            object broken = RingShadowsAddon.Read(instance, "broken");
            if (broken is bool && (bool)broken) return false;
            object on = RingShadowsAddon.Read(instance, "on");
            return !(on is bool) || (bool)on;
        }

        /// <summary>
        /// Either returns true or throws NotSupportedException, which Tick catches and turns into a
        /// permanent disable. The shader comes from MunGlow's private parameterless LoadShader,
        /// called on a disabled MoonSurface component added to owner only for this purpose. The
        /// three properties checked are the ones AddSurface sets.
        /// </summary>
        bool EnsureShader() {
            if (shader != null) return true;
            var load = moonSurfaceType.GetMethod("LoadShader", BindingFlags.Instance |
                BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (load == null || load.ReturnType != typeof(Shader))
                throw new NotSupportedException("MunGlow surface loader ABI changed");
            // The lease component is made once and reused on later calls; Dispose destroys it.
            if (shaderLease == null) {
                shaderLease = owner.AddComponent(moonSurfaceType);
                ((Behaviour)shaderLease).enabled = false;
                var active = moonSurfaceType.GetField("Active");
                // Active is cleared only if the field exists.
                if (active != null) active.SetValue(shaderLease, false);
            }
            shader = load.Invoke(shaderLease, null) as Shader;
            if (shader == null || shader.name != "MunGlow/ReflectedSurface" || !shader.isSupported)
                throw new NotSupportedException("MunGlow reflected surface shader unavailable");
            // The probe material exists only to test for properties and is destroyed at once.
            var probe = new Material(shader);
            bool ok = probe.HasProperty("_LightTex") && probe.HasProperty("_Brightness") &&
                probe.HasProperty("_FilterColor");
            UnityEngine.Object.Destroy(probe);
            if (!ok) throw new NotSupportedException("MunGlow surface shader ABI changed");
            return true;
        }

        /// <summary>Rebake Kerbin/Mun/Minmus receiver textures and ambient flight lights.</summary>
        public void Tick(List<RingShadowsAddon.RingState> rings, object kerbin,
            object sun, object mun, object minmus, double scale) {
            // Renderer visibility is updated on every call, but emitters, lights and bakes only
            // once per interval. The order matters: blockers must be set before BuildEmitters uses
            // them for eclipses, and emitters must exist before the lights and the bake sample
            // them.
            if (disposed || failed) return;
            try {
                // Without rings, Kerbin, the sun or an enabled MunGlow, every overlay and light is
                // switched off, and cached emitters stay but go unused.
                active = rings.Count > 0 && kerbin != null && sun != null && MunGlowEnabled();
                if (!active) {
                    SetSurfaces(false);
                    SetLights(0, false);
                    return;
                }
                // This runs every frame so an overlay hides as soon as its native renderer is
                // disabled or its mesh is swapped, without waiting for the next bake.
                foreach (var s in surfaces) {
                    if (s.Renderer != null)
                        s.Renderer.enabled = s.Baked && s.Native != null &&
                            s.Native.enabled && s.Filter != null &&
                            s.Filter.sharedMesh == s.Mesh;
                }
                // With an interval of 0.5 and a realtime of 10.0, nothing heavy runs again before
                // 10.5.
                if (Time.realtimeSinceStartup < nextUpdate) return;
                nextUpdate = Time.realtimeSinceStartup + interval;
                if (!EnsureShader()) return;
                // Positions are taken relative to Kerbin, so Kerbin's occluder sits at the origin.
                D3 parent = RingShadowsAddon.Position(kerbin),
                    toSun = RingShadowsAddon.Position(sun) - parent;
                double sunRadius = RingShadowsAddon.Radius(sun);
                blockers[0] = new GlowOccluder(default(D3), RingShadowsAddon.Radius(kerbin));
                // A missing Mun or Minmus leaves a radius-0 slot that the eclipse loop skips.
                blockers[1] = new GlowOccluder(mun == null ? default(D3) :
                    RingShadowsAddon.Position(mun) - parent, mun == null ? 0 : RingShadowsAddon.Radius(mun));
                blockers[2] = new GlowOccluder(minmus == null ? default(D3) :
                    RingShadowsAddon.Position(minmus) - parent, minmus == null ? 0 : RingShadowsAddon.Radius(minmus));
                BuildEmitters(rings, kerbin, toSun, sunRadius, scale);
                cloudHost = kerbin;
                // Cached cloud samples refer to the old emitters and are dropped here.
                cloudSamples.Clear();
                if (cloudBridge != null) {
                    var flight = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("FlightGlobals"), "ActiveVessel");
                    var mapView = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("MapView"), "MapIsEnabled");
                    // The bridge is told true only when the active vessel orbits Kerbin and map
                    // view is off.
                    cloudBridge.CheckIdle(flight != null && object.ReferenceEquals(RingShadowsAddon.Read(flight, "mainBody"), kerbin) &&
                        !(mapView is bool && (bool)mapView));
                }
                UpdateReceiverLights(parent);

                // Broken surfaces are pruned before re-adding, so a body whose scaled renderer
                // changed gets a fresh surface in the same update.
                PruneSurfaces();
                TryAddSurface(kerbin, 0);
                if (mun != null) TryAddSurface(mun, 1);
                if (minmus != null) TryAddSurface(minmus, 2);
                // At most one surface is baked per update. Starting after the last one tried,
                // hidden surfaces are skipped and switched off, and a surface that throws is
                // suspended alone. With three surfaces and cursor 0, the order tried is 1, 2, then
                // 0.
                for (int i = 0; i < surfaces.Count; i++) {
                    cursor = (cursor + 1) % surfaces.Count; var s = surfaces[cursor];
                    if (s.Native == null || !s.Native.enabled || !s.Native.gameObject.activeInHierarchy ||
                        !s.Native.isVisible) {
                        if (s.Renderer != null)
                            s.Renderer.enabled = false;
                        continue;
                    }
                    try {
                        if (!RefreshSurface(s)) continue;
                        Bake(s, parent, scale);
                        break;
                    } catch (Exception ex) {
                        SuspendSurface(s, ex.GetBaseException().Message);
                    }
                }
                // Logged once per controller, on the first update that reaches this point.
                if (!announced) {
                    announced = true;
                    Debug.Log(Prefix + "active: distributed ring reflection; MunGlow surface shader + " +
                        groups + " angularly distinct flight-light arcs (smoothing tau=" +
                        receiverSmoothing.ToString("0.0", CultureInfo.InvariantCulture) + "s)");
                }
            } catch (Exception ex) {
                // Any error not handled per surface disables RingGlow for good but leaves the ring
                // shadows alone.
                failed = true; active = false; SetSurfaces(false); SetLights(0, false);
                Debug.LogWarning(Prefix + "disabled without affecting ring shadows: " +
                    ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Splits each ring into angular by radial patches and makes one emitter per patch at its
        /// angular centre and RMS radius; inner 2 and outer 4 give sqrt(0.5*(4+16)) ≈ 3.16.
        /// sunPower is the squared Kerbin–sun distance, so the factor sunPower/distance² is about 1
        /// near Kerbin. Brightness is albedo × coverage × area/π × sun visibility, then weighted by
        /// the profile texel's alpha and the tint's alpha.
        /// </summary>
        void BuildEmitters(List<RingShadowsAddon.RingState> rings, object kerbin, D3 sun,
            double sunRadius, double scale) {
            emitterBuffer.Clear();
            var parent = RingShadowsAddon.Scaled(kerbin);
            double sunPower = D3.Dot(sun, sun);
            foreach (var ring in rings) {
                // Rings without a component or a main profile give no emitters.
                if (ring.component == null || ring.mainProfile == null) continue;
                var tr = ring.component.transform;
                D3 centre = RingShadowsAddon.FromV(tr.position - parent.position, scale);
                D3 major = RingShadowsAddon.FromV(tr.TransformVector(Vector3.right), scale),
                    minor = RingShadowsAddon.FromV(tr.TransformVector(Vector3.forward), scale);
                // The cross product's length is the area scale of the ring's local plane, passed
                // to SectorArea along with the radii.
                double normalScale = D3.Cross(major, minor).Length;
                Color tint = Color.white;
                object color = RingShadowsAddon.Read(ring.component, "color");
                if (color is Color) tint = (Color)color;
                for (int a = 0; a < angular; a++)
                for (int r = 0; r < radial; r++) {
                    double angle = 2 * Math.PI * (a + .5) / angular, inner = ring.inner +
                        (ring.outer - ring.inner) * r / radial, outer = ring.inner +
                        (ring.outer - ring.inner) * (r + 1) / radial, middle = Math.Sqrt(
                        .5 * (inner * inner + outer * outer));
                    D3 p = centre + (major * Math.Cos(angle) + minor * Math.Sin(angle)) * middle;
                    D3 toSun = sun - p;
                    double distance = toSun.Length, visible = 1;
                    // Visibility is the product of the partial eclipse factors of every occluder
                    // with a nonzero radius.
                    foreach (var o in blockers) if (o.Radius > 0) visible *= EclipseMath.Visible(
                        p, sun, sunRadius, o.Point, o.Radius);
                    double area = RingRadiance.SectorArea(inner, outer, angular, normalScale);
                    double emission = albedo * opacity * area / Math.PI * visible *
                        sunPower / (distance * distance);
                    // Profile index 0 is the outer edge and the last index the inner edge; with
                    // 256 texels, a patch at the outer radius reads texel 0 and one at the inner
                    // radius reads texel 255, with clamping against rounding.
                    int index = (int)Math.Round((ring.outer - middle) / (ring.outer - ring.inner) *
                        (ring.mainProfile.Length - 1));
                    index = Math.Max(0, Math.Min(ring.mainProfile.Length - 1, index));
                    var texel = ring.mainProfile[index];
                    emission *= texel.a / 255.0 * tint.a;
                    emitterBuffer.Add(new RingEmitter {
                        Point = p, ToSun = toSun * (1 / distance), Radiance = new D3(
                        Math.Pow(texel.r / 255.0, 2.2) * tint.r * emission,
                        Math.Pow(texel.g / 255.0, 2.2) * tint.g * emission,
                        Math.Pow(texel.b / 255.0, 2.2) * tint.b * emission)
                    });
                }
            }
            // A new array replaces the old one, so an empty ring list leaves zero emitters.
            emitters = emitterBuffer.ToArray();
        }

        /// <summary>
        /// AddSurface can throw after adding its entry, so any entry for that body is destroyed and
        /// removed here, and the body waits five seconds before another try while the others keep
        /// working.
        /// </summary>
        void TryAddSurface(object body, int skip) {
            float deferred;
            if (surfaceRetries.TryGetValue(body, out deferred) && Time.realtimeSinceStartup < deferred) return;
            // A successful add, including a silent early return, clears any pending retry for the
            // body.
            try { AddSurface(body, skip); surfaceRetries.Remove(body); }
            catch (Exception ex) {
                for (int i = surfaces.Count - 1; i >= 0; i--)
                    if (object.ReferenceEquals(surfaces[i].Body, body)) {
                        DisposeSurface(surfaces[i]); surfaces.RemoveAt(i);
                    }
                surfaceRetries[body] = Time.realtimeSinceStartup + 5;
                Debug.LogWarning(Prefix + RingShadowsAddon.BodyName(body) +
                    " surface deferred; other receivers remain active: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Drops a surface when any of its Unity objects has been destroyed or when its body's
        /// scaled object now carries a different MeshRenderer, then resets cursor if it has run
        /// past the end.
        /// </summary>
        void PruneSurfaces() {
            for (int i = surfaces.Count - 1; i >= 0; i--) {
                var s = surfaces[i]; var parent = RingShadowsAddon.Scaled(s.Body);
                bool valid = s.Native != null && s.Filter != null && s.Object != null &&
                    s.Renderer != null && parent != null &&
                    parent.GetComponent<MeshRenderer>() == s.Native;
                if (!valid) { DisposeSurface(s); surfaces.RemoveAt(i); }
            }
            if (cursor >= surfaces.Count) cursor = 0;
        }

        /// <summary>
        /// Returns true only when the UV map matches the current native mesh. When the mesh has
        /// changed, the overlay hides and the map is rebuilt through the revision holder; if that
        /// fails, the surface is suspended for two seconds.
        /// </summary>
        bool RefreshSurface(Surface s) {
            if (Time.realtimeSinceStartup < s.RetryAfter) return false;
            var mesh = s.Filter == null ? null : s.Filter.sharedMesh;
            if (mesh == null) {
                SuspendSurface(s, "native mesh temporarily unavailable");
                return false;
            }
            if (mesh == s.Mesh && s.Map != null) return true;
            // Never sample against a stale UV map; the receiver stays hidden until its
            // native mesh can be mapped again.
            s.Baked = false;
            if (s.Renderer != null) s.Renderer.enabled = false;
            Exception error;
            // Width and height are read at call time, so a rebuilt map has the same texel count as
            // Pixels.
            if (!s.Revision.TryUpdate(mesh, m => new SurfaceUvMap(m, width, height), out error)) {
                SuspendSurface(s, error == null ? "waiting for receiver mesh" : error.Message);
                return false;
            }
            s.Map = s.Revision.Lookup;
            s.Mesh = mesh;
            s.OverlayFilter.sharedMesh = mesh;
            // One overlay material per submesh, and at least one, so every part of the native mesh
            // is covered.
            var materials = new Material[Math.Max(1, mesh.subMeshCount)];
            for (int i = 0; i < materials.Length; i++) materials[i] = s.Material;
            s.Renderer.sharedMaterials = materials;
            Debug.Log(Prefix + RingShadowsAddon.BodyName(s.Body) + " receiver UV map rebuilt after native mesh change");
            return true;
        }

        /// <summary>
        /// Retries after two seconds; warnings for one surface are limited to one every ten
        /// seconds.
        /// </summary>
        void SuspendSurface(Surface surface, string reason) {
            surface.Baked = false;
            if (surface.Renderer != null) surface.Renderer.enabled = false;
            surface.RetryAfter = Time.realtimeSinceStartup + 2;
            if (Time.realtimeSinceStartup >= surface.NextWarning) {
                surface.NextWarning = Time.realtimeSinceStartup + 10;
                Debug.LogWarning(Prefix + RingShadowsAddon.BodyName(surface.Body) +
                    " surface waiting; RingGlow remains active: " + reason);
            }
        }

        /// <summary>
        /// Destroys the Unity objects only; callers remove the entry from surfaces themselves.
        /// </summary>
        static void DisposeSurface(Surface s) {
            if (s.Renderer != null) s.Renderer.enabled = false;
            if (s.Object != null) UnityEngine.Object.Destroy(s.Object);
            if (s.Material != null) UnityEngine.Object.Destroy(s.Material);
            if (s.Texture != null) UnityEngine.Object.Destroy(s.Texture);
        }

        /// <summary>
        /// Returns with no entry when the body's scaled renderer, filter or mesh is not ready yet,
        /// so the next update tries again. The entry goes into surfaces before the UV map is built,
        /// and a failure then throws for TryAddSurface to clean up. The overlay is a child of the
        /// native renderer on the same layer, shares its mesh, and stays hidden until its first
        /// bake.
        /// </summary>
        void AddSurface(object body, int skip) {
            foreach (var s in surfaces) if (object.ReferenceEquals(s.Body, body)) return;
            var parent = RingShadowsAddon.Scaled(body); if (parent == null) return;
            var native = parent.GetComponent<MeshRenderer>(); if (native == null) return;
            var filter = native.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return;
            var surface = new Surface { Body = body, Skip = skip, Native = native,
                Filter = filter, Mesh = filter.sharedMesh };
            surfaces.Add(surface);
            Exception error;
            if (!surface.Revision.TryUpdate(surface.Mesh, m => new SurfaceUvMap(m, width, height),
                out error)) throw error ?? new InvalidOperationException("surface mesh not ready");
            surface.Map = surface.Revision.Lookup;
            surface.Pixels = new Color[width * height];
            // A linear half-float texture with no mipmaps, so baked values are stored without sRGB
            // conversion.
            surface.Texture = new Texture2D(width, height, TextureFormat.RGBAHalf, false, true);
            surface.Texture.name = "bIM RingGlow irradiance";
            surface.Texture.wrapMode = TextureWrapMode.Repeat;
            surface.Texture.filterMode = FilterMode.Bilinear;
            surface.Material = new Material(shader); surface.Material.name = "bIM RingGlow surface";
            surface.Material.SetTexture("_LightTex", surface.Texture);
            surface.Material.SetColor("_FilterColor", Color.white);
            surface.Material.SetFloat("_Brightness", 1);
            surface.Material.renderQueue = 2900;
            surface.Object = new GameObject("bIM RingGlow " + RingShadowsAddon.BodyName(body));
            surface.Object.layer = native.gameObject.layer;
            // Passing false keeps the child's local transform at identity, so it follows the
            // native body exactly.
            surface.Object.transform.SetParent(native.transform, false);
            surface.OverlayFilter = surface.Object.AddComponent<MeshFilter>();
            surface.OverlayFilter.sharedMesh = surface.Mesh;
            surface.Renderer = surface.Object.AddComponent<MeshRenderer>();
            surface.Renderer.enabled = false;
            var materials = new Material[Math.Max(1, surface.Mesh.subMeshCount)];
            for (int i = 0; i < materials.Length; i++) materials[i] = surface.Material;
            surface.Renderer.sharedMaterials = materials;
        }

        /// <summary>
        /// For each mapped texel, the stored local point is turned into a world offset by the
        /// native transform (scale and rotation, no translation), and the body's offset from Kerbin
        /// is added. The ring light is then sampled with the body's occluder slot and multiplied by
        /// the exposure. Unmapped texels are black. A texel whose brightest channel is above 0.15
        /// is scaled down evenly: (0.3, 0.15, 0.03) becomes (0.15, 0.075, 0.015), keeping its hue.
        /// </summary>
        void Bake(Surface surface, D3 centre, double scale) {
            var tr = surface.Native.transform; D3 delta = RingShadowsAddon.Position(surface.Body) - centre;
            for (int i = 0; i < surface.Pixels.Length; i++) {
                if (!surface.Map.Valid[i]) { surface.Pixels[i] = Color.black; continue; }
                Vector3 point = tr.TransformVector(surface.Map.Points[i]);
                D3 p = delta + RingShadowsAddon.FromV(point, scale);
                Vector3 n = tr.TransformDirection(surface.Map.Normals[i]);
                D3 normal = RingShadowsAddon.FromV(n.normalized, 1), value = RingRadiance.Sample(emitters, p,
                    normal, true, blockers, surface.Skip) * surfaceExposure;
                double peak = Math.Max(value.x, Math.Max(value.y, value.z));
                double safety = peak > 0.15 ? 0.15 / peak : 1;
                surface.Pixels[i] = new Color((float)(value.x * safety),
                    (float)(value.y * safety), (float)(value.z * safety), 1);
            }
            // The texture is uploaded before Baked is set, so the every-frame check in Tick never
            // shows an unbaked texture.
            surface.Texture.SetPixels(surface.Pixels); surface.Texture.Apply(false, false);
            surface.Baked = true;
            surface.Renderer.enabled = active && surface.Native.enabled;
        }

        /// <summary>
        /// Lights turn off outside flight, in map view, or without an active vessel. The vessel
        /// position relative to Kerbin is binned into groups of arcs. The sum of each bin's
        /// brightest channel is capped at ceiling: peaks of 0.05 and 0.03 ask for 0.08, above 0.06,
        /// so every bin is scaled by 0.75. Colour and direction are then eased toward the targets.
        /// </summary>
        void UpdateReceiverLights(D3 centre) {
            object flight = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("HighLogic"), "LoadedSceneIsFlight"),
                mapView = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("MapView"), "MapIsEnabled");
            if (!(flight is bool) || !(bool)flight || mapView is bool && (bool)mapView) {
                SetLights(0, false); return;
            }
            object vessel = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("FlightGlobals"), "ActiveVessel");
            if (vessel == null) { SetLights(0, false); return; }
            var method = vessel.GetType().GetMethod("GetWorldPos3D", Type.EmptyTypes);
            if (method == null) { SetLights(0, false); return; }
            object position = method.Invoke(vessel, null);
            D3 observer = new D3(Convert.ToDouble(RingShadowsAddon.Read(position, "x")), Convert.ToDouble(
                RingShadowsAddon.Read(position, "y")), Convert.ToDouble(RingShadowsAddon.Read(position, "z"))) - centre;
            ArcBin[] bins = ArcReceiverMath.AccumulateBins(emitters,
                observer, blockers, angular, radial, groups, receiverExposure);
            double requested = 0; foreach (var b in bins) requested += Math.Max(b.Colour.x, Math.Max(b.Colour.y, b.Colour.z));
            double scale = requested > ceiling ? ceiling / requested : 1;
            float now = Time.realtimeSinceStartup;
            // lastLightUpdate changes only when this point is reached, so after a gap spent in
            // early returns, elapsed covers the whole gap; on the first call it is the full
            // realtime since startup.
            double elapsed = now - lastLightUpdate;
            lastLightUpdate = now;
            double smoothing = ArcReceiverMath.SmoothFactor(elapsed, receiverSmoothing);
            for (int i = 0; i < groups; i++) {
                D3 targetColour = bins[i].Colour * scale;
                // A bin with almost no weight keeps the previous direction rather than turning
                // toward an undefined one.
                D3 targetDirection = bins[i].Weight > 1e-12 ? CloudLightMath.Unit(bins[i].Direction) : lightDirectionState[i];
                lightColourState[i] = ArcReceiverMath.SmoothColour(lightColourState[i], targetColour, smoothing);
                lightDirectionState[i] = ArcReceiverMath.SmoothDirection(lightDirectionState[i], targetDirection, smoothing);
                // Lights are made on first use as disabled directional children of owner with no
                // shadows; SetLights alone enables them.
                if (lights[i] == null) {
                    var go = new GameObject("bIM RingGlow receiver " + i);
                    go.transform.SetParent(owner.transform, false); lights[i] = go.AddComponent<Light>();
                    lights[i].type = LightType.Directional; lights[i].shadows = LightShadows.None;
                    lights[i].renderMode = LightRenderMode.ForcePixel; lights[i].enabled = false;
                }
                double brightest = Math.Max(lightColourState[i].x, Math.Max(lightColourState[i].y, lightColourState[i].z));
                // Intensity 0 stops SetLights from enabling the light; its rotation and colour
                // keep their old values.
                if (brightest < 1e-9) { lights[i].intensity = 0; continue; }
                D3 direction = CloudLightMath.Unit(lightDirectionState[i]);
                lights[i].transform.rotation = Quaternion.LookRotation(new Vector3(
                    (float)(-direction.x), (float)(-direction.y), (float)(-direction.z)));
                // Colour is normalised to the brightest channel and that channel becomes the
                // intensity: a state of (0.04, 0.02, 0.01) gives colour (1, 0.5, 0.25) at
                // intensity 0.04.
                lights[i].color = new Color((float)(lightColourState[i].x / brightest), (float)(lightColourState[i].y / brightest),
                    (float)(lightColourState[i].z / brightest), 1);
                lights[i].intensity = (float)brightest;
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and each failed check sets CloudReason before returning
        /// false. The cache is read before the vessel check, so within one interval a cached height
        /// is returned even if the vessel has since left Kerbin. The sample point lies above Kerbin
        /// along the vessel's direction from its centre, at the body radius plus the height.
        /// </summary>
        internal bool TryCloudLight(double height, out CloudLight light) {
            light = default(CloudLight);
            if (disposed || failed || !active) { CloudReason = "RingGlow inactive or failed"; return false; }
            if (cloudHost == null) { CloudReason = "cloud lighting disabled or no host"; return false; }
            if (emitters.Length == 0) { CloudReason = "no ring emitters built yet"; return false; }
            if (cloudExposure <= 0 || cloudCeiling <= 0) {
                CloudReason = "cloudExposure/maximumCloudIntensity is zero"; return false; }
            object flight = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("HighLogic"), "LoadedSceneIsFlight"),
                mapView = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("MapView"), "MapIsEnabled");
            if (!(flight is bool) || !(bool)flight || mapView is bool && (bool)mapView) {
                CloudReason = "not in flight view"; return false; }
            if (cloudSamples.TryGetValue(height, out light)) return true;
            object vessel = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("FlightGlobals"), "ActiveVessel");
            if (vessel == null || !object.ReferenceEquals(RingShadowsAddon.Read(vessel, "mainBody"), cloudHost)) {
                CloudReason = "active vessel not in Kerbin's SOI"; return false; }
            var method = vessel.GetType().GetMethod("GetWorldPos3D", Type.EmptyTypes);
            if (method == null) {
                CloudReason = "GetWorldPos3D missing";
                return false;
            }
            var position = method.Invoke(vessel, null);
            D3 offset = new D3(Convert.ToDouble(RingShadowsAddon.Read(position, "x")),
                Convert.ToDouble(RingShadowsAddon.Read(position, "y")),
                Convert.ToDouble(RingShadowsAddon.Read(position, "z"))) - RingShadowsAddon.Position(cloudHost);
            D3 up = CloudLightMath.Unit(offset);
            // An offset whose unit result is shorter than 0.5 is treated as having no usable up
            // direction.
            if (up.Length < .5) { CloudReason = "observer at host centre"; return false; }
            // Heights below 1 are raised to 1 for the sample point, but the cache key keeps the
            // height as asked.
            D3 point = up * (RingShadowsAddon.Radius(cloudHost) + Math.Max(1, height));
            light = CloudLightMath.Sample(emitters, point, up,
                blockers, cloudExposure, cloudCeiling); light.Up = up;
            cloudSamples[height] = light;
            return true;
        }

        /// <summary>
        /// Every non-null camera pushes a scope, even when its lights stay off, so the EndCamera
        /// calls stay paired. Lights are allowed only for the flight cameras, found by name or as
        /// the FlightCamera main camera, in flight with map view off. They use the camera's mask
        /// without the scaled scenery layer.
        /// </summary>
        public void BeginCamera(Camera camera) {
            if (disposed || camera == null) return;
            cameraScopes.Push(new Scope {
                Camera = camera, Mask = currentMask, Allowed = currentAllowed });
            object mapView = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("MapView"), "MapIsEnabled"),
                flight = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("HighLogic"), "LoadedSceneIsFlight");
            bool cameraMatch = camera.name == "Camera 00" || camera.name == "Camera 01";
            object flightCamera = RingShadowsAddon.Read(RingShadowsAddon.TypeNamed("FlightCamera"), "fetch");
            cameraMatch = cameraMatch || object.ReferenceEquals(RingShadowsAddon.Read(flightCamera, "mainCamera"), camera);
            bool allowed = active && !failed && cameraMatch && flight is bool && (bool)flight &&
                !(mapView is bool && (bool)mapView);
            int sceneryLayer = LayerMask.NameToLayer("Scaled Scenery");
            int mask = camera.cullingMask;
            // When the layer does not exist, NameToLayer gives -1 and the mask is left whole.
            if (sceneryLayer >= 0) mask &= ~(1 << sceneryLayer);
            SetLights(mask, allowed);
        }

        /// <summary>
        /// A call whose camera is not on top of the stack is ignored, so the outer scope's state is
        /// not restored too early.
        /// </summary>
        public void EndCamera(Camera camera) {
            if (disposed || cameraScopes.Count == 0 ||
                cameraScopes.Peek().Camera != camera) return;
            Scope scope = cameraScopes.Pop();
            SetLights(scope.Mask, scope.Allowed);
        }

        /// <summary>
        /// The mask and flag are recorded even when there are no lights, so later scopes save the
        /// real current state.
        /// </summary>
        void SetLights(int mask, bool allowed) {
            currentMask = mask; currentAllowed = allowed;
            if (lights == null) return;
            foreach (var light in lights) if (light != null) {
                light.cullingMask = mask;
                light.enabled = allowed && light.intensity > 0;
            }
        }

        void SetSurfaces(bool value) { foreach (var s in surfaces) if (s.Renderer != null) s.Renderer.enabled = value; }

        /// <summary>
        /// Safe to call again; it turns everything off first, then destroys overlays, textures,
        /// materials, lights and the shader lease.
        /// </summary>
        public void Dispose() {
            if (disposed) return; disposed = true; active = false; SetLights(0, false); SetSurfaces(false);
            if (cloudBridge != null) cloudBridge.Dispose();
            cloudSamples.Clear();
            foreach (var s in surfaces) DisposeSurface(s); surfaces.Clear(); surfaceRetries.Clear();
            if (lights != null) foreach (var light in lights) if (light != null) UnityEngine.Object.Destroy(light.gameObject);
            if (shaderLease != null) UnityEngine.Object.Destroy(shaderLease); cameraScopes.Clear();
        }

        /// <summary>
        /// Per-body receiver state: Native and Filter are the body's own renderer and mesh filter,
        /// Object, Renderer and OverlayFilter the overlay, Mesh the mesh the current Map was built
        /// from, and Skip the body's occluder slot.
        /// </summary>
        sealed class Surface {
            public object Body; public int Skip; public MeshRenderer Native, Renderer;
            public MeshFilter Filter; public Mesh Mesh; public GameObject Object;
            public Material Material; public Texture2D Texture; public Color[] Pixels;
            public SurfaceUvMap Map;
            public bool Baked; public MeshFilter OverlayFilter;
            public float RetryAfter, NextWarning;
            public readonly ReceiverRevision<Mesh, SurfaceUvMap> Revision = new ReceiverRevision<Mesh, SurfaceUvMap>();
        }
        /// <summary>
        /// The light state that EndCamera restores for one camera.
        /// </summary>
        struct Scope { public Camera Camera; public int Mask; public bool Allowed; }
    }
}
