/*
 * Passes every query straight to Unity's Input or the KeyBinder with no enabled or focus check, so
 * it always reports live input; isEnabled is stored but never read here.
 */
using Classes.Core.Input.Binding;
using UnityEngine;

public sealed class DefaultInput : IInput
{
    /// <summary>
    /// Raw axis value, neither scaled by the sensitivity nor reduced to a sign as in the gated
    /// implementations.
    /// </summary>
    public float ScrollWheel => Input.GetAxis("Mouse ScrollWheel");

    public Vector2 mousePosition => Input.mousePosition;

    public float GetAxis(KeyActionId keyActionId) => Input.GetAxis((string)keyActionId);
    public bool GetKey(KeyActionId keyActionId) => KeyBinder.GetKey(keyActionId);
    public bool GetKey(KeyCode keyCode) => Input.GetKey(keyCode);
    public bool GetKeyDown(KeyActionId keyActionId) => KeyBinder.GetKeyDown(keyActionId);
    public bool GetKeyDown(KeyCode keyCode) => Input.GetKeyDown(keyCode);
    public bool GetKeyUp(KeyActionId keyActionId) => KeyBinder.GetKeyUp(keyActionId);
    public bool GetKeyUp(KeyCode keyCode) => Input.GetKeyUp(keyCode);
    public bool GetMouseButton(int id) => Input.GetMouseButton(id);
    public bool GetMouseButtonDown(int id) => Input.GetMouseButtonDown(id);
    public bool GetMouseButtonUp(int id) => Input.GetMouseButtonUp(id);

    /// <summary>
    /// Uses the active camera, so SHCamera.active must be set before this is called.
    /// </summary>
    public Ray CameraToMouseRay() => SHCamera.active.ScreenPointToRay(Input.mousePosition);
    public bool isEnabled { get; set; }

    public bool hasMouseFocus => true;
}
