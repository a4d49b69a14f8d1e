/*
 * Carries the plugin's own messages over one Photon event code. Each payload is an object array:
 * the message type as a byte first, then the arguments. Senders choose the receivers (host, all,
 * others, one actor or several), and when the target is the local player the handler is called
 * directly without touching the network. Incoming events pass through OnEvent, which strips the
 * type byte and hands the sender's actor number and the arguments to the one handler registered
 * with On for that type. StartListening must run for remote messages to reach any handler.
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

        /// <summary>
        /// One handler per type; On replaces any earlier handler for the same type, and types with
        /// no handler are ignored.
        /// </summary>
        private static readonly Dictionary<Msg, Action<int, object[]>> Handlers = new Dictionary<Msg, Action<int, object[]>>();

        private static bool _listening;

        public static void On(Msg type, Action<int, object[]> handler)
        {
            Handlers[type] = handler;
        }

        public static void StartListening()
        {
            if (_listening)
            {
                return;
            }

            try
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                // Set only after the subscription succeeds, so a failed attempt can be retried and
                // a second call never subscribes twice.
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
                // The host handles its own message in place, with its actor number as sender, or
                // -1 with no local player; a null argument list becomes empty.
                Dispatch(type, PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1, data ?? new object[0]);
            }
            else
            {
                Send(type, data, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
            }
        }

        public static void ToAll(Msg type, params object[] data)
        {
            // Goes through Send, so outside a room nothing is sent and no local handler runs.
            // Photon's All group does include the sender.
            Send(type, data, new RaiseEventOptions { Receivers = ReceiverGroup.All });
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
            }
            else
            {
                Send(type, data, new RaiseEventOptions { TargetActors = new[] { actor } });
            }
        }

        public static void ToOtherActors(IEnumerable<int> actors, Msg type, params object[] data)
        {
            int me = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
            List<int> targets = new List<int>();
            foreach (int a in actors)
            {
                // Drops the local player, non-positive numbers and repeats. For example, actors 3,
                // 3, 0, 5 with local actor 5 leave only 3, and an empty result sends nothing.
                if (a != me && a > 0 && !targets.Contains(a)) targets.Add(a);
            }

            if (targets.Count > 0)
            {
                Send(type, data, new RaiseEventOptions { TargetActors = targets.ToArray() });
            }
        }

        private static void Send(Msg type, object[] data, RaiseEventOptions options)
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    return;
                }

                // One slot more than the arguments, for the leading type byte; null data yields a
                // one-element payload.
                object[] payload = new object[(data != null ? data.Length : 0) + 1];
                payload[0] = (byte)type;
                if (data != null)
                {
                    Array.Copy(data, 0, payload, 1, data.Length);
                }

                PhotonNetwork.RaiseEvent(EventCode, payload, options, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Log.Failure("Sending a Void Crew Fleet message (" + type + ")", e);
            }
        }

        private static void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != EventCode)
            {
                return;
            }

            object[] payload = photonEvent.CustomData as object[];
            if (payload == null || payload.Length == 0 || !(payload[0] is byte))
            {
                return;
            }

            object[] data = new object[payload.Length - 1];
            Array.Copy(payload, 1, data, 0, data.Length);
            // The sender is the actor number Photon reports for the raising client; a type byte
            // with no registered handler is ignored by Dispatch.
            Dispatch((Msg)(byte)payload[0], photonEvent.Sender, data);
        }

        private static void Dispatch(Msg type, int sender, object[] data)
        {
            Action<int, object[]> handler;
            if (!Handlers.TryGetValue(type, out handler))
            {
                return;
            }

            try
            {
                // Handler exceptions are counted per message type through Log.Failure rather than
                // passed on to the caller.
                handler(sender, data);
            }
            catch (Exception e)
            {
                Log.Failure("Handling a Void Crew Fleet message (" + type + ")", e);
            }
        }

        public static bool FromHost(int sender)
        {
            // Compares with whoever is master now, so after a host change, messages from the
            // former host no longer pass.
            Player master = PhotonNetwork.MasterClient;
            return master != null && master.ActorNumber == sender;
        }

        public static T Get<T>(object[] data, int index, T fallback)
        {
            // Returns the fallback for null data, an out-of-range index, a null element or a value
            // of another runtime type. For example, a boxed int asked for as long falls back.
            if (data == null || index < 0 || index >= data.Length || !(data[index] is T))
            {
                return fallback;
            }

            return (T)data[index];
        }
    }
}
