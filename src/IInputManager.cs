/*
 * Extends IInput with world input, a world position with a useGrid option, and tests for being
 * outside the world.
 */
using UnityEngine;

public interface IInputManager : IInput
{
    InputManager.WorldInput GetWorldInput(bool useGrid = false);
    Vector3 GetWorldPosition(bool useGrid);
    bool IsOutsideTheWorld(Vector3 position);
    bool IsOutsideTheWorld(Shape shape);
}
