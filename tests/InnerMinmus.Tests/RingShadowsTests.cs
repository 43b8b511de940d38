/*
 * Tests RingShadowsAddon on Kerbin's Kopernicus Ring from RingShadows.cfg. Scene tests read the
 * host's "state" dump, the log and the ring's MeshRenderer property block to see the shadow
 * atlases. They also check when the addon keeps its hands off, or puts back, the native ring,
 * whose mesh is named "Kopernicus ring". Unit tests cover the pure pieces the addon uses:
 * LightGrid, EclipseMath, CleanupPolicy, ReceiverRevision and RenderOverrides. Each scene test
 * owns a HostRun and disposes it before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kopernicus.Components;
using Pelrovia.InnerMinmus.RingShadows;
using UnityEngine;
using Xunit;

namespace InnerMinmus.Tests
{
    /// <summary>RingShadowsAddon on Kerbin's ring (scene RingShadows.cfg), and the rules it rests on.</summary>
    public sealed class RingShadowsTests
    {
        static string Scene(string from = null, string to = null)
        {
            var text = HostRun.Scene("RingShadows.cfg");
            // Applies at most one text replacement, and a null from returns the scene unchanged.
            return from == null ? text : text.Replace(from, to);
        }

        /// <summary>
        /// Single throws unless the scene holds exactly one Ring.
        /// </summary>
        static Ring KerbinRing() { return Resources.FindObjectsOfTypeAll<Ring>().Single(); }
        static Texture2D Block(string property)
        {
            // Textures are read from the renderer's property block, not its material. The result
            // is null when the property is unset or is not a Texture2D.
            var block = new MaterialPropertyBlock(); KerbinRing().GetComponent<MeshRenderer>().GetPropertyBlock(block);
            return block.GetTexture(property) as Texture2D;
        }
        static string Mesh() { return KerbinRing().GetComponent<MeshFilter>().sharedMesh.name; }

        [Fact]
        public void PaintsTheMunsShadowOnKerbinsRing()
        {
            using (var run = new HostRun(Scene()))
            {
                run.Command("run 20");
                var state = run.Command("state");
                Assert.Contains("ring shadows active", run.Log.ToString());
                // The atlas mesh replaces the native one on the untiled ring, with 1024 × 512
                // sunlit and backlit atlases.
                Assert.Contains("ring Kerbin ring tiles 0 mesh 'bIM ring shadow atlas mesh'", state);
                Assert.Contains("block _MainTex 'bIM ring sunlit shadow atlas' 1024x512", state);
                Assert.Contains("block _BacklitTexture 'bIM ring backlit shadow atlas' 1024x512", state);
                // Sunward (180°) the Mun's umbra leaves the 0.03 floor; elsewhere the PNG's profile (outer, middle, inner).
                Assert.Contains("_MainTex 180° (0.027, 0.024, 0.016, 1.000) (0.012, 0.012, 0.008, 1.000) (0.008, 0.008, 0.008, 1.000)", state);
                Assert.Contains("_MainTex  90° (0.890, 0.756, 0.533, 1.000) (0.431, 0.367, 0.259, 1.000) (0.325, 0.276, 0.196, 1.000)", state);
                Assert.Contains("_BacklitTexture 180° (0.012, 0.016, 0.027, 0.784)", state);
                // Twenty more steps leave the sunlit atlas pixel-for-pixel the same.
                var before = Block("_MainTex").GetPixels32();
                run.Command("run 20");
                Assert.Equal(before, Block("_MainTex").GetPixels32());
            }
        }

        [Fact]
        public void SettingsAndSceneDecideWhetherShadowsRun()
        {
            // The settings file sits next to the Plugins folder. It is deleted in finally so later
            // tests run on defaults.
            var settings = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(RingShadowsAddon).Assembly.Location)), "RingShadowsSettings.cfg");
            try
            {
                // A radial resolution of 5000 produces an atlas 2048 wide, and an angular
                // resolution of 10 produces one 128 high.
                File.WriteAllText(settings, "radialResolution = 5000 // clamped\nangularResolution = 10\n");
                using (var run = new HostRun(Scene()))
                {
                    run.Command("run 2");
                    Assert.Equal(2048, Block("_MainTex").width);
                    Assert.Equal(128, Block("_MainTex").height);
                }
                File.WriteAllText(settings, "enabled = false\n");
                using (var run = new HostRun(Scene()))
                {
                    run.Command("run 2");
                    // With shadows disabled, no addon object exists and the ring keeps its native
                    // mesh.
                    Assert.Empty(Resources.FindObjectsOfTypeAll<RingShadowsAddon>());
                    Assert.Equal("Kopernicus ring", Mesh());
                }
            }
            finally { File.Delete(settings); }
            // Outside the allowed scenes the addon is never created at all.
            using (var run = new HostRun(Scene("scene = SPACECENTER", "scene = EDITOR")))
            {
                run.Command("run 2");
                Assert.Empty(Resources.FindObjectsOfTypeAll<RingShadowsAddon>());
                Assert.DoesNotContain("ring shadows active", run.Log.ToString());
            }
        }

        [Fact]
        public void TiledRingOrChangedShaderRestoresTheNativeRing()
        {
            using (var run = new HostRun(Scene("tiles = 0", "tiles = 1")))
            {
                run.Command("run 2");
                // A tiled ring is refused and the exception is logged. The native mesh stays and
                // no atlas is bound.
                Assert.Contains("shadows disabled: System.InvalidOperationException: Kerbin ring tiles must be 0", run.Log.ToString());
                Assert.Equal("Kopernicus ring", Mesh());
                Assert.Null(Block("_MainTex"));
            }
            using (var run = new HostRun(Scene()))
            {
                run.Command("run 2");
                Assert.Equal("bIM ring shadow atlas mesh", Mesh());
                // Swapping the live ring's shader after the atlas is applied makes the next step
                // undo everything.
                KerbinRing().GetComponent<MeshRenderer>().sharedMaterial.shader = Shader.Find("UI/Default");
                run.Command("run 1");
                Assert.Contains("live ring shader changed; restoring native ring", run.Log.ToString());
                Assert.Equal("Kopernicus ring", Mesh());
                Assert.Null(Block("_MainTex"));
                Assert.Null(Block("_BacklitTexture"));
            }
        }

        [Fact]
        public void RingWithoutTextureWaitsAndIsTriedAgain()
        {
            // The test build's asset folder has no Textures/KerbinRings.png to fall back on.
            using (var run = new HostRun(Scene("exture = stubs", "extureUnused = stubs")))
            {
                // The replacement renames every key ending in "exture = stubs", so the ring is
                // left without its texture paths and the addon keeps waiting.
                run.Command("run 2");
                Assert.Contains("waiting for texture: bIM source PNG unavailable", run.Log.ToString());
                Assert.Equal("Kopernicus ring", Mesh());
                // LoadImage resizes the 2 × 2 texture to the PNG's own size.
                var png = new Texture2D(2, 2);
                png.LoadImage(File.ReadAllBytes(Path.Combine(KspHost.Host.FindRoot(AppContext.BaseDirectory), "stubs", "KspHost", "scenes", "RingProfile.png")));
                KerbinRing().texture = KerbinRing().backlitTexture = png;
                // Once a texture is assigned, a later retry within 45 steps succeeds and installs
                // the atlas mesh.
                run.Command("run 45");
                Assert.Equal("bIM ring shadow atlas mesh", Mesh());
            }
        }

        [Fact]
        public void LightGridRunsOuterToInnerAndMultipliesShadows()
        {
            // Apparent radii: Sun 0.001 rad, each body 0.0005 rad; in line with the outer sample each leaves 0.75.
            var samples = new double[3];
            D3 sun = new D3(-1e12, 0, 0), body = new D3(-1000, 0, 3);
            // The inner radius is 1 and the outer 3, and the same body is passed twice. In line
            // with the outer sample (index 0, z 3), a body disc half the Sun's apparent radius
            // hides a quarter of it. The two copies leave .75 × .75 = .5625, and the expected 1 −
            // .8 × .4375 = .65. The inner sample at z 1 is fully lit.
            LightGrid.BuildRow(samples, new D3(0, 0, 0), new D3(0, 0, 1), 1, 3, sun, 1e9, body, .5, body, .5, 1, .2);
            Assert.Equal(1 - .8 * (1 - .75 * .75), samples[0], 6);
            Assert.True(samples[1] > samples[0] && samples[1] < 1);
            Assert.Equal(1, samples[2]);
            var row = new[] { 1.0, 2, 4 };
            // Position 1 of 5 gives 1.5 and position 4 gives the last sample. This is consistent
            // with mapping position p onto p × 2/4 along three samples.
            Assert.Equal(1.5, LightGrid.Interpolate(row, 1, 5));
            Assert.Equal(4, LightGrid.Interpolate(row, 4, 5));
        }

        [Fact]
        public void EclipseMathCoversDiscCasesAndRejects()
        {
            // Discs farther apart than their summed radii, or a zero-radius Sun, leave full light.
            // A larger disc over the Sun leaves none.
            Assert.Equal(1, EclipseMath.DiscVisible(.01, .01, .03));
            Assert.Equal(1, EclipseMath.DiscVisible(0, .01, 0));
            Assert.Equal(0, EclipseMath.DiscVisible(.01, .02, .005));
            // A disc of half the Sun's radius inside it hides (.5)² = .25 of it.
            Assert.Equal(.75, EclipseMath.DiscVisible(.01, .005, .002), 9);
            // Equal discs one radius apart overlap by a lens of r²(2π/3 − √3/2), divided here by
            // the disc area πr².
            Assert.Equal(1 - (2 * Math.PI / 3 - Math.Sqrt(3) / 2) / Math.PI, EclipseMath.DiscVisible(.01, .01, .01), 9);
            D3 sun = new D3(-1e12, 0, 0), at = new D3(0, 0, 0);
            // A body on the far side of the point from the Sun, beyond the Sun, behind the point,
            // of zero radius, or well off the line leaves full light.
            Assert.Equal(1, EclipseMath.Visible(new D3(-1e12 + 5, 0, 0), sun, 1e9, new D3(-1e12 + 10, 0, 0), 1));
            Assert.Equal(1, EclipseMath.Visible(at, sun, 1e9, new D3(-2e12, 0, 0), 1e6));
            Assert.Equal(1, EclipseMath.Visible(at, sun, 1e9, new D3(1000, 0, 0), 100));
            Assert.Equal(1, EclipseMath.Visible(at, sun, 1e9, new D3(-1000, 0, 0), 0));
            // A point inside the body, or a body squarely on the line, gets no light.
            Assert.Equal(0, EclipseMath.Visible(at, sun, 1e9, new D3(-50, 0, 0), 100));
            Assert.Equal(1, EclipseMath.Visible(at, sun, 1e9, new D3(-1000, 0, 500), 100));
            Assert.Equal(0, EclipseMath.Visible(at, sun, 1e9, new D3(-1000, 0, 0), 100));
        }

        [Fact]
        public void CleanupRetainsOnEitherFailureAndReportsBoth()
        {
            foreach (var fails in new[] { "geometry", "bindings", "both", "none" })
            {
                var done = new List<string>(); var reports = new List<Exception>();
                // Both steps run even when the first throws, and every exception is reported in
                // order. Destroy runs only when neither step failed, and retain runs otherwise.
                bool destroyed = CleanupPolicy.Run(
                    () => { done.Add("geometry"); if (fails == "geometry" || fails == "both") throw new InvalidOperationException("g"); },
                    () => { done.Add("bindings"); if (fails == "bindings" || fails == "both") throw new InvalidOperationException("b"); },
                    () => done.Add("destroy"), () => done.Add("retain"), reports.Add);
                Assert.Equal(fails == "none", destroyed);
                Assert.Equal(new[] { "geometry", "bindings", fails == "none" ? "destroy" : "retain" }, done);
                Assert.Equal(fails == "both" ? new[] { "g", "b" } : fails == "none" ? new string[0] : new[] { fails.Substring(0, 1) }, reports.Select(e => e.Message));
            }
        }

        [Fact]
        public void ReceiverRevisionKeepsOldPairWhenBuildFails()
        {
            // A builder that throws, or one that returns null, makes TryUpdate return false and
            // keep the last good pair. Only a thrown exception sets error.
            var revision = new ReceiverRevision<string, string>();
            Exception error;
            Assert.True(revision.TryUpdate("g1", g => "l1", out error));
            Assert.False(revision.TryUpdate("g2", g => throw new InvalidOperationException("no"), out error));
            Assert.Equal("no", error.Message);
            Assert.False(revision.TryUpdate("g3", g => null, out error));
            Assert.Null(error);
            Assert.Equal(("g1", "l1"), (revision.Geometry, revision.Lookup));
        }

        [Fact]
        public void RenderOverridesCaptureOnceAndRestoreAllTriesEveryKey()
        {
            int value = 1;
            var kept = new RenderOverrides<string, int>((k, s) => value = s);
            // The original value is captured only on the first Apply for a key, so Restore brings
            // back 1 rather than 5.
            kept.Apply("a", k => value, k => value = 5);
            kept.Apply("a", k => value, k => value = 6);
            kept.Restore("a");
            Assert.Equal(1, value);
            var tried = new List<string>();
            // RestoreAll still tries "b" after "a" throws, and then rethrows the first failure.
            var failing = new RenderOverrides<string, int>((k, s) => { tried.Add(k); throw new InvalidOperationException(k); });
            failing.Apply("a", k => 0, k => { });
            failing.Apply("b", k => 0, k => { });
            Assert.Equal("a", Assert.Throws<InvalidOperationException>(() => failing.RestoreAll()).Message);
            Assert.Equal(new[] { "a", "b" }, tried);
        }
    }
}
