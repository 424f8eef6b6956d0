/*
 * Input abstraction. Keys are queried by KeyCode or by bound action id, each with held, down and
 * up checks. It also covers mouse buttons, position and scroll, an axis value, a camera-to-mouse
 * ray, and enabled and focus flags.
 */
using UnityEngine;
using Binding = Classes.Core.Input.Binding;

public interface IInput
{
    bool isEnabled { get; set; }
    bool hasMouseFocus { get; }

    Ray CameraToMouseRay();

    float ScrollWheel { get; }

    bool GetKey(Binding.KeyActionId keyActionId);
    bool GetKey(KeyCode keyCode);
    bool GetKeyDown(Binding.KeyActionId keyActionId);
    bool GetKeyDown(KeyCode keyCode);
    bool GetKeyUp(Binding.KeyActionId keyActionId);
    bool GetKeyUp(KeyCode keyCode);
    bool GetMouseButton(int id);
    bool GetMouseButtonDown(int id);
    bool GetMouseButtonUp(int id);

    Vector2 mousePosition { get; }
    float GetAxis(Binding.KeyActionId keyActionId);
}
