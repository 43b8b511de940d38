// Stand-in for the game's science part modules: ModuleScienceExperiment (a stock experiment that opens its
// Fx modules and holds its data), IScalarModule with ModuleAnimateGeneric (an animation moving a step a
// frame), ModuleDataTransmitter and ModuleScienceLab (they hold and print what they are handed), and
// ScienceLabSearch (is there a lab on the vessel for this data).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>A module that moves between 0 and 1 (an animation, a door).</summary>
public interface IScalarModule
{
    float GetScalar { get; }
    bool CanMove { get; }
    void SetScalar(float t);
}

public class ModuleAnimateGeneric : PartModule, IScalarModule
{
    [KSPField] public string animationName = "";
    /// <summary>Full travel per second.</summary>
    [KSPField] public float animSpeed = 1f;
    [KSPField(isPersistant = true)] public float animTime;
    float target = -1f;

    public float GetScalar { get { return animTime; } }
    public bool CanMove { get { return enabled; } }
    public void SetScalar(float t) { target = Mathf.Clamp01(t); }

    void Update()
    {
        if (target < 0f) return;
        float step = Time.deltaTime * animSpeed;
        animTime = Math.Abs(target - animTime) <= step ? target : animTime + Math.Sign(target - animTime) * step;
        if (animTime != target) return;
        target = -1f;
        Debug.Log("[ModuleAnimateGeneric " + animationName + "] stopped at " + animTime.ToString(CultureInfo.InvariantCulture));
    }
}

public class ModuleScienceExperiment : PartModule
{
    [KSPField] public string experimentID = "";
    [KSPField] public string experimentActionName = "Deploy";
    /// <summary>Indices in the part's module list of the Fx modules this experiment opens, e.g. "0" or "0, 2".</summary>
    [KSPField] public string FxModules = "";
    [KSPField] public float xmitDataScalar = 1f;
    [KSPField(isPersistant = true)] public bool Deployed;
    public List<int> fxModuleIndices = new List<int>();
    readonly List<ScienceData> data = new List<ScienceData>();

    public override void OnLoad(ConfigNode node)
    {
        fxModuleIndices = FxModules.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        foreach (var n in node.GetNodes("ScienceData")) data.Add(new ScienceData(n));
    }

    public override void OnSave(ConfigNode node) { foreach (var d in data) d.Save(node.AddNode("ScienceData")); }

    public override void OnStart(StartState state)
    {
        Events["DeployExperiment"].guiName = Events["DeployExperimentExternal"].guiName = experimentActionName;
        UpdateUI();
    }

    [KSPEvent(guiActive = true, guiName = "Deploy")]
    public void DeployExperiment() { Gather(); }

    [KSPEvent(guiActiveUnfocused = true, externalToEVAOnly = true, unfocusedRange = 1.5f, guiName = "Deploy")]
    public void DeployExperimentExternal() { Gather(); }

    /// <summary>Opens the Fx and holds one result of this experiment at the vessel's body and situation.</summary>
    void Gather()
    {
        if (Deployed) { ScreenMessages.PostScreenMessage(experimentActionName + ": already holds data.", 4f, ScreenMessageStyle.UPPER_LEFT); return; }
        Deployed = true;
        MoveFx(1f);
        string place = vessel != null && vessel.mainBody != null ? vessel.mainBody.bodyName + vessel.situation : "";
        var d = new ScienceData(1f, 1f, xmitDataScalar, 0f, experimentID + "@" + place, experimentActionName, false, part.flightID);
        data.Add(d);
        Debug.Log("[ModuleScienceExperiment " + experimentID + "] holds " + d.subjectID);
        UpdateUI();
    }

    void MoveFx(float t)
    {
        foreach (int i in fxModuleIndices)
        {
            var scalar = i >= 0 && i < part.Modules.Count ? part.Modules[i] as IScalarModule : null;
            if (scalar != null) scalar.SetScalar(t);
        }
    }

    void UpdateUI()
    {
        Events["DeployExperiment"].active = Events["DeployExperimentExternal"].active = !Deployed;
    }
}

public class ModuleDataTransmitter : PartModule, IScienceDataTransmitter
{
    public readonly List<ScienceData> transmitted = new List<ScienceData>();

    public void TransmitData(List<ScienceData> dataQueue)
    {
        foreach (var d in dataQueue)
        {
            transmitted.Add(d);
            Debug.Log("[ModuleDataTransmitter] transmitting " + d.title + " (" + d.subjectID + ", "
                + d.dataAmount.ToString(CultureInfo.InvariantCulture) + " Mits, "
                + (d.baseTransmitValue * 100).ToString(CultureInfo.InvariantCulture) + "% science)");
        }
    }
}

public class ModuleScienceLab : PartModule
{
    /// <summary>Subject ids of the data this lab has processed; it takes each only once.</summary>
    public readonly List<string> ExperimentData = new List<string>();

    /// <summary>Takes the data in, and a frame later hands it back processed through onComplete.</summary>
    public IEnumerator ProcessData(ScienceData data, Callback<ScienceData> onComplete)
    {
        Debug.Log("[ModuleScienceLab] received " + data.title + " (" + data.subjectID + ", "
            + data.dataAmount.ToString(CultureInfo.InvariantCulture) + " Mits)");
        ExperimentData.Add(data.subjectID);
        yield return null;
        Debug.Log("[ModuleScienceLab] processed " + data.subjectID);
        if (onComplete != null) onComplete(data);
    }
}

public class ScienceLabSearch
{
    /// <summary>The vessel's first lab that has not yet processed this subject, or null.</summary>
    public ModuleScienceLab NextLabForData { get; private set; }
    public bool NextLabForDataFound { get { return NextLabForData != null; } }

    public ScienceLabSearch(Vessel vessel, ScienceData data)
    {
        if (vessel == null || data == null) return;
        NextLabForData = vessel.FindPartModulesImplementing<ModuleScienceLab>().FirstOrDefault(l => !l.ExperimentData.Contains(data.subjectID));
    }
}
