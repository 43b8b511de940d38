// Stand-in for the MunGlow mod's main behaviour: its switches and state fields, its cloud layers and
// its AutoLighting, ticked each frame. For each flight camera frame it runs each cloud layer's render
// transaction (Apply, PatchCloudMaterial, the solar uniforms from the sun light plus the moons'
// reflected light, and Restore after the camera) and keeps what each layer was drawn with.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MunGlow : MonoBehaviour
{
    public static MunGlow instance;
    public bool on = true, broken, rendering, cloudLightingEnabled = true, phaseAdapterAvailable;
    public string status = "starting", hostName = "";
    /// <summary>The EVE scatter direction property MunGlow writes through its phase adapter.</summary>
    public int eveDirectionId = Shader.PropertyToID("_PhaseSunDir");
    public Camera ownerCamera;
    /// <summary>Each material inside the render transaction, with its layer and its values before Apply.</summary>
    public Dictionary<Material, Saved> saved = new Dictionary<Material, Saved>();
    public readonly List<CloudLayer> Layers = new List<CloudLayer>();
    public readonly AutoLighting Lighting = new AutoLighting();
    public List<AutoLighting.LayerLight> ReflectedLights = new List<AutoLighting.LayerLight>();

    public sealed class CloudProfile { public string Name, Body, Reason; public double Height; }
    public sealed class CloudLayer
    {
        public CloudProfile profile; public Material material;
        /// <summary>What MunGlow wrote, and a copy of the material the layer was drawn with, in the last flight camera frame.</summary>
        public Color OwnColour; public Vector4 OwnDirection; public Material DrawnWith;
    }
    public sealed class Saved { public CloudLayer layer; public Color sunColor; public Vector4 sunDir, phaseDir; }

    void Awake() { instance = this; Camera.onPreCull += BeforeCamera; Camera.onPostRender += AfterCamera; }

    void OnDestroy()
    {
        Camera.onPreCull -= BeforeCamera; Camera.onPostRender -= AfterCamera;
        if (ReferenceEquals(instance, this)) instance = null;
    }

    void Update()
    {
        status = !on ? "off" : broken ? "broken" : Layers.Count + " cloud layer(s)";
        if (!on || broken) return;
        var vessel = FlightGlobals.ActiveVessel;
        hostName = vessel != null && vessel.mainBody != null ? vessel.mainBody.bodyName : "";
        var sun = Sun.Instance.sunLight;
        Lighting.Observer = vessel != null ? vessel.GetWorldPos3D() : (Vector3d)FlightCamera.fetch.mainCamera.transform.position;
        Lighting.Tick();
        ReflectedLights = Lighting.ComputeReflectedLights(Lighting.Observer, -(Vector3d)sun.transform.forward, SunColour());
    }

    bool FlightView(Camera cam)
    {
        return HighLogic.LoadedSceneIsFlight && (cam.name == "Camera 00" || FlightCamera.fetch != null && cam == FlightCamera.fetch.mainCamera);
    }

    void BeforeCamera(Camera cam)
    {
        if (!on || broken || rendering || !FlightView(cam)) return;
        rendering = true; ownerCamera = cam;
        foreach (var layer in Layers)
        {
            Apply(layer.material);
            PatchCloudMaterial(layer.material, layer.profile.Name, layer.profile, layer.profile.Height);
            BeforeSolarUniforms(layer.material);
            AfterSolarUniforms(layer.material);
        }
    }

    void AfterCamera(Camera cam)
    {
        if (!rendering || cam != ownerCamera) return;
        foreach (var layer in Layers)
        {
            if (layer.DrawnWith != null) Destroy(layer.DrawnWith);
            layer.DrawnWith = new Material(layer.material);
        }
        Restore();
    }

    static Color SunColour()
    {
        var sun = Sun.Instance.sunLight;
        var c = sun.color * sun.intensity; c.a = 1;
        return c;
    }

    static Vector4 SunDirection()
    {
        var d = -Sun.Instance.sunLight.transform.forward;
        return new Vector4(d.x, d.y, d.z, 0);
    }

    /// <summary>Takes the material into the transaction: keeps its values and writes the sun's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Apply(Material material)
    {
        if (!saved.ContainsKey(material))
            saved[material] = new Saved { layer = Layers.Find(l => l.material == material), sunColor = material.GetColor("_sunColor"),
                sunDir = material.GetVector("_Sun_WorldSunDir"), phaseDir = material.GetVector(eveDirectionId) };
        material.SetColor("_sunColor", SunColour());
        material.SetVector("_Sun_WorldSunDir", SunDirection());
    }

    /// <summary>The layer's scatter direction, through the phase adapter when there is one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PatchCloudMaterial(Material material, string name, CloudProfile profile, double height)
    {
        if (phaseAdapterAvailable) material.SetVector(eveDirectionId, SunDirection());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeSolarUniforms(Material material)
    {
        material.SetVector("_Sun_WorldSunDir", SunDirection());
    }

    /// <summary>The sun's colour, plus the moons' reflected light when cloud lighting is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AfterSolarUniforms(Material material)
    {
        var colour = SunColour();
        if (cloudLightingEnabled) foreach (var light in ReflectedLights) colour += light.Colour * (float)light.RawFlux;
        colour.a = 1;
        material.SetColor("_sunColor", colour);
        var layer = Layers.Find(l => l.material == material);
        if (layer != null) { layer.OwnColour = colour; layer.OwnDirection = material.GetVector("_Sun_WorldSunDir"); }
    }

    /// <summary>Ends the transaction: every material gets its values from before Apply back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Restore()
    {
        foreach (var p in saved)
        {
            p.Key.SetColor("_sunColor", p.Value.sunColor);
            p.Key.SetVector("_Sun_WorldSunDir", p.Value.sunDir);
            if (phaseAdapterAvailable) p.Key.SetVector(eveDirectionId, p.Value.phaseDir);
        }
        saved.Clear();
        rendering = false; ownerCamera = null;
    }
}
