// Stand-in for the MunGlow mod's AutoLighting: the moons (Mun, Minmus) the sun lights as seen from an
// observer (Tick keeps VisibleBodies, one Reflection per moon while it stays visible) and the
// reflected light each gives there (ComputeReflectedLights).
// Plain geometry: a moon's lit fraction is (1 + cos of its phase angle) / 2 and its flux
// albedo * lit * (radius / distance)^2.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class AutoLighting
{
    const double Albedo = .12;
    static readonly string[] Moons = { "Mun", "Minmus" };
    /// <summary>World position the reflected light is computed for; MunGlow sets it each frame.</summary>
    public Vector3d Observer;
    public List<Reflection> VisibleBodies = new List<Reflection>();

    public sealed class Moon { public CelestialBody Body; }
    public sealed class Reflection { public Moon Body; public Color CloudColour; public double CloudScore; }
    public sealed class LayerLight { public CelestialBody Source; public Color Colour; public double RawFlux; }

    /// <summary>The moons lit as seen from Observer, with their light colour and flux, from the sun light.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tick()
    {
        var sun = Sun.Instance == null ? null : Sun.Instance.sunLight;
        var lights = sun == null ? new List<LayerLight>() : Reflect(Observer, -(Vector3d)sun.transform.forward, sun.color * sun.intensity);
        // A moon that stays visible keeps its Reflection, and its values are recomputed in place.
        VisibleBodies.RemoveAll(r => !lights.Exists(l => l.Source == r.Body.Body));
        foreach (var light in lights)
        {
            var reflection = VisibleBodies.Find(r => r.Body.Body == light.Source);
            if (reflection == null) VisibleBodies.Add(reflection = new Reflection { Body = new Moon { Body = light.Source } });
            reflection.CloudColour = light.Colour; reflection.CloudScore = light.RawFlux;
        }
    }

    /// <summary>The light each moon reflects to observer, for sunlight of that colour coming from direction toSun.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<LayerLight> ComputeReflectedLights(Vector3d observer, Vector3d toSun, Color sunColour)
    {
        return Reflect(observer, toSun, sunColour);
    }

    // Tick works its reflections out here, not through ComputeReflectedLights, as the two are separate paths.
    static List<LayerLight> Reflect(Vector3d observer, Vector3d toSun, Color sunColour)
    {
        var lights = new List<LayerLight>();
        foreach (var body in FlightGlobals.Bodies)
        {
            if (body == null || Array.IndexOf(Moons, body.bodyName) < 0) continue;
            Vector3d toObserver = observer - body.position;
            double distance = toObserver.magnitude;
            if (distance <= body.Radius) continue;
            double lit = (1 + Vector3d.Dot(toObserver / distance, toSun.normalized)) / 2;
            if (lit <= 1e-6) continue;
            double flux = Albedo * lit * body.Radius * body.Radius / (distance * distance);
            var colour = sunColour * (float)lit; colour.a = 1;
            lights.Add(new LayerLight { Source = body, Colour = colour, RawFlux = flux });
        }
        return lights;
    }
}
