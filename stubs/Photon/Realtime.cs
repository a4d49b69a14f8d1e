// Plain stand-in for Photon's realtime layer (Photon.Realtime), written from the plug-in's calls; not Photon's
// code. One local client; the other players are plain Player entries that the host's part (PhotonHost) adds.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    public enum EventCaching : byte
    {
        DoNotCache = 0,
        MergeCache = 1,
        ReplaceCache = 2,
        RemoveCache = 3,
        AddToRoomCache = 4,
        AddToRoomCacheGlobal = 5,
        RemoveFromRoomCache = 6,
        RemoveFromRoomCacheForActorsLeft = 7,
        SliceIncreaseIndex = 10,
        SliceSetIndex = 11,
        SlicePurgeIndex = 12,
        SlicePurgeUpToIndex = 13,
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
        public byte SequenceChannel;
    }

    public class WebFlags
    {
        public byte WebhookFlags;

        public WebFlags(byte webhookFlags)
        {
            WebhookFlags = webhookFlags;
        }
    }

    public enum ClientState
    {
        PeerCreated,
        Authenticating,
        Authenticated,
        JoinedLobby,
        DisconnectingFromMasterServer,
        ConnectingToGameServer,
        ConnectedToGameServer,
        Joining,
        Joined,
        Leaving,
        DisconnectingFromGameServer,
        ConnectingToMasterServer,
        Disconnecting,
        Disconnected,
        ConnectedToMasterServer,
        ConnectingToNameServer,
        ConnectedToNameServer,
        DisconnectingFromNameServer,
    }

    public enum DisconnectCause
    {
        None,
        ExceptionOnConnect,
        Exception,
        ServerTimeout,
        ClientTimeout,
        DisconnectByServerLogic,
        DisconnectByClientLogic,
        DisconnectByServerReasonUnknown,
        MaxCcuReached,
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class Player
    {
        private string _nickName = "";

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public string UserId { get; set; }
        public bool IsInactive { get; set; }
        public object TagObject { get; set; }
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();
        internal Room RoomReference { get; set; }

        public Player(string nickName, int actorNumber, bool isLocal)
        {
            _nickName = nickName ?? "";
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public string NickName
        {
            get => _nickName;
            // Only stores the name, with null becoming empty; for the local player, PUN's setter
            // also publishes the name to the room as a player property.
            set => _nickName = value ?? "";
        }

        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        // Merges the values (a null value removes its key) and tells the room callbacks; with expected
        // values given, nothing changes unless each one matches.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (!PropertyTable.Matches(CustomProperties, expectedValues)) return false;
            // The merge and OnPlayerPropertiesUpdate happen at once here. In a room, PUN sends the
            // change to the server first. When expected values are given, PUN applies the change
            // only after the server's update comes back.
            var changed = PropertyTable.Merge(CustomProperties, propertiesToSet);
            Photon.Pun.PhotonNetwork.SendPlayerPropertiesUpdate(this, changed);
            return true;
        }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class RoomInfo
    {
        public string Name { get; protected set; }
        public virtual int MaxPlayers { get; set; }
        public virtual int PlayerCount { get; protected set; }
        public virtual bool IsOpen { get; set; } = true;
        public virtual bool IsVisible { get; set; } = true;
        public bool RemovedFromList { get; protected set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        protected internal RoomInfo(string roomName, Hashtable roomProperties)
        {
            Name = roomName;
            if (roomProperties != null) PropertyTable.Merge(CustomProperties, roomProperties);
        }

        public override string ToString() => "Room: '" + Name + "' " + PlayerCount + "/" + MaxPlayers;
    }

    public class Room : RoomInfo
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public string[] PropertiesListedInLobby { get; set; } = new string[0];

        public Room(string roomName, int maxPlayers, Hashtable customProperties = null) : base(roomName, customProperties)
        {
            MaxPlayers = maxPlayers;
        }

        public override int PlayerCount
        {
            get => Players.Count;
            protected set { }
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out var player) ? player : null;
        }

        // Merges the values (a null value removes its key) and calls OnRoomPropertiesUpdate; with expected
        // values given, nothing changes unless each one matches.
        public virtual bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (!PropertyTable.Matches(CustomProperties, expectedProperties)) return false;
            // As on Player, the change is applied and reported at once, where PUN in a room sends
            // it to the server first.
            var changed = PropertyTable.Merge(CustomProperties, propertiesToSet);
            Photon.Pun.PhotonNetwork.SendRoomPropertiesUpdate(this, changed);
            return true;
        }

        internal void AddPlayer(Player player)
        {
            player.RoomReference = this;
            Players[player.ActorNumber] = player;
        }

        internal bool RemovePlayer(int actor)
        {
            if (!Players.TryGetValue(actor, out var player)) return false;
            Players.Remove(actor);
            player.RoomReference = null;
            return true;
        }
    }

    // The event side of the one local client: EventReceived gets every event this client receives.
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public ClientState State { get; internal set; } = ClientState.PeerCreated;
        public Player LocalPlayer { get; internal set; }
        public Room CurrentRoom { get; internal set; }
        public string NickName => LocalPlayer?.NickName;
        public bool InRoom => CurrentRoom != null && State == ClientState.Joined;
        public bool IsConnected => State != ClientState.PeerCreated && State != ClientState.Disconnected;
        public bool IsConnectedAndReady => State == ClientState.Joined || State == ClientState.JoinedLobby || State == ClientState.ConnectedToMasterServer;

        private readonly List<object> _callbackTargets = new List<object>();

        public void AddCallbackTarget(object target)
        {
            if (target != null && !_callbackTargets.Contains(target)) _callbackTargets.Add(target);
        }

        public void RemoveCallbackTarget(object target)
        {
            _callbackTargets.Remove(target);
        }

        // A received event goes to EventReceived (PUN's own handler first), then to IOnEventCallback targets.
        internal void Receive(EventData photonEvent)
        {
            EventReceived?.Invoke(photonEvent);
            ForEachTarget<IOnEventCallback>(t => t.OnEvent(photonEvent));
        }

        // Calls each live callback target of that kind (a destroyed Unity object is skipped).
        internal void ForEachTarget<T>(Action<T> call) where T : class
        {
            foreach (var target in _callbackTargets.ToArray())
            {
                if (target is UnityEngine.Object unityObject && unityObject == null) continue;
                if (target is T typed) call(typed);
            }
        }
    }

    internal static class PropertyTable
    {
        public static bool Matches(Hashtable current, Hashtable expected)
        {
            if (expected == null) return true;
            foreach (var pair in expected)
                if (!Equals(current[pair.Key], pair.Value)) return false;
            return true;
        }

        // Writes the values in (null removes) and returns what was set.
        public static Hashtable Merge(Hashtable target, Hashtable values)
        {
            var changed = new Hashtable();
            foreach (var pair in values)
            {
                if (pair.Value == null) target.Remove(pair.Key);
                else target[pair.Key] = pair.Value;
                changed[pair.Key] = pair.Value;
            }
            return changed;
        }
    }
}
