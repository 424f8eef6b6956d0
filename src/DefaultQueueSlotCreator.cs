/*
 * Builds queue slots one at a time along a free-form line. Slot 0 is placed at a fixed offset from
 * this object's transform. Each later slot steps forward from the previous slot in a direction
 * chosen by probing candidate yaw angles against the human route's free points. Awake must run
 * before any slot past index 0 is requested, because it caches the route that the probing uses. A
 * maxLength of -1 leaves the line unbounded.
 */
using Pathfinding;
using DrateLix.Utilities;
using UnityEngine;

public class DefaultQueueSlotCreator : MonoBehaviour, IQueueSlotCreator
{
    [SerializeField] public Vector3 m_start;
    [SerializeField] public Vector3 m_direction;
    [SerializeField] public float m_slotsDistance;
    [SerializeField] public float m_maxAngle;
    [SerializeField] public int   m_segmentsCount;
    [SerializeField] public float m_testMultiplier;

    [SerializeField] public float m_paxOffsetFromQueue;

    /// <summary>
    /// Resolved once in Awake and passed to CreateQueueSlot for every slot after the first.
    /// </summary>
    RouteHumans m_route;
    void Awake()
    {
        m_route = DependencyResolver.Get<RoutesManager>(true).Get(Route.Type.Human) as RouteHumans;
    }

    public int maxLength => -1;

    private Queue.QueueSlot CreateFirst()
    {
        // The start offset is scaled by the local scale and then rotated, so it follows the
        // object's size and facing; OnDrawGizmosSelected repeats this formula to mark the same
        // point.
        Vector3    pos = transform.position + (transform.rotation * Vector3.Scale(m_start,transform.localScale));
        Quaternion dir = transform.rotation * Quaternion.Euler(m_direction);

        // A zero offset makes paxPosition equal to position for the first slot.
        return new Queue.QueueSlot(pos, dir,Vector3.zero);
    }
    
    public void QueueReset()
    {
        
    }

    public Queue.QueueSlot GetPosition(int index, Queue.QueueSlot previousSlot)
    {
        // Index 0 ignores previousSlot. Every other index builds on the slot passed in, so callers
        // must hand slots over in order.
        if (index == 0)
        {
            return CreateFirst();
        }

        return CreateQueueSlot(previousSlot,m_route);
    }

    private Queue.QueueSlot CreateQueueSlot(Queue.QueueSlot previousSlot, RouteHumans route)
    {
        (Vector3 pos, Quaternion rot) GetPositionForSlot(Queue.QueueSlot l, float maxAngle, float angleDiff, float testMultiplier)
        {
            // The yaw is Lerp(-maxAngle, maxAngle, 0.5 + angleDiff). An angleDiff of 0 goes
            // straight ahead, +0.5 turns by +maxAngle and -0.5 turns by -maxAngle. Lerp clamps t,
            // so larger values turn no further.
            Quaternion dir = l.direction * Quaternion.Euler(0, Mathf.Lerp(-maxAngle, maxAngle, 0.5f + angleDiff), 0);
            // The probe point lies testMultiplier units ahead. The slot that is finally placed
            // uses m_slotsDistance instead, so the two distances can differ.
            Vector3 diff = dir * Vector3.forward * testMultiplier;
            Vector3 position = (Vector3) l.position + diff;

            return (position, dir);
        }
        
        Queue.QueueSlot result = new Queue.QueueSlot();

        // One straight candidate plus m_segmentsCount candidates on each side. For example, 2
        // segments give 5 tries.
        int counts = m_segmentsCount * 2 + 1;

        bool found = false;
        float angleDiff = 0;
        for (int i = 0; i < counts; i++)
        {
            var (position, direction) = GetPositionForSlot(previousSlot,m_maxAngle,angleDiff,m_testMultiplier);
            bool success = route.CheckInPointAvailable(position);

            if (success)
            {
                // A random sideways shift of up to m_paxOffsetFromQueue either way along the
                // slot's local right axis. It only moves paxPosition, not the slot position.
                float offset = Random.Range(m_paxOffsetFromQueue, -m_paxOffsetFromQueue);
                Vector3 posOffset = direction * Vector3.right * offset;
                
                result = new Queue.QueueSlot(((Vector3)previousSlot.position) + direction * (Vector3.forward * m_slotsDistance),direction,posOffset);
                found = true;
                break;
            }
            
            // This makes the tries fan outward, alternating sides. With counts 5 the step is 0.25,
            // so angleDiff runs 0, 0.25, -0.25, 0.5, -0.5. That gives yaws of 0, +max/2, -max/2,
            // +max and -max.
            if (i % 2 == 0)
            {
                angleDiff = -angleDiff + 1.0f/(counts - 1);
            }
            else
            {
                angleDiff = -angleDiff;
            }
        }

        if (found)
        {
            return result;
        }

        Debug.LogWarning("Can not found space for queue");
        // When no probe is free, the slot turns by a fixed half degree and carries no sideways
        // offset, so paxPosition equals position.
        var fallbackDirection = previousSlot.direction * Quaternion.Euler(0, 0.5f, 0);
        result.direction = fallbackDirection;
        result.position = (Vector3) previousSlot.position + result.direction * (Vector3.forward * m_slotsDistance);
        result.paxPosition = result.position;
        return result;
    }

    private void OnDrawGizmosSelected()
    {
        Vector3 p = transform.position + (transform.rotation * Vector3.Scale(m_start,transform.localScale));
        Gizmos.color = Color.magenta;
        Gizmos.DrawCube(p,Vector3.one);
    }
}
