// Stand-in for Unity's UnityEngine.Debug, UnityEngine.UnityException and UnityEngine.StackTraceUtility: the log goes to the console (warnings, errors and exceptions to standard error).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    internal enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        /// <summary>
        /// This is always false, as in a release player. Unity reports true in the editor and in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild
        {
            get { return false; }
        }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            switch (type)
            {
                case LogType.Log:
                    Console.Out.WriteLine(text);
                    break;
                case LogType.Warning:
                    Console.Error.WriteLine("Warning: " + text);
                    break;
                default:
                    Console.Error.WriteLine(type + ": " + text);
                    break;
            }
        }

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }
        public static void LogException(Exception exception, Object context) { Write(LogType.Exception, exception); }

        /// <summary>
        /// The condition is checked in every build, even though isDebugBuild is false. Unity leaves
        /// Debug.Assert calls out of non-development players.
        /// </summary>
        public static void Assert(bool condition)
        {
            if (!condition)
                Write(LogType.Assert, "Assertion failed");
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
                Write(LogType.Assert, message);
        }

        // Pauses the editor; a player has nothing to pause.
        public static void Break()
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }

    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message) : base(message)
        {
        }

        public UnityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public static class StackTraceUtility
    {
        public static string ExtractStackTrace()
        {
            return new StackTrace(1, true).ToString();
        }

    }
}
