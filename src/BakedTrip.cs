/*
 * Stores a trip between two indices in a form Unity can save. The constructor binary-formats the
 * TripData into a byte array, which Unity serializes in its place. OnAfterDeserialize rebuilds
 * tripData from those bytes after loading.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using TrafficSystem;
using UnityEngine;

[Serializable]
public class BakedTrip : ISerializationCallbackReceiver
{
    public int fromIndex;
    public int toIndex;

    [NonSerialized]
    public Trip.TripData tripData;

    [SerializeField]
    [HideInInspector]
    private byte[] m_serializedTrip;

    public BakedTrip(int fromIndex, int toIndex, Trip.TripData tripData)
    {
        this.fromIndex = fromIndex;
        this.toIndex = toIndex;
        
        BinaryFormatter formatter = new BinaryFormatter();
        MemoryStream memoryStream = new MemoryStream();
        this.tripData = tripData;
        formatter.Serialize(memoryStream, this.tripData);

        // GetBuffer returns the stream's whole internal buffer, which can be longer than the bytes
        // actually written.
        m_serializedTrip = memoryStream.GetBuffer();
    }

    public void OnAfterDeserialize()
    {
        BinaryFormatter formatter = new BinaryFormatter();
        MemoryStream memoryStream = new MemoryStream(m_serializedTrip);

        // The as cast yields null if the bytes hold an object of another type.
        tripData = formatter.Deserialize(memoryStream) as Trip.TripData;
    }

    public void OnBeforeSerialize()
    {
        
    }
}
