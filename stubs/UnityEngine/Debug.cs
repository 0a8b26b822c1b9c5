// Stand-in for Unity's engine: Debug and Application's log callback.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Without a listener, messages go to the console.
        public static event LogCallback logMessageReceived;

        internal static void Send(object message, LogType type)
        {
            // Listeners always get an empty stack trace here, whereas Unity can pass the call
            // stack.
            if (logMessageReceived != null) logMessageReceived(message?.ToString(), "", type);
            else Console.WriteLine("[" + type + "] " + message);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Send(message, LogType.Log);
        public static void LogWarning(object message) => Application.Send(message, LogType.Warning);
        public static void LogError(object message) => Application.Send(message, LogType.Error);
        public static void LogException(Exception exception) => Application.Send(exception, LogType.Exception);
    }
}
