/*
 * A marker attribute for Unity inspector properties that carries no data.
 */
using UnityEngine;

public class ScheduleInspectorAttribute : PropertyAttribute
{}
