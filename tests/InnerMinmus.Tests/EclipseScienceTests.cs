/*
 * Drives the eclipse-science add-on through a scripted flight host. Each test loads a scene,
 * either a named file or inline text, and sends text commands that run the host, press a part's
 * events, answer the result dialog or save. It then checks the tracker's per-pair state, the
 * buttons in the state dump, the log and the module's stored data. A HostRun is disposed after its
 * scene, while the Rooted tests build a temporary game folder for the settings file and close it
 * by hand.
 */
using System;
using System.IO;
using KSP.UI.Screens.Flight.Dialogs;
using KspHost;
using Pelrovia.InnerMinmus.EclipseScience;
using Xunit;

namespace InnerMinmus.Tests
{
    public class EclipseScienceTests
    {
        /// <summary>
        /// Joins bimEclipseCrew and KerbinMun, the pair the tracker reports as eligible in the
        /// MunEclipse scene.
        /// </summary>
        const string Subject = "bimEclipseCrew@KerbinMun";
        const string Text = "The crew watch Kerbin cover the Sun over the Mun.";

        // The result dialog is static: a page a failed test left open would take the next test's answers.
        public EclipseScienceTests() { while (ExperimentsResultDialog.Instance != null) ExperimentsResultDialog.Instance.Discard(); }

        /// <summary>
        /// Fails the test at the lookup when the tracker has no entry for the pair, instead of
        /// going on with a default state.
        /// </summary>
        static EclipseScienceTracker.PairState Pair(string id)
        {
            EclipseScienceTracker.PairState s;
            Assert.True(EclipseScienceTracker.Instance.TryGet(id, out s));
            return s;
        }

        /// <summary>
        /// In these scenes the add-on's module sits at index 2 on part mk1pod; module 0 is the
        /// stock ModuleScienceExperiment, as the state dump checked below shows.
        /// </summary>
        static BimEclipseExperimentModule Eclipse(HostRun run) { return (BimEclipseExperimentModule)run.Host.Module("mk1pod", 2); }

        /// <summary>A pressed run whose Fx has opened and whose result dialog is showing.</summary>
        static HostRun Gathered(string scene)
        {
            var run = new HostRun(HostRun.Scene(scene));
            run.Command("run 2");
            run.Command("press mk1pod 2 BimDeploy");
            run.Command("run 25");
            return run;
        }

        [Fact]
        public void TrackerPublishesKerbinsTotalEclipseSeenFromTheMun()
        {
            using (var run = new HostRun(HostRun.Scene("MunEclipse.cfg")))
            {
                run.Command("run 2");
                var mun = Pair("KerbinMun");
                Assert.True(mun.Eligible && mun.HorizonOk);
                Assert.Equal(EclipseKind.Total, mun.Kind);
                // Total means the whole Sun is covered, so the obscuration is 1 to nine decimal
                // places.
                Assert.Equal(1, mun.Obscuration, 9);
                Assert.False(Pair("KerbinMinmus").Eligible);
                Assert.Equal(EclipseKind.None, Pair("MunMinmus").Kind);
            }
        }

        [Fact]
        public void PressOpensTheFxGathersTheResultAndShowsTheDialog()
        {
            using (var run = new HostRun(HostRun.Scene("MunEclipse.cfg")))
            {
                run.Command("run 2");
                var state = run.Command("state");
                Assert.Contains("button 'Eclipse Crew Report' shown", state);
                // Carriage returns are stripped so that the multi-line expectation matches either
                // line ending; while the eclipse lasts, both stock Deploy buttons stay hidden.
                Assert.Contains("module 0 ModuleScienceExperiment\n  button 'Deploy' hidden\n  button 'Deploy' hidden", state.Replace("\r", ""));
                run.Command("press mk1pod 2 BimDeploy");
                run.Command("run 5");
                Assert.Null(ExperimentsResultDialog.Instance);
                run.Command("run 20");
                Assert.Contains("scalar 1.00", run.Command("state"));
                Assert.Contains("[Result dialog] Eclipse Crew Report (" + Subject + "): " + Text + " | 100 Mits", run.Log.ToString());
                Assert.Equal(100, ResearchAndDevelopment.GetSubjectByID(Subject).scienceCap);
                Assert.Equal(Subject, Eclipse(run).GetData()[0].subjectID);
                run.Command("dialog keep");
                // The eclipse ends: the stock run buttons come back.
                FlightGlobals.GetBodyByName("Sun").position = new Vector3d(13599840256, 0, 0);
                run.Command("run 12");
                Assert.Contains("module 0 ModuleScienceExperiment\n  button 'Deploy' shown\n  button 'Deploy' shown", run.Command("state").Replace("\r", ""));
            }
        }

        [Fact]
        public void KeepReviewLabTransmitAndDiscard()
        {
            using (var run = Gathered("MunEclipse.cfg"))
            {
                var module = Eclipse(run);
                run.Command("dialog keep");
                Assert.Null(ExperimentsResultDialog.Instance);
                Assert.Equal(1, module.GetScienceCount());
                run.Command("press mk1pod 2 BimReview");
                run.Command("dialog lab");
                run.Command("run 2");
                // The lab gets the subject without using up the stored result; only transmitting
                // empties the module.
                Assert.Contains(Subject, run.Host.Vessel.FindPartModulesImplementing<ModuleScienceLab>()[0].ExperimentData);
                Assert.Equal(1, module.GetScienceCount());
                run.Command("press mk1pod 2 BimReview");
                run.Command("dialog transmit");
                Assert.Equal(Subject, run.Host.Vessel.FindPartModulesImplementing<ModuleDataTransmitter>()[0].transmitted[0].subjectID);
                Assert.Equal(0, module.GetScienceCount());
            }
            // EclipsePod.cfg has no transmitter, so transmitting is refused with a log line and
            // the result stays.
            using (var run = Gathered("EclipsePod.cfg"))
            {
                run.Command("dialog transmit");
                Assert.Contains("No transmitter available.", run.Log.ToString());
                Assert.Equal(1, Eclipse(run).GetScienceCount());
                run.Command("press mk1pod 2 BimReview");
                run.Command("dialog discard");
                Assert.Equal(0, Eclipse(run).GetScienceCount());
                run.Command("run 30");
                Assert.Contains("scalar 0.00", run.Command("state"));
            }
        }

        [Fact]
        public void SaveAndLoadKeepTheFirstResultUntilItIsSent()
        {
            string first = Path.GetTempFileName(), second = Path.GetTempFileName();
            using (var run = Gathered("MunEclipse.cfg"))
            {
                run.Command("dialog keep");
                run.Command("save " + first);
            }
            // A run built from the saved text must bring back the kept result's subject, amount
            // and text.
            using (var run = new HostRun(File.ReadAllText(first)))
            {
                var d = Eclipse(run).GetData();
                Assert.Single(d);
                Assert.Equal(Subject, d[0].subjectID);
                Assert.Equal(100, d[0].dataAmount);
                Assert.Equal(Text, d[0].extraResultString);
                Assert.StartsWith("Eclipse experiment: can run only", Eclipse(run).GetInfo());
                run.Command("press mk1pod 2 BimReview");
                run.Command("dialog transmit");
                run.Command("save " + second);
            }
            using (var run = new HostRun(File.ReadAllText(second)))
                Assert.Equal(0, Eclipse(run).GetScienceCount());
            File.Delete(first); File.Delete(second);
        }

        /// <summary>
        /// Writes EclipseScience.cfg into a throwaway root's GameData folder so that the host reads
        /// these settings when it loads the tracker's assembly, then opens the Mun scene and runs
        /// once.
        /// </summary>
        static Host Rooted(string settings)
        {
            var root = Path.Combine(Path.GetTempPath(), "bim-eclipse-" + Guid.NewGuid().ToString("N"));
            var mod = Directory.CreateDirectory(Path.Combine(root, "GameData", "pelrovia's InnerMinmus")).FullName;
            File.WriteAllText(Path.Combine(mod, "EclipseScience.cfg"), settings);
            var host = new Host(root);
            host.LoadPlugins(typeof(EclipseScienceTracker).Assembly);
            host.Open(HostRun.Scene("MunEclipse.cfg"));
            host.Run(1);
            return host;
        }

        static void Close(Host host) { host.Close(); Directory.Delete(KSPUtil.ApplicationRootPath, true); }

        [Fact]
        public void TrackerSettingsDisableAndClampTheInterval()
        {
            var host = Rooted("enabled = false\n");
            EclipseScienceTracker.PairState s;
            // With enabled = false the tracker publishes no pairs and the deploy event is
            // inactive.
            Assert.False(EclipseScienceTracker.Instance.TryGet("KerbinMun", out s));
            Assert.False(host.Module("mk1pod", 2).Events["BimDeploy"].active);
            Close(host);

            // 10 s is clamped to 5 s: the eclipse's end is seen only after 5 s.
            host = Rooted("enabled = true // on\nupdateInterval = 10\n");
            Assert.True(Pair("KerbinMun").Eligible);
            FlightGlobals.GetBodyByName("Sun").position = new Vector3d(13599840256, 0, 0);
            host.Run(95);
            Assert.True(Pair("KerbinMun").Eligible);
            host.Run(10);
            Assert.False(Pair("KerbinMun").Eligible);
            Close(host);
        }

        /// <summary>
        /// Everything lies on the x axis: the Sun at -x, the probe 100 km past Minmus's centre,
        /// with Kerbin and the Mun between them. Angular radii from the probe are Sun 261,600 /
        /// 13,646,940 km ≈ 0.0192, Kerbin 600 / 47,100 ≈ 0.0127 and Mun 200 / 12,100 ≈ 0.0165. Both
        /// discs are smaller than the Sun's, so both eclipses are annular, and the Mun's covers
        /// more.
        /// </summary>
        const string MinmusScene = @"scene = FLIGHT
BODY { name = Sun
radius = 261600000
position = -13599840256, 0, 0 }
BODY { name = Kerbin
radius = 600000
position = 0, 0, 0 }
BODY { name = Mun
radius = 200000
position = 35000000, 0, 0 }
BODY { name = Minmus
radius = 60000
position = 47000000, 0, 0 }
VESSEL { name = Probe
sit = ORBITING
mainBody = Minmus
position = 47100000, 0, 0 }";

        [Fact]
        public void OnlyTheLargestObscurationOfMinmusIsEligible()
        {
            using (var run = new HostRun(MinmusScene))
            {
                run.Command("run 2");
                Assert.Equal(EclipseKind.Annular, Pair("KerbinMinmus").Kind);
                Assert.True(Pair("MunMinmus").Eligible);
                Assert.False(Pair("KerbinMinmus").Eligible);
                // At 250 / 12,100 ≈ 0.0207 rad off the Sun's centre, the Mun is past 0.0192 −
                // 0.0165 ≈ 0.0027, where it would sit wholly inside the Sun, but short of the sum
                // 0.0357, so the discs only partly overlap.
                FlightGlobals.GetBodyByName("Mun").position = new Vector3d(35000000, 250000, 0);
                run.Command("run 12");
                Assert.Equal(EclipseKind.Partial, Pair("MunMinmus").Kind);
                Assert.False(Pair("MunMinmus").Eligible);
                Assert.True(Pair("KerbinMinmus").Eligible);
            }
        }

        [Fact]
        public void ResultLanguageTakesThePrimaryTagThenEnglish()
        {
            // The doubled backslash leaves a literal \n in the value, which Select turns into a
            // line break.
            var node = ConfigNode.Parse("en = Kerbin covers the Sun.\\nDark.\npt = Kerbin cobre o Sol.").values;
            Func<string, string> get = key => node.Find(v => v.name == key)?.value;
            // Key keeps the tag before the underscore; de-de has no entry, so Select falls back to
            // en.
            Assert.Equal("pt", EclipseResultLanguage.Key("pt_BR"));
            Assert.Equal("Kerbin cobre o Sol.", EclipseResultLanguage.Select("pt_BR", get));
            Assert.Equal("Kerbin covers the Sun.\nDark.", EclipseResultLanguage.Select("de-de", get));
        }

        [Fact]
        public void PressIsRefusedWithTheReason()
        {
            string mun = HostRun.Scene("MunEclipse.cfg"), crew = "bimRequireCrew = True";
            // Each case alters one scene. The partial eclipse covers 3% against 5%, and the second
            // case lowers that to 1% but demands totality. The others drop the crew, ask for an
            // EVA Kerbal instead of crew, or mirror the Sun so that nothing is eclipsed.
            var cases = new[] {
                (HostRun.Scene("EclipsePartial.cfg"), "needs 5% of Kerbol covered, now 3%."),
                (HostRun.Scene("EclipsePartial.cfg").Replace(crew, crew + "\nbimMinObscuration = 0.01\nbimRequireTotality = True"), "Requires totality/annularity."),
                (mun.Replace("crew = Jebediah Kerman", ""), "Requires a crewed vessel."),
                (mun.Replace(crew, "bimRequireEVA = True"), "Requires an EVA Kerbal."),
                (mun.Replace("-13599840256, 0, 0", "13599840256, 0, 0"), "No qualifying eclipse right now."),
            };
            foreach (var (scene, reason) in cases)
                using (var run = new HostRun(scene))
                {
                    run.Command("run 2");
                    // Only the threshold case shows its shortfall in the button label before the
                    // press.
                    if (reason.StartsWith("needs")) Assert.Contains("button 'Eclipse Crew Report (5% eclipse needed, now 3%)' shown", run.Command("state"));
                    run.Command("press mk1pod 2 BimDeploy");
                    run.Command("run 25");
                    Assert.Contains("Eclipse Crew Report: " + reason, run.Log.ToString());
                    Assert.Equal(0, Eclipse(run).GetScienceCount());
                }
        }
    }
}
