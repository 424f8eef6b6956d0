/*
 * Holds GUIStyle references taken from a GUISkin; the fields stay null until InitFrom runs.
 * Built-in button and label styles are copied directly, while named custom styles are looked up
 * and, when missing, replaced by a built-in fallback with an error log.
 */
using System.Linq;
using UnityEngine;

public class CustomStyles
{
    public GUIStyle kLabelStyle;
    public GUIStyle kButtonStyle;
    public GUIStyle kLongLabelStyle;
    public GUIStyle kSmallButtonStyle;
    public GUIStyle kMediumButtonStyle;
    public GUIStyle kLabelSelectedStyle;
    public GUIStyle kCloseWindowButton;

    GUIStyle FindStyle(GUISkin skin, string styleName, GUIStyle fallBackStyle)
    {
        // Uses an exact, case-sensitive name match, and the first style with that name wins.
        var style = skin.customStyles.FirstOrDefault(x => x.name == styleName);
        if (style == null)
        {
            Debug.LogError("failed to find custom style with name " + styleName + " using fallback");
            style = fallBackStyle;
        }
        return style;
    }

    public void InitFrom(GUISkin skin)
    {
        kButtonStyle = skin.button;
        kLabelStyle = skin.label;
        kLabelSelectedStyle = FindStyle(skin, "selected_label", skin.label);
        kSmallButtonStyle = FindStyle(skin, "small_button", skin.button);
        kMediumButtonStyle = FindStyle(skin, "medium_button", skin.button);
        kLongLabelStyle = FindStyle(skin, "long_label", skin.label);
        // Unlike the other buttons, this one falls back to the label style.
        kCloseWindowButton = FindStyle(skin, "close_window_button", skin.label);
    }
}
