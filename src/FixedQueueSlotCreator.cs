/*
 * Spaces queue slots evenly along a straight segment. The segment's ends come either from two
 * local-space vectors or from two transforms, as m_type selects. Awake measures the segment, works
 * out a flat facing from end toward start, and counts how many slot spacings fit. GetPosition
 * ignores the previous slot and derives each slot from its index alone, walking from the end point
 * toward the start point.
 */
using Pathfinding;
using DrateLix.Utilities;
using UnityEngine;

public class FixedQueueSlotCreator : MonoBehaviour, IQueueSlotCreator
{
    /// <summary>
    /// Chooses which pair of end fields Awake and CreateSlotForPosition read; the other pair is
    /// ignored.
    /// </summary>
    [SerializeField] Type m_type;

    [SerializeField] private Transform m_startTrans;
    [SerializeField] private Transform m_endTrans;
    
    [SerializeField] private Vector3 m_start;
    [SerializeField] private Vector3 m_end;

    [SerializeField] float m_slotsDistance;

    float m_distance;
    int m_slotsCount;
    Quaternion m_direction;
        
    void Awake()
    {
        if (m_type == Type.Vectors)
        {
            m_distance = Vector3.Distance(m_start,  m_end);
            Vector3 f = m_start;
            Vector3 l = m_end;

            f.y = 0;
            l.y = 0;
            
            // Heights are zeroed so the facing is a pure yaw pointing from the end point toward
            // the start point.
            m_direction = Quaternion.LookRotation(f - l, Vector3.up);
        }
        else
        {
            m_distance = Vector3.Distance(m_startTrans.position,  m_endTrans.position);
            Vector3 f = m_startTrans.position;
            Vector3 l = m_endTrans.position;

            f.y = 0;
            l.y = 0;
            
            m_direction = Quaternion.LookRotation(f - l, Vector3.up);
        }
        
        // Example: a 5-unit segment with 1-unit spacing gives 5 slots, so maxLength is 3.
        m_slotsCount = Mathf.FloorToInt(m_distance / m_slotsDistance);
    }

    public int maxLength => m_slotsCount - 2;

    public void QueueReset()
    {
        
    }

    public Queue.QueueSlot GetPosition(int index, Queue.QueueSlot previousSlot)
    {
        // The shift by one keeps queue index 0 one spacing away from the end point instead of on
        // it.
        return CreateSlotForPosition(index + 1);
    }

    private Queue.QueueSlot CreateSlotForPosition(int index)
    {
        if (m_type == Type.Vectors)
        {
            // The fraction is the distance walked over the segment length. In Vectors mode the
            // result is local and then mapped through this transform; in Transforms mode it is
            // already world space and is used as is.
            Vector3 position = Vector3.Lerp(m_end, m_start, index * m_slotsDistance / m_distance);

            return new Queue.QueueSlot(transform.position + transform.rotation * position,
                transform.rotation * m_direction,Vector3.zero);
        }
        else
        {
            Vector3 position = Vector3.Lerp(m_endTrans.position, m_startTrans.position, index * m_slotsDistance / m_distance);

            return new Queue.QueueSlot(position, m_direction,Vector3.zero);
        }
    }

    public enum Type
    {
        Vectors,
        Transforms
    }
}
