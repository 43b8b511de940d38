/*
 * Draws a slightly enlarged sphere shell around Minmus and Mun on the scaled-space camera whenever
 * Kerbin or the other moon may shade them. The component stays alive only in flight, tracking
 * station and space centre. The first scaled-camera cull that finds the bodies loaded resolves the
 * bodies, the shader, one shared mesh and one command buffer. After that, each frame Render clears
 * the buffer, runs a cone test for each target and queues one DrawMesh per shaded target, with the
 * sun and caster positions set on its material. An exception stops all further work, and OnDestroy
 * unhooks and frees everything that was created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pelrovia.InnerMinmus
{
    // Scaled-space eclipse shadowing for Minmus and Mun (by Kerbin and the other moon).
    // A shell sphere using the EVE/PlanetLight shader is drawn around each shadowed body by the
    // scaled-space camera through a command buffer.
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public sealed class ScaledEclipse : MonoBehaviour
    {
        /// <summary>
        /// One shadowed body with the casters resolved for it; each target gets its own material,
        /// so one body's shadow parameters are never written into the other's.
        /// </summary>
        private sealed class Target
        {
            public CelestialBody body;
            public CelestialBody[] casters;
            public Material shellMaterial;
        }

        private const string Prefix = "[bIM ScaledEclipse] ";

        // Shell is slightly larger than the body so it never z-fights.
        private const float ShellScale = 1.06f;

        /// <summary>
        /// OnCameraPreCull compares camera names against this exact string and ignores every other
        /// camera.
        /// </summary>
        private const string ScaledCameraName = "Camera ScaledSpace";

        /// <summary>
        /// In each row, entry zero is the shadowed body and the remaining entries are its casters,
        /// in order; names must equal bodyName exactly, and a body that can't be found is skipped.
        /// </summary>
        private static readonly string[][] Targets = new string[][]
        {
            new string[] { "Minmus", "Kerbin", "Mun" },
            new string[] { "Mun", "Kerbin", "Minmus" }
        };

        /// <summary>
        /// Filled once by TryInitialize; it holds only bodies that resolved at least one caster.
        /// </summary>
        private readonly List<Target> targets = new List<Target>();
        private Shader shellShader;
        private const string ShellShaderName = "EVE/PlanetLight";
        private Mesh sphereMesh;
        private Camera scaledCam;
        private CommandBuffer cb;
        private CelestialBody sun;
        private CelestialBody kerbin;
        private bool initialized;
        /// <summary>
        /// Once set, OnCameraPreCull returns at once for the rest of the component's life; it is
        /// set when the shader is missing or any exception is thrown.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Fallback used when Kerbin's scaled transform gives an implausible ratio.
        /// </summary>
        private const double DefaultScaleFactor = 6000.0;
        /// <summary>
        /// Adding and removing must use the same event value, or RemoveCommandBuffer won't find the
        /// buffer.
        /// </summary>
        private const int EventValue = 16; // CameraEvent.AfterReflections

        void Start()
        {
            // In other scenes the component destroys itself before subscribing; OnDestroy's
            // unsubscribe is then a no-op.
            switch (HighLogic.LoadedScene)
            {
                case GameScenes.FLIGHT:
                case GameScenes.TRACKSTATION:
                case GameScenes.SPACECENTER:
                    break;
                default:
                    Destroy(this);
                    return;
            }
            // The hook fires for every camera in the scene, which is why OnCameraPreCull filters
            // by name.
            Camera.onPreCull += OnCameraPreCull;
        }

        /// <summary>
        /// Returning false without setting failed lets the next scaled-camera cull retry while
        /// bodies are still loading; only a missing shader disables the effect for good. Success is
        /// reported even if no target resolves, leaving Render with nothing to draw.
        /// </summary>
        private bool TryInitialize()
        {
            if (FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
            {
                return false;
            }
            sun = FindBody("Sun");
            kerbin = FindBody("Kerbin");
            // Both are required: the Sun supplies the light position and radius, and Kerbin's
            // scaled transform drives ScaleFactor.
            if (sun == null || kerbin == null || sun.scaledBody == null || kerbin.scaledBody == null)
            {
                return false;
            }

            shellShader = FindShaderAnywhere(ShellShaderName);
            if (shellShader == null)
            {
                Debug.LogWarning("[bIM ScaledEclipse] EVE/PlanetLight unavailable; scaled eclipses disabled");
                failed = true;
                return false;
            }

            // Unit sphere with 32 latitude and 64 longitude divisions; each target uses up to four casters.
            sphereMesh = BuildSphereMesh(32, 64);

            foreach (string[] config in Targets)
            {
                CelestialBody body = FindBody(config[0]);
                if (body == null || body.scaledBody == null)
                {
                    continue;
                }
                List<CelestialBody> casters = new List<CelestialBody>();
                // The loop starts at one to skip the body itself and stops at four, the number of
                // matrix rows SetShadowParams can fill; each current row yields at most two
                // casters.
                for (int i = 1; i < config.Length && casters.Count < 4; i++)
                {
                    CelestialBody caster = FindBody(config[i]);
                    if (caster != null && caster.scaledBody != null)
                    {
                        casters.Add(caster);
                    }
                }
                // A body with no usable caster is dropped and never drawn.
                if (casters.Count == 0)
                {
                    continue;
                }
                Target target = new Target() {body = body, casters = casters.ToArray()};
                target.shellMaterial = new Material(shellShader);
                target.shellMaterial.name = "InnerMinmus Eclipse Shell " + config[0];
                targets.Add(target);
            }

            // One buffer serves all targets and is rebuilt from scratch in every Render.
            cb = new CommandBuffer();
            cb.name = "InnerMinmus Scaled Eclipse";
            Debug.Log("[bIM ScaledEclipse] initialized for " + targets.Count + " bodies");
            return true;
        }

        // When the "Camera ScaledSpace" is about to render, initialize if needed, attach our command
        // buffer at AfterReflections and fill it for this frame.
        private void OnCameraPreCull(Camera cam)
        {
            if (failed || cam == null || cam.name != ScaledCameraName)
            {
                return;
            }
            try
            {
                if (!initialized)
                {
                    initialized = TryInitialize();
                    if (!initialized)
                    {
                        return;
                    }
                }
                // If a different camera object with the same name shows up, the buffer is moved to
                // it so it is attached to one camera only.
                if (scaledCam != cam)
                {
                    if (scaledCam != null)
                    {
                        scaledCam.RemoveCommandBuffer((CameraEvent)EventValue, cb);
                    }
                    scaledCam = cam;
                    scaledCam.AddCommandBuffer((CameraEvent)EventValue, cb);
                }
                Render(cam);
            }
            catch (Exception ex)
            {
                // Clearing the buffer keeps the last frame's draws from replaying on the camera it
                // is still attached to.
                failed = true;
                if (cb != null)
                {
                    cb.Clear();
                }
                Debug.LogWarning("[bIM ScaledEclipse] disabled after error: " + ex);
            }
        }

        // Draw the eclipse shells of all bodies currently in a caster's penumbra into our command buffer.
        private void Render(Camera cam)
        {
            // Without this clear, draws would pile up frame after frame.
            cb.Clear();
            // Game radii in metres are divided by this factor to get scaled-space units; for
            // example, a radius of 600000 with a factor of 6000 gives 100.
            double factor = ScaleFactor();
            Vector3 sunPos = sun.scaledBody.transform.position;
            Vector3 camPos = cam.transform.position;
            float sunR = (float)(sun.Radius / factor);

            foreach (Target target in targets)
            {
                MeshRenderer renderer = target.body.scaledBody.GetComponent<MeshRenderer>();
                Vector3 center = target.body.scaledBody.transform.position;
                float r = (float)(target.body.Radius / factor);
                // A target is skipped if it is hidden or inactive, if no caster's cone reaches it,
                // or if its material has been lost.
                if (renderer == null || !renderer.enabled
                    || !target.body.scaledBody.activeInHierarchy
                    || !InAnyPenumbra(target, center, r, sunPos, sunR, factor)
                    || target.shellMaterial == null)
                {
                    continue;
                }
                // This skips the shell when the camera is inside it or nearly touching it. For
                // example, with r = 100 the shell radius is 106, and the camera must be farther
                // than 106.106 from the centre.
                if ((center - camPos).magnitude <= r * ShellScale * 1.001f)
                {
                    continue;
                }
                SetShadowParams(target.shellMaterial, target, sunPos, sunR, factor);
                // The unit sphere is scaled uniformly to the shell radius; rotation is irrelevant
                // for a sphere.
                float s = r * ShellScale;
                Matrix4x4 m = Matrix4x4.TRS(center, Quaternion.identity, new Vector3(s, s, s));
                cb.DrawMesh(sphereMesh, m, target.shellMaterial, 0, 0);
            }
        }

        // Pass the sun and up to four casters (position and radius per row) to the shell material.
        private static void SetShadowParams(Material mat, Target t, Vector3 sunPos, float sunR, double factor)
        {
            // Starting from zero means rows without a caster pass position and radius zero; with
            // two casters, rows two and three stay zero.
            Matrix4x4 casters = Matrix4x4.zero;
            for (int i = 0; i < t.casters.Length && i < 4; i++)
            {
                Vector3 p = t.casters[i].scaledBody.transform.position;
                casters.SetRow(i, new Vector4(p.x, p.y, p.z, (float)(t.casters[i].Radius / factor)));
            }
            mat.SetVector("_SunPos", new Vector4(sunPos.x, sunPos.y, sunPos.z, 0f));
            mat.SetFloat("_SunRadius", sunR);
            mat.SetMatrix("_ShadowBodies", casters);
        }

        /// <summary>
        /// This is a cheap penumbra test in scaled units. along is how far each caster lies toward
        /// the sun from the target; a caster at or behind the target is ignored. perp is the
        /// caster's distance from the target-sun line. coneAt is the caster radius widened by along
        /// times (sunR + broadR) over the caster-to-sun distance, which is floored at 1 so the
        /// division stays finite. For example, broadR 1, sunR 10, along 50 and dist 1050 give 1.55;
        /// adding 1.1 times a target radius of 0.5 gives a limit of 2.1.
        /// </summary>
        private static bool InAnyPenumbra(Target t, Vector3 pos, float r, Vector3 sunPos, float sunR, double factor)
        {
            Vector3 toSun = sunPos - pos;
            float dist = toSun.magnitude;
            Vector3 dir = toSun * (1f / dist);
            foreach (CelestialBody caster in t.casters)
            {
                Vector3 broadOff = caster.scaledBody.transform.position - pos;
                float broadR = (float)(caster.Radius / factor);
                float along = Vector3.Dot(broadOff, dir);
                if (along <= 0f)
                {
                    continue;
                }
                float perp = (broadOff - dir * along).magnitude;
                float coneAt = broadR + along * (sunR + broadR) / Math.Max(dist - along, 1f);
                if (perp < coneAt + r * 1.1f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a latitude-longitude grid. th runs from the +Y pole to the -Y pole, and ph goes
        /// around the Y axis, with the seam column duplicated. The default arguments give 33 × 65 =
        /// 2145 vertices. The pole rows collapse to single points, so one triangle per quad in the
        /// first and last bands is degenerate and gets dropped, leaving 3968 triangles.
        /// </summary>
        private static Mesh BuildSphereMesh(int lat, int lon)
        {
            Vector3[] verts = new Vector3[(lat + 1) * (lon + 1)];
            for (int i = 0; i <= lat; i++)
            {
                double th = Math.PI * i / lat;
                for (int j = 0; j <= lon; j++)
                {
                    double ph = 2.0 * Math.PI * j / lon;
                    verts[i * (lon + 1) + j] = new Vector3(
                        (float)(Math.Sin(th) * Math.Cos(ph)),
                        (float)Math.Cos(th),
                        (float)(Math.Sin(th) * Math.Sin(ph)));
                }
            }
            List<int> tris = new List<int>();
            for (int i = 0; i < lat; i++)
            {
                for (int j = 0; j < lon; j++)
                {
                    int a = i * (lon + 1) + j;
                    int b = a + lon + 1;
                    int c = a + 1;
                    int d = b + 1;
                    AddOutwardTri(tris, verts, a, b, c);
                    AddOutwardTri(tris, verts, c, b, d);
                }
            }
            Mesh m = new Mesh();
            m.name = "InnerMinmus Eclipse Shell";
            m.vertices = verts;
            m.triangles = tris.ToArray();
            // A 2 × 2 × 2 box around the origin encloses the unit sphere.
            m.bounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 2f));
            return m;
        }

        /// <summary>
        /// Because the sphere is centred at the origin, the triangle's centroid points outward, so
        /// the winding is chosen to make the cross-product normal agree with it. Near-zero normals,
        /// such as the triangles collapsed at the poles, are dropped.
        /// </summary>
        private static void AddOutwardTri(List<int> tris, Vector3[] v, int a, int b, int c)
        {
            Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            if (n.magnitude < 1e-9f)
            {
                return;
            }
            Vector3 center = (v[a] + v[b] + v[c]) * (1f / 3f);
            if (Vector3.Dot(n, center) >= 0f)
            {
                tris.Add(a); tris.Add(b); tris.Add(c);
            }
            else
            {
                tris.Add(a); tris.Add(c); tris.Add(b);
            }
        }

        // Check Shader.Find first, then every loaded Shader asset, then ShaderLoader's FindShader via reflection.
        private static Shader FindShaderAnywhere(string name)
        {
            Shader s = Shader.Find(name);
            if (s != null)
            {
                return s;
            }
            Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
            if (all != null)
            {
                foreach (Shader candidate in all)
                {
                    if (candidate != null && candidate.name == name)
                    {
                        return candidate;
                    }
                }
            }
            // Reflection means no compile-time reference to that assembly is needed. The first
            // assembly with the type and a public static FindShader(string) that returns a shader
            // wins, and any exception is logged and gives null.
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = assembly.GetType("ShaderLoader.ShaderLoaderClass", false);
                    if (t == null)
                    {
                        continue;
                    }
                    MethodInfo method = t.GetMethod(
                        "FindShader",
                        BindingFlags.Static | BindingFlags.Public,
                        null,
                        new Type[] { typeof(string) },
                        null);
                    if (method == null)
                    {
                        continue;
                    }
                    Shader loaded = method.Invoke(null, new object[] { name }) as Shader;
                    if (loaded != null)
                    {
                        return loaded;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("[bIM ScaledEclipse] ShaderLoader lookup failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// The factor is Kerbin's radius over 1000 times its scaled localScale.x; a radius of
        /// 600000 with scale 0.1 gives 6000. A non-positive scale, or a result outside 100 to
        /// 1000000, falls back to the default.
        /// </summary>
        private double ScaleFactor()
        {
            float s = kerbin.scaledBody.transform.localScale.x;
            if (s > 0f)
            {
                double f = kerbin.Radius / (1000.0 * s);
                if (f > 100.0 && f < 1000000.0)
                {
                    return f;
                }
            }
            return DefaultScaleFactor;
        }

        /// <summary>
        /// This is a linear search that returns the first body whose bodyName matches, or null if
        /// there is none or the body list is missing.
        /// </summary>
        private static CelestialBody FindBody(string bodyName)
        {
            List<CelestialBody> list = FlightGlobals.Bodies;
            if (list == null)
            {
                return null;
            }
            for (int i = 0; i < list.Count; i++)
            {
                CelestialBody b = list[i];
                if (b != null && b.bodyName == bodyName)
                {
                    return b;
                }
            }
            return null;
        }

        /// <summary>
        /// Unsubscribing comes first so no cull can run during teardown, and the buffer is detached
        /// before Release. Fields that initialization never set are null and the list is empty, so
        /// every step here is skipped harmlessly.
        /// </summary>
        void OnDestroy()
        {
            Camera.onPreCull -= OnCameraPreCull;
            if (scaledCam != null && cb != null)
            {
                scaledCam.RemoveCommandBuffer((CameraEvent)EventValue, cb);
            }
            if (cb != null)
            {
                cb.Release();
            }
            foreach (Target t in targets)
            {
                if (t.shellMaterial != null)
                {
                    Destroy(t.shellMaterial);
                }
            }
            if (sphereMesh != null)
            {
                Destroy(sphereMesh);
            }
            targets.Clear();
        }
    }
}
