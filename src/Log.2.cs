/*
 * Routes the plugin's messages to one BepInEx log source, with helpers that drop repeats: verbose
 * lines depend on a setting, once-keyed lines print a single time per key, and repeated failures
 * of one operation are thinned out. Init must run before any other call, since each logging method
 * writes through the stored source.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Cinemachine;
using ExitGames.Client.Photon;
using Gameplay.MissionDifficulty;
using HarmonyLib;
using Opsive.UltimateCharacterController.Inventory;
using Photon.Pun;
using Photon.Realtime;
using Platform;
using ResourceAssets;
using UnityEngine;
using UnityEngine.UIElements;
using PA = PlatformAbstractionLayer;

namespace VoidCrewFleet
{
    internal static class Log
    {
        private static ManualLogSource _source;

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
            // Prints nothing while the setting is missing or off; a null setting counts as off.
            if (Settings.VerboseLogging != null && Settings.VerboseLogging.Value)
            {
                _source.LogInfo("[verbose] " + message);
            }
        }

        /// <summary>
        /// Shared by InfoOnce and WarnOnce and never cleared, so a key used by one silences the
        /// other for the rest of the run.
        /// </summary>
        private static readonly HashSet<string> OnceKeys = new HashSet<string>();

        public static void InfoOnce(string key, string message)
        {
            if (OnceKeys.Add(key)) Info(message);
        }

        public static void WarnOnce(string key, string message)
        {
            if (OnceKeys.Add(key)) Warn(message);
        }

        private static readonly Dictionary<string, int> FailureCounts = new Dictionary<string, int>();

        public static void Failure(string operation, Exception e)
        {
            int n;
            // Counted per operation text; a missing entry leaves n at 0, so the first failure
            // makes it 1.
            FailureCounts.TryGetValue(operation, out n);
            FailureCounts[operation] = ++n;

            // Logs the full exception on the first failure and a short summary on the tenth and on
            // every thousandth (1000, 2000, ...). Failures 2 to 9 and 11 to 999 print nothing.
            if (n == 1)
            {
                Error(operation + " failed: " + e);
            }
            else if (n == 10 || n % 1000 == 0)
            {
                Error(operation + " has now failed " + n + " times. Latest: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
