/*
 * Holds age brackets read from config, each with a maximum age, a speed and a weight, and answers
 * bracket speed, mean speed and a random age.
 */
using System;
using System.Collections.Generic;


public class AgeRelatedSettings {
    
    List<AgeSettings> m_data = new List<AgeSettings>();
    Dictionary<int, int> m_ageRatio = new Dictionary<int, int>();

    public int GetAge(DrateLix.Core.Random random)
    {
        // Keys are the brackets' MaxAgeForPeriod values and values their AgeWeight.
        return random.ItemRatioDictValue(m_ageRatio, 0);
    }

    public float GetAverageSpeed()
    {
        float sum = 0;
        foreach (AgeSettings settings in m_data)
        {
            sum += settings.speed;
        }
        // With no brackets this is 0/0, which yields NaN.
        return sum / m_data.Count;
    }

    public float GetSpeed(int age)
    {
        // Because m_data is sorted ascending, brackets 12, 60 and 100 give age 30 the 60 bracket.
        // An age above all brackets gets the default struct with speed 0.
        return m_data.Find(x => x.age >= age).speed;
    }

    public static AgeRelatedSettings CreateFromDict(List<object> jsonInfo)
    {
        var res = new AgeRelatedSettings();
        foreach (var speedConfig in jsonInfo)
        {
            var pair = speedConfig as Dictionary<string, object>;
            int age = Convert.ToInt32(pair["MaxAgeForPeriod"]);
            var speed = Convert.ToSingle(pair["PaxSpeed"]);
            var ratio = Convert.ToInt32(pair["AgeWeight"]);
            res.m_data.Add(new AgeSettings(age, speed));
            // A repeated MaxAgeForPeriod makes Dictionary.Add throw.
            res.m_ageRatio.Add(age, ratio);
        }

        res.m_data.Sort((x, y) => x.age.CompareTo(y.age));
        return res;
    }

    public struct AgeSettings
    {
        public readonly int age;
        public readonly float speed;

        public AgeSettings(int age, float speed)
        {
            this.age = age;
            this.speed = speed;
        }
    }
}
