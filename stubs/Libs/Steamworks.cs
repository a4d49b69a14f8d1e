// Plain stand-in for the Steam API wrapper (Steamworks) and the game's platform layer (PlatformAbstractionLayer),
// written from the plug-in's calls; not their code. Steam is not running here: SteamAPI says so, and the calls
// that need a running Steam throw InvalidOperationException, as an uninitialised Steam API does.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultAccessDenied = 15,
        k_EResultTimeout = 16,
        k_EResultLimitExceeded = 25,
    }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public bool IsValid() => m_SteamID != 0;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public static explicit operator ulong(CSteamID id) => id.m_SteamID;
        public static explicit operator CSteamID(ulong value) => new CSteamID(value);
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    public static class SteamAPI
    {
        public static bool Init() => false;
        public static bool IsSteamRunning() => false;
        public static void RunCallbacks() { }
        public static void Shutdown() { }

        internal static void RequireRunning()
        {
            throw new InvalidOperationException("Steamworks is not initialized.");
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            SteamAPI.RequireRunning();
            return default;
        }
    }

    public static class SteamMatchmaking
    {
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            SteamAPI.RequireRunning();
            return default;
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
        {
            SteamAPI.RequireRunning();
            return 0;
        }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            SteamAPI.RequireRunning();
            return false;
        }
    }
}

namespace PlatformAbstractionLayer
{
    public interface IMatchmakingHandler
    {
        string GetSessionID();
        void CreateLobby(bool isPublic);
    }

    // The game's platform services.
    public static class PAL
    {
        // Settable by the host's part; a Steam one (SteamMatchmakingHandler) fails as Steam isn't running.
        public static IMatchmakingHandler Matchmaking { get; set; } = new LocalMatchmakingHandler();
    }

    // Stand-in only: the lobby side of a machine without a store platform; a lobby is a local number.
    public class LocalMatchmakingHandler : IMatchmakingHandler
    {
        private static ulong _next;
        private ulong _lobby;

        public bool IsPublic { get; private set; }

        public string GetSessionID() => _lobby != 0 ? _lobby.ToString(CultureInfo.InvariantCulture) : "";

        public void CreateLobby(bool isPublic)
        {
            _lobby = ++_next;
            IsPublic = isPublic;
        }
    }
}

namespace PlatformAbstractionLayer.Steam
{
    // The Steam lobby side of the game's matchmaking: remembers the lobby it created or entered.
    public class SteamMatchmakingHandler : IMatchmakingHandler
    {
        private ulong _lobby;
        private int _maxPlayers;

        public string GetSessionID() => _lobby != 0 ? _lobby.ToString(CultureInfo.InvariantCulture) : "";

        // Asks Steam for a lobby; its answer would come to OnLobbyCreatedInternal.
        public void CreateLobby(bool isPublic)
        {
            Steamworks.SteamAPI.RequireRunning();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnLobbyCreatedInternal(Steamworks.LobbyCreated_t param, bool bIOFailure)
        {
            if (!bIOFailure && param.m_eResult == Steamworks.EResult.k_EResultOK) _lobby = param.m_ulSteamIDLobby;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLobbyUpdated(int maxPlayers)
        {
            _maxPlayers = maxPlayers;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnLobbyEnteredInternal(Steamworks.LobbyEnter_t param, bool bIOFailure)
        {
            if (!bIOFailure && param.m_EChatRoomEnterResponse == 1) _lobby = param.m_ulSteamIDLobby;
        }
    }
}
