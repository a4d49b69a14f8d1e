// Plain stand-in for the Unity engine's player loop, MonoBehaviour messages, coroutines and Time, written from the
// plug-in's calls; not the engine's code. EngineLoop is a stand-in only: the host's part (example, tests) calls
// Frame/Run to drive the stand-in engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static double timeAsDouble => time;
        public static float timeSinceLevelLoad => time - levelLoadTime;
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float fixedUnscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// smoothDeltaTime is the plain deltaTime in this stub; Unity smooths it over recent
        /// frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        internal static float levelLoadTime;
    }

    // Stand-in only: the frame loop the host's part drives (no such type in the engine).
    public static class EngineLoop
    {
        static readonly List<(float at, Action action)> timers = new List<(float, Action)>();
        static float fixedAccumulator;

        // Runs an action once Time.time reaches now + seconds (used by Destroy(obj, t) and Invoke).
        internal static void After(float seconds, Action action) => timers.Add((Time.time + seconds, action));

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // realtimeSinceStartup advances by the given frame step rather than by the wall clock,
            // unlike Unity, so WaitForSecondsRealtime here counts simulated frame time.
            Time.realtimeSinceStartup += deltaTime;
            // Unity clamps each frame's deltaTime to maximumDeltaTime; this stub does not, so
            // Frame(0.5f) at timeScale 1 gives deltaTime 0.5 here, where Unity would give about
            // 0.333.
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            var behaviours = MonoBehaviour.Snapshot();

            foreach (var b in behaviours)
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.RunStart();
                }
            }

            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                // fixedUnscaledTime is never advanced in this stub, unlike Unity, where it steps
                // with each fixed update.
                Time.fixedTime += Time.fixedDeltaTime;
                foreach (var b in behaviours)
                {
                    if (b.messages[(int)MonoBehaviour.Message.FixedUpdate] != null && b.started && b.isActiveAndEnabled)
                    {
                        b.Send(MonoBehaviour.Message.FixedUpdate);
                    }
                }
            }
            UnityEngine.InputSystem.InputSystem.BeginFrame();

            foreach (var b in behaviours)
            {
                if (b.messages[(int)MonoBehaviour.Message.Update] != null && b.started && b.isActiveAndEnabled)
                {
                    b.Send(MonoBehaviour.Message.Update);
                }
            }

            if (timers.Count > 0)
            {
                var due = timers.FindAll(t => t.at <= Time.time);
                timers.RemoveAll(t => t.at <= Time.time);
                foreach (var t in due)
                {
                    t.action();
                }
            }

            Coroutine.StepAll(false);

            foreach (var b in behaviours)
            {
                if (b.messages[(int)MonoBehaviour.Message.LateUpdate] != null && b.started && b.isActiveAndEnabled)
                {
                    b.Send(MonoBehaviour.Message.LateUpdate);
                }
            }

            UnityEngine.UIElements.Panel.TickAll();
            Coroutine.StepAll(true);
            Object.FlushDestroys();
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int frames = (int)Math.Ceiling(seconds / deltaTime - 1e-4);
            for (int i = 0; i < frames; i++)
            {
                Frame(deltaTime);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal enum Message
        {
            Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy
        }

        static readonly string[] MessageNames = Enum.GetNames(typeof(Message));
        static readonly Dictionary<Type, MethodInfo[]> TypeMessages = new Dictionary<Type, MethodInfo[]>();
        internal static readonly MethodCache Messages = new MethodCache();
        static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        static MonoBehaviour[] snapshot;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal MethodInfo[] messages;
        Delegate[] bound;
        internal bool awoken, started, enabledCalled;

        public bool useGUILayout { get; set; } = true;

        internal static void Register(MonoBehaviour mb)
        {
            var type = mb.GetType();
            if (!TypeMessages.TryGetValue(type, out var ms))
            {
                ms = new MethodInfo[MessageNames.Length];
                for (int i = 0; i < ms.Length; i++)
                {
                    ms[i] = Messages.Get(type, MessageNames[i]);
                }
                TypeMessages[type] = ms;
            }
            mb.messages = ms;
            all.Add(mb);
            snapshot = null;
        }

        internal static MonoBehaviour[] Snapshot()
        {
            if (snapshot == null)
            {
                all.RemoveAll(m => m.destroyed);
                snapshot = all.ToArray();
            }
            return snapshot;
        }

        // Messages are bound once per behaviour to delegates (cheap per frame); a throwing message is logged.
        internal object Send(Message message)
        {
            var m = messages[(int)message];
            if (m == null)
            {
                return null;
            }
            bound = bound ?? new Delegate[messages.Length];
            var d = bound[(int)message];
            if (d == null)
            {
                d = m.ReturnType == typeof(void)
                    ? Delegate.CreateDelegate(typeof(Action), this, m)
                    : (Delegate)(Func<object>)(() => m.Invoke(this, null));
                bound[(int)message] = d;
            }
            try
            {
                if (d is Action a)
                {
                    a();
                    return null;
                }
                return ((Func<object>)d)();
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Send(Message.Awake);
            }
            if (enabled && !enabledCalled && !destroyed && gameObject.activeInHierarchy)
            {
                enabledCalled = true;
                Send(Message.OnEnable);
            }
        }

        internal void Deactivate()
        {
            DisableOnly();
            StopAllCoroutines();
        }

        internal void DisableOnly()
        {
            if (enabledCalled)
            {
                enabledCalled = false;
                Send(Message.OnDisable);
            }
        }

        internal void RunStart()
        {
            started = true;
            if (Send(Message.Start) is IEnumerator routine)
            {
                StartCoroutine(routine);
            }
        }

        internal void RunDestroyMessage()
        {
            // OnDestroy is sent only to behaviours that were awoken (as for objects that were once active).
            if (awoken)
            {
                Send(Message.OnDestroy);
            }
            snapshot = null;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Coroutine.Running.Add(c);
            c.Step(false);
            return c;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return m?.Invoke(this, null) is IEnumerator e ? StartCoroutine(e) : null;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine?.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.Root == routine)
                {
                    c.Stop();
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToArray())
            {
                c.Stop();
            }
        }

        public void Invoke(string methodName, float time)
        {
            EngineLoop.After(time, () =>
            {
                if (this)
                {
                    GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
                }
            });
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f)
                {
                    until = Time.realtimeSinceStartup + waitTime;
                }
                if (Time.realtimeSinceStartup < until)
                {
                    return true;
                }
                until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// progress is only 0 or 1 here, and allowSceneActivation is ignored; in Unity progress
        /// moves between 0 and 1, and a scene load holds at 0.9 while allowSceneActivation is
        /// false.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Complete()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        object waitingOn;
        float waitUntil;
        int resumeFrame;
        bool endOfFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Root = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            owner.coroutines.Remove(this);
        }

        internal static void StepAll(bool endOfFrame)
        {
            if (Running.Count == 0)
            {
                return;
            }
            var list = Running.ToArray();
            foreach (var c in list)
            {
                if (!c.done && c.endOfFrame == endOfFrame)
                {
                    c.Step(true);
                }
            }
            Running.RemoveAll(c => c.done);
        }

        bool Waiting()
        {
            switch (waitingOn)
            {
                case null:
                    return Time.frameCount < resumeFrame;
                case WaitForSeconds _:
                    return Time.time < waitUntil;
                case Coroutine other:
                    return !other.done;
                case CustomYieldInstruction custom:
                    return custom.keepWaiting;
                case AsyncOperation op:
                    return !op.isDone;
                default:
                    return Time.frameCount < resumeFrame;
            }
        }

        internal void Step(bool resumed)
        {
            if (resumed)
            {
                if (!owner || !owner.gameObject.activeInHierarchy)
                {
                    Stop();
                    return;
                }
                if (Waiting())
                {
                    return;
                }
            }
            endOfFrame = false;
            waitingOn = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (done)
                {
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                var y = top.Current;
                switch (y)
                {
                    case IEnumerator nested when !(y is CustomYieldInstruction):
                        stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        waitingOn = w;
                        waitUntil = Time.time + w.seconds;
                        break;
                    case WaitForEndOfFrame _:
                        endOfFrame = true;
                        resumeFrame = Time.frameCount;
                        waitingOn = null;
                        break;
                    case Coroutine other:
                        waitingOn = other.done ? null : other;
                        resumeFrame = Time.frameCount + 1;
                        break;
                    case CustomYieldInstruction custom:
                        waitingOn = custom;
                        if (!custom.keepWaiting)
                        {
                            // Unity resumes the routine on the next frame at the earliest.
                            waitingOn = null;
                            resumeFrame = Time.frameCount + 1;
                        }
                        break;
                    default:
                        // WaitForFixedUpdate falls into this case here, so it resumes at the next
                        // frame's coroutine step after Update; Unity resumes it after the next
                        // FixedUpdate.
                        waitingOn = y is AsyncOperation ? y : null;
                        resumeFrame = Time.frameCount + 1;
                        break;
                }
                return;
            }
            Stop();
        }
    }
}
