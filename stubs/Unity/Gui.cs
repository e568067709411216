// Stand-in for the Unity engine's immediate-mode GUI. Nothing is drawn: Box, Label and Button put
// what they would draw on this frame's screen list, which the start's `look` prints, and Button
// returns true once for a click queued on its label.
using System.Collections.Generic;

namespace UnityEngine;

public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum CursorLockMode { None, Locked, Confined }

public class GUIStyleState
{
    public Color textColor;
}

public class GUIStyle
{
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public GUIStyleState normal = new();
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }
}

public class GUISkin
{
    public GUIStyle label = new();
}

public class GUIContent
{
    public static GUIContent none => new();
    public string text = "";
    public GUIContent() { }
    public GUIContent(string text) => this.text = text;
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class GUI
{
    public static GUISkin skin { get; } = new();
    private static List<string> drawing = new();
    private static string click;
    /// <summary>What the last frame drew, one line per element: "box: …", "label: …", "button: …".</summary>
    internal static IReadOnlyList<string> Shown { get; private set; } = new List<string>();
    internal static bool ClickTaken { get; private set; }

    /// <summary>Clicks the first button drawn next frame whose label starts with the text.</summary>
    internal static void Click(string label) { click = label; ClickTaken = false; }

    internal static void BeginFrame() => drawing = new List<string>();
    internal static void EndFrame()
    {
        Shown = drawing;
        click = null;
    }

    public static void Box(Rect position, string text) => drawing.Add("box: " + text);
    public static void Box(Rect position, GUIContent content) => drawing.Add("box: " + content.text);
    public static void Label(Rect position, string text) => drawing.Add("label: " + text);
    public static void Label(Rect position, string text, GUIStyle style) => drawing.Add("label: " + text);
    public static bool Button(Rect position, string text)
    {
        drawing.Add("button: " + text);
        if (click == null || !text.StartsWith(click)) return false;
        click = null;
        ClickTaken = true;
        return true;
    }
}
