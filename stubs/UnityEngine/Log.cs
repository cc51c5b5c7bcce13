// Stand-in for the Unity engine: the debug log and the application (quit, log callback).
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Application.Write(LogType.Log, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message) => Application.Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogError(object message) => Application.Write(LogType.Error, message?.ToString() ?? "Null", "");
        public static void LogException(Exception exception)
        {
            // The stack without the engine's reflection frames that invoked the message.
            var lines = (exception.StackTrace ?? "").Split('\n');
            var kept = Array.FindAll(lines, l => !l.Contains(" System.Reflection.") && !l.Contains("InvokeStub_") && !l.Contains(" UnityEngine.Lifecycle."));
            Application.Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", string.Join("\n", kept).TrimEnd());
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Only holds the value set here, while in Unity it decides whether the player keeps
        /// running when the application is not in focus.
        /// </summary>
        public static bool runInBackground { get; set; }

        public static void Quit() => EngineLoop.QuitRequested = true;

        internal static void Write(LogType type, string condition, string stackTrace)
        {
            string prefix = type == LogType.Log ? "" : $"[{type}] ";
            Console.WriteLine(stackTrace.Length > 0 ? $"{prefix}{condition}\n{stackTrace}" : prefix + condition);
            var handlers = logMessageReceived;
            if (handlers == null) return;
            foreach (LogCallback h in handlers.GetInvocationList())
            {
                try { h(condition, stackTrace, type); }
                catch (Exception e) { Console.WriteLine($"[Exception] in a log handler: {e}"); }
            }
        }
    }
}
