/*
 * Holds the statistics record for one airplane visit in a session. Every field tagged with a CSV
 * column name is written through the reflection helpers, as one data row by Save and as the header
 * row by SaveLegend. Identity fields are set once by the constructor, and the time, passenger and
 * rating fields are filled in publicly afterwards.
 */
using DrateLix;
using DrateLix.Structures;
using System;
using System.IO;

[Serializable]
public class AirplaneStatistics : ISessionStatistics
{
    [CSV("Id")]
    ulong id;
    [CSV("Type")]
    string type;
    [CSV("Flight")]
    string flight;
    [CSV("Day")]
    int day;
    [CSV("STA")]
    public TimeSpan sta;
    [CSV("ETA")]
    public TimeSpan eta;
    [CSV("ATA")]
    public TimeSpan ata;
    [CSV("STD")]
    public TimeSpan std;
    [CSV("ETD")]
    public TimeSpan etd;
    [CSV("ATD")]
    public TimeSpan atd;

    [CSV("Downtime")]
    public TimeSpan downtime;
    [CSV("Landing")]
    public TimeSpan landing;
    [CSV("TakeOff")]
    public TimeSpan takeoff;

    [CSV("Inbound")]
    public int inboundPaxes;
    [CSV("Outbound Est")]
    public int outboundEstimated;
    [CSV("Outbound Act")]
    public int outboundActual;
    
    [CSV("Final rating")]
    public float finalRating;

    public int dayOfArrival => day;
    
    public AirplaneStatistics(ulong id, string type, string flight, int day)
    {
        this.id = id;
        this.type = type;
        this.flight = flight;
        this.day = day;
    }

    /// <summary>
    /// Left empty because this record has no nested statistics, so the adder is never called.
    /// </summary>
    public void AddSubDataToList(Action<string, ISessionStatistics> adder)
    {
        
    }

    public void Save(Guid sessionId, StreamWriter writer, string separator)
    {
        // Column order and names come from the CSV attributes on the fields above.
        this.ReflectionSave(sessionId, writer, separator);
    }

    public void SaveLegend(StreamWriter writer, string separator)
    {
        this.ReflectionSaveLegend(writer, separator);
    }
}
