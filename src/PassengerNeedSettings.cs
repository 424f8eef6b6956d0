/*
 * Holds tuning values for passenger needs that only the constructors can set. Core need settings
 * carry just the two sensitivities, while the general settings add a value range, a growth speed
 * and a lowest value.
 */
using UnityEngine;
using DrateLix.Structures;

public class PassengerCoreNeedSettings
{
    public float sensitivity { get; private set; }
    public float qualitySensitivity { get; private set; }

    public PassengerCoreNeedSettings(float sensitivity, float qualitySensitivity)
    {
        this.sensitivity = sensitivity;
        this.qualitySensitivity = qualitySensitivity;
    }
}

public class PassengerNeedSettings
{

    public Range range { get; private set; }
    public float speed { get; private set; }
    public float sensitivity { get; private set; }
    public float qualitySensitivity { get; private set; }

    /// <summary>
    /// Stored apart from the range; nothing here ties it to min or max.
    /// </summary>
    public float lowestValue { get; private set; }

    public PassengerNeedSettings(float min, float max, float speed, float sensitivity, float qualitySensitivity, float lowestValue)
    {
        this.range = new Range(min, max);
        this.speed = speed;
        this.sensitivity = sensitivity;
        this.qualitySensitivity = qualitySensitivity;
        this.lowestValue = lowestValue;
    }
}
