/*
 * Holds the base type for traffic objects and a savable that restores junction state.
 * TrafficJunctionsController saves its TrafficController's whole entity. On load it gives each
 * junction the saved entry at its own index, except junctions whose flag in m_shouldInitJunction
 * is false.
 */
using Pathfinding;
using TrafficSystem;
using UnityEngine;

public class TrafficSystemObject : MonoBehaviour
{
    public interface ILanesDelegate
    {
        void AgentWillEnterLane(Lane lane, TrafficAgent agent);
    }

    /// <summary>
    /// The base returns null, but TrafficController.GetNearestTrafficObject calls GetNearestPoint
    /// on this value for the object it picks.
    /// </summary>
    public virtual TrafficAgentsParent trafficAgentParent
    {
        get { return null; }
    }
}

public class TrafficJunctionsController : MonoBehaviour, ISavable
{
    [SerializeField] private TrafficController m_tsController;
    [SerializeField, HideInInspector] private bool[] m_shouldInitJunction;

    public string savableName => "TrafficJunctionsController";

    public void Create()
    {
    }

    public GlobalEntity Save()
    {
        return m_tsController.entity;
    }

    public void Loaded(GlobalEntity savedEntity)
    {
    }

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Recreatable;
    public void Load(GlobalEntity savedEntity)
    {
        int i = 0;
        var savedData = savedEntity as TrafficController.TrafficControllerEntity; 
        foreach (var junction in m_tsController.junctions)
        {
            // Saved entries line up with the junctions, as TrafficController saves them: entry i is
            // junction i's. Junctions flagged false are skipped and keep their state.
            if (i >= m_shouldInitJunction.Length || m_shouldInitJunction[i])
            {
                // A saved entity that is null or of another type, or a missing entry, sets the
                // junction's entity to null.
                junction.entity = savedData == null ? null : savedData.tsJunctions != null && i < savedData.tsJunctions.Length ? savedData.tsJunctions[i] : null;
            }
            i++;
        }
    }
}
