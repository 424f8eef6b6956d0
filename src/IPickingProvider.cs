/*
 * Picks a target from world input, or picks among targets using a current index, and returns the
 * cursor point on the target.
 */
using UnityEngine;

public interface IPickingProvider
{
    IPickTarget PickTarget(InputManager.WorldInput worldInput, out Vector3 cursorPositionOnTarget);
    IPickTarget PickTargets(InputManager.WorldInput worldInput, int currentTargetIndex, out Vector3 cursorPositionOnTarget);
}
