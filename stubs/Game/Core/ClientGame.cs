// Plain stand-in for the game's client-side game object (CG.Game: ClientGame, ClientGameState, ModelEventBus), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.GameLoopStateMachine;
using CG.GameLoopStateMachine.GameStates;
using CG.Space;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using ToolClasses;
using UnityEngine;

namespace CG.Game
{
    public enum ClientGameState
    {
        None = 0,
        RestartMissionRequest = 1,
        ReturnToMainMenu = 2,
        Ending = 3,
        MissionResult = 4,
        GameOver = 5
    }

    public class ModelEvent<T>
    {
        public event Action<T> Published;

        public void Publish(T value) => Published?.Invoke(value);
    }

    public class ModelEventBus
    {
        public readonly ModelEvent<int> OnAlloysChangedSilent = new ModelEvent<int>();
        public readonly ModelEvent<int> OnBiomassChangedSilent = new ModelEvent<int>();
    }

    public class SharedConfiguration
    {
        public float DeconstructDuration = 3f;
    }

    // The running game on this client. Current is the live one (set on Awake, or by the host's part).
    public class ClientGame : MonoBehaviourPun, IOnEventCallback
    {
        public const byte StateEventCode = 2;

        static ClientGame current;
        public static ClientGame Current
        {
            get => current != null ? current : null;
            set => current = value;
        }

        private PlayerControlledShip playerShip;

        public PlayerControlledShip PlayerShip
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => playerShip;
            set => playerShip = value;
        }

        public ClientGameState GameState { get; set; }
        public QuestResult Result { get; private set; }
        public SharedConfiguration SharedConfiguration { get; } = new SharedConfiguration();
        public ModelEventBus ModelEventBus { get; } = new ModelEventBus();

        // The characters in the game (each registers itself) and the actors that have played.
        public readonly List<CG.Game.Player.Player> Players = new List<CG.Game.Player.Player>();
        public readonly List<int> PlayerID = new List<int>();

        // The mission's loss condition: the player ship is destroyed.
        public readonly CG.Game.Scenarios.Conditions.PlayerShipDestroyed ShipLoss = new CG.Game.Scenarios.Conditions.PlayerShipDestroyed();

        void Awake()
        {
            current = this;
            PlayerControlledShip.ShipDeathInitiated += OnShipDeath;
        }

        // The master ends a mission whose loss condition is met.
        private void OnShipDeath(PlayerControlledShip ship)
        {
            ShipLoss.PlayerShipDeath();
            if (ShipLoss.Met && PhotonNetwork.IsMasterClient)
            {
                EndGame((byte)QuestResult.Defeat);
            }
        }

        void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        void OnDestroy()
        {
            PlayerControlledShip.ShipDeathInitiated -= OnShipDeath;
            if (ReferenceEquals(current, this))
            {
                current = null;
            }
        }

        internal void Register(CG.Game.Player.Player player)
        {
            if (!Players.Contains(player))
            {
                Players.Add(player);
            }
            int actor = player.PhotonPlayer != null ? player.PhotonPlayer.ActorNumber : 0;
            if (actor > 0 && !PlayerID.Contains(actor))
            {
                PlayerID.Add(actor);
            }
        }

        internal void Unregister(CG.Game.Player.Player player) => Players.Remove(player);

        // Ends the mission with this client's result: the master tells everyone through the state event.
        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndGame(byte playerQuestResult)
        {
            if (GameState == ClientGameState.Ending)
            {
                return;
            }
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
            {
                PhotonNetwork.RaiseEvent(StateEventCode, new object[] { (byte)ClientGameState.Ending, playerQuestResult },
                    new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            }
            else
            {
                ApplyState(ClientGameState.Ending, playerQuestResult);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != StateEventCode || !(photonEvent.CustomData is object[] data) || data.Length < 1)
            {
                return;
            }
            byte result = data.Length > 1 && data[1] != null ? Convert.ToByte(data[1]) : (byte)0;
            ApplyState((ClientGameState)Convert.ToInt32(data[0]), result);
        }

        private void ApplyState(ClientGameState state, byte result)
        {
            GameState = state;
            if (state != ClientGameState.Ending)
            {
                return;
            }
            Result = (QuestResult)result;
            GameStateMachine machine = Singleton<GameStateMachine>.Instance;
            if (machine != null && machine.CurrentState is GSIngame ingame)
            {
                ingame.EndGame(ClientGameState.MissionResult);
            }
        }

        public void KickPlayer(CG.Game.Player.Player player)
        {
            // The master closes the player's connection: the player leaves the room.
            if (player != null && player.PhotonPlayer != null && PhotonNetwork.IsMasterClient && !player.PhotonPlayer.IsLocal)
            {
                PhotonHost.RemovePlayer(player.PhotonPlayer.ActorNumber);
            }
        }
    }
}

namespace CG.Game
{
    // The voice chat service; players are known to it by a cloud id.
    public class VoipService : MonoBehaviour
    {
        static VoipService instance;
        public static VoipService Instance
        {
            get => instance != null ? instance : null;
            set => instance = value;
        }

        // Muted cloud ids (for voice and for text).
        public readonly HashSet<string> MutedVoice = new HashSet<string>();
        public readonly HashSet<string> MutedText = new HashSet<string>();

        protected virtual void Awake()
        {
            instance = this;
        }

        // A player's cloud id is its Photon user id (else its actor number).
        public static string PlayerToCloudID(Photon.Realtime.Player player)
        {
            if (player == null)
            {
                throw new ArgumentNullException(nameof(player));
            }
            return !string.IsNullOrEmpty(player.UserId) ? player.UserId : "actor-" + player.ActorNumber;
        }

        public static string PlayerToCloudID(CG.Game.Player.Player character) => PlayerToCloudID(character != null ? character.PhotonPlayer : null);

        public static Photon.Realtime.Player CloudIDToPlayer(string cloudID)
        {
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                if (PlayerToCloudID(player) == cloudID)
                {
                    return player;
                }
            }
            return null;
        }

        public void MuteVoice(string cloudID, bool mute, bool voice, bool text)
        {
            if (voice)
            {
                Set(MutedVoice, cloudID, mute);
            }
            if (text)
            {
                Set(MutedText, cloudID, mute);
            }
        }

        private static void Set(HashSet<string> set, string id, bool on)
        {
            if (on)
            {
                set.Add(id);
            }
            else
            {
                set.Remove(id);
            }
        }
    }
}

namespace CG.Game
{
    public static class CloneStarConstants
    {
        // The build index of the loading screen scene.
        public const int LoadingScreenSceneIndex = 1;
    }

    // Set while the game quits or leaves the session.
    public static class GameExitController
    {
        public static bool IsExiting { get; set; }
    }

    public class ValueSetting<T>
    {
        public T Value;

        public ValueSetting(T value)
        {
            Value = value;
        }
    }

    public class AudioSettings
    {
        // 1: voice chat plays through the game's 3-D sound.
        public ValueSetting<int> VivoxToFmod = new ValueSetting<int>(0);
    }

    public class GameSettings
    {
        public AudioSettings AudioSettings = new AudioSettings();
    }

    // The player's settings, once the settings system runs.
    public static class SettingsManager
    {
        public static bool IsRunning { get; set; }
        public static GameSettings CurrentSettings { get; set; } = new GameSettings();
    }
}

namespace CG.Game.Missions
{
    public static class MissionHelper
    {
        // The carryables aboard the player ship (in its hierarchy).
        public static List<CG.Objects.CarryableObject> GetAllCarryablesOnShip()
        {
            PlayerControlledShip ship = ClientGame.Current != null ? ClientGame.Current.PlayerShip : null;
            return ship != null ? new List<CG.Objects.CarryableObject>(ship.GetComponentsInChildren<CG.Objects.CarryableObject>()) : new List<CG.Objects.CarryableObject>();
        }
    }
}
