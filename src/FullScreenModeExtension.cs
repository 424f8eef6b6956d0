/*
 * Adds GetUIString to Unity's FullScreenMode, which maps each of the four named modes to a
 * localized label through LocalizationManager.
 */
using UnityEngine;


public static class FullScreenModeExtension
{
    public static string GetUIString(this FullScreenMode fullScreenMode)
    {
        switch (fullScreenMode)
        {
            case FullScreenMode.ExclusiveFullScreen:
                return LocalizationManager.GetLocalized("FULLSCREEN_MODE_EXCLUSIVE");
            case FullScreenMode.FullScreenWindow:
                return LocalizationManager.GetLocalized("FULLSCREEN_MODE_FULLSCREEN");
            case FullScreenMode.MaximizedWindow:
                return LocalizationManager.GetLocalized("FULLSCREEN_MODE_MAXIMIZED");
            case FullScreenMode.Windowed:
                return LocalizationManager.GetLocalized("FULLSCREEN_MODE_WINDOWED");
        }

        // Any other enum value falls back to this fixed literal, which does not go through
        // LocalizationManager.
        return "Unknown";
    }
}
