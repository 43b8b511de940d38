/*
 * Hooks MunGlow's cloud methods so that, while MunGlow renders its clouds, each accepted Kerbin
 * layer's solar colour, direction and related uniforms are replaced with a mix of native and ring
 * light. Create installs Harmony patches found by reflection, and the static patch bodies reach
 * the single bridge held in current. AfterApply and AfterPatch call Bind, which filters the
 * material, records a Layer with its height and calls Light. Light samples the controller's ring
 * light at that height and writes the mix through overrides, which first captures the material's
 * prior state. The Before hooks restore that saved state so MunGlow always works on its own
 * values, and any exception in a patch body pauses the bridge after restoring everything.
 */
namespace Pelrovia.InnerMinmus.RingShadows {
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

// Runtime-optional binding to MunGlow's per-layer cloud lighting. MunGlow stays
// the sole cloud renderer. We Harmony-patch its cloud methods under our own
// harmony id and, only while MunGlow is inside its cloud render transaction,
// replace its writes with the ring-mixed values, restoring them afterwards.
// No MunGlow assembly reference; everything is found by reflection.
// Fail-quiet on any mismatch.
internal sealed class RingCloudBridge : IDisposable
{
    /// <summary>
    /// Harmony instance id; Dispose passes the same string to UnpatchAll, so only patches
    /// registered under this id are removed.
    /// </summary>
    private const string Id = "pelrovia.InnerMinmus.RingGlow.Clouds";
    /// <summary>
    /// Reflection lookups search public and non-public, instance and static members, so MunGlow's
    /// members are found whatever their visibility.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic
        | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Shader keywords whose enabled state Capture records and RestoreState reapplies; Write
    /// toggles these same four, so the saved array covers every keyword the bridge changes.
    /// </summary>
    private static readonly string[] Keywords = {
        "LIGHT_VOLUME_ON", "LIGHT_VOLUME_OFF",
        "DISCRETE_LIGHT_SAMPLES_ON", "DISCRETE_LIGHT_SAMPLES_OFF" };
    // Profile skip reasons assigned by MunGlow; a layer whose reason starts
    // with one of these is not a plain cloud layer.
    private static readonly string[] SkipReasons = { "special effect", "self-lit",
        "no supported volume", "empty" };
    // Layer-name fragments that mark special effects rather than clouds.
    private static readonly string[] Effects = { "aurora", "meteor", "lightning", "particle",
        "ambience", "geyser", "comet", "glow", "wifi" };

    /// <summary>
    /// The one bridge the static patch bodies act on; Install refuses to run while it is set, and
    /// Dispose clears it only if it still points at the disposing instance.
    /// </summary>
    private static RingCloudBridge current;

    private readonly RingGlowController owner;
    private readonly Type munGlowType;
    private object harmony;
    private MethodInfo unpatch;
    /// <summary>
    /// disposed and failed make Guard skip every patch body; attempted is set by the first Bind
    /// call and, like idleReported, stops CheckIdle for good.
    /// </summary>
    private bool disposed, failed, attempted, idleReported;
    /// <summary>
    /// Realtime at which the current stretch of flight at Kerbin began; -1 means no stretch is
    /// being timed.
    /// </summary>
    private float idleSince = -1f;
    /// <summary>
    /// Materials bound as ring-lit layers; AfterSolar relights only these, and Restore empties the
    /// map.
    /// </summary>
    private readonly Dictionary<Material, Layer> layers = new Dictionary<Material, Layer>();
    /// <summary>
    /// Reject reasons already logged; each reason logs once, and at most 32 are ever logged.
    /// </summary>
    private readonly HashSet<string> rejected = new HashSet<string>();
    /// <summary>
    /// Layer names already announced as active, capped at 16 in the same way.
    /// </summary>
    private readonly HashSet<string> announcedLayers = new HashSet<string>();
    /// <summary>
    /// Holds each overridden material's pre-mix state, with RestoreState as the undo action, so a
    /// material is restored before it is captured and written again.
    /// </summary>
    private readonly RenderOverrides<Material, State> overrides;

    private RingCloudBridge(RingGlowController controller, Type munGlow)
    {
        owner = controller;
        munGlowType = munGlow;
        overrides = new RenderOverrides<Material, State>(RestoreState);
    }

    // Returns null when MunGlow is absent/incompatible (controller treats it as fail-quiet).
    public static RingCloudBridge Create(RingGlowController owner, Type munGlow)
    {
        var bridge = new RingCloudBridge(owner, munGlow);
        // If Install throws part-way, Dispose unpatches whatever was registered under Id and
        // releases current.
        try {
            bridge.Install();
            return bridge;
        } catch (Exception e) {
            bridge.Dispose();
            // GetBaseException unwraps the TargetInvocationException that reflection Invoke wraps
            // around errors from Harmony.
            Debug.LogWarning("[bIM RingGlow Clouds] unavailable; other RingGlow "
                + "features retained: " + e.GetBaseException().Message);
            return null;
        }
    }

    /// <summary>
    /// Resolves a method by name and throws when it is absent, so a renamed MunGlow method or a
    /// missing patch body aborts Install. An overloaded name makes GetMethod throw
    /// AmbiguousMatchException, which Create also catches.
    /// </summary>
    private static MethodInfo Required(Type type, string name)
    {
        var m = type.GetMethod(name, Flags);
        if (m == null) { throw new MissingMethodException(type.FullName, name); }
        return m;
    }

    /// <summary>
    /// Validates the MunGlow and Harmony members it depends on before creating the Harmony
    /// instance, so these mismatches throw with nothing patched yet.
    /// </summary>
    private void Install()
    {
        // Refuses a second bridge while one is current, since the static patch bodies can serve
        // only one.
        if (current != null) { throw new InvalidOperationException("another bIM cloud owner is active"); }
        // Checks that these fields exist up front, so an incompatible MunGlow fails here rather
        // than inside a patch body.
        foreach (var name in new[] { "saved", "rendering", "ownerCamera", "hostName",
            "cloudLightingEnabled", "phaseAdapterAvailable", "eveDirectionId" }) {
            if (munGlowType.GetField(name, Flags) == null) { throw new MissingFieldException(munGlowType.FullName, name); }
        }
        var harmonyType = RingShadowsAddon.TypeNamed("HarmonyLib.Harmony");
        var harmonyMethodType = RingShadowsAddon.TypeNamed("HarmonyLib.HarmonyMethod");
        if (harmonyType == null || harmonyMethodType == null) { throw new NotSupportedException("loaded Harmony 2 API required"); }
        // Binds Harmony's Patch(original, prefix, postfix, transpiler, finalizer) overload by
        // exact parameter types; any mismatch yields null and aborts the install.
        var patch = harmonyType.GetMethod("Patch", new[] { typeof(MethodBase),
            harmonyMethodType, harmonyMethodType, harmonyMethodType, harmonyMethodType });
        unpatch = harmonyType.GetMethod("UnpatchAll", new[] { typeof(string) });
        if (patch == null || unpatch == null || harmonyMethodType.GetConstructor(new[] { typeof(MethodInfo) }) == null) {
            throw new NotSupportedException("Harmony patch ABI changed");
        }

        // Each MunGlow method gets an optional prefix (drop our override before
        // MunGlow does its own work) and an optional postfix (re-apply the ring mix).
        var names = new[] { "Apply", "PatchCloudMaterial", "BeforeSolarUniforms",
            "AfterSolarUniforms", "Restore" };
        // pre and post run parallel to names: entry i is the prefix or postfix body for names[i],
        // and null means no patch on that side. For example, Apply gets BeforeApply and
        // AfterApply, while PatchCloudMaterial gets only AfterPatch.
        var pre = new[] { "BeforeApply", null, "BeforeSolar", null, "BeforeRestore" };
        var post = new[] { "AfterApply", "AfterPatch", null, "AfterSolar", null };
        var methods = new MethodInfo[names.Length];
        for (int i = 0; i < methods.Length; i++) { methods[i] = Required(munGlowType, names[i]); }
        // Harmony binds __0 to __3 by argument position, so AfterPatch needs PatchCloudMaterial's
        // four arguments and the Apply hooks need Apply's single material argument.
        if (methods[0].GetParameters().Length != 1 || methods[1].GetParameters().Length != 4) {
            throw new NotSupportedException("MunGlow cloud method signature changed");
        }

        // current is set before any patch is registered, so a patched method that runs as soon as
        // it is attached already finds this bridge.
        harmony = Activator.CreateInstance(harmonyType, Id);
        current = this;
        for (int i = 0; i < methods.Length; i++) {
            // Each body is wrapped in a HarmonyMethod through the MethodInfo constructor checked
            // above; transpiler and finalizer are passed as null.
            var before = pre[i] == null ? null : Activator.CreateInstance(harmonyMethodType, Required(typeof(RingCloudBridge), pre[i]));
            var after = post[i] == null ? null : Activator.CreateInstance(harmonyMethodType, Required(typeof(RingCloudBridge), post[i]));
            patch.Invoke(harmony, new object[] { methods[i], before, after, null, null });
        }
        Debug.Log("[bIM RingGlow Clouds] EVE render bridge ready; single-direction "
            + "extended-source approximation");
    }

    // ---- reflection seam (MunGlow private state reads) ----------------------
    private static object Instance()
    {
        // Looks up the 'instance' member on the MunGlow type; with no current bridge it returns
        // null without reading anything.
        return current == null ? null : RingShadowsAddon.Read(current.munGlowType, "instance");
    }

    /// <summary>
    /// True only when the value read is a boxed bool that is true; any other value, including null,
    /// counts as false.
    /// </summary>
    private static bool Flag(object o, string key)
    {
        var v = RingShadowsAddon.Read(o, key);
        return v is bool && (bool)v;
    }

    // ---- patch bodies (static, exception-safe; bridge owns all state) -------
    // Before Apply: drop our own override so MunGlow works on its own values.
    public static void BeforeApply(Material __0)
    {
        // Restoring first means MunGlow's Apply reads and writes its own uniforms, not ring-mixed
        // ones left over from an earlier write.
        if (__0 != null) { Guard(delegate() { current.overrides.Restore(__0); }); }
    }

    // After Apply: MunGlow has set _sunColor / _Sun_WorldSunDir itself, so
    // binding + relighting overwrites last.
    public static void AfterApply(object __instance, Material __0)
    {
        if (__0 == null) { return; }
        Guard(delegate() {
            // Only materials present in MunGlow's 'saved' dictionary are bound; the entry's layer
            // profile supplies the name and height, and 2500 m is used only if that profile is
            // null.
            var saved = RingShadowsAddon.Read(__instance, "saved") as System.Collections.IDictionary;
            if (saved == null || !saved.Contains(__0)) { return; }
            var layer = RingShadowsAddon.Read(saved[__0], "layer");
            var profile = RingShadowsAddon.Read(layer, "profile");
            current.Bind(__instance, __0, profile,
                Convert.ToString(RingShadowsAddon.Read(profile, "Name")), 2500.0);
        });
    }

    // After PatchCloudMaterial: bind the layer unless it is already overridden.
    public static void AfterPatch(object __instance, Material __0, string __1, object __2, double __3)
    {
        if (__0 == null) { return; }
        Guard(delegate() {
            // Binds only when no override is held for the material, so a layer already lit keeps
            // its current mix.
            if (!current.overrides.Contains(__0)) {
                current.Bind(__instance, __0, __2, __1, __3);
            }
        });
    }

    public static void BeforeSolar(Material __0)
    {
        // As in BeforeApply, the override is dropped so MunGlow rewrites its solar uniforms from
        // its own values.
        if (__0 != null) { Guard(delegate() { current.overrides.Restore(__0); }); }
    }

    public static void AfterSolar(Material __0)
    {
        if (__0 == null) { return; }
        Guard(delegate() {
            Layer layer;
            // MunGlow rewrote its solar uniforms; reapply the ring mix for known layers.
            if (current.layers.TryGetValue(__0, out layer) && !current.overrides.Contains(__0) && Flag(Instance(), "rendering")) {
                current.Light(__0, layer);
            }
        });
    }

    public static void BeforeRestore()
    {
        // As a prefix this runs before MunGlow's own Restore, so MunGlow restores onto unmixed
        // state; clearing layers stops AfterSolar relighting until the next Bind.
        Guard(delegate() { current.Restore(); });
    }

    // Any fault restores and pauses the bridge; the injector and every other
    // feature stay, and MunGlow's own values win again.
    private static void Guard(Action action)
    {
        // Nothing resets failed, so after one fault every later patch body does nothing and
        // MunGlow's own values remain.
        if (current == null || current.disposed || current.failed) { return; }
        try {
            action();
        } catch (Exception e) {
            current.failed = true;
            // The restore has its own catch so a second error cannot escape into MunGlow's method;
            // the first error is still the one logged as the pause reason.
            try { current.Restore(); } catch (Exception r) {
                Debug.LogWarning("[bIM RingGlow Clouds] restore error: " + r.Message);
            }
            Debug.LogWarning("[bIM RingGlow Clouds] paused; ring shadows and other "
                + "receivers retained: " + e.GetBaseException().Message);
        }
    }

    // ---- binding (update) ----------------------------------------------------
    private void Reject(string reason, Material mat)
    {
        if (rejected.Count < 32 && rejected.Add(reason)) {
            Debug.Log("[bIM RingGlow Clouds] not bound (" + (mat != null ? mat.name : "no material") + "): " + reason);
        }
    }

    // Called once per injected frame. If MunGlow's Kerbin clouds haven't
    // produced a single bind/reject in realtime for a bit after arriving in
    // flight at Kerbin, say so once. Never re-arms; costs nothing once it has
    // either bound or reported.
    public void CheckIdle(bool flyingAtKerbin)
    {
        // attempted is set by any Bind call, whether it binds or rejects, so the timer stops once
        // MunGlow has offered any layer.
        if (attempted || idleReported || disposed || failed) { return; }
        // Leaving flight at Kerbin resets the timer, so the 30 s must be continuous.
        if (!flyingAtKerbin) { idleSince = -1f; return; }
        // The first qualifying frame only starts the clock.
        if (idleSince < 0f) { idleSince = Time.realtimeSinceStartup; return; }
        if (Time.realtimeSinceStartup - idleSince < 30f) { return; }
        idleReported = true;
        Debug.Log("[bIM RingGlow Clouds] MunGlow offered no Kerbin cloud layer in 30 s "
            + "of flight; MunGlow status: " + Convert.ToString(
                RingShadowsAddon.Read(Instance(), "status")));
    }

    /// <summary>
    /// Returns the reason a layer is excluded, or null to keep it: first MunGlow's own profile
    /// Reason matched by prefix, then a case-insensitive substring test on the name. For example,
    /// the name 'Kerbin-Aurora' yields 'special effect: aurora'.
    /// </summary>
    private static string Excluded(object profile, string name)
    {
        var reason = profile == null ? null : Convert.ToString(RingShadowsAddon.Read(profile, "Reason"));
        if (reason != null) {
            foreach (var r in SkipReasons) {
                if (reason.StartsWith(r, StringComparison.Ordinal)) { return reason; }
            }
        }
        var lower = (name ?? "").ToLowerInvariant();
        foreach (var e in Effects) { if (lower.Contains(e)) { return "special effect: " + e; } }
        return null;
    }

    private void Bind(object munGlow, Material mat, object profile, string name, double fallbackHeight)
    {
        // Set before any check, so a rejection also counts as MunGlow having offered a layer for
        // CheckIdle.
        attempted = true;
        // The checks run in order and the first failing one supplies the logged reason; a
        // rejection adds nothing to layers.
        if (munGlow == null || mat == null) { Reject("no MunGlow instance or material", mat); return; }
        if (!Flag(munGlow, "rendering")) { Reject("MunGlow not inside its cloud render transaction", mat); return; }
        if (!Flag(munGlow, "on")) { Reject("MunGlow master switch OFF", mat); return; }
        if (Flag(munGlow, "broken")) { Reject("MunGlow reports broken", mat); return; }
        if (!Flag(munGlow, "cloudLightingEnabled")) { Reject("MunGlow cloud lighting OFF", mat); return; }
        if (Convert.ToString(RingShadowsAddon.Read(munGlow, "hostName")) != "Kerbin") { Reject("observer host is not Kerbin", mat); return; }
        if (profile != null && Convert.ToString(RingShadowsAddon.Read(profile, "Body")) != "Kerbin") { Reject("profile body is not Kerbin", mat); return; }
        var excluded = Excluded(profile, name);
        if (excluded != null) { Reject("not a plain cloud layer: " + excluded, mat); return; }
        // Only shaders whose name contains RaymarchCloud, in any letter case, are bound.
        if (mat.shader == null || mat.shader.name.IndexOf("RaymarchCloud", StringComparison.OrdinalIgnoreCase) < 0) {
            Reject("not a raymarched cloud shader: " + (mat.shader == null ? "none" : mat.shader.name), mat); return;
        }
        // The profile height is used whenever a profile exists; a NaN or negative value falls back
        // to 2500 m.
        var height = profile != null ? Convert.ToDouble(RingShadowsAddon.Read(profile, "Height")) : fallbackHeight;
        if (double.IsNaN(height) || height < 0.0) { height = 2500.0; }

        // March is true only when the material has light-march steps and a positive march
        // distance; Write switches the sampling keywords only for such layers.
        var layer = new Layer {
            Name = string.IsNullOrEmpty(name) ? mat.name : name,
            Height = height,
            March = mat.GetInt("lightMarchSteps") > 0 && mat.GetFloat("lightMarchDistance") > 0f };
        // Binding again replaces any earlier Layer for the same material.
        layers[mat] = layer;
        Light(mat, layer);
    }

    // MunGlow's own state is already written; apply the ring mix on top.
    private void Light(Material mat, Layer layer)
    {
        CloudLight light;
        // The controller samples ring light at the layer height; when it returns false, its
        // CloudReason is logged and MunGlow's values stay.
        if (!owner.TryCloudLight(layer.Height, out light)) {
            Reject("ring light sample unavailable: " + owner.CloudReason, mat);
            return;
        }
        // Zero ring light leaves MunGlow's values untouched.
        if (CloudLightMath.Luminance(light.Colour) < 1e-8) {
            Reject("ring light at this layer is zero (ring unlit, shadowed or below horizon)", mat);
            return;
        }

        // phase and id are read once and passed to both Capture and Write, so the saved state and
        // the overwrite cover the same extra uniforms.
        var inst = Instance();
        bool phase = Flag(inst, "phaseAdapterAvailable");
        int id = phase ? Convert.ToInt32(RingShadowsAddon.Read(inst, "eveDirectionId")) : 0;
        bool march = layer.March;
        // overrides.Apply restores any earlier override for this material, then captures the
        // now-native state, then writes the mix; capturing after the write would make a later
        // restore reinstate mixed values.
        overrides.Apply(mat, m => Capture(m, phase, id), m => Write(m, light, phase, id, march));
        if (announcedLayers.Count < 16 && announcedLayers.Add(layer.Name)) {
            Debug.Log("[bIM RingGlow Clouds] active on " + layer.Name
                + " (light march " + (march ? "on" : "off")
                + ", height " + layer.Height.ToString("F0", CultureInfo.InvariantCulture) + " m)"
                + "; ring peak=" + Math.Max(light.Colour.x,
                    Math.Max(light.Colour.y, light.Colour.z))
                .ToString("G4", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Snapshots every value Write may change: colour, direction, the eclipse and godray switches
    /// and the four keywords, plus the EVE direction and both phase vectors when the phase adapter
    /// is present.
    /// </summary>
    private static State Capture(Material m, bool phase, int id)
    {
        var s = new State {
            Colour = m.GetColor("_sunColor"),
            Direction = m.GetVector("_Sun_WorldSunDir"),
            Phase = phase,
            DirectionId = id,
            Eclipses = m.GetFloat("useEclipses"),
            Godrays = m.GetFloat("godraysSoftwareSwitch"),
            Keywords = new bool[Keywords.Length] };
        if (phase) {
            s.EveDirection = m.GetVector(id);
            s.Direct = m.GetVector("directPhaseFunctionProperties");
            s.Multiple = m.GetVector("multiplePhaseFunctionProperties");
        }
        for (int i = 0; i < Keywords.Length; i++) { s.Keywords[i] = m.IsKeywordEnabled(Keywords[i]); }
        return s;
    }

    private static void Write(Material m, CloudLight light, bool phase, int id, bool march)
    {
        // Reads the values MunGlow just wrote; the alpha of _sunColor is carried through
        // unchanged.
        var nativeColour = m.GetColor("_sunColor");
        var nativeDirection = m.GetVector("_Sun_WorldSunDir");
        double fraction;
        D3 mixed;
        // Mix fades the native colour by sun elevation and adds the ring colour; fraction is the
        // ring's luminance share. For example, native luminance 0.3 and ring luminance 0.7 give
        // fraction 0.7, which passes both thresholds below.
        var direction = CloudLightMath.Mix(
            new D3(nativeDirection.x, nativeDirection.y, nativeDirection.z),
            new D3(nativeColour.r, nativeColour.g, nativeColour.b),
            light, out mixed, out fraction);

        m.SetColor("_sunColor", new Color((float)mixed.x, (float)mixed.y, (float)mixed.z, nativeColour.a));
        var directionVector = new Vector4((float)direction.x, (float)direction.y, (float)direction.z, 0f);
        m.SetVector("_Sun_WorldSunDir", directionVector);
        if (phase) {
            m.SetVector(id, directionVector);   // MunGlow's EVE/scatter direction (same source)
            var direct = m.GetVector("directPhaseFunctionProperties");
            var multiple = m.GetVector("multiplePhaseFunctionProperties");
            // Only the x and z components of each phase vector are broadened, and y and w stay as
            // MunGlow set them; at fraction 0 Broaden returns each value unchanged.
            direct.x = (float)CloudLightMath.Broaden(direct.x, light.Spread, fraction);
            direct.z = (float)CloudLightMath.Broaden(direct.z, light.Spread, fraction);
            multiple.x = (float)CloudLightMath.Broaden(multiple.x, light.Spread, fraction);
            multiple.z = (float)CloudLightMath.Broaden(multiple.z, light.Spread, fraction);
            m.SetVector("directPhaseFunctionProperties", direct);
            m.SetVector("multiplePhaseFunctionProperties", multiple);
        }
        // Once the ring contributes noticeably, switch the light march off in
        // favour of discrete light samples.
        if (march && fraction > 0.05) {
            m.DisableKeyword("LIGHT_VOLUME_ON");
            m.EnableKeyword("LIGHT_VOLUME_OFF");
            m.DisableKeyword("DISCRETE_LIGHT_SAMPLES_OFF");
            m.EnableKeyword("DISCRETE_LIGHT_SAMPLES_ON");
        }
        // Eclipses/godrays are native-source effects; turn them off when the ring dominates.
        if (fraction > 0.5) {
            m.SetFloat("useEclipses", 0f);
            m.SetFloat("godraysSoftwareSwitch", 2f);
        }
    }

    /// <summary>
    /// Writes back everything Capture saved to the same uniforms; a null or destroyed material is
    /// skipped, and the override entry is still dropped afterwards.
    /// </summary>
    private static void RestoreState(Material m, State s)
    {
        if (m == null) { return; }
        m.SetColor("_sunColor", s.Colour);
        m.SetVector("_Sun_WorldSunDir", s.Direction);
        m.SetFloat("useEclipses", s.Eclipses);
        m.SetFloat("godraysSoftwareSwitch", s.Godrays);
        if (s.Phase) {
            // The EVE direction is restored through the integer property id captured with it, not
            // through a name.
            m.SetVector(s.DirectionId, s.EveDirection);
            m.SetVector("directPhaseFunctionProperties", s.Direct);
            m.SetVector("multiplePhaseFunctionProperties", s.Multiple);
        }
        // Each keyword is set explicitly to its captured state, undoing Write's toggles whichever
        // way they went.
        for (int i = 0; i < Keywords.Length; i++) {
            if (s.Keywords[i]) { m.EnableKeyword(Keywords[i]); } else { m.DisableKeyword(Keywords[i]); }
        }
    }

    /// <summary>
    /// RestoreAll attempts every material and then rethrows the first error; layers is cleared only
    /// when RestoreAll did not throw.
    /// </summary>
    private void Restore()
    {
        overrides.RestoreAll();
        layers.Clear();
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (disposed) { return; }
        // disposed is set first, so Guard skips any patch body that runs during teardown.
        disposed = true;
        try { Restore(); } catch (Exception e) { Debug.LogWarning("[bIM RingGlow Clouds] cleanup: " + e.Message); }
        // harmony is still null when Install failed before creating it, and then there is nothing
        // to unpatch.
        if (harmony != null && unpatch != null) {
            try { unpatch.Invoke(harmony, new object[] { Id }); }
            catch (Exception e) { Debug.LogWarning("[bIM RingGlow Clouds] unpatch: " + e.GetBaseException().Message); }
        }
        // Clears current only when it is this bridge, so disposing a bridge rejected by the
        // single-owner check leaves the active one in place.
        if (object.ReferenceEquals(current, this)) { current = null; }
    }

    /// <summary>
    /// Pre-mix material state saved by Capture; EveDirection, Direct, Multiple and DirectionId are
    /// filled only when Phase is true.
    /// </summary>
    private sealed class State
    {
        public Color Colour; public Vector4 Direction, EveDirection, Direct, Multiple;
        public float Eclipses, Godrays;
        public bool Phase; public int DirectionId; public bool[] Keywords;
    }

    /// <summary>
    /// Per-material binding data: the name used in logs, the altitude passed to the controller's
    /// light sample, and whether the light-march keywords may be switched.
    /// </summary>
    private sealed class Layer
    {
        public string Name; public double Height; public bool March;
    }
}
}
