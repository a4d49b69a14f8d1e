/*
 * Records which player sent the Photon remote call now being executed and which view id it was
 * sent to, so other code can ask, during that call, whether it came from a given player to a given
 * view. A Harmony prefix saves the previous record and puts in the new one before
 * PhotonNetwork.ExecuteRpc runs. A finalizer then restores the saved record, so calls run inside
 * other calls unwind in order and the record is cleared even when a call throws.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace VoidCrewFleet
{
    /// <summary>Who sent the remote call now being worked on, and which object view it was sent to.</summary>
    internal static class RpcSender
    {
        public const string Feature = "RPC senders";

        /// <summary>The hashtable key under which a call carries its object view id.</summary>
        private static readonly object ViewKey = (byte)0;

        private struct Running
        {
            public Player Sender;
            public int View;
        }

        // The data of the call being worked on goes in before PhotonNetwork.ExecuteRpc runs, and the
        // earlier data is put back after it, also when it throws.
        [GamePatch(Feature, "Photon.Pun.PhotonNetwork", "ExecuteRpc", PatchKind.Prefix, Optional = true, AfterGameLoad = true)]
        private static void ExecutePrefix(Hashtable rpcData, Player sender, out Running __state)
        {
            // The outer record is saved so a call executed inside another call can restore it;
            // outside any call this saves the default, which has no sender and view 0.
            __state = _current;
            object viewObject = null;
            if (rpcData != null)
            {
                rpcData.TryGetValue(ViewKey, out viewObject);
            }
            // A missing key or a value that isn't an int gives view 0, which Of and
            // FromAbsentPlayer treat as no match, so such a call never counts as sent to any view.
            _current = new Running { Sender = sender, View = viewObject is int i ? i : 0 };
        }

        [GamePatch(Feature, "Photon.Pun.PhotonNetwork", "ExecuteRpc", PatchKind.Finalizer, Optional = true, AfterGameLoad = true)]
        private static void ExecuteFinalizer(Running __state)
        {
            _current = __state;
        }

        /// <summary>Whether the remote call being worked on now came from a player and was sent to
        /// the given view: out that player's actor number.</summary>
        public static bool Of(PhotonView view, out int actor)
        {
            actor = -1;
            var sender = _current.Sender;
            if (sender == null || view == null || _current.View == 0 || _current.View != view.ViewID) return false;
            actor = sender.ActorNumber;
            return true;
        }

        /// <summary>Whether the remote call being worked on now has no known sender but was sent to
        /// the given view.</summary>
        public static bool FromAbsentPlayer(PhotonView view)
        {
            return _current.Sender == null && view != null && _current.View != 0 && _current.View == view.ViewID;
        }

        private static Running _current;
    }
}
