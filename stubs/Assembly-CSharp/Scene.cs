// Stand-in for the game's scene state: GameScenes, HighLogic (the loaded scene), the KSPAddon attribute
// (which scene creates an addon), MapView, TimeWarp and ScaledSpace. The host sets the values.

public enum GameScenes
{
    LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SETTINGS = 3, CREDITS = 4,
    SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8, PSYSTEM = 9, MISSIONBUILDER = 10
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
}

/// <summary>Marks a MonoBehaviour the game creates on a new GameObject when the scene starts.</summary>
[System.AttributeUsage(System.AttributeTargets.Class)]
public class KSPAddon : System.Attribute
{
    /// <summary>Scene values match GameScenes; Instantly and EveryScene start in any scene.</summary>
    public enum Startup
    {
        Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4,
        SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9
    }
    public Startup startup;
    /// <summary>Created only the first time its scene starts.</summary>
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class MapView
{
    public static bool MapIsEnabled { get; set; }
}

public static class TimeWarp
{
    public static float CurrentRate { get; set; } = 1f;
}

public static class ScaledSpace
{
    /// <summary>Scaled space is the world shrunk 6000 times.</summary>
    public static float ScaleFactor { get { return 6000f; } }
}
