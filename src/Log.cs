/*
 * Wraps one BepInEx log source with plain levels, a verbose level gated by a setting, once-only
 * messages and a throttled failure report. Init must run before anything else, since every method
 * writes through the stored source and a null source throws.
 */
using System.Collections.Generic;
using BepInEx.Logging;

namespace VoidCrewFleet
{
    // Everything the mod says goes through here so that a support log is readable
    // without digging for stack traces, and so that nothing on a hot path can flood it.
    internal static class Log
    {
        static ManualLogSource _source;
        static readonly HashSet<string> OnceKeys = new HashSet<string>();
        static readonly Dictionary<string, int> FailureCounts = new Dictionary<string, int>();

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void Info(string message)
        {
            _source.LogInfo(message);
        }

        public static void Warn(string message)
        {
            _source.LogWarning(message);
        }

        public static void Error(string message)
        {
            _source.LogError(message);
        }

        public static void Verbose(string message)
        {
            // A missing setting counts as off, so verbose lines are dropped until the setting
            // exists.
            if (Settings.VerboseLogging != null && Settings.VerboseLogging.Value)
            {
                _source.LogInfo("[verbose] " + message);
            }
        }

        public static void InfoOnce(string key, string message)
        {
            // InfoOnce and WarnOnce share one key set, so a key used with either silences both.
            if (OnceKeys.Add(key)) Info(message);
        }

        public static void WarnOnce(string key, string message)
        {
            if (OnceKeys.Add(key)) Warn(message);
        }

        // Reports a caught failure: the first one in full, then a count on a schedule, so a
        // per-frame fault cannot produce a log you have to hunt through.
        public static void Failure(string operation, System.Exception e)
        {
            // Counts are kept per operation text, and a missing entry starts at zero. Reports go
            // out on failures 1, 10, 1000, 2000 and so on, and only the first carries the full
            // exception.
            FailureCounts.TryGetValue(operation, out int count);
            FailureCounts[operation] = ++count;
            if (count == 1) Error(operation + " failed: " + e);
            else if (count == 10 || count % 1000 == 0)
            {
                Error(operation + " has now failed " + count + " times. Latest: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
