// Plain stand-in for the game's pings (UI.Ping), written from the plug-in's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Space;
using Photon.Pun;
using UnityEngine;

namespace UI.Ping
{
    // Pings a player shares with the crew.
    public class PingComponent : MonoBehaviourPun
    {
        public struct SharedPingEntry
        {
            public Vector3 Position;
            public int Sender;
        }

        public readonly List<SharedPingEntry> Pings = new List<SharedPingEntry>();

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SharedPing(Vector3 position, PhotonMessageInfo info)
        {
            Pings.Add(new SharedPingEntry { Position = position, Sender = info.Sender != null ? info.Sender.ActorNumber : -1 });
        }
    }

    // Something that can be pinged; its text says when it is on the player ship.
    public class PingableItem : MonoBehaviour
    {
        public string Name = "";

        public string DisplayText
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                ClientGame game = ClientGame.Current;
                PlayerControlledShip ship = game != null ? game.PlayerShip : null;
                return ship != null && transform.IsChildOf(ship.transform) ? Name + " (on board)" : Name;
            }
        }
    }
}
