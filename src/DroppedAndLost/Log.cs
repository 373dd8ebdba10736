/*
 * Thin BepInEx logging wrapper: every call is a no-op before Init, and Debug writes at info level
 * with a "[debug]" prefix only while DebugEnabled is set.
 */
using BepInEx.Logging;

namespace DroppedAndLost
{
    internal static class Log
    {
        private static ManualLogSource _src;
        internal static bool DebugEnabled;

        internal static void Init(ManualLogSource src) { _src = src; }

        internal static void Info(string m) { _src?.LogInfo(m); }
        internal static void Warn(string m) { _src?.LogWarning(m); }
        internal static void Error(string m) { _src?.LogError(m); }
        internal static void Debug(string m) { if (DebugEnabled) _src?.LogInfo("[debug] " + m); }
    }
}
