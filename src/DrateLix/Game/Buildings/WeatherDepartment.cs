/*
 * An airfield building with its own serializable entity type, which adds no fields; it always
 * refuses removal by returning false.
 */
using System;
using DrateLix.Airliners;
using DrateLix.Structures;
using DrateLix.Time;
using UnityEngine;

namespace DrateLix.Game.Buildings
{
    public class WeatherDepartment : AirfieldBuilding
    {
        [Serializable]
        new public class WeatherDepartmentEntity : AirfieldBuildingEntity
        {

            public WeatherDepartmentEntity(string settingsId) : base(settingsId)
            {

            }
        }
        
        public override bool Removable() {
            return false;
        }

    }
}
