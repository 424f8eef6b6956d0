/*
 * Inspector-editable job type that stores an attributed enum type reference and a raw int, and
 * builds the JobType on first read, caching it in a non-serialized field.
 */
using NaughtyAttributes;
using UnityEngine;

[System.Serializable]
public class JobTypeProperty 
{
    [SerializeField]
    [TypeReferences.TypeHasAttribute(typeof(JobTypeAttribute))]
    private TypeReferences.ClassTypeReference m_jobType;
    [SerializeField]
    private int m_value;

    [System.NonSerialized]
    public JobType m_jobTypeValue;

    public JobType jobType
    {
        get
        {
            // Built once; later edits to m_jobType or m_value do not rebuild the cached value.
            if (m_jobTypeValue == null)
            {
                m_jobTypeValue = JobType.CreateJobType(m_jobType.Type, m_value);  
            }    
            return m_jobTypeValue;
        }
    }

    public static JobTypeProperty Create<T>(T value)
    {
        // The value cast unboxes to int, so T must be an int-backed enum.
        return new JobTypeProperty
        {
            m_jobType = typeof(T),
            m_value = (int)(object)value
        };
    }
}
