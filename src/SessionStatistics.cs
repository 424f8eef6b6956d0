/*
 * Defines per-passenger and per-need statistic records that write themselves as delimited rows.
 * Each field with a CSV attribute names its column, and Save and SaveLegend pass the record to
 * ReflectionSave and ReflectionSaveLegend with the separator the caller gives. Identity fields are
 * set once in the constructors, while the public time, distance, money and rating fields are
 * filled in by callers. NeedStatistics is the only record with children: it gathers one rating
 * record per satisfied request and hands them out through AddSubDataToList under the name
 * needs_rating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;


///<summary>
/// statistics per-session
///</summary>

[Serializable]
public class InboundPaxStatistics : ISessionStatistics
{
    [CSV("Identification")]
    private ulong m_idetification;

    [CSV("Day number")]
    private int m_dayNumber;

    [CSV("Type")]
    private string m_type;

    [CSV("Flight ID")]
    private string m_flightId;

    [CSV("STA")]
    public TimeSpan sta;

    [CSV("Arriving time")]
    public TimeSpan arrivingTime;

    [CSV("Luggage pickup time")]
    public TimeSpan luggageTime;

    [CSV("Exit time")]
    public TimeSpan exitTime;

    [CSV("Time spent in queues")]
    public TimeSpan queuesTime;

    [CSV("Distance walked")]
    public float distanceWalked;

    [CSV("Final rating")]
    public float finalRating;

    /// <summary>
    /// Exposes the day number given at construction.
    /// </summary>
    public int startDay
    {
        get
        {
            return m_dayNumber;
        }
    }

    public InboundPaxStatistics(ulong m_idetification, int m_dayNumber, string m_type, string m_flightId)
    {
        this.m_idetification = m_idetification;
        this.m_dayNumber = m_dayNumber;
        this.m_type = m_type;
        this.m_flightId = m_flightId;
    }

    public void Save(Guid sessionId, StreamWriter writer, string spacer)
    {
        this.ReflectionSave(sessionId, writer, spacer);
    }

    /// <summary>
    /// No child records, so the adder is never called.
    /// </summary>
    public void AddSubDataToList(Action<string, ISessionStatistics> adder)
    {
    }

    public void SaveLegend(StreamWriter writer, string spacer)
    {
        this.ReflectionSaveLegend(writer, spacer);
    }
}

[Serializable]
public class OutboundPaxStatistics : ISessionStatistics
{
    [CSV("Identification")]
    private ulong m_idetification;

    [CSV("Day number")]
    private int m_dayNumber;

    [CSV("Type")]
    private string m_type;

    [CSV("Flight ID")]
    private string m_flightId;

    [CSV("STD")]
    public TimeSpan std;

    [CSV("Arriving time")]
    public TimeSpan arrivingTime;

    [CSV("Checkin time")]
    public TimeSpan checkinTime;

    [CSV("Boarding time")]
    public TimeSpan boardingTime;

    [CSV("Time spent in queues")]
    public TimeSpan queuesTime;

    [CSV("Distance walked")]
    public float distanceWalked;

    [CSV("Waiting time")]
    public TimeSpan waitTime;

    [CSV("Rest time")]
    public TimeSpan restTime;

    [CSV("Total money spent")]
    public float moneySpent;

    [CSV("Final rating")]
    public float finalRating;

    public int startDay
    {
        get
        {
            return m_dayNumber;
        }
    }

    public OutboundPaxStatistics(ulong m_idetification, int m_dayNumber, string m_type, string m_flightId)
    {
        this.m_idetification = m_idetification;
        this.m_dayNumber = m_dayNumber;
        this.m_type = m_type;
        this.m_flightId = m_flightId;
    }

    public void Save(Guid sessionId, StreamWriter writer, string spacer)
    {
        this.ReflectionSave(sessionId, writer, spacer);
    }

    public void AddSubDataToList(Action<string, ISessionStatistics> adder)
    {
    }

    public void SaveLegend(StreamWriter writer, string spacer)
    {
        this.ReflectionSaveLegend(writer, spacer);
    }
}

[Serializable]
public class NeedStatistics : ISessionStatistics
{
    [CSV("Passenger Id")]
    private ulong m_idetification;

    /// <summary>
    /// Obsolete string column under the same header as the enum column; nothing in this class
    /// assigns it, and NonSerialized keeps it out of serialization.
    /// </summary>
    [NonSerialized]
    [Obsolete]
    [CSV("Need type")]
    private string m_needType;

    [CSV("Need type")]
    private PassengerNeed.Type m_passengerNeedType;

    [CSV("Initial value")]
    private float m_initial;

    [CSV("Final value")]
    public float final;

    /// <summary>
    /// Nothing here updates requests, so it stays zero unless a caller increments it; successful
    /// requests are counted by AddSatifaction.
    /// </summary>
    [CSV("Requests")]
    public int requests;

    [CSV("Successful requests")]
    public int m_successfull;

    /// <summary>
    /// Has no CSV attribute; the ratings are written as separate needs_rating records instead of as
    /// columns of this row.
    /// </summary>
    private List<NeedRatingStatistics> m_ratings = new List<NeedRatingStatistics>();

    public NeedStatistics(ulong idetification, PassengerNeed.Type needType, float initial)
    {
        m_idetification = idetification;
        m_passengerNeedType = needType;
        m_initial = initial;
    }

    /// <summary>
    /// Adds a rating record for this passenger and need type and counts one successful request, so
    /// m_successfull matches the rating count unless changed from outside.
    /// </summary>
    public void AddSatifaction(float rating)
    {
        m_ratings.Add(new NeedRatingStatistics(m_idetification, rating, m_passengerNeedType));
        m_successfull++;
    }

    public void Save(Guid sessionId, StreamWriter writer, string seprator)
    {
        this.ReflectionSave(sessionId, writer, seprator);
    }

    /// <summary>
    /// Passes each collected rating to the adder in the order added, all under the same key.
    /// </summary>
    public void AddSubDataToList(Action<string, ISessionStatistics> adder)
    {
        foreach (NeedRatingStatistics ratings in m_ratings)
        {
            adder.Invoke("needs_rating", ratings);
        }
    }


    public void SaveLegend(StreamWriter writer, string separator)
    {
        this.ReflectionSaveLegend(writer, separator);
    }
}

[Serializable]
public class NeedRatingStatistics : ISessionStatistics
{
    [CSV("Passenger Id")]
    private ulong m_idetification;

    /// <summary>
    /// Same obsolete, non-serialized string column as in NeedStatistics; only the enum field is
    /// set.
    /// </summary>
    [NonSerialized]
    [Obsolete]
    [CSV("Need Type")]
    private string m_needType;

    [CSV("Need Type")]
    private PassengerNeed.Type m_passengerNeedType;

    [CSV("Satisfaction Rating")]
    private float m_rating;

    public NeedRatingStatistics(ulong idetification, float rating, PassengerNeed.Type needType)
    {
        m_rating = rating;
        m_passengerNeedType = needType;
        m_idetification = idetification;
    }

    #region ISessionStatistics implementation
    public void AddSubDataToList(Action<string, ISessionStatistics> adder)
    {
    }

    public void Save(Guid sessionId, StreamWriter writer, string separator)
    {
        this.ReflectionSave(sessionId, writer, separator);
    }

    public void SaveLegend(StreamWriter writer, string separator)
    {
        this.ReflectionSaveLegend(writer, separator);
    }
    #endregion
}
