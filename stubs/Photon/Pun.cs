// Plain stand-in for Photon's Unity networking (Photon.Pun), written from the plug-in's calls; not Photon's code.
// One real local client; events and RPCs it sends go to the outbox of PhotonHost and, when their receivers
// include this client, through the same receive path as events from other players.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
    }

    public enum OwnershipOption
    {
        Fixed,
        Takeover,
        Request,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        private readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }

        public double SentServerTime => (uint)timeInt / 1000.0;
        public int SentServerTimestamp => timeInt;
        public double timestamp => SentServerTime;

        public override string ToString() => "[PhotonMessageInfo: Sender='" + Sender + "' Time=" + SentServerTime + "]";
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public class PhotonStream
    {
        private readonly List<object> _data;
        private int _read;

        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
        public int Count => _data.Count;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            _data = incomingData != null ? new List<object>(incomingData) : new List<object>();
        }

        /// <summary>
        /// Writing to a stream in read mode is dropped silently here, and reading from a stream in
        /// write mode silently gives null; PUN logs an error in both cases.
        /// </summary>
        public void SendNext(object obj)
        {
            if (IsWriting) _data.Add(obj);
        }

        public object ReceiveNext() => IsReading && _read < _data.Count ? _data[_read++] : null;
        public object PeekNext() => IsReading && _read < _data.Count ? _data[_read] : null;
        public object[] ToArray() => _data.ToArray();
    }

    public static class PhotonNetwork
    {
        public const byte RpcEventCode = 200;
        public const byte OwnershipRequestEventCode = 209;
        public const byte OwnershipTransferEventCode = 210;

        private static readonly Queue<EventData> Held = new Queue<EventData>();
        private static bool _queueRunning = true;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        static PhotonNetwork()
        {
            // PUN's own handler comes first, before anything the game or the plug-in adds.
            NetworkingClient.EventReceived += OnEvent;
        }

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static bool InRoom => NetworkingClient.InRoom;
        public static bool IsConnected => NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => NetworkingClient.IsConnectedAndReady;
        public static ClientState NetworkClientState => NetworkingClient.State;
        public static Player MasterClient => InRoom ? CurrentRoom.GetPlayer(CurrentRoom.MasterClientId) : null;
        public static bool IsMasterClient => InRoom && LocalPlayer != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        public static Player[] PlayerList =>
            InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];

        public static Player[] PlayerListOthers =>
            PlayerList.Where(p => !p.IsLocal).ToArray();

        public static string NickName
        {
            get => LocalPlayer?.NickName;
            set { if (LocalPlayer != null) LocalPlayer.NickName = value; }
        }

        // Milliseconds from the frame loop's real-time clock; wraps like the server's int clock.
        public static int ServerTimestamp => unchecked((int)(long)(UnityEngine.Time.realtimeSinceStartup * 1000.0));
        /// <summary>
        /// This and ServerTimestamp both come from this process's own clock, so no server-synced
        /// offset is applied as in PUN.
        /// </summary>
        public static double Time => (uint)ServerTimestamp / 1000.0;

        // While false, received events wait; setting it true hands them on in order.
        public static bool IsMessageQueueRunning
        {
            get => _queueRunning;
            set
            {
                // Held events are handed on at once inside this setter, while PUN dispatches them
                // in its later network updates.
                _queueRunning = value;
                while (_queueRunning && Held.Count > 0) NetworkingClient.Receive(Held.Dequeue());
            }
        }

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);
        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Unlike PUN, event codes of 200 and above are accepted here, and a call outside a
            // room returns false without the warning PUN logs.
            if (!InRoom) return false;
            var options = raiseEventOptions ?? RaiseEventOptions.Default;
            PhotonHost.Outbox.Add(new PhotonHost.Sent
            {
                Kind = PhotonHost.SentKind.Event,
                Code = eventCode,
                Content = eventContent,
                Receivers = options.Receivers,
                TargetActors = options.TargetActors,
                Caching = options.CachingOption,
                Reliable = sendOptions.Reliability,
            });
            bool toSelf = options.TargetActors != null
                ? options.TargetActors.Contains(LocalPlayer.ActorNumber)
                : options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            // An event whose receivers include this client is received right away, inside this
            // call; in PUN it comes back through the server in a later update.
            if (toSelf) Receive(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        // The receive path: events wait while the message queue is stopped.
        internal static void Receive(EventData photonEvent)
        {
            if (!_queueRunning)
            {
                Held.Enqueue(photonEvent);
                return;
            }
            NetworkingClient.Receive(photonEvent);
        }

        // PUN's own handling of a received event: RPCs and ownership changes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnEvent(EventData photonEvent)
        {
            var sender = CurrentRoom?.GetPlayer(photonEvent.Sender);
            switch (photonEvent.Code)
            {
                case RpcEventCode:
                    if (photonEvent.CustomData is Hashtable rpcData) ExecuteRpc(rpcData, sender);
                    break;
                case OwnershipRequestEventCode:
                    if (photonEvent.CustomData is int[] request && request.Length > 0)
                    {
                        var view = PhotonView.Find(request[0]);
                        // A request for a view whose option is Request is dropped here; PUN passes
                        // it on to its ownership callbacks, which decide whether to hand the view
                        // over.
                        if (view != null && view.OwnershipTransfer == OwnershipOption.Takeover) view.SetOwnerInternal(photonEvent.Sender);
                    }
                    break;
                case OwnershipTransferEventCode:
                    if (photonEvent.CustomData is int[] transfer && transfer.Length > 1)
                    {
                        var view = PhotonView.Find(transfer[0]);
                        if (view != null) view.SetOwnerInternal(transfer[1]);
                    }
                    break;
            }
        }

        // Runs the [PunRPC] method named in rpcData on the components of the view (key 0: view id,
        // 2: server timestamp, 3: method name, 4: arguments).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || !(rpcData[(byte)0] is int viewId)) return;
            var view = PhotonView.Find(viewId);
            string methodName = rpcData[(byte)3] as string;
            if (view == null)
            {
                UnityEngine.Debug.LogWarning("Received RPC \"" + methodName + "\" for view " + viewId + ", which doesn't exist here.");
                return;
            }
            object[] args = rpcData[(byte)4] as object[] ?? new object[0];
            int sent = rpcData[(byte)2] is int t ? t : ServerTimestamp;
            var info = new PhotonMessageInfo(sender, sent, view);
            int calls = 0;
            foreach (var behaviour in view.GetComponents<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                var method = FindRpc(behaviour.GetType(), methodName, args, out bool takesInfo);
                if (method == null) continue;
                calls++;
                object[] callArgs = args;
                if (takesInfo)
                {
                    callArgs = new object[args.Length + 1];
                    Array.Copy(args, callArgs, args.Length);
                    callArgs[args.Length] = info;
                }
                object result;
                try { result = method.Invoke(behaviour, callArgs); }
                catch (TargetInvocationException e)
                {
                    // The RPC method's own exception goes on to the caller, as from a direct call.
                    if (e.InnerException != null) ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
                if (result is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            // A missing method is only a warning in this stub; PUN logs it as an error.
            if (calls == 0)
                UnityEngine.Debug.LogWarning("RPC \"" + methodName + "\" with " + args.Length + " arguments has no [PunRPC] method on view " + viewId + ".");
        }

        private static MethodInfo FindRpc(Type type, string name, object[] args, out bool takesInfo)
        {
            takesInfo = false;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != name || !method.IsDefined(typeof(PunRPC), true)) continue;
                    var parameters = method.GetParameters();
                    bool info = parameters.Length == args.Length + 1 && parameters[args.Length].ParameterType == typeof(PhotonMessageInfo);
                    if (parameters.Length != args.Length && !info) continue;
                    bool fits = true;
                    for (int i = 0; i < args.Length && fits; i++)
                        fits = args[i] == null ? !parameters[i].ParameterType.IsValueType : parameters[i].ParameterType.IsInstanceOfType(args[i]);
                    if (!fits) continue;
                    takesInfo = info;
                    return method;
                }
            }
            return null;
        }

        internal static void SendRoomPropertiesUpdate(Room room, Hashtable changed)
        {
            if (room != CurrentRoom) return;
            ForEachTarget<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(changed));
        }

        internal static void SendPlayerPropertiesUpdate(Player player, Hashtable changed)
        {
            if (CurrentRoom == null || CurrentRoom.GetPlayer(player.ActorNumber) != player) return;
            ForEachTarget<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(player, changed));
        }

        internal static void ForEachTarget<T>(Action<T> call) where T : class => NetworkingClient.ForEachTarget(call);
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly List<PhotonView> Views = new List<PhotonView>();

        private int _viewId;
        public int OwnerActorNr;
        public int CreatorActorNr;
        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;
        // What this view last sent in its serialization; null makes the next one go out in full.
        protected internal object[] lastOnSerializeDataSent;

        public PhotonView()
        {
            Views.Add(this);
        }

        // A copy made without the constructor (Instantiate) is listed when the engine wakes it.
        private void Awake()
        {
            if (!Views.Contains(this)) Views.Add(this);
        }

        public int ViewID
        {
            get => _viewId;
            // Any id can be set at any time here, and the view list does not change. PUN's setter
            // registers the view under its new id. It also warns and keeps the old id when a view
            // that already has a non-zero id is given another non-zero one.
            set => _viewId = value;
        }

        public bool IsRoomView => OwnerActorNr == 0;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        // The owner controls the view; a room view is controlled by the master client.
        public int ControllerActorNr => OwnerActorNr != 0 ? OwnerActorNr : PhotonNetwork.CurrentRoom?.MasterClientId ?? 0;
        public Player Controller => PhotonNetwork.CurrentRoom?.GetPlayer(ControllerActorNr);
        public bool AmOwner => PhotonNetwork.LocalPlayer != null && (OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber || (IsRoomView && PhotonNetwork.IsMasterClient));
        public bool AmController => PhotonNetwork.LocalPlayer != null && ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public bool IsMine => AmController;

        // The live view with that id, or null.
        public static PhotonView Find(int viewID)
        {
            Views.RemoveAll(v => v == null);
            return Views.FirstOrDefault(v => v.ViewID == viewID && viewID != 0);
        }

        public static PhotonView Get(Component component) => component != null ? component.GetComponentInParent<PhotonView>() : null;

        public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner != null ? newOwner.ActorNumber : 0);

        public void TransferOwnership(int newOwnerId)
        {
            SetOwnerInternal(newOwnerId);
            PhotonHost.Outbox.Add(new PhotonHost.Sent
            {
                Kind = PhotonHost.SentKind.Event,
                Code = PhotonNetwork.OwnershipTransferEventCode,
                Content = new[] { ViewID, newOwnerId },
                Receivers = ReceiverGroup.All,
                Reliable = true,
            });
        }

        internal void SetOwnerInternal(int actor)
        {
            OwnerActorNr = actor;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // The ViaServer targets also run locally at once here; PUN sends them through the
            // server first and runs them when they come back.
            bool toSelf = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                || target == RpcTarget.AllBufferedViaServer || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            Send(methodName, parameters, target, null, toSelf);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            Send(methodName, parameters, null, targetPlayer, targetPlayer != null && targetPlayer.IsLocal);
        }

        private void Send(string methodName, object[] parameters, RpcTarget? target, Player player, bool toSelf)
        {
            if (!PhotonNetwork.InRoom) return;
            var rpcData = PhotonHost.RpcData(this, methodName, parameters);
            PhotonHost.Outbox.Add(new PhotonHost.Sent
            {
                Kind = PhotonHost.SentKind.Rpc,
                Code = PhotonNetwork.RpcEventCode,
                Method = methodName,
                ViewId = ViewID,
                Content = rpcData,
                Args = parameters ?? new object[0],
                Target = target,
                TargetActors = player != null ? new[] { player.ActorNumber } : null,
                Reliable = true,
            });
            if (toSelf) PhotonNetwork.ExecuteRpc(rpcData, PhotonNetwork.LocalPlayer);
        }

        public override string ToString() => "View " + ViewID + " on " + name + " (owner " + OwnerActorNr + ")";
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _view;

        public PhotonView photonView
        {
            get
            {
                if (_view == null) _view = PhotonView.Get(this);
                return _view;
            }
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
