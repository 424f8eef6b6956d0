/*
 * When a collider carrying a Passenger component leaves this trigger, ObjectLayersManager decides
 * that passenger's layer; entering the trigger does nothing.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(Collider))]
public class TerminalDoorTrigger : MonoBehaviour
{
    void OnTriggerEnter(Collider other)
    {
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.GetComponent<Passenger>() != null)
        {
            DrateLix.Utilities.DependencyResolver.Get<ObjectLayersManager>(true).DetermineLayerForPassenger(other.gameObject);
        }
    }
}
