// Stand-in for the game's ScreenMessages: a message posted on screen is printed as a line.
using System.Globalization;
using UnityEngine;

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Debug.Log("[Screen " + style + ", " + duration.ToString(CultureInfo.InvariantCulture) + " s] " + message);
    }
}
