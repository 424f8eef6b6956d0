/*
 * Places queue slots at a fixed spacing along a polyline. The polyline is the positions of
 * m_vectorPath followed by m_groundPath, and m_groundPath is replaced by an editable shape's
 * points when one is set. PrepareData stores every point in this object's local space together
 * with running lengths. CreateSlotForPosition turns a slot index into a distance, binary-searches
 * the running lengths for the segment, and interpolates. QueueReset reruns PrepareData so moved
 * transforms or shape edits take effect.
 */
using System;
using DrateLix.Utilities;
using UnityEngine;

public class PathQueueSlotCreator : MonoBehaviour, IQueueSlotCreator
{
    [SerializeField] float m_slotsDistance = 0.3f;

    [SerializeField, FancyArray] private Transform[] m_vectorPath;
    [SerializeField, FancyArray, PositionHandle(false)] private Vector3[] m_groundPath;
    [SerializeField,EditableShape] SerializedShape m_groundPathShape = new SerializedShape();
    
    Vector3[] m_fullPath;
    float[] m_lengths;
    int m_slotsCount;
   
    void Awake()
    {
        PrepareData();
    }

    private void PrepareData()
    {
        if (m_groundPathShape != null)
        {
            var shape = m_groundPathShape.GetReference();
            if (shape != null)
            {
                var result = new Vector3[shape.GetPointsCount()];
                for (var i = 0; i < result.Length; i++)
                {
                    // Shape points are converted to local space to match the transform points
                    // below; the world transform is applied again when a slot is returned.
                    result[i] = transform.InverseTransformPoint(shape.GetPointPosition(i));
                }

                m_groundPath = result;
            }
        }
        
        // Transform points come first, so the ground path continues from the last transform point.
        int count = m_vectorPath.Length + m_groundPath.Length;
        m_fullPath = new Vector3[count];
        m_lengths = new float[count];

        int index = 0;

        Vector3 prev = Vector3.zero;
        
        for (; index < m_vectorPath.Length; index++)
        {
            Vector3 current = transform.InverseTransformPoint(m_vectorPath[index].position);

            m_fullPath[index] = current;
            
            if (index == 0)
            {
                m_lengths[index] = 0;
            }
            else
            { 
                // Running lengths: for example, points (0,0,0), (3,0,0) and (3,0,4) give 0, 3 and
                // 7.
                m_lengths[index] = m_lengths[index - 1] + Vector3.Distance(current, prev);
            }

            prev = current;
        }

        for (; index < count; index++)
        {
            Vector3 current = m_groundPath[index - m_vectorPath.Length];
            m_fullPath[index] = current;

            // This branch is only taken when m_vectorPath is empty and the ground path supplies
            // the first point.
            if (index == 0)
            {
                m_lengths[index] = 0;
            }
            else
            {
                m_lengths[index] = m_lengths[index - 1] + Vector3.Distance(current, prev);
            }

            prev = current;
        }

        float fullLength = m_lengths[m_lengths.Length - 1];
        // Example: a total length of 7 with 0.3 spacing gives 23 slots.
        m_slotsCount = Mathf.FloorToInt(fullLength / m_slotsDistance);
    }

    public int maxLength => -1;

    public void QueueReset()
    {
        PrepareData();
    }

    public Queue.QueueSlot GetPosition(int index, Queue.QueueSlot previousSlot)
    {
        return CreateSlotForPosition(index);
    }

    private Queue.QueueSlot CreateSlotForPosition(int index)
    {
        // Indices past the end are clamped to the last slot, so extra people share that slot's
        // position.
        if (index >= m_slotsCount)
        {
            index = Mathf.Max(m_slotsCount - 1, 0);
        }
        
        float remainingDistance = index * m_slotsDistance;
        int pathIndex = Array.BinarySearch(m_lengths, remainingDistance);
        // BinarySearch returns the exact index or the complement of the next larger entry. With
        // lengths 0, 3, 7 and distance 4 it returns ~2, which becomes segment 1. A distance of
        // exactly 3 also gives 1.
        pathIndex = pathIndex >= 0 ? pathIndex : ~pathIndex - 1;

        Vector3 A = m_fullPath[pathIndex];
        Vector3 B = m_fullPath[pathIndex + 1];

        // t is the share of the segment still left before B. At distance 4 it is (7-4)/(7-3) =
        // 0.75, so Lerp(B, A, 0.75) lands 1 unit past A.
        Vector3 position = Vector3.Lerp(B,A, (m_lengths[pathIndex + 1] - remainingDistance)/(m_lengths[pathIndex + 1] - m_lengths[pathIndex]));
        
        B.y = 0;
        A.y = 0;
        // The flattened facing points along the segment from A to B.
        Quaternion direction = Quaternion.LookRotation(B - A, Vector3.up);
      
        return new Queue.QueueSlot(transform.position + transform.rotation * position,transform.rotation * direction,Vector3.zero);
    }
}
