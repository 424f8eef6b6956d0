/*
 * Replaces the EventSystem's input source so scroll wheel deltas are multiplied by a per-platform
 * factor, which is computed on first use and cached in a static field.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class CrossplatformInput : BaseInput
{
    private static float? platformScrollSensitivity = null;
    
    public static float PlatformScrollSensitivity => 
        CrossplatformInput.platformScrollSensitivity !=null ? 
            CrossplatformInput.platformScrollSensitivity.Value
            : 
            GetPlatformScrollSensitivity();

    private static float GetPlatformScrollSensitivity()
    {
        if(Application.platform == RuntimePlatform.WindowsPlayer 
            || Application.platform == RuntimePlatform.WSAPlayerX64
            || Application.platform == RuntimePlatform.WindowsEditor)
        {
            // The Windows player, Windows Store x64 and the Windows editor scale by 7, so a raw
            // scroll delta of (0, 1) becomes (0, 7); every other platform keeps a factor of 1.
            CrossplatformInput.platformScrollSensitivity = 7.0f;
        }
        else
        {
            CrossplatformInput.platformScrollSensitivity = 1.0f;
        }
        return CrossplatformInput.platformScrollSensitivity.Value;
    }

    public override Vector2 mouseScrollDelta {
        get
        {
            return Input.mouseScrollDelta * PlatformScrollSensitivity;
        }
    }
}
