// Stand-in for UnityEngine.Debug (engine core). Log messages go to standard output (warnings
// marked "Warning: ", errors, asserts and exceptions "Error: ") and raise
// Application.logMessageReceived; the line drawing and Break do nothing, as nothing is drawn.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static void Write(LogType type, object message, string stackTrace)
        {
            var text = message == null ? "Null" : message.ToString();
            Console.Out.WriteLine((type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : "Error: ") + text);
            Application.RaiseLog(text, stackTrace, type);
        }

        static string Trace()
        {
            return new System.Diagnostics.StackTrace(2, false).ToString();
        }

        /// <summary>
        /// Log and LogWarning give logMessageReceived an empty stack trace here, while Unity by
        /// default passes the script stack trace for these log types as well.
        /// </summary>
        public static void Log(object message) { Write(LogType.Log, message, ""); }
        public static void Log(object message, Object context) { Write(LogType.Log, message, ""); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args), ""); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, ""); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, ""); }
        public static void LogError(object message) { Write(LogType.Error, message, Trace()); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message, Trace()); }

        public static void LogException(Exception exception)
        {
            Console.Out.WriteLine("Error: " + exception);
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, message, Trace());
        }

        public static void Break()
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }
}
