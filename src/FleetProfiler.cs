/*
 * When the Profile setting is on, Install adds a Begin prefix and an End finalizer to every hook
 * that Patcher reports. These push and pop a per-thread stack of start marks, so nested patched
 * calls are each timed on their own. Measure times periodic handlers by the same clock. Add totals
 * each method's ticks, calls, peak and bytes under one lock. Frame is called each frame and counts
 * frames; once ten seconds have passed, Report logs the 25 costliest rows, resets their totals and
 * starts a new window. Calibrate first measures the cost of an empty patched call, which is then
 * taken off the patch rows only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet
{
    /// <summary>
    /// Where the plugin's time goes: every applied patch and every periodic handler is
    /// timed, and a report is logged every ten seconds. Off unless the Profile setting
    /// is on.
    ///
    /// Cost is by ticks; allocations are the heap's growth during each call, and the
    /// collections over the whole window are counted on the report's first line.
    /// </summary>
    internal static class FleetProfiler
    {
        private const float WindowSeconds = 10f;
        /// <summary>
        /// WarmUp calls are discarded before the Calls calls that are actually averaged.
        /// </summary>
        private const int WarmUp = 2000;
        private const int Calls = 20000;

        private static readonly object Gate = new object();
        private static readonly Dictionary<MethodBase, Stat> Stats = new Dictionary<MethodBase, Stat>();

        /// <summary>
        /// Each thread gets its own stack. It is created lazily in Begin, because a ThreadStatic
        /// field initializer would only run on the first thread.
        /// </summary>
        [ThreadStatic]
        private static Stack<Start> _starts;
        private static bool _on;
        private static float _windowStart;
        private static int _frames;
        private static float _worstFrame;
        private static int _collections;
        private static long _overheadTicks;

        public static bool On { get { return _on; } }

        public static void Install(Harmony harmony)
        {
            // Installs only once, and only with a Harmony instance and the setting bound and on.
            if (_on || harmony == null || Settings.Profile == null || !Settings.Profile.Value) return;
            var begin = new HarmonyMethod(typeof(FleetProfiler).GetMethod(
                "Begin", BindingFlags.Static | BindingFlags.NonPublic));
            var end = new HarmonyMethod(typeof(FleetProfiler).GetMethod(
                "End", BindingFlags.Static | BindingFlags.NonPublic));
            int count = 0;
            foreach (MethodInfo original in Patcher.AppliedHooks())
            {
                // A hook that can't be patched is warned about and skipped; count only includes
                // successes.
                try { harmony.Patch(original, prefix: begin, finalizer: end); ++count; }
                catch (Exception exception)
                { Log.Warn("Profiler: can't time " + original.DeclaringType.Name + "." + original.Name
                                + ": " + exception.Message); }
            }
            Calibrate(harmony, begin, end);
            _on = true;
            StartWindow();
            Log.Info("Profiler on: timing " + count + " patch methods and every periodic handler; the timer's own cost of "
                          + (_overheadTicks * 1e6 / Stopwatch.Frequency).ToString("0.000")
                          + " µs per patch call is taken off; allocations are the heap's growth during each call.");
        }

        /// <summary>
        /// Measures the timer on an empty method it patches and unpatches again: after a
        /// warm-up, the average time of an empty call is the fixed cost every patched call
        /// also pays, and it is taken off the patch methods' figures in the report.
        /// </summary>
        private static void Calibrate(Harmony harmony, HarmonyMethod begin, HarmonyMethod end)
        {
            try
            {
                MethodInfo probe = typeof(FleetProfiler).GetMethod(
                    "Probe", BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(probe, prefix: begin, finalizer: end);
                for (int warmup = 0; warmup < WarmUp; warmup++) Probe();
                lock (Gate)
                {
                    // Resetting after the warm-up keeps first-call and JIT costs out of the
                    // average.
                    if (Stats.TryGetValue(probe, out Stat warmed))
                    { warmed.Ticks = 0; warmed.Calls = 0; warmed.MaxTicks = 0; }
                }
                for (int i = 0; i < Calls; i++) Probe();
                lock (Gate)
                {
                    if (Stats.TryGetValue(probe, out Stat measured) && measured.Calls > 0)
                        _overheadTicks = measured.Ticks / measured.Calls;
                    Stats.Remove(probe);
                }
                // Only this Harmony instance's patches on the probe are removed.
                harmony.Unpatch(probe, HarmonyPatchType.All, harmony.Id);
            }
            catch (Exception exception)
            { Log.Warn("Profiler: couldn't measure the timer's own cost: " + exception.Message); }
        }

        /// <summary>
        /// NoInlining keeps Probe a real call that Harmony can patch and time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Probe() { }

        private static void Begin()
        {
            if (_starts == null) _starts = new Stack<Start>();
            // A stack pairs each End with the Begin of its own call when patched calls nest.
            _starts.Push(Mark());
        }

        private static Exception End(MethodBase __originalMethod, Exception __exception)
        {
            // The timestamp is taken first, so the bookkeeping below isn't counted in the call.
            long stopped = Stopwatch.GetTimestamp();
            // An End with no matching Begin records nothing.
            if (_starts != null && _starts.Count > 0)
            {
                Start start = _starts.Pop();
                Add(__originalMethod, true, stopped - start.Ticks, Allocated(start));
            }
            return __exception;
        }

        /// <summary>
        /// Runs a handler under the same clock as the patch methods, named for the
        /// handler's method. Its figures are not corrected for the timer's own cost.
        /// </summary>
        public static void Measure(Action handler)
        {
            Start start = Mark();
            // finally records the time even when the handler throws; the exception still goes to
            // the caller.
            try { handler(); }
            finally
            {
                long elapsed = Stopwatch.GetTimestamp() - start.Ticks;
                // Rows are keyed by handler.Method, so handlers sharing one method share one row;
                // Patch is false, so no overhead is subtracted.
                Add(handler.Method, false, elapsed, Allocated(start));
            }
        }

        private static Start Mark()
        {
            // The heap and collection readings come before the timestamp, so their own cost stays
            // outside the timed span.
            var start = new Start { Collections = GC.CollectionCount(0), Heap = GC.GetTotalMemory(false) };
            start.Ticks = Stopwatch.GetTimestamp();
            return start;
        }

        /// <summary>
        /// The heap's growth across the call, or nothing when a collection ran inside it:
        /// the heap then shrank by whatever it freed, and the difference would stop
        /// meaning what the column says. The window's collections are on the report's
        /// first line, so they're not lost for leaving this column blank.
        /// </summary>
        private static long Allocated(Start start)
        {
            long bytes = GC.GetTotalMemory(false) - start.Heap;
            // For example, a heap going from 1000 to 1500 bytes with no collection gives 500; if
            // the collection count changed, 0.
            return GC.CollectionCount(0) == start.Collections ? bytes : 0;
        }

        private static void Add(MethodBase method, bool patch, long ticks, long bytes)
        {
            lock (Gate)
            {
                // A row is named "Type.Method", and its Patch flag is fixed when the row is first
                // created.
                if (!Stats.TryGetValue(method, out Stat stat))
                    Stats[method] = stat = new Stat
                    {
                        Name = method.DeclaringType.Name + "." + method.Name, Patch = patch };
                stat.Ticks += ticks;
                stat.Calls += 1;
                if (ticks > stat.MaxTicks) stat.MaxTicks = ticks;
                // Zero or negative growth adds nothing.
                if (bytes > 0) stat.Bytes += bytes;
            }
        }

        public static void Frame()
        {
            if (!_on) return;
            _frames += 1;
            // Unscaled time keeps the game's time scale from distorting frame and window lengths.
            if (Time.unscaledDeltaTime > _worstFrame) _worstFrame = Time.unscaledDeltaTime;
            float seconds = Time.unscaledTime - _windowStart;
            if (seconds < WindowSeconds) return;
            // A failed report is logged and the window still restarts, so the failure isn't
            // retried every frame.
            try { Report(seconds); }
            catch (Exception exception) { Log.Failure("Profiler report", exception); }
            StartWindow();
        }

        private static void StartWindow()
        {
            _windowStart = Time.unscaledTime;
            _frames = 0;
            _worstFrame = 0;
            // The baseline for the collection count shown on the report's first line.
            _collections = GC.CollectionCount(0);
        }

        private static void Report(float seconds)
        {
            var rows = new List<Stat>();
            lock (Gate)
            {
                foreach (Stat stat in Stats.Values)
                {
                    if (stat.Calls == 0) continue;
                    // For example, 500 calls totalling 3000 ticks with an overhead of 2 give 3000
                    // - 1000 = 2000. A peak is a single call, so it loses one overhead. Both are
                    // floored at 0.
                    long ticks = stat.Patch ? Math.Max(0, stat.Ticks - stat.Calls * _overheadTicks) : stat.Ticks;
                    long peak = stat.Patch ? Math.Max(0, stat.MaxTicks - _overheadTicks) : stat.MaxTicks;
                    rows.Add(new Stat { Name = stat.Name, Patch = stat.Patch, Ticks = ticks,
                                        MaxTicks = peak, Bytes = stat.Bytes, Calls = stat.Calls });
                    // Totals are reset in place and the rows stay in the dictionary; rows with no
                    // calls in the next window are skipped.
                    stat.Ticks = 0;
                    stat.MaxTicks = 0;
                    stat.Bytes = 0;
                    stat.Calls = 0;
                }
            }
            // Converts stopwatch ticks to milliseconds.
            double milliseconds = 1000.0 / Stopwatch.Frequency;
            double fps = _frames / (double)seconds;
            // AutoTest rows are left out of the fleet total but are still listed, marked as
            // self-test.
            double fleetMs = rows.Where(s => !s.Name.StartsWith("AutoTest.", StringComparison.Ordinal))
                                 .Sum(s => s.Ticks) * milliseconds / seconds;
            double kilobytes = rows.Sum(s => s.Bytes) / 1024.0 / seconds;
            var text = new System.Text.StringBuilder();
            text.AppendLine("Profiler, last " + seconds.ToString("0") + " s: " + fps.ToString("0") + " fps (worst frame "
                            + (_worstFrame * 1000f).ToString("0") + " ms), "
                            + (GC.CollectionCount(0) - _collections) + " garbage collections. Fleet code: "
                            + fleetMs.ToString("0.00") + " ms per second, "
                            + (fps > 0 ? (fleetMs / fps).ToString("0.000") : "?") + " ms per frame, "
                            + kilobytes.ToString("0.0") + " KB allocated per second. "
                            + (GameSessionManager.InHub ? "Hub" : "Mission") + ", "
                            + FleetShips.All.Count + " ships, "
                            + (PhotonNetwork.CurrentRoom == null ? 0 : PhotonNetwork.CurrentRoom.PlayerCount)
                            + " players.");
            // Sorted by the corrected ticks, so the overhead correction affects which rows make
            // the top 25.
            foreach (Stat stat in rows.OrderByDescending(s => s.Ticks).Take(25))
                text.AppendLine("  " + (stat.Ticks * milliseconds / seconds).ToString("0.000") + " ms/s  "
                                + (stat.Calls / seconds).ToString("0") + " calls/s  max "
                                + (stat.MaxTicks * milliseconds).ToString("0.00") + " ms  "
                                + (stat.Bytes / 1024.0 / seconds).ToString("0.0") + " KB/s  " + stat.Name
                                + (stat.Name.StartsWith("AutoTest.", StringComparison.Ordinal) ? " (self-test, not counted)" : ""));
            Log.Info(text.ToString());
        }

        /// <summary>
        /// A class, so the rows in the dictionary are updated in place by Add.
        /// </summary>
        private sealed class Stat
        {
            public string Name;
            public bool Patch;
            public long Ticks;
            public long MaxTicks;
            public long Bytes;
            public int Calls;
        }

        private struct Start
        {
            public long Ticks;
            public long Heap;
            public int Collections;
        }
    }
}
