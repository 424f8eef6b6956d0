/*
 * Maps an airline class and a rating to a price coefficient using a table of rating thresholds.
 * LoadFromJson appends one item per JSON entry and sorts the table by startingRating in ascending
 * order. GetCoefficient depends on that order, because it takes the first item whose threshold
 * exceeds the rating.
 */
using System.Collections.Generic;
using UnityEngine;
using Settings;
using System.Linq;

namespace Settings
{
    public class PricingSettings : ISettingsTable
    {
        struct PricingItem {
            public float startingRating;
            public Dictionary<AirlineClass, float> companyTypeCoefficient;
        }

        List<PricingItem> m_pricing = new List<PricingItem>();

        /// <summary>
        /// Example: with thresholds 0, 50 and 100, rating 60 picks the 100 item. A rating of 100 or
        /// above matches no item and returns 1, as does an empty table, after logging an error.
        /// </summary>
        public float GetCoefficient(AirlineClass type, float rating)
        {
            float coef = 1;
             
            if (m_pricing  == null || m_pricing.Count < 1)
            {
                Debug.LogError("No info");
                return coef;
            }


            for(int u = 0; u < m_pricing.Count; u ++)
            {
                var pr = m_pricing[u];
                if (pr.startingRating > rating) {
                    coef = pr.companyTypeCoefficient[ type];
                    break;
                }
            }
            return coef;
        }

        public void LoadFromJson(List<object> list)
        {
            foreach(var jsonDict in list)
            {
                // Each entry must be a dictionary with StartingRating and one key per AirlineClass
                // name. A missing key throws KeyNotFoundException, and a non-dictionary entry
                // leaves d null.
                var d = jsonDict as Dictionary<string, object>;
                var pricingItem = default(PricingItem);
                pricingItem.companyTypeCoefficient = new Dictionary<AirlineClass, float>();
                pricingItem.startingRating = System.Convert.ToSingle(d["StartingRating"]);

                foreach (AirlineClass type in System.Enum.GetValues(typeof(AirlineClass)))
                {
                    pricingItem.companyTypeCoefficient[type] = System.Convert.ToSingle(d[type.ToString()]);
                }

                m_pricing.Add(pricingItem);
            }

            m_pricing.Sort((x, y) => { return x.startingRating.CompareTo(y.startingRating); });
            
        }
    } // class PricingSettings


} // namespace Settings
