// Stand-in for the game's Vessel, Part and ProtoCrewMember: a vessel of parts, each part a GameObject
// carrying its part modules, built from and written back to save-like VESSEL / PART / MODULE nodes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }

    public string vesselName;
    public Situations situation = Situations.LANDED;
    public CelestialBody mainBody;
    /// <summary>A Kerbal on EVA rather than a craft.</summary>
    public bool isEVA;
    public List<Part> parts = new List<Part>();
    Vector3d worldPosition;

    public Vector3d GetWorldPos3D() { return worldPosition; }
    public void SetPosition(Vector3d position) { worldPosition = position; transform.localPosition = position; }
    public int GetCrewCount() { return parts.Sum(p => p.protoModuleCrew.Count); }

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        return parts.SelectMany(p => p.FindModulesImplementing<T>()).ToList();
    }

    /// <summary>For the host: a vessel from a VESSEL node (name, type = Ship|EVA, sit, mainBody = body name,
    /// position = x, y, z in metres, PART nodes), with its parts and their modules loaded.</summary>
    public static Vessel Load(ConfigNode node)
    {
        var vessel = new GameObject(node.GetValue("name") ?? "Vessel").AddComponent<Vessel>();
        vessel.vesselName = vessel.name;
        vessel.isEVA = node.GetValue("type") == "EVA";
        if (node.HasValue("sit")) vessel.situation = (Situations)Enum.Parse(typeof(Situations), node.GetValue("sit"), true);
        vessel.mainBody = FlightGlobals.GetBodyByName(node.GetValue("mainBody"));
        var xyz = (node.GetValue("position") ?? "0,0,0").Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        vessel.SetPosition(new Vector3d(xyz[0], xyz[1], xyz[2]));
        foreach (var p in node.GetNodes("PART")) Part.Load(vessel, p);
        return vessel;
    }

    /// <summary>Writes the vessel back in the form Load reads.</summary>
    public void Save(ConfigNode node)
    {
        node.AddValue("name", vesselName);
        node.AddValue("type", isEVA ? "EVA" : "Ship");
        node.AddValue("sit", situation);
        node.AddValue("mainBody", mainBody != null ? mainBody.bodyName : "");
        node.AddValue("position", string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", worldPosition.x, worldPosition.y, worldPosition.z));
        foreach (var p in parts) p.Save(node.AddNode("PART"));
    }
}

public class ProtoCrewMember
{
    public string name;
    public ProtoCrewMember(string name) { this.name = name; }
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public string partName;
    public uint flightID;
    public List<PartModule> Modules = new List<PartModule>();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();

    public List<T> FindModulesImplementing<T>() where T : class
    {
        return Modules.OfType<T>().ToList();
    }

    /// <summary>As the game does when the scene starts: each module's OnStart, with the vessel's situation.</summary>
    void Start()
    {
        var state = StartFor(vessel != null ? vessel.situation : Vessel.Situations.LANDED);
        foreach (var m in Modules.ToArray()) if (m != null) m.OnStart(state);
    }

    static StartState StartFor(Vessel.Situations s)
    {
        switch (s)
        {
            case Vessel.Situations.PRELAUNCH: return StartState.PreLaunch;
            case Vessel.Situations.LANDED: return StartState.Landed;
            case Vessel.Situations.SPLASHED: return StartState.Splashed;
            case Vessel.Situations.FLYING: return StartState.Flying;
            case Vessel.Situations.SUB_ORBITAL: return StartState.SubOrbital;
            case Vessel.Situations.DOCKED: return StartState.Docked;
            default: return StartState.Orbital;
        }
    }

    /// <summary>For the host: a part from a PART node (name, uid = flight id, crew = name per Kerbal,
    /// MODULE nodes), added to the vessel.</summary>
    public static Part Load(Vessel vessel, ConfigNode node)
    {
        var part = new GameObject(node.GetValue("name") ?? "part").AddComponent<Part>();
        part.transform.SetParent(vessel.transform, false);
        part.vessel = vessel;
        part.partName = part.name;
        uint id;
        if (uint.TryParse(node.GetValue("uid"), out id)) part.flightID = id;
        foreach (var kerbal in node.GetValues("crew")) part.protoModuleCrew.Add(new ProtoCrewMember(kerbal));
        vessel.parts.Add(part);
        foreach (var m in node.GetNodes("MODULE")) part.AddModule(m);
        return part;
    }

    /// <summary>Creates the module the node names (a PartModule class of that name in any loaded assembly),
    /// then loads it from the node; an unknown name is reported and skipped, as the game does.</summary>
    public PartModule AddModule(ConfigNode node)
    {
        string className = node.GetValue("name");
        var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types)
            .FirstOrDefault(t => t.Name == className && typeof(PartModule).IsAssignableFrom(t) && !t.IsAbstract);
        if (type == null) { Debug.LogError("[Part " + partName + "] no PartModule class named " + className); return null; }
        var module = (PartModule)gameObject.AddComponent(type);
        module.part = this;
        Modules.Add(module);
        module.Load(node);
        return module;
    }

    static IEnumerable<Type> Types(System.Reflection.Assembly a)
    {
        try { return a.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }

    /// <summary>Writes the part back in the form Load reads. The game takes a module's other fields from
    /// the part's config; with no part configs here, they go ahead of each module's save proper.</summary>
    public void Save(ConfigNode node)
    {
        node.AddValue("name", partName);
        node.AddValue("uid", flightID);
        foreach (var kerbal in protoModuleCrew) node.AddValue("crew", kerbal.name);
        foreach (var m in Modules)
        {
            if (m == null) continue;
            var n = node.AddNode("MODULE");
            n.AddValue("name", m.moduleName);
            m.Fields.Save(n, false);
            m.Save(n);
        }
    }
}
