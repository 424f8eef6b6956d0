/*
 * Implements an input source that reports nothing: no keys or buttons, zero axes and scroll, a
 * zero mouse position, a default Ray and no mouse focus. isEnabled is stored but has no effect.
 */
using Classes.Core.Input.Binding;
using UnityEngine;

public sealed class NullInput : IInput
{
    public float ScrollWheel => 0;

    public Vector2 mousePosition => Vector2.zero;

    public float GetAxis(KeyActionId keyActionId) => 0;
    public bool GetKey(KeyActionId keyActionId) => false;
    public bool GetKey(KeyCode keyCode) => false;
    public bool GetKeyDown(KeyActionId keyActionId) => false;
    public bool GetKeyDown(KeyCode keyCode) => false;
    public bool GetKeyUp(KeyActionId keyActionId) => false;
    public bool GetKeyUp(KeyCode keyCode) => false;
    public bool GetMouseButton(int id) => false;
    public bool GetMouseButtonDown(int id) => false;
    public bool GetMouseButtonUp(int id) => false;

    public bool isEnabled { get; set; }

    /// <summary>
    /// A default-constructed Ray, with a zero origin and a zero direction.
    /// </summary>
    public Ray CameraToMouseRay() => new Ray();

    public bool hasMouseFocus => false;
}
