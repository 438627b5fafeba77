// Stand-in for Unity's Debug (one line per message on standard output through Engine.OnLog), GUIUtility's clipboard and UnityException.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static partial class Debug
    {
        public static bool isDebugBuild => true;

        private static void Write(string line, string message, LogType type)
        {
            Engine.OnLog?.Invoke(line);
            Application.RaiseLog(message, "", type);
        }

        private static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(Text(message), Text(message), LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write("Warning: " + Text(message), Text(message), LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write("Error: " + Text(message), Text(message), LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write("Exception: " + exception, exception?.Message, LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogAssertion(object message) => Write("Error: " + Text(message), Text(message), LogType.Assert);

        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => LogError(string.Format(format, args));

        public static void Assert(bool condition) { if (!condition) LogAssertion("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, string message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) LogAssertion(message); }
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) LogAssertion(string.Format(format, args)); }

        // Nothing is drawn by the stand-in.
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }

    public partial class GUIUtility
    {
        private static string s_CopyBuffer = "";
        public static string systemCopyBuffer { get => s_CopyBuffer; set => s_CopyBuffer = value ?? ""; }
    }
}
