// Stand-in for the game's PartModule and its plumbing: the KSPField and KSPEvent attributes, the Fields
// list (loading a MODULE node, saving the persistent fields), the Events list of a module's buttons
// (built from its [KSPEvent] methods), and StartState.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

[Flags]
public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

/// <summary>A field read from the part's MODULE node; persistent ones are also written to and read from saves.</summary>
[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
}

/// <summary>A method shown as a button in the part's right-click menu.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public string guiName = "";
    /// <summary>Shown to the vessel's own crew (the focused vessel).</summary>
    public bool guiActive;
    /// <summary>Shown to a Kerbal or vessel within unfocusedRange metres.</summary>
    public bool guiActiveUnfocused;
    public float unfocusedRange = 2f;
    /// <summary>Unfocused, only a Kerbal on EVA sees it.</summary>
    public bool externalToEVAOnly = true;
    public bool active = true;
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel { get { return part != null ? part.vessel : null; } }
    public string moduleName { get { return GetType().Name; } }

    BaseEventList events;
    BaseFieldList fields;
    public BaseEventList Events { get { return events ?? (events = new BaseEventList(this)); } }
    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }

    public virtual void OnStart(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual string GetInfo() { return ""; }

    /// <summary>As the game loads a part config's or a save's MODULE node: every field the node names, then OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        Fields.Load(node);
        OnLoad(node);
    }

    /// <summary>As the game writes a save's MODULE node: the name, the persistent fields, then OnSave
    /// (so fields that OnSave changes are already written).</summary>
    public void Save(ConfigNode node)
    {
        if (!node.HasValue("name")) node.AddValue("name", moduleName);
        Fields.Save(node, true);
        OnSave(node);
    }
}

public class BaseField
{
    public readonly string name;
    public readonly bool isPersistant;
    readonly FieldInfo field;
    readonly object host;
    internal BaseField(FieldInfo field, KSPField attribute, object host)
    {
        this.field = field; this.host = host; name = field.Name; isPersistant = attribute.isPersistant;
    }
    public object GetValue() { return field.GetValue(host); }

    /// <summary>Parses text for the field's type (invariant culture); text that does not parse leaves it as it was.</summary>
    public bool SetValue(string text)
    {
        var type = field.FieldType;
        try
        {
            object value = type == typeof(string) ? text
                : type.IsEnum ? Enum.Parse(type, text, true)
                : type == typeof(bool) ? (object)bool.Parse(text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            field.SetValue(host, value);
            return true;
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
        {
            Debug.LogWarning("[PartModule] " + host.GetType().Name + "." + name + ": cannot read '" + text + "'");
            return false;
        }
    }
}

public class BaseFieldList : List<BaseField>
{
    public BaseFieldList(object host)
    {
        foreach (var f in host.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var a = f.GetCustomAttribute<KSPField>(true);
            if (a != null) Add(new BaseField(f, a, host));
        }
    }
    public BaseField this[string name] { get { return this.FirstOrDefault(f => f.name == name); } }

    public void Load(ConfigNode node)
    {
        foreach (var f in this) { var text = node.GetValue(f.name); if (text != null) f.SetValue(text); }
    }

    /// <summary>Writes the persistent fields, or (persistent false) the others.</summary>
    public void Save(ConfigNode node, bool persistent)
    {
        foreach (var f in this) if (f.isPersistant == persistent) node.AddValue(f.name, f.GetValue() ?? "");
    }
}

public class BaseEvent
{
    public readonly string name;
    public string guiName;
    public bool guiActive, guiActiveUnfocused, active;
    readonly MethodInfo method;
    readonly object host;
    internal BaseEvent(MethodInfo method, KSPEvent a, object host)
    {
        this.method = method; this.host = host; name = method.Name;
        guiName = string.IsNullOrEmpty(a.guiName) ? method.Name : a.guiName;
        guiActive = a.guiActive; guiActiveUnfocused = a.guiActiveUnfocused; active = a.active;
    }
    /// <summary>What a click on the button does.</summary>
    public void Invoke()
    {
        try { method.Invoke(host, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEventList(object host)
    {
        foreach (var m in host.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var a = m.GetCustomAttribute<KSPEvent>(true);
            if (a != null && m.GetParameters().Length == 0) Add(new BaseEvent(m, a, host));
        }
    }
    /// <summary>The event of that name, or null.</summary>
    public BaseEvent this[string name] { get { return this.FirstOrDefault(e => e.name == name); } }

}
