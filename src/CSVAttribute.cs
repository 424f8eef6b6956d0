/*
 * Writes session statistics objects as delimited text by reflection, where each instance field,
 * public or not, that carries the CSV attribute becomes one column. ReflectionSaveLegend writes a
 * header starting with "Session Id" followed by each marked field's CSV name. ReflectionSave
 * writes a data row starting with the session Guid followed by the field values. Both walk
 * GetFields of the runtime type with the same flags, so header and rows line up when they are
 * called on the same type with the same spacer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The name given here is used only as the column header in the legend row.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class CSV : Attribute
{
    public string fieldName;
    public CSV(string fieldName)
	{
        this.fieldName = fieldName;
    }
}

public static class SessionStatisticsExtenstions
{
    public static void ReflectionSave(this ISessionStatistics stats, Guid sessionId, StreamWriter writer, string spacer=",")
    {
        var builder = new StringBuilder();
        var type = stats.GetType();
        var fields = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ;
        builder.Append(sessionId);
        foreach (var f in fields)
        {
            var att = f.GetCustomAttributes(typeof(CSV), true) as CSV[];
            if (att != null && att.Length > 0)
            {
                builder.Append(spacer);

                // A TimeSpan is written as whole minutes, rounded to the nearest integer, so 1 h
                // 29 min 40 s (89.67 minutes) becomes 90.
                if(f.FieldType == typeof(TimeSpan))
				{
                    builder.Append(Mathf.RoundToInt((float)((TimeSpan)f.GetValue(stats)).TotalMinutes));
                }
                else
				{
                    // Any other value is appended through its ToString, and a null value appends
                    // nothing, which leaves an empty column.
                    builder.Append(f.GetValue(stats));
                }
                
            }
        }

        var output = builder.ToString();
        writer.WriteLine(output);
    }
    
    public static void ReflectionSaveLegend(this ISessionStatistics stats, StreamWriter writer, string spacer = ",")
    {
        var builder = new StringBuilder();
        
        var type = stats.GetType();
        
        // generic legend
        builder.Append("Session Id");

        var fields = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        foreach (var f in fields)
        {
            var att = f.GetCustomAttributes(typeof(CSV), true) as CSV[];
            if (att.Length > 0)
            {
                builder.Append(spacer);
                // When a field carries several CSV attributes, only the first one's name is used.
                var name = att[0].fieldName;
                builder.Append(name);
            }
        }

        var output = builder.ToString();
        writer.WriteLine(output);
    }

}
