/*
 * Thin wrapper over Unity's Debug logging that prefixes each message and drops those below a
 * minimum severity, all controlled by static fields.
 */
using UnityEngine;

namespace ValheimStatsLogger
{
    public static class DebugLogger
    {
        public enum LogTypes
        {
            Default,
            Warning,
            Error
        }

        /// <summary>
        /// Master switch; when false nothing is logged at any level.
        /// </summary>
        public static bool Enabled = true;

        public static string Prefix = "";

        /// <summary>
        /// Levels compare by declaration order, Default &lt; Warning &lt; Error; with Warning as
        /// the minimum, Log() messages are dropped while warnings and errors pass.
        /// </summary>
        public static LogTypes MinLogLevel = LogTypes.Warning;

        public static void Log(string str)
        {
            Log(str, LogTypes.Default);
        }

        public static void LogWarning(string str)
        {
            Log(str, LogTypes.Warning);
        }

        public static void LogError(string str)
        {
            Log(str, LogTypes.Error);
        }

        /// <summary>
        /// Checks Enabled first, then the level; the prefix and a space are prepended before
        /// routing to the Unity method matching the level.
        /// </summary>
        private static void Log(string str, LogTypes type = LogTypes.Default)
        {
            if (Enabled)
            {
                if (type < MinLogLevel)
                {
                    return;
                }
                str = $"{Prefix} {str}";
                switch (type)
                {
                    case LogTypes.Default:
                        {
                            Debug.Log(str);
                            break;
                        }
                    case LogTypes.Warning:
                        {
                            Debug.LogWarning(str);
                            break;
                        }
                    case LogTypes.Error:
                        {
                            Debug.LogError(str);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
        }
    }
}
