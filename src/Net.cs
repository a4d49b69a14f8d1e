/*
 * Carries mod messages between players as one Photon custom event whose payload starts with the
 * Msg value as a byte, followed by the caller's data. Received events are unpacked and passed,
 * with the sender's actor number, to the one handler registered for that Msg. Messages meant for
 * the local player are dispatched directly instead of being sent. Remote messages arrive only
 * after StartListening has run.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace VoidCrewFleet
{
    internal static class Net
    {
        public const byte EventCode = 173;

        static readonly Dictionary<Msg, Action<int, object[]>> Handlers = new Dictionary<Msg, Action<int, object[]>>();

        /// <summary>
        /// Set only after the subscription succeeds, so a failed attempt is retried on the next
        /// call, and a second call never subscribes again and delivers each message twice.
        /// </summary>
        static bool _listening;

        public static void On(Msg type, Action<int, object[]> handler)
        {
            Handlers[type] = handler;
        }

        public static void StartListening()
        {
            if (_listening) return;
            try
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _listening = true;
            }
            catch (Exception e)
            {
                Log.Failure("Listening for Void Crew Fleet messages", e);
            }
        }

        public static void ToHost(Msg type, params object[] data)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                // On the host, its own ToHost messages never touch the network; a null data array
                // becomes an empty one so the handler never sees null.
                Dispatch(type, PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1, data ?? new object[0]);
                return;
            }
            Send(type, data, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        }

        public static void ToOthers(Msg type, params object[] data)
        {
            Send(type, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others });
        }

        public static void ToActor(int actor, Msg type, params object[] data)
        {
            if (PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == actor)
            {
                Dispatch(type, actor, data ?? new object[0]);
                return;
            }
            Send(type, data, new RaiseEventOptions { TargetActors = new[] { actor } });
        }

        public static void ToOtherActors(IEnumerable<int> actors, Msg type, params object[] data)
        {
            int self = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            var targets = new List<int>();
            // Skips the local player, actor numbers of zero or below, and repeats: actors {3, 5,
            // 3, 0} with self 5 give {3}. When nothing is left, no event is sent, and unlike
            // ToActor the local player is never dispatched to.
            foreach (int a in actors)
                if (a != self && a > 0 && !targets.Contains(a)) targets.Add(a);
            if (targets.Count > 0)
                Send(type, data, new RaiseEventOptions { TargetActors = targets.ToArray() });
        }

        static void Send(Msg type, object[] data, RaiseEventOptions options)
        {
            try
            {
                if (!PhotonNetwork.InRoom) return;
                object[] contents = new object[(data != null ? data.Length : 0) + 1];
                // ToOthers(Msg.Notice, "hi") sends {(byte)Msg.Notice, "hi"}, reliably.
                contents[0] = (byte)type;
                if (data != null) Array.Copy(data, 0, contents, 1, data.Length);
                PhotonNetwork.RaiseEvent(EventCode, contents, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Log.Failure("Sending a Void Crew Fleet message (" + type + ")", e);
            }
        }

        static void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != EventCode) return;
            object[] data = photonEvent.CustomData as object[];
            if (data == null || data.Length == 0 || !(data[0] is byte)) return;
            // Strips the type byte so that a handler's data[0] is the first value the sender
            // passed.
            var rest = new object[data.Length - 1];
            Array.Copy(data, 1, rest, 0, rest.Length);
            Dispatch((Msg)(byte)data[0], photonEvent.Sender, rest);
        }

        static void Dispatch(Msg type, int sender, object[] data)
        {
            Action<int, object[]> handler;
            if (!Handlers.TryGetValue(type, out handler)) return;
            // Handler exceptions are logged and swallowed here, so they reach neither Photon's
            // event callback nor a local sender.
            try
            {
                handler(sender, data);
            }
            catch (Exception e)
            {
                Log.Failure("Handling a Void Crew Fleet message (" + type + ")", e);
            }
        }

        public static bool FromHost(int sender)
        {
            Player host = PhotonNetwork.MasterClient;
            return host != null && host.ActorNumber == sender;
        }

        public static T Get<T>(object[] data, int index, T fallback = default)
        {
            // A null element or one of another type returns the fallback; nothing is converted, so
            // an int where a long is asked for also gives the fallback.
            if (data == null || index < 0 || index >= data.Length || !(data[index] is T)) return fallback;
            return (T)data[index];
        }
    }
}
