/*
 * Log callback signature that takes a severity (Info, Warning or Error) and the log text.
 */
using UnityEngine;

public delegate void LogDelegate(Severity severity, string log);

public enum Severity
{
    Info,
    Warning,
    Error
}
