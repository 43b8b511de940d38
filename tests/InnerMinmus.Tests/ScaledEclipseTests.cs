/*
 * Tests the scaled-space eclipse feature in two ways. The first five tests run a scene through
 * HostRun and inspect the result: the draw commands recorded on the scaled-space camera, the sun
 * light colour, and the reflected moonlight. The remaining tests call the pure math helpers
 * directly with fixed geometry and pin their outputs, including how they handle NaN and
 * out-of-range input.
 */
using System;
using System.Linq;
using Pelrovia.InnerMinmus;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace InnerMinmus.Tests
{
    public class ScaledEclipseTests
    {
        /// <summary>
        /// Collects, in order, every command from all buffers named "InnerMinmus Scaled Eclipse" on
        /// the camera named "Camera ScaledSpace"; an empty array means no eclipse work was queued
        /// that frame.
        /// </summary>
        static RenderCommand[] Commands()
        {
            // First throws if no camera has this name, so each scene must create it.
            var cam = Camera.allCameras.First(c => c.name == "Camera ScaledSpace");
            return cam.CommandBuffers.Where(b => b.Value.name == "InnerMinmus Scaled Eclipse").SelectMany(b => b.Value.Commands).ToArray();
        }

        static RenderCommand Draw(RenderCommand[] commands, string material)
        {
            // Returns null when no DrawMesh uses a material with this exact name, which lets tests
            // assert that a pass is absent.
            return commands.FirstOrDefault(c => c.Kind == "DrawMesh" && ((Material)c["material"]).name == material);
        }

        [Fact]
        public void MunInPenumbraGetsShellRedOverlayGlowAndSkyRestore()
        {
            using (var run = new HostRun(HostRun.Scene("ScaledFlight.cfg")))
            {
                run.Command("run 5");
                var commands = Commands();
                var shell = Draw(commands, "InnerMinmus Terrain Eclipse Mun");
                Assert.NotNull(shell);
                var material = (Material)shell["material"];
                // The shader gets the scene figure divided by 6000, and the assertion checks it to
                // one decimal place.
                Assert.Equal(261600000 / 6000f, material.GetFloat("_SunRadius"), 1);
                Assert.Equal(-13599840256 / 6000f, material.GetVector("_SunPos").x, 0);
                // Only row 0 and the w of row 1 are pinned; the rest of the matrix is left
                // unchecked.
                Assert.Equal(new Vector4(0, 0, 0, 100), material.GetMatrix("_ShadowBodies").GetRow(0));
                Assert.Equal(10f, material.GetMatrix("_ShadowBodies").GetRow(1).w, 3);
                // Only the Mun shell draw is expected in this scene; a Minmus shell draw must not
                // be queued.
                Assert.Null(Draw(commands, "InnerMinmus Terrain Eclipse Minmus"));

                var red = ((Mesh)Draw(commands, "bIM eclipse red extinction")["mesh"]).colors;
                // The red mesh must hold at least one pure black vertex and one vertex whose
                // channels fall in the order red above green above blue.
                Assert.Contains(red, c => c.r == 0 && c.g == 0 && c.b == 0);
                Assert.Contains(red, c => c.r > .5f && c.r > c.g && c.g > c.b);
                var glow = ((Mesh)Draw(commands, "bIM eclipse umbra glow")["mesh"]).colors;
                Assert.Contains(glow, c => c.r > .01f && c.r > c.b);

                // The buffer has to open with a Blit followed by SetRenderTarget and end with
                // SetGlobalFloat, so any change to the step order breaks this test.
                Assert.Equal("Blit", commands[0].Kind);
                Assert.Equal("SetRenderTarget", commands[1].Kind);
                Assert.NotNull(Draw(commands, "bIM far-depth pre-eclipse background copy"));
                Assert.Equal("SetGlobalFloat", commands.Last().Kind);
            }
        }

        [Fact]
        public void MunOutsideEveryPenumbraGetsNoDrawAndNoEveDisablesAll()
        {
            string scene = HostRun.Scene("ScaledTrackStation.cfg");
            // Rewrites one coordinate triple in the scene text so that nothing lies in shadow,
            // which must leave the buffer empty.
            using (var run = new HostRun(scene.Replace("12000000, 450000, 0", "0, 0, -12000000")))
            {
                run.Command("run 3");
                Assert.Empty(Commands());
            }
            // Prepending "eve = False" has to log the disabled message and also queue no commands.
            using (var run = new HostRun("eve = False\n" + scene))
            {
                run.Command("run 3");
                Assert.Contains("EVE/PlanetLight unavailable; scaled eclipses disabled", run.Log.ToString());
                Assert.Empty(Commands());
            }
        }

        [Theory]
        [InlineData("BIM_RED_ECLIPSE { maximumVertices = 50 }", "Invalid maximumVertices")]
        [InlineData("BIM_RED_ECLIPSE { }\nBIM_RED_ECLIPSE { }", "Multiple BIM_RED_ECLIPSE nodes")]
        [InlineData("BIM_RED_ECLIPSE { smoothingTime = NaN }", "Invalid smoothingTime; expected 0 to 1")]
        public void BadRedSettingsTurnOffTheRedPassButKeepTheShell(string settings, string warning)
        {
            using (var run = new HostRun(HostRun.Scene("ScaledTrackStation.cfg")))
            {
                // The bad node is added before the first run. An out-of-range count, duplicate
                // nodes and a NaN time each turn off only the red and glow draws, and the shell
                // draw stays.
                GameDatabase.Instance.AddConfigs(ConfigNode.Parse(settings));
                run.Command("run 3");
                Assert.Contains("red transition unavailable; retaining normal eclipses: " + warning, run.Log.ToString());
                var commands = Commands();
                Assert.NotNull(Draw(commands, "InnerMinmus Terrain Eclipse Mun"));
                Assert.Null(Draw(commands, "bIM eclipse red extinction"));
                Assert.Null(Draw(commands, "bIM eclipse umbra glow"));
            }
        }

        [Fact]
        public void LocalSunlightIsTintedInShadowAndSetBackAfter()
        {
            using (var run = new HostRun(HostRun.Scene("MunEclipse.cfg")))
            {
                var light = Sun.Instance.sunLight;
                run.Command("run 3");
                Color c = light.color;
                Assert.True(c.r < .2f && c.r > c.g && c.g > c.b, c.ToString());

                var kerbin = FlightGlobals.GetBodyByName("Kerbin");
                // Moving Kerbin to this position has to bring the light back to exact white after
                // one more run.
                kerbin.position = new Vector3d(0, 5000000, 0);
                run.Command("run 1");
                Assert.Equal(Color.white, light.color);

                kerbin.position = new Vector3d(0, 0, 0);
                run.Command("run 1");
                // Returning Kerbin to the origin has to give back exactly the tint seen before, so
                // the tint depends on the geometry alone.
                Assert.Equal(c, light.color);
                UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<ScaledEclipse>());
                // Destroying the component must restore white at once, so the component is
                // responsible for putting the light back.
                Assert.Equal(Color.white, light.color);
            }
        }

        [Fact]
        public void MunGlowMoonlightIsScaledByTheEclipseAndPutBackOnDispose()
        {
            using (var run = new HostRun(HostRun.Scene("ScaledMoonlight.cfg")))
            {
                run.Command("run 3");
                var lights = MunGlow.instance.ReflectedLights;
                var mun = lights.Single(l => l.Source.bodyName == "Mun");
                var minmus = lights.Single(l => l.Source.bodyName == "Minmus");
                Color tinted = mun.Colour, clear = minmus.Colour;
                double flux = mun.RawFlux, minmusFlux = minmus.RawFlux;
                Assert.True(tinted.r < .9f && tinted.r > tinted.g && tinted.g > tinted.b, tinted.ToString());
                Assert.Equal(clear.r, clear.b);
                var cloud = MunGlow.instance.Lighting.VisibleBodies.Single(r => r.Body.Body.bodyName == "Mun").CloudColour;
                Assert.True(cloud.r < .9f && cloud.r > cloud.g && cloud.g > cloud.b, cloud.ToString());
                Sun.Instance.sunLight.intensity = .5f;
                run.Command("run 1");
                var dimmed = MunGlow.instance.Lighting.VisibleBodies.Single(r => r.Body.Body.bodyName == "Mun").CloudColour;
                // With the sun at half intensity the red channel of the cloud colour halves, to
                // four decimal places, so the cloud colour scales linearly with the sun.
                Assert.Equal(cloud.r * .5f, dimmed.r, 4);

                UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<ScaledEclipse>());
                Assert.Equal(mun.Colour.r, mun.Colour.b);
                Func<Color, double> luminance = c => .2126 * c.r + .7152 * c.g + .0722 * c.b;
                // After dispose, the raw flux times the luminance of the tinted colour divided by
                // the luminance of the restored colour equals the flux seen while tinted. This
                // checks that the flux was scaled by that luminance ratio and that the scaling was
                // undone.
                Assert.Equal(flux, mun.RawFlux * luminance(tinted) / luminance(mun.Colour), 12);
                Assert.Equal(clear, minmus.Colour);
                Assert.Equal(minmusFlux, minmus.RawFlux);
            }
        }

        /// <summary>
        /// The caster sits on the same axis as the sun, 1/100 of the way toward it.
        /// </summary>
        static readonly RedVector ToSun = new RedVector(-1000, 0, 0), Caster = new RedVector(-10, 0, 0);

        static RedTransmission Red(RedVector toCaster, double casterRadius, bool fade)
        {
            // Only the caster offset, its radius and the fade flag vary here; every other argument
            // stays fixed so the results can be compared.
            return RedTransitionMath.Evaluate(ToSun, toCaster, 10, casterRadius, .2, .85, 3, .15, fade);
        }

        [Fact]
        public void RedTransitionWhiteOutsideAndBehindBlackOrRedInUmbraPartialBetween()
        {
            // Moving the caster 5 units sideways leaves R at 1, and placing it on the far side
            // (+10) leaves B at 1.
            Assert.Equal(1, Red(new RedVector(-10, 5, 0), 1, true).R);
            Assert.Equal(1, Red(new RedVector(10, 0, 0), 1, true).B);

            var umbra = Red(Caster, 1, true);
            Assert.True(umbra.FullUmbra);
            Assert.Equal(0, umbra.R);
            var red = Red(Caster, 1, false);
            // With fade off, full umbra gives a dimmed red in which R is above G and G is above B,
            // instead of black.
            Assert.True(red.FullUmbra && red.R < 1 && red.R > red.G && red.G > red.B);

            // A half-size caster placed farther out does not reach full umbra, so R lands strictly
            // between 0 and 1.
            var annular = Red(new RedVector(-100, 0, 0), .5, true);
            Assert.False(annular.FullUmbra);
            Assert.True(annular.R > 0 && annular.R < 1);

            // An offset of 1.05 gives a partial shadow that is brighter than the umbra red in both
            // R and B.
            var partial = Red(new RedVector(-10, 1.05, 0), 1, false);
            Assert.False(partial.FullUmbra);
            Assert.True(partial.R > red.R && partial.B > red.B && partial.B < 1 && partial.R > partial.B);
        }

        [Fact]
        public void LocalCoverageAndChannel()
        {
            Assert.Equal(0, LocalEclipseMath.Coverage(1, .5, .4));
            Assert.Equal(1, LocalEclipseMath.Coverage(.05, .5, .6));
            // The value .64 equals (0.4/0.5)^2, the square of the third argument over the second
            // when the first is small.
            Assert.Equal(.64, LocalEclipseMath.Coverage(.05, .5, .4), 9);
            double lens = LocalEclipseMath.Coverage(.5, .5, .5);
            Assert.True(lens > 0 && lens < .5);
            // A NaN first argument gives 0 coverage instead of propagating NaN.
            Assert.Equal(0, LocalEclipseMath.Coverage(double.NaN, .5, .5));
            Assert.Equal(1, LocalEclipseMath.Coverage(ToSun, Caster, 10, 1));
            Assert.Equal(0, LocalEclipseMath.Coverage(ToSun, new RedVector(10, 0, 0), 10, 1));

            Assert.Equal(LocalEclipseMath.Floor, LocalEclipseMath.Channel(0, 1, 0));
            Assert.Equal(.08, LocalEclipseMath.Channel(1, 0, 1), 12);
            // A NaN third argument returns the first argument unchanged, and a NaN first argument
            // returns 1.
            Assert.Equal(.5, LocalEclipseMath.Channel(.5, 1, double.NaN));
            Assert.Equal(1, LocalEclipseMath.Channel(double.NaN, 0, 0));
        }

        [Fact]
        public void ReflectedMoonlightNeedsEightSamples()
        {
            var observer = new RedVector(0, 0, -100);
            var dimmed = ReflectedEclipseMath.Average(ToSun, Caster, observer, 1, 10, 3, .2, .85, 3, .15, 8);
            Assert.True(dimmed.R < 1);
            // In this geometry seven samples leave R at exactly 1, so at least eight samples are
            // needed for the shadow to register.
            Assert.Equal(1, ReflectedEclipseMath.Average(ToSun, Caster, observer, 1, 10, 3, .2, .85, 3, .15, 7).R);
        }

        [Fact]
        public void TerrainOverlayRangeAltitudeAndSampleInterval()
        {
            Assert.True(TerrainOverlayMath.ValidRange(-100, 500, 2000));
            Assert.False(TerrainOverlayMath.ValidRange(500, -100, 2000));
            // Raising the upper bound to 1000 with the same third argument is rejected, as is a
            // swapped pair or a NaN bound.
            Assert.False(TerrainOverlayMath.ValidRange(-100, 1000, 2000));
            Assert.False(TerrainOverlayMath.ValidRange(double.NaN, 500, 2000));

            // -100 + 0.5 × (500 − (−100)) = 200; an input of 2 is clamped to 500, and a NaN input
            // throws instead of clamping.
            Assert.Equal(200, TerrainOverlayMath.Altitude(.5, -100, 500, false, 0), 9);
            Assert.Equal(500, TerrainOverlayMath.Altitude(2, -100, 500, false, 0), 9);
            Assert.Equal(0, TerrainOverlayMath.Altitude(0, -100, 500, true, 0), 9);
            Assert.Throws<ArgumentException>(() => TerrainOverlayMath.Altitude(double.NaN, -100, 500, false, 0));

            Assert.Equal(.1, TerrainOverlayMath.SampleInterval(1, 100, 10), 9);
            // The result is capped at 1: the same call with .5 in place of 100 yields 1, not 20.
            Assert.Equal(1, TerrainOverlayMath.SampleInterval(1, .5, 10), 9);
        }

        [Fact]
        public void OverlayDepthBiasAndRatio()
        {
            Assert.Equal(25, OverlayDepthMath.Bias(600000, .001, 100), 9);
            Assert.Equal(250, OverlayDepthMath.Bias(1000, 1, 10000), 9);
            // A zero third argument or a NaN first argument gives a bias of 0.
            Assert.Equal(0, OverlayDepthMath.Bias(1000, .01, 0));
            Assert.Equal(0, OverlayDepthMath.Bias(double.NaN, .01, 10));
            // 1 − 10/100 = 0.9. Swapping the arguments stops at 0.75, and a zero first argument
            // gives 1.
            Assert.Equal(.9, OverlayDepthMath.Ratio(100, 10), 9);
            Assert.Equal(.75, OverlayDepthMath.Ratio(10, 100), 9);
            Assert.Equal(1, OverlayDepthMath.Ratio(0, 10));
        }

        [Fact]
        public void TransitionProgressIsClampedAndFinishesOnBadInput()
        {
            // .05 / .2 = .25. A zero duration or a NaN elapsed value counts as finished (1), so a
            // transition can never get stuck part-way.
            Assert.Equal(.25, TransitionInterpolation.Progress(.05, .2), 9);
            Assert.Equal(1, TransitionInterpolation.Progress(1, .2));
            Assert.Equal(0, TransitionInterpolation.Progress(-1, .2));
            Assert.Equal(1, TransitionInterpolation.Progress(0, 0));
            Assert.Equal(1, TransitionInterpolation.Progress(double.NaN, .2));
        }
    }
}
