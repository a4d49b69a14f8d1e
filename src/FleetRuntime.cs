/*
 * Runs the mod's registered per-frame, periodic and late handlers from Unity's Update and
 * LateUpdate, once the game's state machine has left its loading states. Update first does the
 * one-time startup. It then checks the state machine, so that a fresh entry into the in-game state
 * bumps a shared play-round counter, and then runs the frame handlers and a slice of the periodic
 * ones. Each HandlerList turns its event's invocation list into arrays of handlers, names and
 * failure counts. It rebuilds these when the event changes or the play round moves on, which is
 * also when switched-off handlers come back.
 */
using System.Linq;
using UnityEngine;
using Action = System.Action;

namespace VoidCrewFleet;

/// <summary>
/// Drives the mod: it runs the work that is registered on <see cref="Frame"/>, <see cref="Slow"/> and
/// <see cref="Late"/>. A plain Unity script that lives on the mod's own GameObject.
/// </summary>
/// <remarks>
/// Every handler gets its own guard, so one failure is logged with its name and the rest keeps running.
/// A handler that keeps failing while the game is in play is switched off; it gets another try once
/// play starts again, and its log line says what to send.
/// </remarks>
internal sealed class FleetRuntime : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it stays null until Unity has created this component.
    /// </summary>
    public static FleetRuntime Instance { get; private set; }

    /// <summary>True once the game is running (the state machine leaves loading). Before that, not even a
    /// handler may run, and only the patches that must run early are applied.</summary>
    public static bool GameReady { get; private set; }

    void Awake() => Instance = this;

    /// <summary>Runs every frame.</summary>
    public static event Action Frame;

    /// <summary>Runs about four times a second.</summary>
    public static event Action Slow;

    /// <summary>Runs after everything has run that frame.</summary>
    public static event Action Late;

    /// <summary>
    /// Keeps one event's bookkeeping in index-aligned arrays: entry i of the handler, name,
    /// operation, failure and start-time arrays all belong to the same handler.
    /// </summary>
    private sealed class HandlerList
    {
        /// <summary>
        /// A sentinel stored in place of a failure count; real counts never go below zero, so it
        /// cannot be mistaken for a streak.
        /// </summary>
        private const int Off = -1;

        private readonly string _what;

        public HandlerList(string what) => _what = what;

        // Failures in a row per handler, or Off once it is switched off.
        private int[] _failures = new int[0];

        // Time.unscaledTime of the first failure in the current run, per handler.
        private float[] _failingSince = new float[0];
        private static readonly Action[] None = new Action[0];
        /// <summary>
        /// Handlers switched off in the current play round. Rebuilds match against them by delegate
        /// equality, so they stay out until the round changes.
        /// </summary>
        private readonly System.Collections.Generic.List<Action> _switchedOff = new System.Collections.Generic.List<Action>();
        /// <summary>
        /// The play round this list last saw, compared with _playRound on every Read.
        /// </summary>
        private int _round;
        private Action[] _handlers = None;
        private string[] _names = new string[0];
        private string[] _operations = new string[0];
        /// <summary>
        /// The delegate the arrays were built from; while the event's delegate equals it, the
        /// arrays are reused as they are.
        /// </summary>
        private Action _source;

        /// <summary>The round-change bookkeeping, then (re)building the list when the invocation list
        /// changed or a new round is in play. Returns how many handlers the list now holds.</summary>
        public int Read(Action work)
        {
            // A round change is only acted on when something was switched off; otherwise the
            // arrays and their failure streaks carry over.
            if (_round != _playRound)
            {
                _round = _playRound;
                if (_switchedOff.Count > 0)
                {
                    // A handler that was switched off gets another try in the new round; if it keeps failing
                    // it is switched off again.
                    Log.Warn(string.Join(", ",
                                 _switchedOff.Select(handler => handler.Method.DeclaringType.Name + "." + handler.Method.Name).ToArray()) +
                             " (" + _what + " work, switched off after failing) runs again now that the game is in play again; it " +
                             "is switched off again if it keeps failing.");
                    _switchedOff.Clear();
                    // The list is recomputed below even when the delegate did not change.
                    _source = null;
                }
            }

            // Subscribing or unsubscribing replaces the event's delegate, so an inequality here
            // forces a rebuild; a null event gives an empty list.
            if (work == _source)
            {
                return _handlers.Length;
            }

            _source = work;

            // A handler that is switched off this round is left out.
            var kept = new System.Collections.Generic.List<Action>();
            if (work != null)
            {
                foreach (Action handler in work.GetInvocationList())
                {
                    if (!_switchedOff.Contains(handler))
                    {
                        kept.Add(handler);
                    }
                }
            }

            // A rebuild resets every failure streak to zero, including the streak of a handler
            // that was failing when another handler subscribed.
            _handlers = kept.ToArray();
            _names = new string[_handlers.Length];
            _operations = new string[_handlers.Length];
            _failures = new int[_handlers.Length];
            _failingSince = new float[_handlers.Length];
            for (var index = 0; index < _handlers.Length; index++)
            {
                // Names and log texts are built once per rebuild, so running a handler needs no
                // string building.
                _names[index] = _handlers[index].Method.DeclaringType.Name + "." + _handlers[index].Method.Name;
                _operations[index] = "Running " + _what + " work (" + _names[index] + ")";
            }

            return _handlers.Length;
        }

        public void RunAll(Action work)
        {
            // Read runs on every call, so the count used below always matches the arrays just kept
            // or rebuilt.
            var count = Read(work);
            for (var index = 0; index < count; index++)
            {
                Run(index);
            }
        }

        public void Run(int index)
        {
            // A handler switched off this round stays in the arrays until the next rebuild, so it
            // is skipped here.
            if (_failures[index] == Off)
            {
                return;
            }

            Action handler = _handlers[index];
            try
            {
                // While profiling, the handler is timed.
                if (FleetProfiler.On)
                {
                    FleetProfiler.Measure(handler);
                }
                else
                {
                    handler();
                }

                // One bad frame is not a bug report.
                _failures[index] = 0;
            }
            catch (System.Exception error)
            {
                Failed(index, error);
            }
        }

        private void Failed(int index, System.Exception error)
        {
            // Every failure is logged, whether or not it counts toward switching the handler off.
            Log.Failure(_operations[index], error);

            // Never switch a handler off while the game is not in play (loading, menus and the like).
            if (!_playing)
            {
                _failures[index] = 0;
                return;
            }

            var now = Time.unscaledTime;
            // The post-increment tests the old count, so only the first failure of a streak
            // records its start time.
            if (_failures[index]++ == 0)
            {
                _failingSince[index] = now;
            }

            var rounds = _failures[index];
            var seconds = now - _failingSince[index];
            // Both limits must be met. A frame handler failing at 60 fps reaches 30 failures in
            // half a second but is kept until 10 s have passed. A periodic handler failing at
            // every quarter-second slot is switched off on its 41st failure, 10 s after its first.
            if (rounds < DropAfterFailures || seconds < DropAfterSeconds)
            {
                return;
            }

            // Marking it Off stops this slot from running, and adding it to _switchedOff keeps the
            // handler out of any rebuild until the play round changes.
            _failures[index] = Off;
            _switchedOff.Add(_handlers[index]);
            Log.Error(_names[index] + " (" + _what + " work) has failed " + rounds + " times in a row, for " +
                      seconds.ToString("0") + " s, so it is switched off until the next hub or mission loads; " +
                      "the rest of the plugin keeps running. Please send BepInEx\\LogOutput.log with a bug report.");
        }
    }

    /// <summary>
    /// Each list keeps its own failure state; the text passed in only appears in log lines.
    /// </summary>
    private static readonly HandlerList FrameHandlers = new HandlerList("per-frame");
    private static readonly HandlerList SlowHandlers = new HandlerList("periodic");
    private static readonly HandlerList LateHandlers = new HandlerList("late");

    // The game's state machine is watched: each time it enters the in-game state, a new play round starts.
    private static bool _playing;
    /// <summary>
    /// This only ever increases; each HandlerList compares it with its own copy to notice a new
    /// round.
    /// </summary>
    private static int _playRound;
    /// <summary>
    /// The last state object seen, compared by reference so the type-name check runs only on a
    /// change.
    /// </summary>
    private static object _state;

    private void Update()
    {
        // Until the game is ready nothing below runs, not even the state watch.
        if (!GameReady)
        {
            if (!CheckReady())
            {
                return;
            }

            // Nothing in this class sets GameReady back to false, so this startup block runs at
            // most once.
            GameReady = true;
            Plugin.Step("Applying the patches that wait for the game to load", Patcher.ApplyLater);
            Plugin.Step("Starting the profiler", () => FleetProfiler.Install(Patcher.Instance));
            Net.StartListening();
            Log.Info("The game has loaded; Void Crew Fleet is active.");
        }

        // Watching the state before the handlers run means a new play round is already visible to
        // this frame's Read calls.
        WatchState();

        FleetProfiler.Frame();
        FrameHandlers.RunAll(Frame);
        RunSlow();
    }

    private static void WatchState()
    {
        object state;
        try
        {
            CG.GameLoopStateMachine.GameStateMachine machine =
                ToolClasses.Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance;
            // Any failure while reaching the singleton counts as having no state, which ends play.
            state = machine != null ? machine.CurrentState : null;
        }
        catch
        {
            state = null;
        }

        if (state == _state)
        {
            return;
        }

        _state = state;
        var inPlay = state != null && state.GetType().Name == "GSIngame";
        // Only the step from not playing into play starts a round, so a change between two in-game
        // state objects does not bring switched-off handlers back.
        if (inPlay && !_playing)
        {
            _playRound++;
        }

        _playing = inPlay;
    }

    void LateUpdate()
    {
        if (GameReady)
        {
            LateHandlers.RunAll(Late);
        }
    }

    /// <summary>
    /// Ready means the singleton exists and its current state's type name is neither GSNull nor
    /// GSLoading. An exception counts as not ready, and Update asks again next frame.
    /// </summary>
    private static bool CheckReady()
    {
        try
        {
            CG.GameLoopStateMachine.GameStateMachine machine =
                ToolClasses.Singleton<CG.GameLoopStateMachine.GameStateMachine>.Instance;
            if (machine == null || machine.CurrentState == null)
            {
                return false;
            }

            var szName = machine.CurrentState.GetType().Name;
            return szName != "GSNull" && szName != "GSLoading";
        }
        catch
        {
            return false;
        }
    }

    // Every slow handler runs once per this period; the handlers are spread over it instead of all
    // running in the same frame.
    private const float PollSeconds = 0.25f;

    private void RunSlow()
    {
        // Reading here also applies any round change or rebuild before the slots are counted.
        var count = SlowHandlers.Read(Slow);
        if (count == 0)
        {
            return;
        }

        float now = Time.unscaledTime;
        // _nextSlow at or past count means the last round has finished, or none has started, so a
        // new one may begin once its period is over.
        if (_nextSlow >= count)
        {
            // Example: with _roundStart at 10.00 the round ends at 10.25. A frame at 10.30 keeps
            // the cadence and starts the next round at 10.25, while a frame at 10.60 is a full
            // period late and starts it at 10.60.
            var end = _roundStart + PollSeconds;
            if (now < end)
            {
                return;
            }

            // If a hitch ate more than a period, the new round starts now instead of catching up the missed slots.
            _roundStart = now - end < PollSeconds ? end : now;
            _nextSlow = 0;
        }

        // Slots are evenly spaced. With four handlers, step is 0.0625 s and handler i is due at
        // _roundStart + i × 0.0625. One frame runs every handler whose slot has passed, which can
        // be all four after a long frame.
        var step = PollSeconds / count;
        while (_nextSlow < count && now >= _roundStart + _nextSlow * step)
        {
            SlowHandlers.Run(_nextSlow++);
        }
    }

    /// <summary>
    /// Starting past any count sends the first call into the new-round branch, where _roundStart is
    /// still 0.
    /// </summary>
    private int _nextSlow = int.MaxValue; // "full" until the first round starts
    private float _roundStart;
    // A handler that fails this many times in a row, over at least this long, is switched off.
    private const int DropAfterFailures = 30;

    private const float DropAfterSeconds = 10f;
}
