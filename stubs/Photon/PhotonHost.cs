// Stand-in only: no part of Photon. The host's part (example program, tests) plays the network with it: it
// connects the one local client, makes or joins a room, adds and removes the other players, switches the
// master client, delivers their events, RPCs and property writes through the local receive path, and reads
// what this client sent (Outbox).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonHost
    {
        public enum SentKind
        {
            Event,
            Rpc,
        }

        // One event or RPC this client sent.
        public class Sent
        {
            public SentKind Kind;
            public byte Code;
            public string Method;
            public int ViewId;
            public object Content;
            public object[] Args;
            public ReceiverGroup Receivers;
            public int[] TargetActors;
            public RpcTarget? Target;
            public EventCaching Caching;
            public bool Reliable;

            public override string ToString() => Kind == SentKind.Rpc
                ? "RPC " + Method + " on view " + ViewId + " to " + (Target?.ToString() ?? "actor " + string.Join(",", TargetActors ?? new int[0]))
                : "Event " + Code + " to " + (TargetActors != null ? "actors " + string.Join(",", TargetActors) : Receivers.ToString());
        }

        public static List<Sent> Outbox { get; } = new List<Sent>();

        private static LoadBalancingClient Client => PhotonNetwork.NetworkingClient;

        public static void Connect(string nickName)
        {
            Client.LocalPlayer = new Player(nickName, -1, true);
            Client.State = ClientState.ConnectedToMasterServer;
            PhotonNetwork.ForEachTarget<IConnectionCallbacks>(t => t.OnConnected());
            PhotonNetwork.ForEachTarget<IConnectionCallbacks>(t => t.OnConnectedToMaster());
        }

        // The local player makes the room: actor 1 and master client.
        public static Room CreateRoom(string name, int maxPlayers, Hashtable properties = null)
        {
            EnsureConnected();
            var room = new Room(name, maxPlayers, properties);
            Client.LocalPlayer.ActorNumber = 1;
            room.AddPlayer(Client.LocalPlayer);
            room.MasterClientId = 1;
            Client.CurrentRoom = room;
            Client.State = ClientState.Joined;
            PhotonNetwork.ForEachTarget<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            PhotonNetwork.ForEachTarget<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            return room;
        }

        // The local player joins another player's room as a client (the master is made first).
        public static Room JoinRoomAsClient(string name, int maxPlayers, int masterActor, string masterNickName, int localActor,
            Hashtable roomProperties = null)
        {
            if (masterActor == localActor) throw new ArgumentException("The master and the local player need different actor numbers.");
            EnsureConnected();
            var room = new Room(name, maxPlayers, roomProperties);
            room.AddPlayer(new Player(masterNickName, masterActor, false));
            room.MasterClientId = masterActor;
            Client.LocalPlayer.ActorNumber = localActor;
            room.AddPlayer(Client.LocalPlayer);
            Client.CurrentRoom = room;
            Client.State = ClientState.Joined;
            PhotonNetwork.ForEachTarget<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            return room;
        }

        public static Player AddPlayer(int actor, string nickName, Hashtable properties = null)
        {
            var room = RequireRoom();
            if (room.Players.ContainsKey(actor)) throw new ArgumentException("Actor " + actor + " is in the room already.");
            var player = new Player(nickName, actor, false);
            if (properties != null) PropertyTable.Merge(player.CustomProperties, properties);
            room.AddPlayer(player);
            PhotonNetwork.ForEachTarget<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(player));
            return player;
        }

        // The player leaves; when it was the master, the player with the lowest actor number takes over.
        public static void RemovePlayer(int actor)
        {
            var room = RequireRoom();
            var player = room.GetPlayer(actor);
            if (player == null || player.IsLocal) throw new ArgumentException("Actor " + actor + " is no other player in the room.");
            room.RemovePlayer(actor);
            PhotonNetwork.ForEachTarget<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(player));
            if (room.MasterClientId == actor && room.Players.Count > 0) SetMaster(room.Players.Keys.Min());
        }

        public static void SetMaster(int actor)
        {
            var room = RequireRoom();
            var player = room.GetPlayer(actor) ?? throw new ArgumentException("Actor " + actor + " is not in the room.");
            room.MasterClientId = actor;
            PhotonNetwork.ForEachTarget<IInRoomCallbacks>(t => t.OnMasterClientSwitched(player));
        }

        public static void LeaveRoom()
        {
            if (Client.CurrentRoom == null) return;
            Client.CurrentRoom.RemovePlayer(Client.LocalPlayer.ActorNumber);
            Client.CurrentRoom = null;
            Client.LocalPlayer.ActorNumber = -1;
            Client.LocalPlayer.CustomProperties.Clear();
            Client.State = ClientState.ConnectedToMasterServer;
            PhotonNetwork.ForEachTarget<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        // An event that another player raised arrives here.
        public static void Deliver(int senderActor, byte eventCode, object content)
        {
            RequireRoom();
            PhotonNetwork.Receive(new EventData { Code = eventCode, CustomData = content, Sender = senderActor });
        }

        // An RPC that another player sent to this view arrives here (as the RPC event, then ExecuteRpc).
        public static void DeliverRpc(PhotonView view, string methodName, int senderActor, params object[] args)
        {
            Deliver(senderActor, PhotonNetwork.RpcEventCode, RpcData(view, methodName, args));
        }

        // Another client writes room properties.
        public static void SetRoomPropertiesAs(int actor, Hashtable properties)
        {
            var room = RequireRoom();
            if (room.GetPlayer(actor) == null) throw new ArgumentException("Actor " + actor + " is not in the room.");
            var changed = PropertyTable.Merge(room.CustomProperties, properties);
            PhotonNetwork.SendRoomPropertiesUpdate(room, changed);
        }

        // Another client writes its own (or another player's) properties.
        public static void SetPlayerPropertiesAs(int actor, Hashtable properties)
        {
            var room = RequireRoom();
            var player = room.GetPlayer(actor) ?? throw new ArgumentException("Actor " + actor + " is not in the room.");
            var changed = PropertyTable.Merge(player.CustomProperties, properties);
            PhotonNetwork.SendPlayerPropertiesUpdate(player, changed);
        }

        // The RPC content: view id (0), server timestamp (2), method name (3), arguments (4).
        internal static Hashtable RpcData(PhotonView view, string methodName, object[] args)
        {
            var data = new Hashtable { { (byte)0, view != null ? view.ViewID : 0 }, { (byte)2, PhotonNetwork.ServerTimestamp }, { (byte)3, methodName } };
            if (args != null && args.Length > 0) data[(byte)4] = args;
            return data;
        }

        private static void EnsureConnected()
        {
            if (Client.LocalPlayer == null) Connect("Player");
            if (Client.CurrentRoom != null) throw new InvalidOperationException("The local player is in room " + Client.CurrentRoom.Name + " already.");
        }

        private static Room RequireRoom() =>
            Client.CurrentRoom ?? throw new InvalidOperationException("The local player is in no room.");
    }
}
