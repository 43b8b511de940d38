// The stand-in host: does the game's part for the plug-ins. It loads GameData's .cfg files and
// localization, the plug-in DLLs, builds the scene a save-like ConfigNode file describes (bodies with
// scaled bodies, the active vessel with its parts and modules, cameras and the sun light), creates the
// scene's KSPAddons, runs frames and reads the commands a player's actions stand for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.Localization;
using KSP.UI.Screens.Flight.Dialogs;
using UnityEngine;
using UnityEngine.Rendering;

namespace KspHost
{
    public sealed partial class Host
    {
        public const float FrameTime = .05f;
        readonly string root;
        readonly List<Assembly> plugins = new List<Assembly>();
        ConfigNode scene;
        public Vessel Vessel { get; private set; }

        /// <summary>The folder holding GameData, from start upwards.</summary>
        public static string FindRoot(string start)
        {
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "GameData"))) return d.FullName;
            return start;
        }

        public Host(string root)
        {
            this.root = Path.GetFullPath(root);
            KSPUtil.ApplicationRootPath = this.root + Path.DirectorySeparatorChar;
            GameDatabase.Instance = new GameDatabase();
            Localizer.Instance.tagValues.Clear();
            var gameData = Path.Combine(this.root, "GameData");
            foreach (var file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var node = ConfigNode.Load(file);
                GameDatabase.Instance.AddConfigs(node);
                foreach (var loc in node.GetNodes("Localization")) Localizer.Load(loc);
            }
            // Harmony is installed, as the game would have it loaded.
            typeof(HarmonyLib.Harmony).Assembly.GetName();
        }

        /// <summary>The plug-in DLLs from GameData/*/Plugins, or the assemblies a test hands in.</summary>
        public void LoadPlugins(params Assembly[] loaded)
        {
            if (loaded.Length > 0) { plugins.AddRange(loaded); return; }
            // Only DLLs whose immediate folder is named Plugins are loaded here, unlike KSP, which
            // loads every DLL anywhere under GameData apart from PluginData folders.
            foreach (var dll in Directory.GetFiles(Path.Combine(root, "GameData"), "*.dll", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(Path.GetDirectoryName(f)) == "Plugins").OrderBy(f => f, StringComparer.Ordinal))
                plugins.Add(Assembly.LoadFrom(dll));
        }

        // Kerbin's ring (Kopernicus) and MunGlow, when the scene has them: Host.Ring.cs, Host.MunGlow.cs.
        partial void OpenRing(ConfigNode scene);
        partial void OpenMunGlow(ConfigNode scene);
        partial void RingState(TextWriter w);
        partial void MunGlowState(TextWriter w);

        /// <summary>Builds the scene and creates its addons.</summary>
        public void Open(string sceneText)
        {
            scene = ConfigNode.Parse(sceneText);
            HighLogic.LoadedScene = (GameScenes)Enum.Parse(typeof(GameScenes), scene.GetValue("scene") ?? "FLIGHT", true);
            MapView.MapIsEnabled = scene.GetValue("mapView") == "True";
            if (scene.GetValue("eve") != "False") Shader.Register("EVE/PlanetLight", "_SunPos", "_SunRadius", "_ShadowBodies");
            else UnityEngine.Object.Destroy(Shader.Find("EVE/PlanetLight"));
            Shader.Register("Terrain/Scaled Planet (RimAerial)", "_MainTex", "_Color");
            FlightGlobals.Bodies.Clear();
            foreach (var b in scene.GetNodes("BODY")) FlightGlobals.Bodies.Add(Body(b));
            ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
            var v = scene.GetNode("VESSEL");
            Vessel = v != null && HighLogic.LoadedSceneIsFlight ? Vessel.Load(v) : null;
            FlightGlobals.ActiveVessel = Vessel;
            Vector3d eye = Vessel != null ? Vessel.GetWorldPos3D() : Vec(scene.GetValue("camera"));
            Vector3d sun = FlightGlobals.GetBodyByName("Sun") != null ? FlightGlobals.GetBodyByName("Sun").position : new Vector3d(-1, 0, 0);
            var look = Quaternion.LookRotation((Vector3)(FlightGlobals.Bodies.Count > 1 ? FlightGlobals.Bodies[1].position - eye : new Vector3d(1, 0, 0)));
            Camera("Camera ScaledSpace", 0, (Vector3)(eye / ScaledSpace.ScaleFactor), look);
            Camera("Camera 01", 1, (Vector3)eye, look);
            var main = Camera("Camera 00", 2, (Vector3)eye, look);
            new GameObject("FlightCamera").AddComponent<FlightCamera>().mainCamera = main;
            var light = new GameObject("SunLight").AddComponent<Light>();
            light.type = LightType.Directional;
            light.transform.rotation = Quaternion.LookRotation((Vector3)(eye - sun));
            new GameObject("Sun").AddComponent<Sun>().sunLight = light;
            OpenRing(scene);
            OpenMunGlow(scene);
            foreach (var type in plugins.SelectMany(a => a.GetTypes()))
            {
                var addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                // The attribute's once flag is never read, so a matching addon is created on every
                // Open; KSP creates an addon marked once only the first time its scene loads.
                if (addon.startup == KSPAddon.Startup.EveryScene || (int)addon.startup == (int)HighLogic.LoadedScene)
                    new GameObject(type.Name).AddComponent(type);
            }
        }

        static Vector3d Vec(string text)
        {
            var p = (text ?? "0,0,0").Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3d(p[0], p[1], p[2]);
        }

        static Camera Camera(string name, float depth, Vector3 position, Quaternion rotation)
        {
            var cam = new GameObject(name).AddComponent<Camera>();
            cam.depth = depth;
            cam.transform.position = position;
            cam.transform.rotation = rotation;
            return cam;
        }

        /// <summary>A body and its scaled body: a sphere of radius 1000 at position / 6000, scaled Radius / 6,000,000.</summary>
        static CelestialBody Body(ConfigNode node)
        {
            string name = node.GetValue("name");
            var body = new GameObject(name).AddComponent<CelestialBody>();
            body.bodyName = name;
            body.Radius = double.Parse(node.GetValue("radius"), CultureInfo.InvariantCulture);
            body.position = Vec(node.GetValue("position"));
            body.atmosphereDepth = double.Parse(node.GetValue("atmosphereDepth") ?? "0", CultureInfo.InvariantCulture);
            body.atmosphere = body.atmosphereDepth > 0;
            var scaled = new GameObject(name) { layer = 10 };
            scaled.transform.position = (Vector3)(body.position / ScaledSpace.ScaleFactor);
            scaled.transform.localScale = Vector3.one * (float)(body.Radius / 6000000.0);
            scaled.AddComponent<MeshFilter>().sharedMesh = Sphere(1000, 16, 32);
            var surface = new Texture2D(64, 32) { name = name + " surface" };
            var grey = Enumerable.Repeat(new Color(.5f, .5f, .5f, 1), 64 * 32).ToArray();
            surface.SetPixels(grey); surface.Apply();
            var material = new Material(Shader.Find("Terrain/Scaled Planet (RimAerial)")) { name = name + " scaled" };
            material.SetTexture("_MainTex", surface);
            scaled.AddComponent<MeshRenderer>().sharedMaterial = material;
            body.scaledBody = scaled;
            return body;
        }

        /// <summary>A latitude-longitude sphere whose UVs cover the whole texture, with a seam column.</summary>
        public static Mesh Sphere(float radius, int rings, int segments)
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int i = 0; i <= rings; i++)
                for (int j = 0; j <= segments; j++)
                {
                    double lat = Math.PI * i / rings - Math.PI / 2, lon = 2 * Math.PI * j / segments;
                    var n = new Vector3((float)(Math.Cos(lat) * Math.Cos(lon)), (float)Math.Sin(lat), (float)(Math.Cos(lat) * Math.Sin(lon)));
                    vertices.Add(n * radius); normals.Add(n); uv.Add(new Vector2((float)j / segments, (float)i / rings));
                }
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < segments; j++)
                {
                    int a = i * (segments + 1) + j, b = a + segments + 1;
                    triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            return new Mesh { name = "scaled sphere", vertices = vertices.ToArray(), normals = normals.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
        }

        /// <summary>One frame: Unity's messages, then each camera's pre-cull, draws and post-render.</summary>
        public void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                FrameLoop.Frame(FrameTime);
                foreach (var cam in UnityEngine.Camera.allCameras) cam.Render();
            }
        }

        public PartModule Module(string part, int index)
        {
            var p = Vessel.parts.FirstOrDefault(x => x.partName == part) ?? Vessel.parts[int.Parse(part)];
            return p.Modules[index];
        }

        /// <summary>Runs one command; false on quit.</summary>
        public bool Command(string line, TextWriter w)
        {
            var a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (a[0])
                {
                    case "run": Run(a.Length > 1 ? int.Parse(a[1]) : 1); break;
                    case "press":
                        var evt = Module(a[1], int.Parse(a[2])).Events[a[3]];
                        if (evt == null) w.WriteLine("no event " + a[3]); else evt.Invoke();
                        break;
                    case "dialog": Answer(a[1], w); break;
                    case "save": Save(a[1]); w.WriteLine("saved " + a[1]); break;
                    case "state": State(w); break;
                    case "quit": return false;
                    default: w.WriteLine("unknown command " + a[0]); break;
                }
            }
            catch (Exception e) { w.WriteLine("command failed: " + e.Message); }
            return true;
        }

        void Answer(string answer, TextWriter w)
        {
            var dialog = ExperimentsResultDialog.Instance;
            if (dialog == null) { w.WriteLine("no result dialog open"); return; }
            switch (answer)
            {
                case "keep": dialog.Keep(); break;
                case "discard": dialog.Discard(); break;
                case "transmit": dialog.Transmit(); break;
                case "lab": dialog.SendToLab(); break;
                default: w.WriteLine("answer keep, discard, transmit or lab"); break;
            }
        }

        /// <summary>The scene file again, with the vessel as the game saves it.</summary>
        public void Save(string file)
        {
            var saved = new ConfigNode("root");
            foreach (var v in scene.values) saved.AddValue(v.name, v.value);
            foreach (var n in scene.nodes) if (n.name != "VESSEL") saved.AddNode(n);
            if (Vessel != null) Vessel.Save(saved.AddNode("VESSEL"));
            saved.Save(file);
        }

        static string Rgb(Color c) { return string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3}, {3:F3})", c.r, c.g, c.b, c.a); }
        static string Tex(Texture t) { return t == null ? "none" : "'" + t.name + "' " + t.width + "x" + t.height + " mean " + Rgb(t.MeanColor()); }

        /// <summary>The scene as a player would see it.</summary>
        public void State(TextWriter w)
        {
            w.WriteLine("scene " + HighLogic.LoadedScene);
            if (Vessel != null)
                foreach (var part in Vessel.parts)
                    for (int i = 0; i < part.Modules.Count; i++)
                    {
                        var m = part.Modules[i];
                        w.WriteLine("part " + part.partName + " module " + i + " " + m.moduleName);
                        foreach (var e in m.Events)
                            w.WriteLine("  button '" + e.guiName + "' " + (e.active && (e.guiActive || e.guiActiveUnfocused) ? "shown" : "hidden"));
                        if (m is IScienceDataContainer c)
                            foreach (var d in c.GetData()) w.WriteLine("  data " + d.subjectID + " amount " + d.dataAmount + " '" + d.title + "'");
                        if (m is IScalarModule s) w.WriteLine("  scalar " + s.GetScalar.ToString("F2", CultureInfo.InvariantCulture));
                    }
            foreach (var r in FrameLoop.Objects.OfType<Renderer>().Where(r => r.gameObject != null))
            {
                w.WriteLine("renderer " + r.gameObject.name + (r.enabled ? "" : " (disabled)"));
                foreach (var m in r.sharedMaterials.Where(m => m != null))
                {
                    w.WriteLine("  material '" + m.name + "' shader '" + (m.shader == null ? "" : m.shader.name) + "'");
                    foreach (var p in m.Values.Where(p => p.Value is Texture)) w.WriteLine("    " + p.Key + " " + Tex((Texture)p.Value));
                }
                if (!r.HasPropertyBlock()) continue;
                var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block);
                foreach (var p in block.Values)
                    w.WriteLine("  block " + p.Key + " " + (p.Value is Texture ? Tex((Texture)p.Value) : Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            }
            foreach (var cam in FrameLoop.Objects.OfType<Camera>())
                foreach (var b in cam.CommandBuffers)
                {
                    w.WriteLine("camera " + cam.name + " " + b.Key + " buffer '" + b.Value.name + "'");
                    foreach (var cmd in b.Value.Commands)
                    {
                        w.WriteLine("  " + cmd);
                        var mat = cmd["material"] as Material;
                        if (mat != null && mat.Values.Any(p => !(p.Value is Texture)))
                            w.WriteLine("    values " + string.Join(", ", mat.Values.Where(p => !(p.Value is Texture))
                                .Select(p => p.Key + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture))));
                        var mesh = cmd["mesh"] as Mesh;
                        var colors = mesh == null ? null : mesh.colors;
                        if (colors != null && colors.Length > 0)
                            w.WriteLine("    vertex colours " + Rgb(new Color(colors.Min(c => c.r), colors.Min(c => c.g), colors.Min(c => c.b), colors.Min(c => c.a)))
                                + " .. " + Rgb(new Color(colors.Max(c => c.r), colors.Max(c => c.g), colors.Max(c => c.b), colors.Max(c => c.a))));
                    }
                }
            foreach (var l in FrameLoop.Objects.OfType<Light>())
                w.WriteLine("light " + l.gameObject.name + " colour " + Rgb(l.color) + " intensity " + l.intensity.ToString("F4", CultureInfo.InvariantCulture) + (l.enabled ? " enabled" : " disabled"));
            RingState(w);
            MunGlowState(w);
        }

        /// <summary>Leaves the scene: every object is destroyed, as at a scene change.</summary>
        public void Close()
        {
            // Newest first: the addons go before the scene objects they put back.
            foreach (var o in FrameLoop.Objects.OfType<GameObject>().Reverse()) UnityEngine.Object.Destroy(o);
            // Shaders are assets: they outlive the scene, as in the game.
            foreach (var o in FrameLoop.Objects.Where(o => !(o is Shader))) UnityEngine.Object.Destroy(o);
            FlightGlobals.Bodies.Clear();
            FlightGlobals.ActiveVessel = null;
        }
    }
}
