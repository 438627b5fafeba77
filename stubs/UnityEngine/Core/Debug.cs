// Stand-in for Unity's Debug (one line per message on standard output through Engine.OnLog), GUIUtility's clipboard and UnityException.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static partial class Debug
    {
        /// <summary>
        /// Messages go only to Engine.OnLog, without stack traces.
        /// </summary>
        private static void Write(string line) => Engine.OnLog?.Invoke(line);

        private static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(Text(message));
        public static void LogWarning(object message) => Write("Warning: " + Text(message));
        public static void LogError(object message) => Write("Error: " + Text(message));
        public static void LogException(Exception exception) => Write("Exception: " + exception);
    }

    public partial class GUIUtility
    {
        private static string s_CopyBuffer = "";
        /// <summary>
        /// An in-memory string, not the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get => s_CopyBuffer; set => s_CopyBuffer = value ?? ""; }
    }
}
