/*
 * Splits a "category.name" string into a locked feature and rebuilds that string through rawName.
 */
using System;
using UnityEngine;

namespace Settings
{
    public class LockedFeature
    {
        public string category;
        public string name;

        public string rawName
        {
            get
            {
                return this.category + "." + this.name;
            }
        }

        public static LockedFeature Create(string lockedNameRaw)
        {
            lockedNameRaw = lockedNameRaw.Trim();
            // Splits at the first dot, so "Build.Road.Big" gives category "Build" and name
            // "Road.Big". Text without a dot logs an error and returns null.
            int index = lockedNameRaw.IndexOf('.');
            if (index < 0)
            {
                Debug.LogError("wrong format for the locked feature " + lockedNameRaw);
                return null;
            }
            string name = lockedNameRaw.Substring(index + 1);
            string category = lockedNameRaw.Substring(0, index);

            return new LockedFeature
            {
                category = category,
                name = name
            };
        }
    }
}
