/*
 * Models one passenger need as a value that grows over time at its own speed up to a cap of 10.
 * The enum order carries meaning: every type from baggageClaim onward counts as a core need, and a
 * fixed set of six types is hidden from display.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PassengerNeed
{
    /// <summary>
    /// Inserting or moving members shifts the core need boundary used by IsCoreNeed and the numeric
    /// values of later members.
    /// </summary>
    public enum Type
    {
        unknown = 0,
        information,

        //Shop
        coffee,
        drinks,
        snacks,
        souvenirs,
        newspaper,
        dutyFree,
        fastFood,

        baggageClaim,
        travelling,
        loading,
        unloading,
        checkin,
        gate,

        atm,
        baggageCart,
        baggageWrap,

        meal,
        shop,
        wait,
        wc
    };

    static HashSet<Type> m_hiddenNeeds;

    static PassengerNeed()
    {
        m_hiddenNeeds = new HashSet<Type>();
        m_hiddenNeeds.Add(Type.baggageClaim);
        m_hiddenNeeds.Add(Type.travelling);
        m_hiddenNeeds.Add(Type.loading);
        m_hiddenNeeds.Add(Type.unloading);
        m_hiddenNeeds.Add(Type.checkin);
        m_hiddenNeeds.Add(Type.gate);
    }

    public static bool IsVisible( Type needType )
    {
        return !m_hiddenNeeds.Contains( needType );
    }

    public Type type;
    public float value;
    public float initialValue;
    public float speed;
    public bool wasRequested;

    /// <summary>
    /// Adds speed times elapsed minutes and caps at 10, e.g. value 8 with speed 0.5 over 6 minutes
    /// gives 11, stored as 10; there is no lower cap.
    /// </summary>
    public void UpdateNeed(float timePeriodInMinutes)
    {
        value += speed * timePeriodInMinutes;
        if (value > 10)
        {
            value = 10;
        }
    }

    /// <summary>
    /// initialValue keeps the starting value while value changes; wasRequested starts false.
    /// </summary>
    public PassengerNeed(Type type, float value, float speed)
    {
        this.type = type;
        this.initialValue = value;
        this.value = initialValue;
        this.speed = speed;
    }

    /// <summary>
    /// Core needs are the six hidden ones plus atm, baggage cart and wrap, meal, shop, wait and wc,
    /// since all follow baggageClaim in the enum.
    /// </summary>
    public static bool IsCoreNeed(Type type)
    {
        return type >= Type.baggageClaim;
    }

};
