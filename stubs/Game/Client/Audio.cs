// Plain stand-in for the game's client audio (CG.Client.Audio, the voice-chat adapter and taps),
// written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CG.Client.Quests.SectorTwists;
using CG.Game;
using CG.Space;
using FMOD.Studio;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using Unity.Services.Vivox;
using UnityEngine;

namespace CG.Client.Audio
{
    // The storm sounds of a sector twist: each config's groups play while its twist is active.
    public class CalamityAmbienceController : MonoBehaviour
    {
        // Shared by every controller: the active twist and when it last changed.
        public static SectorTwist _activeSectorTwist;
        public static float _timeChanged;

        public CalamityAudioConfig[] ConfigsPerSectorTwist = new CalamityAudioConfig[0];

        private void Update()
        {
            CheckConfig();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckConfig()
        {
            SectorTwist twist = _activeSectorTwist;
            foreach (CalamityAudioConfig config in ConfigsPerSectorTwist)
            {
                if (config == null)
                {
                    continue;
                }
                bool on = twist != null && config.SectorTwist != null && config.SectorTwist.AssetGuid == twist.ContainerGuid;
                SetActive(config.TransmitterGroups, on);
                SetActive(config.ReceiverGroups, on);
            }
        }

        private static void SetActive(GameObject[] groups, bool on)
        {
            if (groups == null)
            {
                return;
            }
            foreach (GameObject group in groups)
            {
                if (group != null && group.activeSelf != on)
                {
                    group.SetActive(on);
                }
            }
        }
    }

    // The sound groups that belong to one sector twist.
    [Serializable]
    public class CalamityAudioConfig
    {
        public SectorTwistRef SectorTwist;
        public GameObject[] TransmitterGroups = new GameObject[0];
        public GameObject[] ReceiverGroups = new GameObject[0];
    }

    // Music that swells while the player ship's jump is in an encounter phase.
    public class EncounterMusicTrigger : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipVoidJumpPhaseChanged(PlayerControlledShip playerShip)
        {
        }
    }

    // The jump-state music triggers: each follows the player ship's jump state.
    public class IdleMusicTrigger : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipVoidJumpStateChanged(PlayerControlledShip playerControlledShip)
        {
        }
    }

    public class VoidJumpTransitionMusicTrigger : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipVoidJumpStateChanged(PlayerControlledShip playerControlledShip)
        {
        }
    }

    public class VoidJumpTravelMusicTrigger : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerShipVoidJumpStateChanged(PlayerControlledShip playerControlledShip)
        {
        }
    }

    // The hum of the player ship, followed from Start until OnDestroy.
    public class ShipAmbienceController : MonoBehaviour
    {
        public PlayerControlledShip Ship { get; private set; }

        private void Start()
        {
            ClientGame game = ClientGame.Current;
            Ship = game != null ? game.PlayerShip : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            if (ship == Ship)
            {
                Ship = null;
            }
        }
    }

    // The sound mix: the boarding mix while the local player stands on a wreck's platform.
    public class SnapshotController : MonoBehaviour
    {
        public static SnapshotController Instance { get; set; }

        public SpacePlatform currentWreckPlatform;
        public bool SpawnSequenceDone { get; private set; }

        public bool Boarding => currentWreckPlatform != null;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // The character has spawned: the spawn mix ends.
        public void OnSpawnSequenceCompleted()
        {
            SpawnSequenceDone = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlatformSet(SpacePlatform newPlatform)
        {
            if (newPlatform == null || newPlatform.GetComponent<PlayerControlledShip>() != null)
            {
                ExitBoarding();
                return;
            }
            currentWreckPlatform = newPlatform;
        }

        public void ExitBoarding()
        {
            currentWreckPlatform = null;
        }
    }

    // The central computer's spoken lines.
    public class VoiceController : MonoBehaviour
    {
        public const string ShipDeathLine = "ShipDeath";

        public string CurrentMessage { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerShipDeathInitiated()
        {
            CurrentMessage = ShipDeathLine;
        }

        // Cuts the line now playing.
        public void ForceEndMessage()
        {
            CurrentMessage = null;
        }
    }
}

// Voice chat through the voice service: who speaks, and the channel the crew is in.
public class VivoxAdapter : CG.Game.VoipService
{
    public string AudioChannel;
    public readonly Dictionary<string, bool> Speaking = new Dictionary<string, bool>();

    // While this client is in a room, it is in the room's voice channel (logged in to the voice service
    // the first time), and the room's players are its participants: each joins it as it joins the room
    // and leaves it with the room (looked at once a frame). Out of a room, the channel is left.
    private void Update()
    {
        string channel = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name : null;
        StandInVivoxService voice = VivoxService.Instance as StandInVivoxService;
        if (AudioChannel != channel && !string.IsNullOrEmpty(AudioChannel) && voice != null)
        {
            voice.LeaveChannel(AudioChannel);
        }
        AudioChannel = channel;
        if (channel == null)
        {
            return;
        }
        if (voice == null)
        {
            VivoxService.Instance = voice = new StandInVivoxService();
        }
        var players = new Dictionary<string, Photon.Realtime.Player>();
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            players[PlayerToCloudID(player)] = player;
        }
        ReadOnlyCollection<VivoxParticipant> present;
        if (voice.ActiveChannels.TryGetValue(channel, out present))
        {
            foreach (VivoxParticipant participant in present.ToArray())
            {
                if (!players.Remove(participant.PlayerId))
                {
                    voice.Leave(channel, participant.PlayerId);
                }
            }
        }
        foreach (KeyValuePair<string, Photon.Realtime.Player> joined in players)
        {
            voice.Join(channel, new VivoxParticipant(joined.Key, joined.Value.NickName, joined.Value.IsLocal));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpeaking(string player)
    {
        bool speaking;
        return player != null && Speaking.TryGetValue(player, out speaking) && speaking;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpeechDetected(string player, bool state)
    {
        if (player != null)
        {
            Speaking[player] = state;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParticipantSpeechDetected(VivoxParticipant participant)
    {
        if (participant != null)
        {
            SpeechDetected(participant.PlayerId, participant.SpeechDetected);
        }
    }
}

// Routes each voice into the game's 3-D sound: one tap object and one sound event per speaker.
public class VivoxTapManager : MonoBehaviour
{
    public static VivoxTapManager Instance { get; set; }

    public readonly Dictionary<string, GameObject> Taps = new Dictionary<string, GameObject>();
    public readonly Dictionary<string, EventInstance> FmodEvents = new Dictionary<string, EventInstance>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTap(string cloudId)
    {
        if (string.IsNullOrEmpty(cloudId) || Taps.ContainsKey(cloudId))
        {
            return;
        }
        GameObject tap = new GameObject("VoiceTap " + cloudId);
        tap.transform.SetParent(transform, false);
        Taps[cloudId] = tap;
        FmodEvents[cloudId] = FMODUnity.RuntimeManager.CreateInstance("event:/Voice chat");
    }
}
