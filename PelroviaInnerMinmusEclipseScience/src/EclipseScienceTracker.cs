/*
 * A flight-scene add-on that recomputes eclipse states for three fixed pairs of observed and
 * occluding bodies on a real-time interval, then publishes them for experiment modules, which read
 * them through the static Instance and TryGet. Awake reads EclipseScience.cfg, and an exception
 * there disables the feature. Each update clears the table and evaluates only pairs whose observed
 * body is the active vessel's main body. When two pairs share an observed body, only the one with
 * the larger obscuration stays eligible. EclipseResultLanguage picks a language's result text with
 * an English fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Pelrovia.InnerMinmus.EclipseScience {
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class EclipseScienceTracker : MonoBehaviour {
        private const string Prefix = "[bIM EclipseScience] ";
        public struct PairState {
            public bool Eligible;
            public EclipseKind Kind;
            public double Obscuration;
            public bool HorizonOk;
        }
        // Kerbin-Minmus, Kerbin-Mun, Mun-Minmus
        private static readonly string[] PairIds = { "KerbinMinmus", "KerbinMun", "MunMinmus" };
        private static readonly string[] ObservedBody = { "Minmus", "Mun", "Minmus" };
        private static readonly string[] OccluderBody = { "Kerbin", "Kerbin", "Mun" };

        private bool featureEnabled = true;
        private float interval = 0.5f;
        private float nextUpdate;
        private readonly Dictionary<string, PairState> states =
            new Dictionary<string, PairState>();

        public static EclipseScienceTracker Instance;

        private void Awake() {
            // Set on each Awake and never cleared here.
            Instance = this;
            try {
                var values = ReadSettings(Path.Combine(Path.Combine(Path.Combine(
                    KSPUtil.ApplicationRootPath, "GameData"), "pelrovia's InnerMinmus"),
                    "EclipseScience.cfg"));
                // A missing file gives an empty table, so the defaults apply: enabled, with a 0.5
                // s interval.
                featureEnabled = Value(values, "enabled", 1, 0, 1) > 0.5;
                // Clamped to 0.1–5 s; for example, 0.05 becomes 0.1.
                interval = (float)Value(values, "updateInterval", 0.5, 0.1, 5.0);
                Debug.Log(Prefix + (featureEnabled ? "active" : "disabled by EclipseScience.cfg"));
            } catch (Exception error) {
                featureEnabled = false;
                Debug.LogWarning(Prefix + "settings unreadable, feature disabled: " + error.Message);
            }
        }

        private static Dictionary<string, double> ReadSettings(string path) {
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return values;
            foreach (var raw in File.ReadAllLines(path)) {
                // Text after "//" is dropped, and only key=value lines count; values parse as
                // invariant-culture numbers or as true/false, anything else is ignored, and a
                // repeated key keeps its last value.
                var line = raw.Split(new[] { "//" }, StringSplitOptions.None)[0].Trim();
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                double parsed;
                if (double.TryParse(value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) values[key] = parsed;
                else {
                    bool b;
                    if (bool.TryParse(value, out b)) values[key] = b ? 1.0 : 0.0;
                }
            }
            return values;
        }

        private static double Value(Dictionary<string, double> values, string key,
            double fallback, double min, double max) {
            double v;
            return Math.Max(min, Math.Min(max,
                values.TryGetValue(key, out v) ? v : fallback));
        }

        private static D3 ToD3(Vector3d v) { return new D3(v.x, v.y, v.z); }
        private static D3 Unit(D3 v) { double n = v.Length; return n > 1e-9 ? v * (1.0 / n) : new D3(); }

        private void Update() {
            // Real time since startup, so the cadence does not change with time warp.
            if (!featureEnabled || Time.realtimeSinceStartup < nextUpdate) return;
            nextUpdate = Time.realtimeSinceStartup + interval;
            // Cleared before any early return, so a missing vessel or sun leaves the table empty
            // and modules fall back to a default ineligible state.
            states.Clear();
            var vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || vessel.mainBody == null) return;
            var sun = FlightGlobals.GetBodyByName("Sun");
            if (sun == null) return;
            var sunPoint = ToD3(sun.position);
            var vesselPoint = ToD3(vessel.GetWorldPos3D());
            // The horizon matters only on the surface; elsewhere local up stays zero and the check
            // is skipped.
            bool horizon = vessel.situation == Vessel.Situations.LANDED
                || vessel.situation == Vessel.Situations.SPLASHED
                || vessel.situation == Vessel.Situations.PRELAUNCH;
            var localUp = horizon ? Unit(vesselPoint - ToD3(vessel.mainBody.position)) : new D3();
            var raw = new EclipseState[PairIds.Length];
            var eligible = new bool[PairIds.Length];
            for (int i = 0; i < PairIds.Length; i++) {
                var body = FlightGlobals.GetBodyByName(ObservedBody[i]);
                var occluder = FlightGlobals.GetBodyByName(OccluderBody[i]);
                // A skipped pair keeps the default EclipseState (Kind None, obscuration 0,
                // HorizonOk false) and is still published below as ineligible.
                if (body == null || occluder == null || vessel.mainBody != body) continue;
                raw[i] = EclipseGeometry.Evaluate(vesselPoint, sunPoint, sun.Radius,
                    ToD3(occluder.position), occluder.Radius, localUp, horizon);
                eligible[i] = raw[i].Kind != EclipseKind.None && (!horizon || raw[i].HorizonOk);
            }
            // On Minmus, with Kerbin covering 0.4 and the Mun 0.1, MunMinmus loses eligibility;
            // equal obscurations leave both pairs eligible.
            for (int i = 0; i < PairIds.Length; i++) {
                if (!eligible[i]) continue;
                for (int j = 0; j < PairIds.Length; j++) {
                    if (j == i || ObservedBody[j] != ObservedBody[i] || !eligible[j]) continue;
                    if (raw[j].Obscuration > raw[i].Obscuration) { eligible[i] = false; break; }
                }
            }
            // All three pairs are published each update, eligible or not.
            for (int i = 0; i < PairIds.Length; i++)
                states[PairIds[i]] = new PairState { Eligible = eligible[i], Kind = raw[i].Kind,
                    Obscuration = raw[i].Obscuration, HorizonOk = raw[i].HorizonOk };
        }

        public bool TryGet(string pairId, out PairState state) {
            return states.TryGetValue(pairId, out state);
        }
    }

    internal static class EclipseResultLanguage {
        internal static string Key(string language) {
            // "pt_BR" becomes "pt-br" and then "pt"; a null language becomes "".
            var key = (language ?? "").Trim().Replace('_', '-').ToLowerInvariant();
            int dash = key.IndexOf('-');
            return dash < 0 ? key : key.Substring(0, dash);
        }

        internal static string Select(string language, Func<string, string> getValue) {
            var result = getValue(Key(language));
            // Falls back to the "en" value, then to an empty string, so the result is never null.
            if (string.IsNullOrEmpty(result)) result = getValue("en") ?? "";
            // ConfigNode values cannot safely store real newlines.
            return result.Replace("\\n", "\n");
        }
    }
}
