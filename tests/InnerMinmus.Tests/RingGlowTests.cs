/*
 * Tests the RingGlow side of RingShadowsAddon. Scene tests open GlowFlight.cfg in HostRun, step it
 * with "run N" and inspect the live overlays, receiver lights, MunGlow cloud layers, Harmony
 * patches and the log. Unit tests call RingRadiance, CloudLightMath, ArcReceiverMath and
 * SurfaceUvMap directly with hand-built emitters and meshes. xUnit makes a new instance for every
 * test, so the constructor rewrites the shipped RingGlowSettings.cfg before each one and Dispose
 * deletes it afterwards. A test that edits the file therefore affects only itself. Live, Peak and
 * Layer are the lookups the scene tests share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using KspHost;
using Pelrovia.InnerMinmus.RingShadows;
using UnityEngine;
using Xunit;

namespace InnerMinmus.Tests
{
    /// <summary>RingGlow and ring light on MunGlow's clouds, on GlowFlight.cfg, and the rules they rest on.</summary>
    public sealed class RingGlowTests : IDisposable
    {
        /// <summary>The plug-in reads RingGlowSettings.cfg beside its Plugins folder: in a test run, beside the test's output folder.</summary>
        static readonly string Settings = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(RingShadowsAddon).Assembly.Location)), "RingGlowSettings.cfg");
        /// <summary>
        /// Read once per test process from the GameData copy under the root, then written out fresh
        /// before each test.
        /// </summary>
        static readonly string Shipped = File.ReadAllText(Path.Combine(Host.FindRoot(AppContext.BaseDirectory), "GameData", "pelrovia's InnerMinmus", "RingGlowSettings.cfg"));

        /// <summary>
        /// Runs before every test, so each one starts from the shipped settings even if an earlier
        /// test rewrote them.
        /// </summary>
        public RingGlowTests() { File.WriteAllText(Settings, Shipped); }
        public void Dispose() { File.Delete(Settings); }

        /// <summary>
        /// Filters the host's object list by component type and object-name prefix. Entries whose
        /// gameObject is null are skipped, so components of destroyed objects are not counted.
        /// </summary>
        static T[] Live<T>(string prefix) where T : Component
        {
            return FrameLoop.Objects.OfType<T>().Where(c => c.gameObject != null && c.gameObject.name.StartsWith(prefix)).ToArray();
        }
        /// <summary>
        /// Returns the brightest single colour channel over all pixels and ignores alpha, so 0
        /// means the texture is black everywhere.
        /// </summary>
        static float Peak(Texture2D t) { return t.GetPixels().Max(c => Math.Max(c.r, Math.Max(c.g, c.b))); }
        /// <summary>
        /// Single throws if no layer, or more than one layer, carries that profile name.
        /// </summary>
        static MunGlow.CloudLayer Layer(string name) { return MunGlow.instance.Layers.Single(l => l.profile.Name == name); }

        [Fact]
        public void RingGlowBakesOneOverlayPerUpdateAndLightsReceiversOnlyInFlightCameras()
        {
            using (var run = new HostRun(HostRun.Scene("GlowFlight.cfg")))
            {
                run.Command("run 2");
                var overlays = Live<MeshRenderer>("bIM RingGlow ");
                // Each overlay sits under a body's object and is named after it. Sorting makes the
                // check independent of creation order.
                Assert.Equal(new[] { "Kerbin", "Minmus", "Mun" }, overlays.Select(r => r.transform.parent.gameObject.name).OrderBy(n => n));
                Assert.All(overlays, r => Assert.Equal("bIM RingGlow " + r.transform.parent.gameObject.name, r.gameObject.name));
                // After two steps all three overlays exist but exactly one is enabled. After
                // eleven more steps, two are enabled.
                Assert.Single(overlays, r => r.enabled);
                run.Command("run 11");
                Assert.Equal(2, overlays.Count(r => r.enabled));
                var seen = new List<string>();
                // Runs at every camera's pre-cull and records the camera's name whenever any
                // receiver light is on at that moment.
                Camera.CameraCallback probe = cam => { if (Live<Light>("bIM RingGlow receiver").Any(l => l.enabled)) seen.Add(cam.name); };
                Camera.onPreCull += probe;
                run.Command("run 20");
                Camera.onPreCull -= probe;
                // Distinct keeps first-seen order, so the receivers were lit while Camera 01
                // culled and then Camera 00. No other camera ever culled with them on.
                Assert.Equal(new[] { "Camera 01", "Camera 00" }, seen.Distinct());
                // Two receiver lights exist, and once the frames end both are switched off again.
                Assert.Equal(2, Live<Light>("bIM RingGlow receiver").Length);
                Assert.All(Live<Light>("bIM RingGlow receiver"), l => Assert.False(l.enabled));
                // Fetches the _LightTex texture from the named body's overlay material, which is
                // the irradiance map the tests read.
                Texture2D Irradiance(string body) { return (Texture2D)overlays.Single(r => r.transform.parent.gameObject.name == body).sharedMaterial.GetTexture("_LightTex"); }
                Assert.True(Peak(Irradiance("Kerbin")) > 0.01f);
                // Kerbin's map has at least one fully opaque pixel with no red, so it is not lit
                // evenly across its surface.
                Assert.Contains(Irradiance("Kerbin").GetPixels(), c => c.r == 0 && c.a == 1);
                Assert.True(Peak(Irradiance("Mun")) > 0.01f);
                // The Mun hides the whole ring from Minmus.
                Assert.Equal(0, Peak(Irradiance("Minmus")));
            }
        }

        [Fact]
        public void ReceiverLightsStayOffInMapViewAndOutsideFlight()
        {
            // Both variants delete the FLIGHT scene line. One prepends a map-view flag and the
            // other a space-centre scene. Overlays are still built in both, but no receiver light
            // is ever created.
            foreach (var scene in new[] { "mapView = True\n", "scene = SPACECENTER\n" })
                using (var run = new HostRun(scene + HostRun.Scene("GlowFlight.cfg").Replace("scene = FLIGHT", "")))
                {
                    run.Command("run 20");
                    Assert.NotEmpty(Live<MeshRenderer>("bIM RingGlow "));
                    Assert.Empty(Live<Light>("bIM RingGlow receiver"));
                }
        }

        [Fact]
        public void CloudBridgeDrawsKerbinCloudsWithTheRingMixAndMunGlowGetsItsOwnBack()
        {
            using (var run = new HostRun(HostRun.Scene("GlowFlight.cfg")))
            {
                run.Command("run 20");
                // The log shows the bridge starting and, for each layer, whether it bound or why
                // it did not.
                string log = run.Log.ToString();
                Assert.Contains("[bIM RingGlow] MunGlow detected", log);
                Assert.Contains("[bIM RingGlow Clouds] EVE render bridge ready", log);
                Assert.DoesNotContain("[bIM Eclipse Reflection] unavailable", log);
                Assert.Contains("[bIM RingGlow Clouds] active on Kerbin-clouds1", log);
                Assert.Contains("not bound (Kerbin-aurora): not a plain cloud layer: special effect: aurora", log);
                Assert.Contains("not bound (Mun-dust): profile body is not Kerbin", log);
                var clouds = Layer("Kerbin-clouds1");
                // DrawnWith holds the material values at draw time. The ring mix pushed red more
                // than 0.05 above the layer's own colour, raised blue, and turned the light
                // direction.
                Color drawn = clouds.DrawnWith.GetColor("_sunColor");
                Assert.True(drawn.r > clouds.OwnColour.r + .05f && drawn.b > clouds.OwnColour.b);
                Assert.NotEqual(clouds.OwnDirection, clouds.DrawnWith.GetVector("_Sun_WorldSunDir"));
                Assert.True(clouds.DrawnWith.IsKeywordEnabled("DISCRETE_LIGHT_SAMPLES_ON"));
                // MunGlow's Restore leaves keywords alone: the bridge has switched the light march back.
                Assert.Equal(new[] { "DISCRETE_LIGHT_SAMPLES_OFF", "LIGHT_VOLUME_ON" }, clouds.material.shaderKeywords.OrderBy(k => k));
                // Layers the bridge refused are drawn with their own sun colour, untouched.
                foreach (var other in new[] { "Kerbin-aurora", "Mun-dust" })
                    Assert.Equal(Layer(other).OwnColour, Layer(other).DrawnWith.GetColor("_sunColor"));
                // Mid-frame, before MunGlow's Restore, leaving the scene: only the bridge puts MunGlow's values back.
                Camera.onPreCull(Camera.allCameras.Single(c => c.name == "Camera 00"));
                // Straight after the Camera 00 pre-cull the material still carries the mixed
                // colour.
                Assert.NotEqual(clouds.OwnColour, clouds.material.GetColor("_sunColor"));
                // Destroying the addon's GameObject stands for leaving the scene. The asserts that
                // follow read the material without running a frame, so only the addon's teardown
                // can have put MunGlow's colour and direction back.
                UnityEngine.Object.Destroy(FrameLoop.Objects.OfType<RingShadowsAddon>().Single().gameObject);
                Assert.Equal(clouds.OwnColour, clouds.material.GetColor("_sunColor"));
                Assert.Equal(clouds.OwnDirection, clouds.material.GetVector("_Sun_WorldSunDir"));
            }
        }

        [Fact]
        public void DisabledSettingsOrMunGlowOffGiveNoOverlaysOrLightsAndRingShadowsStay()
        {
            // Each case turns off one side only: the settings switch with MunGlow on, or MunGlow's
            // own switch with the settings enabled.
            var off = new[] { ("enabled = false", "on = True"), ("enabled = true", "on = False") };
            foreach (var (setting, munGlow) in off)
            {
                // Overwrites the copy the constructor wrote, and Dispose deletes it after this
                // test.
                File.WriteAllText(Settings, Shipped.Replace("enabled = true", setting));
                using (var run = new HostRun(HostRun.Scene("GlowFlight.cfg").Replace("on = True", munGlow)))
                {
                    run.Command("run 20");
                    // The state lists every renderer and light: ring shadows, and no RingGlow overlay or receiver.
                    string state = run.Command("state");
                    // The sunlit shadow atlas is still bound in both cases, so ring shadows do not
                    // depend on RingGlow.
                    Assert.Contains("block _MainTex 'bIM ring sunlit shadow atlas'", state);
                    Assert.DoesNotContain("bIM RingGlow", state);
                }
            }
        }

        [Fact]
        public void LeavingTheSceneRemovesPatchesLightsAndOverlays()
        {
            using (var run = new HostRun(HostRun.Scene("GlowFlight.cfg")))
            {
                run.Command("run 30");
                // Thirty steps are enough for the receiver lights to exist before teardown.
                Assert.NotEmpty(Live<Light>("bIM RingGlow receiver"));
                UnityEngine.Object.Destroy(FrameLoop.Objects.OfType<RingShadowsAddon>().Single().gameObject);
                Assert.Empty(Live<MeshRenderer>("bIM RingGlow "));
                Assert.Empty(Live<Light>("bIM RingGlow receiver"));
                // Harmony returns null for a method it never patched. Otherwise the owner list
                // must be empty, meaning every patch on MunGlow.Apply was removed.
                var patches = HarmonyLib.Harmony.GetPatchInfo(typeof(MunGlow).GetMethod("Apply"));
                Assert.True(patches == null || patches.Owners.Count == 0);
                // One frame after teardown the cloud layer is drawn with its own sun colour, so no
                // ring mix remains.
                run.Command("run 1");
                var clouds = Layer("Kerbin-clouds1");
                Assert.Equal(clouds.OwnColour, clouds.DrawnWith.GetColor("_sunColor"));
            }
        }

        /// <summary>Without MunGlow in the scene its assembly stays unloaded, as when the mod is absent: a run of the host program itself.</summary>
        [Fact]
        public void WithoutMunGlowNoneOfItsBridgesStart()
        {
            // Cuts the scene text from the first MUNGLOW up to the first VESSEL. If VESSEL came
            // first the length would be negative and Remove would throw.
            string root = Host.FindRoot(AppContext.BaseDirectory), scene = Path.GetTempFileName(), text = HostRun.Scene("GlowFlight.cfg");
            File.WriteAllText(scene, text.Remove(text.IndexOf("MUNGLOW"), text.IndexOf("VESSEL") - text.IndexOf("MUNGLOW")));
            // A separate host process is used because this test process already has MunGlow's
            // assembly loaded through the other tests. Its arguments are the host DLL, the scene
            // path and the root.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "KspHost.dll"), scene, root }) start.ArgumentList.Add(a);
            using (var host = Process.Start(start))
            {
                // Closing standard input after "quit" hands the host its whole command list at
                // once.
                host.StandardInput.Write("run 20\nstate\nquit\n"); host.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child process forever.
                string log = host.StandardOutput.ReadToEnd(); host.WaitForExit(); File.Delete(scene);
                // Ring shadows still start, but neither the RingGlow log lines nor any RingGlow
                // object appears.
                Assert.Contains("ring shadows active", log);
                Assert.DoesNotContain("[bIM RingGlow] MunGlow detected", log);
                Assert.DoesNotContain("[bIM RingGlow Clouds]", log);
                Assert.DoesNotContain("[bIM Eclipse Reflection]", log);
                Assert.DoesNotContain("bIM RingGlow", log);
            }
        }

        /// <summary>A white emitter whose sunlit side faces the origin.</summary>
        static RingEmitter Emitter(double x, double y, double z) { return new RingEmitter { Point = new D3(x, y, z), ToSun = CloudLightMath.Unit(new D3(-x, -y, -z)), Radiance = new D3(1, 1, 1) }; }

        [Fact]
        public void RingRadianceBlocksOnlyThroughTheSegmentAndSkipsTheReceiversOwnBody()
        {
            D3 a = new D3(-10, 0, 0), b = new D3(10, 0, 0);
            // A blocker must cut the open segment between the two points. A sphere that only
            // grazes the line, or only reaches an end point, does not block.
            Assert.True(RingRadiance.Blocked(a, b, new GlowOccluder(new D3(0, .5, 0), 1)));
            Assert.False(RingRadiance.Blocked(a, b, new GlowOccluder(new D3(0, 1, 0), 1)));      // tangent
            Assert.False(RingRadiance.Blocked(a, b, new GlowOccluder(new D3(11, 0, 0), 1)));     // touches the end point
            // A cosine of 1 gives 1, a cosine of 0 gives 1/π rather than 0, and a back-facing
            // cosine of -1 gives 0.
            Assert.Equal(1, RingRadiance.Lambert(1), 12);
            Assert.Equal(1 / Math.PI, RingRadiance.Lambert(0), 12);
            Assert.Equal(0, RingRadiance.Lambert(-1), 12);
            var blockers = new[] { new GlowOccluder(new D3(0, 50, 0), 10) };
            var up = new D3(0, 1, 0);
            // The emitter at height 100 faces the origin, and the sphere at height 50 lies between
            // them. With -1 the sphere blocks and the result is 0. With 0 the sphere at that index
            // is skipped as the receiver's own body, and 1e-4 matches 1/100², unit radiance over
            // the squared distance, with both faces head-on.
            Assert.Equal(0, RingRadiance.Contribution(Emitter(0, 100, 0), new D3(), up, true, blockers, -1).x);
            Assert.Equal(1e-4, RingRadiance.Contribution(Emitter(0, 100, 0), new D3(), up, true, blockers, 0).x, 12);
        }

        [Fact]
        public void CloudLightSampleCapsAtTheCeilingKeepingHueAndSpreadsWithDirection()
        {
            var none = new GlowOccluder[0];
            var e = Emitter(0, 100, 0);
            e.Radiance = new D3(2, 1, 0);
            // Radiance (2, 1, 0) with a ceiling of .1 comes out as (.1, .05). The largest channel
            // is scaled to the ceiling and the 2:1 ratio is kept. A single emitter has spread 0.
            var light = CloudLightMath.Sample(new[] { e }, new D3(), new D3(0, 1, 0), none, 1e6, .1);
            Assert.Equal(.1, light.Colour.x, 9);
            Assert.Equal(.05, light.Colour.y, 9);
            Assert.Equal(0, light.Spread, 9);
            // Two emitters at 45° on either side give a spread of 1 − √.5. That matches 1 minus
            // the length of the mean of the two unit directions, (0, √.5).
            var two = CloudLightMath.Sample(new[] { Emitter(100, 100, 0), Emitter(-100, 100, 0) }, new D3(), new D3(0, 1, 0), none, 1, 1);
            Assert.Equal(1 - Math.Sqrt(.5), two.Spread, 9);
            // An emitter below the receiver's horizon adds nothing.
            Assert.Equal(0, CloudLightMath.Sample(new[] { Emitter(0, -100, 0) }, new D3(), new D3(0, 1, 0), none, 1, 1).Colour.x);
        }

        [Fact]
        public void CloudLightMixKeepsNativeLightByDaylightAndBroadensTowardsTheSpreadLimit()
        {
            var up = new D3(0, 1, 0);
            // The native share is 1 with the sun along the up vector, .5 with the sun at y −.125
            // just below the horizon, and 0 with the sun straight down. A zero up vector keeps
            // full native light.
            Assert.Equal(1, CloudLightMath.NativeShare(new D3(0, 1, 0), up));
            Assert.Equal(.5, CloudLightMath.NativeShare(new D3(Math.Sqrt(1 - .125 * .125), -.125, 0), up), 9);
            Assert.Equal(0, CloudLightMath.NativeShare(new D3(0, -1, 0), up));
            Assert.Equal(1, CloudLightMath.NativeShare(new D3(0, -1, 0), new D3()));
            var ring = new CloudLight { Colour = new D3(.1, .1, .1), Direction = new D3(1, 0, 0), Up = up };
            D3 colour; double fraction;
            // At night the native share is 0. The colour is then the ring's .1 alone, the ring
            // fraction is 1 and the direction is the ring's.
            var night = CloudLightMath.Mix(new D3(0, -1, 0), new D3(1, 1, 1), ring, out colour, out fraction);
            Assert.Equal(.1, colour.x, 12);
            Assert.Equal(1, fraction, 12);
            Assert.Equal(1, night.x, 12);
            // By day .3 native plus .1 ring gives .4, and the ring fraction is .1/.4 = .25. The
            // direction mixes the sun's (0, 1) weighted .75 with the ring's (1, 0) weighted .25.
            var day = CloudLightMath.Mix(new D3(0, 1, 0), new D3(.3, .3, .3), ring, out colour, out fraction);
            Assert.Equal(.4, colour.x, 12);
            Assert.Equal(.25, fraction, 12);
            Assert.Equal(Math.Atan2(.75, .25), Math.Atan2(day.y, day.x), 9);
            // Broadening pulls .9 down to .725 and −.9 up to −.25. A zero last argument leaves the
            // value (.3) unchanged.
            Assert.Equal(.725, CloudLightMath.Broaden(.9, .5, .5), 12);
            Assert.Equal(-.25, CloudLightMath.Broaden(-.9, 1, 1), 12);
            Assert.Equal(.3, CloudLightMath.Broaden(.3, 1, 0), 12);
        }

        [Fact]
        public void ArcBinsFollowTheAngularCellsAndSmoothingFallsBack()
        {
            // Four angular cells of two radial samples into two bins: cells 0-1 light bin 0, cells 2-3 bin 1.
            var emitters = new RingEmitter[8];
            // Emitters 0–3 fill cells 0–1 with radiance 1, and emitters 4–7 fill cells 2–3 with
            // radiance 3, so bin 1 must be exactly three times bin 0.
            for (int i = 0; i < 8; i++) { emitters[i] = Emitter(0, 100, 0); if (i >= 4) emitters[i].Radiance = new D3(3, 3, 3); }
            var bins = ArcReceiverMath.AccumulateBins(emitters, new D3(), new GlowOccluder[0], 4, 2, 2, 1);
            Assert.Equal(bins[0].Colour.x * 3, bins[1].Colour.x, 12);
            Assert.True(bins[0].Colour.x > 0);
            // A zero first argument gives 0, and (1.5, 1.5) gives 1 − e⁻¹, consistent with 1 −
            // e^(−first/second). A negative first argument gives 1.
            Assert.Equal(1, ArcReceiverMath.SmoothFactor(-1, 0));
            Assert.Equal(0, ArcReceiverMath.SmoothFactor(0, 1.5));
            Assert.Equal(1 - Math.Exp(-1), ArcReceiverMath.SmoothFactor(1.5, 1.5), 12);
            D3 x = new D3(1, 0, 0), back = new D3(-1, 0, 0);
            // Exactly opposite inputs snap to the second one. A zero second input keeps the first,
            // rescaled to unit length.
            Assert.Equal(-1, ArcReceiverMath.SmoothDirection(x, back, .5).x);
            Assert.Equal(1, ArcReceiverMath.SmoothDirection(new D3(2, 0, 0), new D3(), 1).x);
        }

        /// <summary>A band round the y axis with four columns and no seam column: the last quad runs from u .75 back to u 0.</summary>
        static Mesh Band(int quads)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 2; row++)
                {
                    // Columns sit at quarter turns on the unit circle with rows at heights 0 and
                    // 1, and u is the column over four.
                    vertices.Add(new Vector3((float)Math.Cos(c * Math.PI / 2), row, (float)Math.Sin(c * Math.PI / 2)));
                    uv.Add(new Vector2(c / 4f, row));
                }
            // Band(4) includes column 3's quad, which wraps to column 0 through the modulo.
            // Band(3) starts at column 1, leaving the quarter from u 0 to .25 uncovered.
            for (int c = 4 - quads; c < 4; c++)
            {
                int a = c * 2, b = (c + 1) % 4 * 2;
                triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            // The normals point straight out from the y axis.
            return new Mesh { vertices = vertices.ToArray(), normals = vertices.Select(v => new Vector3(v.x, 0, v.z)).ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
        }

        [Fact]
        public void SurfaceUvMapWrapsTheSeamAndRejectsPoorCoverage()
        {
            // Every cell of the 16 × 8 map finds a surface point.
            var map = new SurfaceUvMap(Band(4), 16, 8);
            Assert.All(map.Valid, Assert.True);
            // Point 15 lies near u 1, inside the wrapped quad from column 3 at (0, ·, −1) to
            // column 0 at (1, ·, 0). Its negative z and x above .8 show that u .75 → 0 is read as
            // .75 → 1.
            Assert.True(map.Points[15].z < 0 && map.Points[15].x > .8f);
            // With a quarter of the band missing, the constructor throws instead of returning a
            // partial map.
            Assert.Throws<InvalidOperationException>(() => new SurfaceUvMap(Band(3), 16, 8));
        }
    }
}
