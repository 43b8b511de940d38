/*
 * Hooks a set of named methods on a type found by reflection, using Harmony, so that after the
 * host writes a raymarched cloud material's sun colour and direction, reflected ring light is
 * added to that colour and the direction is blended toward it. When a phase adapter is reported,
 * the phase-function values are also adjusted, and large ring shares change the light-sampling
 * keywords. Create runs Install, which checks the target's fields and method signatures before
 * patching and sets the static current instance that every hook reaches through Guard. Bind
 * filters each material and profile, records the profile and hands capture and write delegates to
 * a RenderOverrides store. The Before hooks and Dispose put captured values back through
 * RestoreState, and any exception in a hook sets failed, restores all materials and silences the
 * hooks from then on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Pelrovia.InnerMinmus.RingShadows
{
    // Patches the cloud material that EVE's raymarcher uses, right after EVE has
    // written its sun values and, for EVE 2.x, its direction vector and phase values.
    // The original values are restored before EVE writes them again and when the
    // bridge shuts down.
    internal sealed class RingCloudBridge : IDisposable
    {
        /// <summary>
        /// Harmony owner id; Dispose passes the same string to UnpatchAll, so only the patches
        /// registered under this id are removed.
        /// </summary>
        const string Id = "pelrovia.InnerMinmus.RingGlow.Clouds";

        /// <summary>
        /// Keywords whose on/off states State captures and RestoreState resets, index by index in
        /// this order; Write switches them only when the fraction from CombineDirection exceeds
        /// 0.05.
        /// </summary>
        static readonly string[] Keywords =
        {
            "LIGHT_VOLUME_ON", "LIGHT_VOLUME_OFF",
            "DISCRETE_LIGHT_SAMPLES_ON", "DISCRETE_LIGHT_SAMPLES_OFF"
        };

        /// <summary>
        /// Snapshot of one material's values before a write. Phase and DirectionId record whether
        /// the phase vectors and the vector at that property id were captured, so RestoreState
        /// writes them back only in that case.
        /// </summary>
        sealed class State
        {
            public Color Colour;
            public Vector4 Direction, EveDirection, Direct, Multiple;
            public float Eclipses, Godrays;
            public bool Phase;
            public int DirectionId;
            public bool[] Keywords;
        }

        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// The single active bridge. The static hooks have no instance of their own, so they reach
        /// the bridge only through this field, and Install refuses to run while it is set.
        /// </summary>
        static RingCloudBridge current;
        readonly RingGlowController owner;
        readonly Type mgType;
        object harmony;
        MethodInfo unpatch;
        bool disposed, failed, announced;
        /// <summary>
        /// Profile bound per material, kept so AfterSolar can rebind a material it has seen before;
        /// cleared together with the overrides in Restore.
        /// </summary>
        readonly Dictionary<Material, object> profiles = new Dictionary<Material, object>();
        /// <summary>
        /// Per-material saved state, constructed with RestoreState as the callback for putting a
        /// captured State back.
        /// </summary>
        readonly RenderOverrides<Material, State> overrides =
            new RenderOverrides<Material, State>(RestoreState);

        RingCloudBridge(RingGlowController controller, Type mg)
        {
            owner = controller;
            mgType = mg;
        }

        /// <summary>
        /// Returns null instead of throwing when installation fails; Dispose then calls UnpatchAll
        /// for any patches already applied and clears current.
        /// </summary>
        public static RingCloudBridge Create(RingGlowController owner, Type mg)
        {
            var bridge = new RingCloudBridge(owner, mg);
            try { bridge.Install(); return bridge; }
            catch (Exception e)
            {
                bridge.Dispose();
                Debug.LogWarning("[bIM RingGlow Clouds] unavailable; other RingGlow features retained: " +
                                 e.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Searches instance, static, public and non-public members; GetMethod throws
        /// AmbiguousMatchException if several overloads share the name.
        /// </summary>
        static MethodInfo Required(Type type, string name)
        {
            var method = type.GetMethod(name, Flags);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method;
        }

        void Install()
        {
            if (current != null) throw new InvalidOperationException("another bIM cloud owner is active");
            // These fields are checked at install so that a mismatched target fails here rather
            // than on the first render.
            foreach (var field in new[] { "saved", "rendering", "ownerCamera", "hostName",
                                          "cloudLightingEnabled", "phaseAdapterAvailable", "eveDirectionId" })
                if (mgType.GetField(field, Flags) == null) throw new MissingFieldException(mgType.FullName, field);

            var harmonyType = RingShadowsAddon.TypeNamed("HarmonyLib.Harmony");
            var methodType = RingShadowsAddon.TypeNamed("HarmonyLib.HarmonyMethod");
            if (harmonyType == null || methodType == null) throw new NotSupportedException("loaded Harmony 2 API required");
            // Resolves Harmony 2's five-argument Patch overload (original, prefix, postfix,
            // transpiler, finalizer); if no overload matches, patch is null and install aborts.
            var patch = harmonyType.GetMethod("Patch", new[]
            {
                typeof(MethodBase), methodType, methodType, methodType, methodType
            });
            unpatch = harmonyType.GetMethod("UnpatchAll", new[] { typeof(string) });
            if (patch == null || unpatch == null || methodType.GetConstructor(
                new[] { typeof(MethodInfo) }) == null)
                throw new NotSupportedException("Harmony patch ABI changed");

            // The three arrays are parallel: entry i of beforeNames and afterNames is the prefix
            // and postfix for targetNames[i], and null means none. For example, PatchCloudMaterial
            // gets only the AfterPatch postfix and Restore gets only the BeforeRestore prefix.
            var targetNames = new[] { "Apply", "PatchCloudMaterial", "BeforeSolarUniforms",
                                      "AfterSolarUniforms", "Restore" };
            var beforeNames = new[] { "BeforeApply", null, "BeforeSolar", null, "BeforeRestore" };
            var afterNames = new[] { "AfterApply", "AfterPatch", null, "AfterSolar", null };
            var targets = new MethodInfo[targetNames.Length];
            for (int i = 0; i < targets.Length; i++) targets[i] = Required(mgType, targetNames[i]);
            // The exact 1-argument Apply keeps older EVE assemblies on the unphased path.
            if (targets[0].GetParameters().Length != 1 || targets[1].GetParameters().Length != 4)
                throw new NotSupportedException("MunGlow cloud method signature changed");

            // current is set before patching so that the hooks find the bridge as soon as they are
            // live; if a Patch call throws, the Dispose in Create clears it again.
            harmony = Activator.CreateInstance(harmonyType, new object[] { Id });
            current = this;
            for (int i = 0; i < targets.Length; i++)
            {
                var before = beforeNames[i] == null ? null :
                             Activator.CreateInstance(methodType, new object[] { Required(typeof(RingCloudBridge), beforeNames[i]) });
                var after = afterNames[i] == null ? null :
                            Activator.CreateInstance(methodType, new object[] { Required(typeof(RingCloudBridge), afterNames[i]) });
                patch.Invoke(harmony, new object[] { targets[i], before, after, null, null });
            }
            Debug.Log("[bIM RingGlow Clouds] EVE render bridge ready; single-direction extended-source approximation");
        }

        /// <summary>
        /// Reads the member named instance from the target type; this gives AfterSolar a target
        /// even though that hook receives no instance argument.
        /// </summary>
        static object Instance() { return current == null ? null : RingShadowsAddon.Read(current.mgType, "instance"); }
        /// <summary>
        /// True only for a boxed bool that is true; any other value, including null, counts as
        /// false.
        /// </summary>
        static bool Flag(object o, string key) { var value = RingShadowsAddon.Read(o, key); return value is bool && (bool)value; }

        /// <summary>
        /// Restores the values written last time before the material is applied again, so the next
        /// write starts from the host's values rather than stacking ring light on top.
        /// </summary>
        public static void BeforeApply(Material __0)
        { if (__0 != null) Guard(delegate { current.overrides.Restore(__0); }); }
        public static void AfterApply(object __instance, Material __0)
        {
            // Legacy EVE calls this directly after constructing its raymarch material.
            if (__0 == null) return;
            // Finds the material in the instance's saved dictionary and binds it with the profile
            // on that entry's layer; materials not in saved are left alone.
            Guard(delegate
            {
                var saved = RingShadowsAddon.Read(__instance, "saved") as IDictionary;
                if (saved == null || !saved.Contains(__0)) return;
                var layer = RingShadowsAddon.Read(saved[__0], "layer");
                current.Bind(__instance, __0, RingShadowsAddon.Read(layer, "profile"));
            });
        }
        /// <summary>
        /// __0 and __2 are Harmony's positional argument names: the material and the third argument
        /// of the four-argument PatchCloudMaterial, used here as the profile. A material that is
        /// already overridden is not bound twice.
        /// </summary>
        public static void AfterPatch(object __instance, Material __0, object __2)
        {
            if (__0 == null) return;
            Guard(delegate { if (!current.overrides.Contains(__0)) current.Bind(__instance, __0, __2); });
        }
        /// <summary>
        /// Performs the same restore as BeforeApply, run before the solar values are rewritten.
        /// </summary>
        public static void BeforeSolar(Material __0)
        { if (__0 != null) Guard(delegate { current.overrides.Restore(__0); }); }
        public static void AfterSolar(Material __0)
        {
            if (__0 == null) return;
            // Rebinds only materials that Bind accepted earlier and that are not currently
            // overridden, for example after BeforeSolar has restored them.
            Guard(delegate
            {
                object p;
                if (current.profiles.TryGetValue(__0, out p) && !current.overrides.Contains(__0))
                    current.Bind(Instance(), __0, p);
            });
        }
        /// <summary>
        /// Restores every overridden material and forgets all profiles before the host's own
        /// restore runs.
        /// </summary>
        public static void BeforeRestore()
        { Guard(delegate { current.Restore(); }); }

        /// <summary>
        /// Every hook runs through here, and it does nothing when there is no bridge, after Dispose
        /// or after a failure. The first exception marks the bridge failed for good, restores all
        /// materials and logs a warning; nothing is rethrown into the host's render code.
        /// </summary>
        static void Guard(Action action)
        {
            if (current == null || current.disposed || current.failed) return;
            try { action(); }
            catch (Exception e)
            {
                current.failed = true;
                try { current.Restore(); } catch (Exception ex) { Debug.LogWarning("[bIM RingGlow Clouds] restore error: " + ex.Message); }
                Debug.LogWarning("[bIM RingGlow Clouds] paused; ring shadows and other receivers retained: " + e.GetBaseException().Message);
            }
        }

        void Bind(object mg, Material mat, object profile)
        {
            // Host gate: rendering, on, not broken and cloud lighting enabled. Any false or
            // unreadable flag leaves the material untouched.
            if (mg == null || mat == null || profile == null || !Flag(mg, "rendering") ||
                !Flag(mg, "on") || Flag(mg, "broken") || !Flag(mg, "cloudLightingEnabled")) return;
            // The profile must be enabled and eligible, and its Body must equal the fixed name;
            // the host name is then checked against the same name.
            if (!Flag(profile, "Enabled") || !Flag(profile, "Eligible") ||
                Convert.ToString(RingShadowsAddon.Read(profile, "Body")) != "Kerbin") return;
            // MunGlow reports the host body's own PQS by name.
            if (Convert.ToString(RingShadowsAddon.Read(mg, "hostName")) != "Kerbin") return;
            // Only raymarch cloud shaders with a positive light-march step count and distance are
            // touched.
            if (mat.shader == null || mat.shader.name.IndexOf("RaymarchCloud", StringComparison.OrdinalIgnoreCase) < 0) return;
            if (mat.GetInt("lightMarchSteps") <= 0 || mat.GetFloat("lightMarchDistance") <= 0f) return;

            double height = Convert.ToDouble(RingShadowsAddon.Read(profile, "Height"));
            CloudLight light;
            // Skips the material when the owner reports no ring light at the profile height or
            // when that light's luminance is below 1e-8.
            if (!owner.TryCloudLight(height, out light) || CloudLightMath.Luminance(light.Colour) < 1e-8) return;
            // Intensity is clamped to 0 to 1 and the tint is applied per channel. For example,
            // intensity 2.5 with tint (1, 0.5, 0) keeps red, halves green and removes blue.
            double multiplier = Math.Max(0.0, Convert.ToDouble(RingShadowsAddon.Read(profile, "Intensity")));
            light.Colour = new D3(
                light.Colour.x * Convert.ToDouble(RingShadowsAddon.Read(profile, "TintR")),
                light.Colour.y * Convert.ToDouble(RingShadowsAddon.Read(profile, "TintG")),
                light.Colour.z * Convert.ToDouble(RingShadowsAddon.Read(profile, "TintB"))) *
                Math.Min(1.0, multiplier);
            // Checks again after tinting, since a zero tint or zero intensity can leave no light
            // at all.
            if (CloudLightMath.Luminance(light.Colour) < 1e-8) return;

            profiles[mat] = profile;
            bool phase = Flag(mg, "phaseAdapterAvailable");
            // The property id is read only when a phase adapter is available; otherwise 0 is
            // stored and is never used, because Phase is false.
            int directionId = phase ? Convert.ToInt32(RingShadowsAddon.Read(mg, "eveDirectionId")) : 0;
            overrides.Apply(mat, delegate (Material m) { return Capture(m, phase, directionId); },
                delegate (Material m) { Write(m, light, phase, directionId); });
            // Logs the peak channel once per bridge, on the first bind that gets this far.
            if (!announced)
            {
                announced = true;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[bIM RingGlow Clouds] active: reflected ring light bound to EVE raymarched clouds; peak={0:G4}",
                    Math.Max(light.Colour.x, Math.Max(light.Colour.y, light.Colour.z))));
            }
        }


        /// <summary>
        /// Reads every value that Write may change, including the four keyword states, so that
        /// RestoreState can undo all of them.
        /// </summary>
        static State Capture(Material m, bool phase, int id)
        {
            var s = new State { Colour = m.GetColor("_sunColor"), Direction = m.GetVector("_Sun_WorldSunDir"),
                Phase = phase, DirectionId = id, Eclipses = m.GetFloat("useEclipses"),
                Godrays = m.GetFloat("godraysSoftwareSwitch"), Keywords = new bool[Keywords.Length] };
            if (phase)
            {
                s.EveDirection = m.GetVector(id); s.Direct = m.GetVector("directPhaseFunctionProperties");
                s.Multiple = m.GetVector("multiplePhaseFunctionProperties");
            }
            for (int i = 0; i < Keywords.Length; i++) s.Keywords[i] = m.IsKeywordEnabled(Keywords[i]);
            return s;
        }

        static void Write(Material m, CloudLight light, bool phase, int id)
        {
            // Reads the values as they stand, so the ring light is added on top of the sun colour
            // and direction the host has just written.
            var sun = m.GetColor("_sunColor");
            var dir = m.GetVector("_Sun_WorldSunDir");
            double fraction;
            // fraction comes from CombineDirection and controls how far the phase values are
            // broadened and which switches below are changed.
            var combined = CloudLightMath.CombineDirection(new D3(dir.x, dir.y, dir.z),
                new D3(sun.r, sun.g, sun.b), light, out fraction);
            // Ring light is added channel by channel, and alpha keeps the sun's value.
            m.SetColor("_sunColor", new Color(sun.r + (float)light.Colour.x, sun.g + (float)light.Colour.y, sun.b + (float)light.Colour.z, sun.a));
            // w is 0 so the vector is a pure direction; with phase on, the same vector also goes
            // to the host's own direction property.
            var unit = new Vector4((float)combined.x, (float)combined.y, (float)combined.z, 0f);
            m.SetVector("_Sun_WorldSunDir", unit);
            if (phase)
            {
                m.SetVector(id, unit);
                var direct = m.GetVector("directPhaseFunctionProperties");
                var multiple = m.GetVector("multiplePhaseFunctionProperties");
                // Only the x and z components of each phase vector are broadened; y and w keep
                // their current values.
                direct.x = (float)CloudLightMath.Broaden(direct.x, light.Spread, fraction);
                direct.z = (float)CloudLightMath.Broaden(direct.z, light.Spread, fraction);
                multiple.x = (float)CloudLightMath.Broaden(multiple.x, light.Spread, fraction);
                multiple.z = (float)CloudLightMath.Broaden(multiple.z, light.Spread, fraction);
                m.SetVector("directPhaseFunctionProperties", direct);
                m.SetVector("multiplePhaseFunctionProperties", multiple);
            }
            // Above 0.05, the keywords are forced to light volume off and discrete light samples
            // on.
            if (fraction > .05)
            {
                m.DisableKeyword("LIGHT_VOLUME_ON"); m.EnableKeyword("LIGHT_VOLUME_OFF");
                m.DisableKeyword("DISCRETE_LIGHT_SAMPLES_OFF"); m.EnableKeyword("DISCRETE_LIGHT_SAMPLES_ON");
            }
            // Above 0.5, useEclipses is set to 0 and godraysSoftwareSwitch to 2. For example,
            // fraction 0.3 changes the keywords but leaves these two floats alone.
            if (fraction > .5) { m.SetFloat("useEclipses", 0f); m.SetFloat("godraysSoftwareSwitch", 2f); }
        }

        /// <summary>
        /// Writes back every captured value; a destroyed Unity material compares equal to null, so
        /// it is skipped.
        /// </summary>
        static void RestoreState(Material m, State s)
        {
            if (m == null) return;
            m.SetColor("_sunColor", s.Colour); m.SetVector("_Sun_WorldSunDir", s.Direction);
            m.SetFloat("useEclipses", s.Eclipses); m.SetFloat("godraysSoftwareSwitch", s.Godrays);
            if (s.Phase)
            {
                m.SetVector(s.DirectionId, s.EveDirection);
                m.SetVector("directPhaseFunctionProperties", s.Direct);
                m.SetVector("multiplePhaseFunctionProperties", s.Multiple);
            }
            for (int i = 0; i < Keywords.Length; i++)
                if (s.Keywords[i]) m.EnableKeyword(Keywords[i]); else m.DisableKeyword(Keywords[i]);
        }

        /// <summary>
        /// Profiles are cleared too, so AfterSolar will not rebind a material until Apply or
        /// PatchCloudMaterial binds it again.
        /// </summary>
        void Restore() { overrides.RestoreAll(); profiles.Clear(); }

        /// <summary>
        /// Only the first call does work: it restores materials, removes the patches under Id and
        /// clears current if it still points here.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { Restore(); } catch (Exception e) { Debug.LogWarning("[bIM RingGlow Clouds] cleanup: " + e.Message); }
            if (harmony != null && unpatch != null)
            {
                try { unpatch.Invoke(harmony, new object[] { Id }); }
                catch (Exception e) { Debug.LogWarning("[bIM RingGlow Clouds] unpatch: " + e.GetBaseException().Message); }
            }
            if (ReferenceEquals(current, this)) current = null;
        }
    }
}
