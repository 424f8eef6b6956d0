/*
 * Exposes keyboard, mouse, axis and scroll queries for the in-game console. Each query answers
 * from Unity's Input or the KeyBinder only while the console side is enabled, and otherwise
 * returns false or zero. isEnabled is the switch that matters, because hasMouseFocus is fixed to
 * true. InputsManager.consoleActive turns this input on while turning the game InputManager off,
 * so the two never read input at the same time. The mouse position and camera ray are not gated.
 */
using Classes.Core.Input.Binding;
using UnityEngine;
using Console = Assets.QuadalioConsole.Scripts.QuadalioConsole;

public class ConsoleInput : IInput
{
    public float ScrollWheel
    {
        get
        {
            // The scaled value is reduced to -1, 0 or 1, so the sensitivity only affects the
            // result through its sign: an axis of 0.1 times 25 gives 2.5, and then 1.
            float scroll = 0;
            if ( isEnabled && hasMouseFocus)
            {
                scroll = Input.GetAxis("Mouse ScrollWheel") * InputsManager.ScrollWheelSensitivity;
                scroll = System.Math.Sign(scroll);
                return scroll;
            }
            return scroll;
        }
    }

    // From Input
    public bool GetKey(KeyActionId keyActionId)
    {
        // Every key and button query below follows the same pattern: it returns false unless
        // enabled and focused, so a closed console sees no presses.
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = KeyBinder.GetKey(keyActionId);
        }
        return result;
    }
    public bool GetKey(KeyCode keyCode)
    {
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = Input.GetKey(keyCode);
        }
        return result;
    }

    public bool GetKeyDown(KeyActionId keyActionId)
    {
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = KeyBinder.GetKeyDown(keyActionId);
        }
        return result;
    }
    public bool GetKeyDown(KeyCode keyCode)
    {
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = Input.GetKeyDown(keyCode);
        }
        return result;
    }
    public bool GetKeyUp(KeyActionId keyActionId)
    {
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = KeyBinder.GetKeyUp(keyActionId);
        }
        return result;
    }
    public bool GetKeyUp(KeyCode keyCode)
    {
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = Input.GetKeyUp(keyCode);
        }
        return result;
    }

    public bool GetMouseButton(int id)
    {
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = Input.GetMouseButton(id);
        }
        return result;
    }
    public bool GetMouseButtonDown(int id)
    {
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = Input.GetMouseButtonDown(id);
        }
        return result;
    }
    public bool GetMouseButtonUp(int id)
    {
        bool result = false;
        if (isEnabled && hasMouseFocus)
        {
            result = Input.GetMouseButtonUp(id);
        }
        return result;
    }

    /// <summary>
    /// Returned even when disabled, unlike the queries above.
    /// </summary>
    public Vector2 mousePosition
    {
        get
        {
            Vector2 mousePos = Vector2.zero;
            mousePos = Input.mousePosition;
            return mousePos;
        }
    }
    public float GetAxis(KeyActionId keyActionId)
    {
        var value = 0f;
        if (isEnabled && hasMouseFocus)
        {
            // The action id is cast to its string form and used as a Unity axis name, so that axis
            // must exist in the input settings or Unity throws.
            value = Input.GetAxis((string)keyActionId);
        }
        return value;
    }	
    #region Implementation
    public bool isEnabled { get; set; }
    #endregion

    #region implementation
    public bool hasMouseFocus
    {
        get
        {
            // Always true, so the gate in every query depends on isEnabled alone.
            return true;
        }
    }

    public Ray CameraToMouseRay()
    {
        return SHCamera.active.ScreenPointToRay(Input.mousePosition);
    }
    #endregion
}
