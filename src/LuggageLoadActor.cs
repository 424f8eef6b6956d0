/*
 * Holds luggage objects on a vehicle as children of a container. Loading parents a bag under the
 * container at a random spot on the plane area and sets it on the ground. Unloading detaches the
 * last child into the shared luggage container and hides it. Both action getters return null, so
 * no movement action is supplied for either transfer.
 */
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using UnityEngine;

/// <summary>
///     Use for passing luggage from the universal carrier to the baggage carousel
/// </summary>
public class LuggageLoadActor : MonoBehaviour, ILoadActor
{
    #region -------------------------------- Fields

    [SerializeField] private Actor m_actor;
    [SerializeField] private Transform m_container;
    [SerializeField] private DollyPlaneInfo m_planeInfo;

    #endregion -------------------------------- Fields//

    #region -------------------------------- Properties

    public Component actor => m_actor;

    public ILoadActor unloadTarget { get; set; }

    #endregion -------------------------------- Properties//

    public void LoadActor(GameObject actorGameObject)
    {
        // Despite the variable name, the value is treated as a world point: InverseTransformPoint
        // below converts it into container space.
        Vector3 localPos = m_planeInfo.GetRandomPosition();

        TransferableObject transferableObject = actorGameObject.GetComponent<TransferableObject>();
        actorGameObject.transform.SetParent(m_container, false);
        actorGameObject.transform.localPosition = m_container.InverseTransformPoint(localPos);
        transferableObject.Show(true);
        // The bag is set down turned 90 degrees about the vertical axis.
        transferableObject.PlaceOnGround(Quaternion.Euler(0, 90, 0));
    }

    public GameObject UnloadActor(FacilityWithSlots toFacility)
    {
        if (m_container.childCount > 0)
        {
            // Takes the most recently added child first, so bags leave in reverse order of
            // loading.
            Transform child = m_container.GetChild(m_container.childCount - 1);

            // Passing true keeps the bag's world position while it moves under the luggage
            // container.
            child.SetParent(ObjectsContainer.GetLuggageContainer(), true);
            child.GetComponent<TransferableObject>().Show(false);

            return child.gameObject;
        }

        // Returns null when the container holds no bags.
        return null;
    }

    public DrateLix.Game.Actions.Action GetLoadActorAction(GameObject actorGameObject)
    {
        return null;
    }

    public DrateLix.Game.Actions.Action GetUnloadActorAction(GameObject actorGameObject)
    {
        return null;
    }
}
