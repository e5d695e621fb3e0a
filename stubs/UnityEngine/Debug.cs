// Stand-in for UnityEngine.Debug and LogType (Unity engine; not available here): logs go to the console and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message, ""); }

        public static void LogWarning(object message) { Write(LogType.Warning, message, ""); }

        public static void LogError(object message) { Write(LogType.Error, message, ""); }

        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args), ""); }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }

        /// <summary>
        /// Log, LogWarning and LogError hand log handlers an empty stack trace, while Unity by
        /// default passes the caller's trace.
        /// </summary>
        static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            var writer = type == LogType.Log ? Console.Out : Console.Error;
            writer.WriteLine(type == LogType.Log ? text : type + ": " + text);
            if (stackTrace.Length > 0) writer.WriteLine(stackTrace);
            Application.RaiseLog(text, stackTrace, type);
        }
    }
}
