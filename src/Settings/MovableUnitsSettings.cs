/*
 * MovableUnitsSettings reads vehicle motion limits from a config dictionary, requiring all eight
 * keys, and VehicleAgentExtensions.Setup copies them onto a VehicleAgent. Settings must be loaded
 * before Setup, or the agent receives zeros.
 */
using System;
using System.Collections.Generic;
using TrafficSystem;
using UnityEngine;

namespace Settings
{
    public class MovableUnitsSettings : ISettings
    {
        #region required settings
        public float maxVelocity;
        public float maxAcceleration;
        public float maxDeceleration;
        public float comfortDeceleration;
        public float lightTurnVelocityLimit;
        public float mediumTurnVelocityLimit;
        public float hardTurnVelocityLimit;
        public float minimumSpacing;
        #endregion required settings

        #region ISettings implementation
        public string keyName => "Name";
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            maxVelocity = Convert.ToSingle(dict["maxVelocity"]);
            maxAcceleration = Convert.ToSingle(dict["maxAcceleration"]);
            maxDeceleration = Convert.ToSingle(dict["maxDeceleration"]);
            comfortDeceleration = Convert.ToSingle(dict["comfortDeceleration"]);
            lightTurnVelocityLimit = Convert.ToSingle(dict["lightTurnVelocityLimit"]);
            mediumTurnVelocityLimit = Convert.ToSingle(dict["mediumTurnVelocityLimit"]);
            hardTurnVelocityLimit = Convert.ToSingle(dict["hardTurnVelocityLimit"]);
            minimumSpacing = Convert.ToSingle(dict["minimumSpacing"]);
            // Keeps comfortable braking no stronger than maximum braking: comfortDeceleration 6
            // with maxDeceleration 4 becomes 4.
            if(comfortDeceleration > maxDeceleration)
            {
                comfortDeceleration = maxDeceleration;
            }
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
        #endregion ISettings implementation
    }

    public static class VehicleAgentExtensions
    {
        /// <summary>
        /// maxVelocity feeds both the vehicle's top speed and its current allowed speed, so the
        /// agent starts with no speed limit below its maximum.
        /// </summary>
        public static void Setup(this VehicleAgent agent, MovableUnitsSettings settings)
        {
            agent.maxVehicleVelocity = settings.maxVelocity;
            agent.maxAllowedVelocity = settings.maxVelocity;
            agent.maxAcceleration = settings.maxAcceleration;
            agent.maxDeceleration = settings.maxDeceleration;
            agent.comfortDeceleration = settings.comfortDeceleration;
            agent.lightTurnVelocityLimit = settings.lightTurnVelocityLimit;
            agent.mediumTurnVelocityLimit = settings.mediumTurnVelocityLimit;
            agent.hardTurnVelocityLimit = settings.hardTurnVelocityLimit;
            agent.minimumSpacing = settings.minimumSpacing;
        }
    }
}
