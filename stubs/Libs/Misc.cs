// Plain stand-ins for small libraries the game ships (Cinemachine camera, Knife outlines, RSG promises,
// Unity Vivox voice), written from the plug-in's calls; not their code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace Cinemachine
{
    public struct LensSettings
    {
        public static LensSettings Default => new LensSettings { FieldOfView = 40f, NearClipPlane = 0.1f, FarClipPlane = 5000f, OrthographicSize = 10f };

        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public float Dutch;
    }

    // The live virtual camera with the highest priority drives the view.
    public class CinemachineVirtualCamera : MonoBehaviour
    {
        /// <summary>
        /// In this stub no camera reads Priority or m_Lens, so changing them moves no view, unlike
        /// Cinemachine, where the brain switches to the live virtual camera with the highest
        /// priority.
        /// </summary>
        public int Priority = 10;
        public LensSettings m_Lens = LensSettings.Default;
        public Transform Follow;
        public Transform LookAt;
    }
}

namespace Knife.HDRPOutline.Core
{
    public class OutlineObject : MonoBehaviour
    {
        // While true, no outline is drawn.
        public static bool ForceAllDisabled;
    }
}

namespace RSG
{
    public enum PromiseState
    {
        Pending,
        Rejected,
        Resolved,
    }

    public interface IPromise
    {
        PromiseState CurState { get; }
        IPromise Then(Action onResolved);
        IPromise Catch(Action<Exception> onRejected);
        void Done();
    }

    // Settles once; handlers added later run at once with the outcome.
    public class Promise : IPromise
    {
        private readonly List<Action> _resolved = new List<Action>();
        private readonly List<Action<Exception>> _rejected = new List<Action<Exception>>();
        private Exception _error;

        public PromiseState CurState { get; private set; } = PromiseState.Pending;

        public static IPromise Resolved()
        {
            var promise = new Promise();
            promise.Resolve();
            return promise;
        }

        public static IPromise Rejected(Exception ex)
        {
            var promise = new Promise();
            promise.Reject(ex);
            return promise;
        }

        public void Resolve()
        {
            // Settling twice throws InvalidOperationException in this stub, unlike RSG, which
            // throws its own PromiseStateException.
            if (CurState != PromiseState.Pending) throw new InvalidOperationException("The promise is settled already (" + CurState + ").");
            CurState = PromiseState.Resolved;
            foreach (var handler in _resolved.ToArray()) handler();
            _resolved.Clear();
            _rejected.Clear();
        }

        public void Reject(Exception ex)
        {
            if (CurState != PromiseState.Pending) throw new InvalidOperationException("The promise is settled already (" + CurState + ").");
            CurState = PromiseState.Rejected;
            _error = ex;
            foreach (var handler in _rejected.ToArray()) handler(ex);
            _resolved.Clear();
            _rejected.Clear();
        }

        public IPromise Then(Action onResolved)
        {
            var next = new Promise();
            OnSettled(() => { try { onResolved?.Invoke(); next.Resolve(); } catch (Exception e) { next.Reject(e); } }, next.Reject);
            return next;
        }

        public IPromise Catch(Action<Exception> onRejected)
        {
            var next = new Promise();
            OnSettled(next.Resolve, e => { try { onRejected?.Invoke(e); next.Resolve(); } catch (Exception inner) { next.Reject(inner); } });
            return next;
        }

        public void Done()
        {
            // An unhandled rejection throws here, at once or inside Reject, unlike RSG, where Done
            // passes it to the Promise.UnhandledException event.
            OnSettled(() => { }, e => throw new Exception("A promise was rejected and nothing caught it.", e));
        }

        private void OnSettled(Action resolved, Action<Exception> rejected)
        {
            if (CurState == PromiseState.Resolved) resolved();
            else if (CurState == PromiseState.Rejected) rejected(_error);
            else
            {
                _resolved.Add(resolved);
                _rejected.Add(rejected);
            }
        }
    }
}

// A voice participant (global: the plug-in and the game both name it plainly).
public class VivoxParticipant
{
    public string PlayerId { get; }
    public string DisplayName { get; }
    public bool IsSelf { get; }
    public bool SpeechDetected { get; set; }
    public int LocalVolume { get; private set; }

    public VivoxParticipant(string playerId, string displayName, bool isSelf)
    {
        PlayerId = playerId;
        DisplayName = displayName;
        IsSelf = isSelf;
    }

    // -50 (silent) to 50; 0 is as sent.
    public void SetLocalVolume(int volume)
    {
        LocalVolume = Math.Max(-50, Math.Min(50, volume));
    }
}

namespace Unity.Services.Vivox
{
    public interface IVivoxService
    {
        ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels { get; }
    }

    public static class VivoxService
    {
        // Null until the game logs in to the voice service (its voice adapter does, on joining a room's voice).
        public static IVivoxService Instance { get; set; }
    }

    // Stand-in only: a voice service whose channels and participants the game's voice adapter fills.
    public class StandInVivoxService : IVivoxService
    {
        private readonly Dictionary<string, List<VivoxParticipant>> _channels = new Dictionary<string, List<VivoxParticipant>>();

        public ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels =>
            new ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>>(
                _channels.ToDictionary(p => p.Key, p => p.Value.AsReadOnly()));

        public VivoxParticipant Join(string channel, VivoxParticipant participant)
        {
            if (!_channels.TryGetValue(channel, out var list)) _channels[channel] = list = new List<VivoxParticipant>();
            list.Add(participant);
            return participant;
        }

        public void Leave(string channel, string playerId)
        {
            if (_channels.TryGetValue(channel, out var list)) list.RemoveAll(p => p.PlayerId == playerId);
        }

        public void LeaveChannel(string channel)
        {
            _channels.Remove(channel);
        }
    }
}
