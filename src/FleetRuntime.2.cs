/*
 * Drives the mod's recurring work from Unity's frame loop. Nothing runs until the game's state
 * machine reports a state other than GSLoading. On that frame the network listener is started, and
 * from then on Frame handlers run on every Update, Slow handlers at most every quarter second of
 * unscaled time, and Late handlers on every LateUpdate. Each handler is called on its own, so one
 * that throws is logged and the rest still run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoidCrewFleet
{
    // The heartbeat MonoBehaviour: pumps the subsystems once the game has loaded.
    internal sealed class FleetRuntime : MonoBehaviour
    {
        internal static FleetRuntime Instance { get; private set; }
        internal static bool GameReady { get; private set; }

        internal static event Action Frame;
        internal static event Action Slow;
        internal static event Action Late;

        void Awake() => Instance = this;

        void Update()
        {
            if (!GameReady)
            {
                if (!CheckReady()) return;
                // The flag is set before StartListening, so the listener is started only once; if
                // that call throws, it is not retried.
                GameReady = true;
                Net.StartListening();
                Log.Info("The game has loaded; Void Crew Fleet is active.");
            }

            Run(Frame, "per-frame");
            // Unscaled time keeps polling while the game is paused. _nextPoll starts at 0, so the
            // first periodic run comes on the first ready frame.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + PollSeconds;
            Run(Slow, "periodic");
        }

        void LateUpdate()
        {
            if (GameReady) Run(Late, "late");
        }

        // Ready once the current state is not GSLoading.
        static bool CheckReady()
        {
            try
            {
                var state = CG.GameLoopStateMachine.GameStateMachine.Instance;
                if (state == null || state.CurrentState == null) return false;
                return state.CurrentState.GetType().Name != "GSLoading";
            }
            catch { return false; }
        }

        const float PollSeconds = 0.25f;
        float _nextPoll;

        // GetInvocationList costs an array each time, so it is cached per event; the rare addition
        // re-reads it, and the cache is capped.
        static readonly Dictionary<Action, Delegate[]> Lists = new Dictionary<Action, Delegate[]>();

        static void Run(Action work, string what)
        {
            if (work == null) return;
            // Adding a handler makes a new delegate, so the lookup misses and the list is read
            // again. Clearing the cache past eight entries drops the lists of old delegates.
            if (!Lists.TryGetValue(work, out var list))
            {
                if (Lists.Count > 8) Lists.Clear();
                Lists[work] = list = work.GetInvocationList();
            }
            foreach (var d in list)
            {
                try { ((Action)d)(); }
                catch (Exception e)
                {
                    Log.Failure($"Running {what} work ({d.Method.DeclaringType.Name}.{d.Method.Name})", e);
                }
            }
        }
    }
}
