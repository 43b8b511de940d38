/*
 * Opens a scene in a Host built from the root found above the test output folder, with the three
 * plug-in assemblies loaded, and captures every UnityEngine.Debug message in Log. Debug.Sink is
 * static, so only one run may own it at a time, and test parallelization is turned off for the
 * whole assembly.
 */
using System;
using System.IO;
using KspHost;
using Pelrovia.InnerMinmus.EclipseScience;
using Pelrovia.InnerMinmus.RingShadows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InnerMinmus.Tests
{
    /// <summary>A scene run through the stand-in host, as the game joins the plug-ins; the log is kept.</summary>
    public sealed class HostRun : IDisposable
    {
        public readonly Host Host;
        public readonly StringWriter Log = new StringWriter();

        public HostRun(string sceneText)
        {
            // Set before the host exists so that messages from loading plug-ins and opening the
            // scene reach Log.
            UnityEngine.Debug.Sink = Log.WriteLine;
            Host = new Host(Host.FindRoot(AppContext.BaseDirectory));
            Host.LoadPlugins(typeof(EclipseScienceTracker).Assembly, typeof(RingShadowsAddon).Assembly,
                typeof(Pelrovia.InnerMinmus.ScaledEclipse).Assembly);
            Host.Open(sceneText);
        }

        public static string Scene(string name)
        {
            return File.ReadAllText(Path.Combine(Host.FindRoot(AppContext.BaseDirectory), "stubs", "KspHost", "scenes", name));
        }

        /// <summary>
        /// Each call gets a fresh writer, so the text returned holds only this command's output.
        /// </summary>
        public string Command(string line) { var w = new StringWriter(); Host.Command(line, w); return w.ToString(); }

        /// <summary>
        /// The sink is restored after Close, so messages written during teardown still land in Log.
        /// </summary>
        public void Dispose() { Host.Close(); UnityEngine.Debug.Sink = Console.WriteLine; }
    }
}
