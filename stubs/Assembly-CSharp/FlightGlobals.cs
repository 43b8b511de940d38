// Stand-in for the game's FlightGlobals (the bodies, the active vessel), CelestialBody, FlightCamera
// (the flight scene's main camera) and Sun (the sun light). The host creates and fills them.
using System.Collections.Generic;
using UnityEngine;

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies { get; } = new List<CelestialBody>();
    public static Vessel ActiveVessel { get; set; }

    static CelestialBody mainBody;
    /// <summary>The active vessel's main body; without a vessel, the one the host set.</summary>
    public static CelestialBody currentMainBody
    {
        get { return ActiveVessel != null ? ActiveVessel.mainBody : mainBody; }
        set { mainBody = value; }
    }

    public static CelestialBody GetBodyByName(string name)
    {
        foreach (var body in Bodies) if (body != null && body.bodyName == name) return body;
        return null;
    }
}

/// <summary>A planet, moon or the sun; its GameObject carries the body's name.</summary>
public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    /// <summary>Metres.</summary>
    public double Radius;
    /// <summary>World position, metres.</summary>
    public Vector3d position;
    public bool atmosphere;
    /// <summary>Height of the atmosphere above the surface, metres.</summary>
    public double atmosphereDepth;
    /// <summary>The body's stand-in in scaled space (see ScaledSpace.ScaleFactor).</summary>
    public GameObject scaledBody;
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    void Awake() { fetch = this; }
}

public class Sun : MonoBehaviour
{
    public static Sun Instance;
    public Light sunLight;
    void Awake() { Instance = this; }
}
