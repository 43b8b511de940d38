// Stand-in for the game's science data model: Callback, ScienceData (one result, savable as a node),
// ScienceSubject, ResearchAndDevelopment (the known subjects) and the container and transmitter interfaces.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public delegate void Callback<T>(T arg);

public class ScienceData
{
    public float dataAmount, scienceValueRatio, baseTransmitValue, transmitBonus;
    public string subjectID, title, extraResultString;
    public bool triggered;
    /// <summary>Flight id of the part holding it.</summary>
    public uint container;

    public ScienceData(float amount, float dataScale, float xmitValue, float xmitBonus, string id, string dataName,
        bool triggered = false, uint container = 0, string extraResultString = "")
    {
        dataAmount = amount; scienceValueRatio = dataScale; baseTransmitValue = xmitValue; transmitBonus = xmitBonus;
        subjectID = id; title = dataName; this.triggered = triggered; this.container = container;
        this.extraResultString = extraResultString;
    }

    /// <summary>From a node that Save wrote.</summary>
    public ScienceData(ConfigNode node)
    {
        dataAmount = Float(node, "data"); scienceValueRatio = Float(node, "scale"); baseTransmitValue = Float(node, "xmit");
        transmitBonus = Float(node, "xmitBonus"); subjectID = node.GetValue("subjectID"); title = node.GetValue("title");
        extraResultString = node.GetValue("result") ?? ""; triggered = node.GetValue("triggered") == "True";
        uint.TryParse(node.GetValue("container"), out container);
    }

    public void Save(ConfigNode node)
    {
        node.AddValue("data", dataAmount); node.AddValue("scale", scienceValueRatio); node.AddValue("xmit", baseTransmitValue);
        node.AddValue("xmitBonus", transmitBonus); node.AddValue("subjectID", subjectID); node.AddValue("title", title);
        node.AddValue("result", extraResultString); node.AddValue("triggered", triggered); node.AddValue("container", container);
    }

    static float Float(ConfigNode node, string key)
    {
        float f;
        return float.TryParse(node.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f;
    }
}

/// <summary>What an experiment studies (experiment, place), with the most science it can give.</summary>
public class ScienceSubject
{
    public string id, title;
    public float scienceCap;
    public ScienceSubject(string id, string title, float dataScale, float subjectValue, float scienceCap)
    {
        this.id = id; this.title = title; this.scienceCap = scienceCap;
    }
}

/// <summary>The career's science archive; the host creates it (Instance) in a game that keeps science.</summary>
public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance { get; set; }
    readonly Dictionary<string, ScienceSubject> subjects = new Dictionary<string, ScienceSubject>();

    /// <summary>A known subject, or null.</summary>
    public static ScienceSubject GetSubjectByID(string subjectID)
    {
        ScienceSubject s = null;
        if (Instance != null && subjectID != null) Instance.subjects.TryGetValue(subjectID, out s);
        return s;
    }

    /// <summary>Registers a subject (the archive's own copy wins when the id is known) and returns it.</summary>
    ScienceSubject getScienceSubject(ScienceSubject subject)
    {
        ScienceSubject known;
        if (subjects.TryGetValue(subject.id, out known)) return known;
        subjects[subject.id] = subject;
        Debug.Log("[R&D] new subject " + subject.id + " \"" + subject.title + "\", cap " + subject.scienceCap.ToString(CultureInfo.InvariantCulture));
        return subject;
    }
}

public interface IScienceDataContainer
{
    ScienceData[] GetData();
    void ReturnData(ScienceData data);
    void DumpData(ScienceData data);
    void ReviewData();
    void ReviewDataItem(ScienceData data);
    int GetScienceCount();
    bool IsRerunnable();
}

public interface IScienceDataTransmitter
{
    void TransmitData(List<ScienceData> dataQueue);
}
