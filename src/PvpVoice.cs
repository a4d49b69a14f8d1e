/*
 * Decides, while a PvP match runs in a room outside the hub, which other players' voices the local
 * player hears, and applies that decision. Frame runs every frame. It switches the feature on or
 * off, refreshes the audibility map on a short timer or when a new tapped voice appears, then
 * moves each tapped FMOD event's volume one step towards 1 or 0. UpdateAudibility rebuilds the
 * shared maps of voice to actor, actor to crew entry and actor to character before Audible and
 * Hears read them. GateUntapped lowers voices without an FMOD tap through Vivox local volume. The
 * speaking patches read the same audibility map, and Release restores every volume and clears all
 * state.
 */
using System.Collections.Generic;
using CG.Game;
using CG.Game.Player;
using CG.Space;
using FMOD.Studio;
using Opsive.UltimateCharacterController.ThirdPersonController;
using Photon.Pun;
using Photon.Realtime;
using Unity.Services.Vivox;
using UnityEngine;
using Player = CG.Game.Player.Player;

namespace VoidCrewFleet
{
    /// <summary>
    /// Proximity voice for PvP matches.
    ///
    /// Before <see cref="PvpTeams.Locked"/> everybody hears everybody. Afterwards it is decided here, per voice:
    ///
    /// * a dead player is heard by the dead only,
    /// * a waiting player is heard by the dead and by waiting teammates,
    /// * a listener who is not playing, or a speaker or listener without a standing character, hears teammates only,
    /// * otherwise a voice is heard aboard the same ship, or within <see cref="OpenSpaceRange"/> in open space.
    ///
    /// Tapped voices are faded through their FMOD events; untapped ones are lowered in Vivox. Speaking indicators
    /// and text chat follow the same rules.
    /// </summary>
    internal static class PvpVoice
    {
        /// <summary>
        /// Passed to every GamePatch attribute below, which ties those patches to this feature.
        /// </summary>
        public const string Feature = "PvP proximity voice";

        /// <summary>
        /// Metres between speaker and listener characters within which a voice carries when neither
        /// stands aboard a ship; Hears compares it with Vector3.Distance.
        /// </summary>
        private const float OpenSpaceRange = 50f;
        /// <summary>
        /// Multiplied by the unscaled frame time, so the fade keeps running when the game's time
        /// scale changes.
        /// </summary>
        private const float FadePerSecond = 5.0f; // ~200 ms full swing
        /// <summary>
        /// Local volume given in Vivox to an untapped participant who may not be heard; 0 is
        /// written back once he may be heard again, or on release.
        /// </summary>
        private const int VivoxLow = -50;
        /// <summary>
        /// Minimum unscaled time between two scheduled refreshes; a voice without an audibility
        /// entry triggers one sooner.
        /// </summary>
        private const float AudibilitySeconds = 0.15f;

        /// <summary>
        /// Whether the feature is applied: Frame sets it on the first active frame and only Release
        /// clears it; the patches do nothing while it is false.
        /// </summary>
        private static bool _on;
        /// <summary>
        /// Unscaled time of the next scheduled refresh; Release resets it to 0 so the first frame
        /// of the next match refreshes at once.
        /// </summary>
        private static float _nextAudibility;

        /// <summary>
        /// A PvP match in a room, outside the hub.
        /// </summary>
        public static bool Active
        {
            get
            {
                // Any exception while reading the session or room counts as not active, so Frame
                // releases the feature instead of failing every frame.
                try { return FleetSession.IsPvP && PhotonNetwork.InRoom && !GameSessionManager.InHub; }
                catch { return false; }
            }
        }

        // ---- who is heard ---------------------------------------------------------------------------

        /// <summary>
        /// Maps the room's voices to their actors, collects the crew entries and characters, then decides for every
        /// tapped voice whether it is heard and gates the untapped ones in Vivox.
        /// </summary>
        private static void UpdateAudibility(VivoxTapManager manager)
        {
            // Both maps are rebuilt from scratch on each refresh, so departed players and changed
            // crews drop out; FindCharacters rebuilds the characters the same way.
            ActorOfVoice.Clear();
            Entries.Clear();

            Room room = PhotonNetwork.CurrentRoom;
            if (room != null)
            {
                foreach (Photon.Realtime.Player player in room.Players.Values)
                {
                    // Inactive players are skipped, which leaves their voice unmapped, and Audible
                    // then counts it as not heard.
                    if (player == null || player.IsInactive) continue;
                    if (FleetShips.TryGetEntry(player.ActorNumber, out CrewEntry entry))
                        Entries[player.ActorNumber] = entry;

                    string cloudId;
                    // A player whose cloud id cannot be resolved is left out of the voice map
                    // only; his crew entry was already recorded above.
                    try { cloudId = VoipService.PlayerToCloudID(player); } catch { continue; }
                    // The first player mapped to a cloud id keeps it; a later player with the same
                    // id does not overwrite it.
                    if (!string.IsNullOrEmpty(cloudId) && !ActorOfVoice.ContainsKey(cloudId))
                        ActorOfVoice[cloudId] = player.ActorNumber;
                }
            }

            FindCharacters();
            Listener me = CurrentListener();
            // Only voices that have an FMOD event get an entry here; untapped voices get theirs in
            // GateUntapped.
            foreach (string cloudId in manager.FmodEvents.Keys)
                Audibility[cloudId] = Audible(cloudId, me);

            // GateUntapped reuses the same Listener snapshot, so tapped and untapped voices are
            // judged against one state per refresh.
            GateUntapped(manager, me);
        }

        private static void FindCharacters()
        {
            Characters.Clear();
            ClientGame game = ClientGame.Current;
            if (game == null || game.Players == null) return;

            foreach (Player character in game.Players)
            {
                PhotonView view = character != null ? character.photonView : null;
                if (view == null) continue;
                int owner = view.OwnerActorNr;
                int creator = view.CreatorActorNr;
                // Each character is indexed under both its view's owner and its creator, and the
                // first character seen for an actor wins; for example, a view owned by actor 3 and
                // created by actor 5 answers for both 3 and 5 unless either was already taken.
                if (!Characters.ContainsKey(owner)) Characters[owner] = character;
                if (!Characters.ContainsKey(creator)) Characters[creator] = character;
            }
        }

        /// <summary>
        /// The character behind an actor, by its photon view's owner or creator; null when there is none.
        /// </summary>
        private static Player CharacterOf(int actor)
        {
            if (Characters.TryGetValue(actor, out Player character))
                return character;
            return null;
        }

        /// <summary>
        /// Gives -1 for an actor without a crew entry; Hears never treats a listener with team -1
        /// as anyone's teammate.
        /// </summary>
        private static int TeamOf(int actor)
            => Entries.TryGetValue(actor, out CrewEntry entry) ? entry.Team : -1;

        /// <summary>
        /// Gives Playing before crews are set, for an actor without an entry and for a
        /// non-spectator entry; only a spectator entry whose character is missing or dead hands the
        /// decision to the entry's own state.
        /// </summary>
        private static CrewState WatchState(int actor, bool crewsSet)
        {
            if (!crewsSet || !Entries.TryGetValue(actor, out CrewEntry entry) || !entry.IsSpectator)
                return CrewState.Playing;

            // A spectator entry counts only while the character is gone or dead.
            Player character = actor == FleetShips.LocalActor ? LocalPlayer.Instance : CharacterOf(actor);
            if (character != null && !PlayerLife.IsDead(character))
                return CrewState.Playing; // the character stands: the player is with the crew however the entry reads

            return entry.State;
        }

        /// <summary>
        /// A snapshot of the local side, taken once per refresh and passed to every Audible call.
        /// </summary>
        private struct Listener
        {
            public Player Body;            // null: not standing anywhere
            public PlayerControlledShip Ship; // the ship it stands aboard
            public int Team;
            public CrewState Out;
            public bool Locked;
            public bool CrewsSet;          // false: nobody in this match counts as a spectator
        }

        private static Listener CurrentListener()
        {
            Player body = LocalPlayer.Instance;
            // A dead local character counts as no body, so Hears falls back to the team rule and
            // no ship is looked up for him.
            if (body != null && PlayerLife.IsDead(body)) body = null;

            int me = FleetShips.LocalActor;
            bool crewsSet = Spectator.CrewsSet;
            return new Listener
            {
                Body = body,
                Ship = body != null ? ShipOfRoom(body) : null,
                Team = TeamOf(me),
                Out = WatchState(me, crewsSet),
                Locked = PvpTeams.Locked,
                CrewsSet = crewsSet,
            };
        }

        /// <summary>
        /// The ship a character stands aboard — ship rooms belong to their platform's room collection. Open space
        /// counts as no ship.
        /// </summary>
        private static PlayerControlledShip ShipOfRoom(Player character)
        {
            // Every link in the chain from character to room may be missing, and each missing link
            // yields null, the same as open space.
            CustomCharacterLocomotion locomotion = character.Locomotion;
            CharacterAtmosphericDataTracker tracker = locomotion != null ? locomotion.AtmosphereTracker : null;
            Gameplay.Atmosphere.Room room = tracker != null ? tracker.Room : null;
            if (room == null || room.InSpace) return null;

            Gameplay.Atmosphere.RoomCollection collection = room.RoomCollection;
            Gameplay.SpacePlatforms.SpacePlatform platform = collection != null ? collection.ConnectedSpacePlatform : null;
            if (platform == null) return null;

            // Ships are matched by platform reference, and the first match wins; a platform that
            // no fleet ship owns also yields null.
            IReadOnlyList<PlayerControlledShip> ships = FleetShips.All;
            for (int i = 0; i < ships.Count; i++)
            {
                PlayerControlledShip ship = ships[i];
                if (ship != null && ReferenceEquals(ship.Platform, platform)) return ship;
            }
            return null;
        }

        /// <summary>
        /// A voice no player in the room owns is not heard; before the teams lock every other voice is.
        /// </summary>
        private static bool Audible(string cloudId, Listener me)
        {
            if (!ActorOfVoice.TryGetValue(cloudId, out int actor)) return false;
            if (!me.Locked) return true; // open field
            return Hears(actor, me);
        }

        /// <summary>
        /// The dead hear the dead; waiting players are heard by the dead and by waiting teammates; a listener who
        /// is not playing hears teammates; otherwise the same ship, or distance in open space, decides.
        /// </summary>
        private static bool Hears(int actor, Listener me)
        {
            // For example, a listener on team 1 and a speaker on team 1 make teammate true.
            int team = TeamOf(actor);
            bool teammate = me.Team >= 0 && team == me.Team;

            CrewState state = WatchState(actor, me.CrewsSet);
            // This check comes first, so a dead player's voice never reaches a listener who is not
            // dead, whatever the team or ship.
            if (state == CrewState.Dead) return me.Out == CrewState.Dead;

            CrewState watched = me.Out;
            if (state == CrewState.Waiting) // heard by the dead and by waiting teammates
                return watched == CrewState.Dead || watched == CrewState.Waiting && team == me.Team;

            // From here on the speaker is playing; a dead or waiting listener hears only
            // teammates.
            if (watched != CrewState.Playing)
                return teammate;

            Player character = CharacterOf(actor);
            // Without a living speaker character or a listener body there is no position to
            // compare, so team alone decides.
            if (character == null || PlayerLife.IsDead(character) || me.Body == null) return teammate;

            // Everyone aboard the same ship is heard, enemies included.
            PlayerControlledShip theirShip = ShipOfRoom(character);
            // If either one stands aboard a ship, only the same ship counts, and a player aboard
            // never hears one in open space; distance applies only when both are outside.
            if (theirShip != null || me.Ship != null) return theirShip == me.Ship;

            // For example, characters 40 m apart in open space hear each other, and characters 60
            // m apart do not.
            return Vector3.Distance(character.transform.position, me.Body.transform.position) <= OpenSpaceRange;
        }

        /// <summary>
        /// Vanilla switches the tap manager by the user's voice setting; while the feature runs it is kept on.
        /// </summary>
        [GamePatch(Feature, "VolumeSettings", "OnApplySettings", PatchKind.Postfix)]
        [GamePatch(Feature, "VolumeSettings", "ApplyVolumeSettings", PatchKind.Postfix)]
        [GamePatch(Feature, "VivoxTapManager", "CreateTap", PatchKind.Postfix)]
        private static void KeepTapsPostfix()
        {
            // Each patched call can switch the manager back to the user's setting, so the switch
            // is forced again after it.
            if (_on) EnforceTaps();
        }

        public static void EnforceTaps()
        {
            try
            {
                VivoxTapManager manager = VivoxTapManager.Instance;
                // Nothing is done until the settings manager runs, because the current settings
                // are read next.
                if (manager == null || !SettingsManager.IsRunning) return;

                // On while the feature runs, otherwise as the user set voice chat to be routed.
                bool configured = SettingsManager.CurrentSettings.AudioSettings.VivoxToFmod.Value == 1;
                bool wanted = _on || configured;
                // The component is written only when its state differs, so repeated calls from the
                // patches leave it untouched.
                if (manager.enabled != wanted) manager.enabled = wanted;
            }
            catch (System.Exception e) { Log.Failure("Switching immersive voice chat", e); }
        }

        /// <summary>
        /// Turns the feature on or off, refreshes who is heard every <see cref="AudibilitySeconds"/> or when a new
        /// voice appears, and fades every tapped voice towards its target.
        /// </summary>
        public static void Frame()
        {
            // The first inactive frame after a match releases the feature; later inactive frames
            // return here with nothing to do.
            if (!Active)
            {
                if (_on) Release();
                return;
            }

            if (!_on)
            {
                _on = true;
                // _on is already set here, so EnforceTaps turns the tap manager on whatever the
                // user's setting is.
                EnforceTaps();
                Log.Info("PvP: proximity voice is on (same ship, or within " + OpenSpaceRange + " m in open space).");
            }

            VivoxTapManager manager = VivoxTapManager.Instance;
            if (manager == null) return;

            // HasNewVoice forces a refresh as soon as an FMOD event appears that has no audibility
            // entry, so a new voice does not sit at the default silence until the timer runs out.
            if (Time.unscaledTime >= _nextAudibility || HasNewVoice(manager))
            {
                _nextAudibility = Time.unscaledTime + AudibilitySeconds;
                UpdateAudibility(manager);
            }

            // For example, at 60 frames per second the step is about 0.083, so a full swing takes
            // about 12 frames.
            float step = Time.unscaledDeltaTime * FadePerSecond;
            foreach (KeyValuePair<string, EventInstance> pair in manager.FmodEvents)
            {
                EventInstance sound = pair.Value;
                if (!sound.isValid()) continue;

                // A voice missing from Audibility reads as false and is faded towards silence.
                Audibility.TryGetValue(pair.Key, out bool audible);
                float target = audible ? 1f : 0f;

                // A new event instance for the same voice is set again even when the level has not moved.
                VoiceVolume known;
                bool tracked = Volumes.TryGetValue(pair.Key, out known);
                // An untracked voice starts at its target, so a voice seen for the first time is
                // set straight to its level instead of being faded.
                float current = tracked ? known.Volume : target;
                float next = Mathf.MoveTowards(current, target, step);
                // A voice is skipped only when the same instance already sits at its level, so
                // settled voices do not get setVolume every frame.
                if (tracked && known.Instance == sound.handle && next == current) continue;

                Volumes[pair.Key] = new VoiceVolume { Instance = sound.handle, Volume = next };
                sound.setVolume(next);
            }
        }

        /// <summary>
        /// The last volume set for a voice and the native handle of the event instance it was set
        /// on; a changed handle reveals a replaced event.
        /// </summary>
        private struct VoiceVolume
        {
            public System.IntPtr Instance;
            public float Volume;
        }

        /// <summary>
        /// Scans the tapped voices every frame; the first one without an audibility entry returns
        /// true.
        /// </summary>
        private static bool HasNewVoice(VivoxTapManager manager)
        {
            foreach (string cloudId in manager.FmodEvents.Keys)
                if (!Audibility.ContainsKey(cloudId)) return true;
            return false;
        }

        /// <summary>
        /// The fade state per cloud id, kept across refreshes until Release.
        /// </summary>
        private static readonly Dictionary<string, VoiceVolume> Volumes = new Dictionary<string, VoiceVolume>();
        /// <summary>
        /// Maps each cloud id to whether it is heard. UpdateAudibility writes it for tapped voices
        /// and GateUntapped for untapped ones; the fade loop and the speaking patches read it.
        /// Entries are only removed by Release, so a voice that left keeps its last value.
        /// </summary>
        private static readonly Dictionary<string, bool> Audibility = new Dictionary<string, bool>();
        /// <summary>
        /// Rebuilt on each refresh; a cloud id with no entry here is never heard once the feature
        /// is on.
        /// </summary>
        private static readonly Dictionary<string, int> ActorOfVoice = new Dictionary<string, int>();
        /// <summary>
        /// Cloud ids currently lowered in Vivox; because Add and Remove return a bool, each volume
        /// change is sent only once per transition.
        /// </summary>
        private static readonly HashSet<string> LoweredInVivox = new HashSet<string>();
        /// <summary>
        /// Crew entries by actor for the current refresh, read through TeamOf and WatchState.
        /// </summary>
        private static readonly Dictionary<int, CrewEntry> Entries = new Dictionary<int, CrewEntry>();
        /// <summary>
        /// Characters by owner or creator actor for the current refresh, read through CharacterOf.
        /// </summary>
        private static readonly Dictionary<int, Player> Characters = new Dictionary<int, Player>();

        /// <summary>
        /// Voices in the Vivox channel that have no FMOD tap: one that may not be heard is lowered in Vivox, and
        /// set back once it may be heard again.
        /// </summary>
        private static void GateUntapped(VivoxTapManager manager, Listener me)
        {
            try
            {
                VivoxAdapter vivox = VoipService.Instance as VivoxAdapter;
                if (vivox == null || string.IsNullOrEmpty(vivox.AudioChannel) || VivoxService.Instance == null) return;
                // If any link of the Vivox chain is missing, the gate does nothing for this
                // refresh and changes no volume.
                if (!VivoxService.Instance.ActiveChannels.TryGetValue(vivox.AudioChannel, out var participants) || participants == null) return;

                // The local player's own cloud id, which is skipped below.
                string self = VoipService.PlayerToCloudID(PhotonNetwork.LocalPlayer);
                foreach (VivoxParticipant participant in (System.Collections.ObjectModel.ReadOnlyCollection<VivoxParticipant>)participants)
                {
                    string cloudId = participant.PlayerId;
                    if (string.IsNullOrEmpty(cloudId) || cloudId == self) continue;

                    // A voice counts as tapped only while the manager is enabled and holds both a
                    // live tap object and an FMOD event for it; otherwise it is gated here even
                    // when a tap exists.
                    bool tapped = manager.enabled && manager.Taps.TryGetValue(cloudId, out GameObject tap)
                                  && tap != null && manager.FmodEvents.ContainsKey(cloudId);
                    bool muted = !tapped && !Audible(cloudId, me);

                    // Untapped voices record their audibility here so the speaking patches treat
                    // them like tapped ones; a tapped voice keeps the value from UpdateAudibility.
                    if (!tapped) Audibility[cloudId] = !muted;

                    // A lowered voice that becomes tapped has muted false, so it is set back to 0
                    // here and from then on is faded through FMOD instead.
                    if (muted)
                    {
                        if (LoweredInVivox.Add(cloudId))
                            participant.SetLocalVolume(VivoxLow);
                    }
                    else if (LoweredInVivox.Remove(cloudId))
                    {
                        participant.SetLocalVolume(0);
                    }
                }
            }
            catch (System.Exception e)
            {
                // The exception is caught, so a failing gate does not stop this frame's fading.
                Log.WarnOnce("pvp vivox gate", "Could not adjust a voice chat participant's volume: " + e.Message);
            }
        }

        private static void Release()
        {
            // _on is cleared first, so the EnforceTaps call at the end returns the manager to the
            // user's setting.
            _on = false;

            try
            {
                VivoxTapManager manager = VivoxTapManager.Instance;
                if (manager != null)
                {
                    // Every tapped voice goes back to full volume, whether or not it was faded.
                    foreach (KeyValuePair<string, EventInstance> pair in manager.FmodEvents)
                        if (pair.Value.isValid()) pair.Value.setVolume(1f);
                }

                // Only participants recorded as lowered are set back to 0; every other participant
                // keeps its volume.
                if (LoweredInVivox.Count > 0 && VoipService.Instance is VivoxAdapter vivox
                    && !string.IsNullOrEmpty(vivox.AudioChannel) && VivoxService.Instance != null
                    && VivoxService.Instance.ActiveChannels.TryGetValue(vivox.AudioChannel, out var participants)
                    && participants != null)
                {
                    foreach (VivoxParticipant participant in (System.Collections.ObjectModel.ReadOnlyCollection<VivoxParticipant>)participants)
                        if (LoweredInVivox.Contains(participant.PlayerId))
                            participant.SetLocalVolume(0);
                }
            }
            catch (System.Exception e) { Log.Failure("Turning proximity voice off", e); }

            // The maps are cleared even when restoring failed, so the next match starts from empty
            // state.
            LoweredInVivox.Clear();
            Volumes.Clear();
            Audibility.Clear();
            ActorOfVoice.Clear();
            Entries.Clear();
            Characters.Clear();
            _nextAudibility = 0f;

            EnforceTaps(); // back to the user's setting
            Log.Info("PvP: proximity voice is off.");
        }

        // ---- speaking indicators and text chat follow the same rules --------------------------------

        private static bool Silenced(string cloudId)
            => _on && cloudId != null && Audibility.TryGetValue(cloudId, out bool audible) && !audible;

        /// <summary>
        /// A silenced voice does not show as speaking.
        /// </summary>
        [GamePatch(Feature, "VivoxAdapter", "IsSpeaking", PatchKind.Postfix)]
        private static void IsSpeakingPostfix(string player, ref bool __result)
        {
            if (__result && Silenced(player)) __result = false;
        }

        /// <summary>
        /// A silenced voice reports no speech.
        /// </summary>
        [GamePatch(Feature, "VivoxAdapter", "SpeechDetected", PatchKind.Prefix)]
        private static void SpeechDetectedPrefix(string player, ref bool state)
        {
            if (state && Silenced(player)) state = false;
        }

        /// <summary>
        /// A participant's speech report is skipped while his voice is silenced.
        /// </summary>
        [GamePatch(Feature, "VivoxAdapter", "ParticipantSpeechDetected", PatchKind.Prefix)]
        private static bool ParticipantSpeechPrefix(VivoxParticipant participant)
        {
            // Returning false skips the patched method, so the report is dropped only when the
            // participant speaks and his voice is silenced.
            return participant == null || !participant.SpeechDetected || !Silenced(participant.PlayerId);
        }

        /// <summary>
        /// Text chat once the teams lock: a message from a player who is playing is shown; one from a dead player
        /// only to the dead; one from a waiting player to the dead and to waiting teammates.
        /// </summary>
        [GamePatch(Feature, "Gameplay.Chat.TextChat", "IncomingMessage", PatchKind.Prefix)]
        private static bool ChatPrefix(string cloudID)
        {
            try
            {
                // Outside a match, before the teams lock, for unknown senders and for the player's
                // own messages, the message is shown.
                if (!Active || !PvpTeams.Locked) return true;

                Photon.Realtime.Player speaker = VoipService.CloudIDToPlayer(cloudID);
                if (speaker == null || speaker.IsLocal) return true;

                int me = FleetShips.LocalActor;
                // Reads Spectator and FleetShips directly, not the maps from the last voice
                // refresh, so chat does not depend on when that refresh ran.
                CrewState state = Spectator.WatchState(speaker.ActorNumber);
                CrewState watched = Spectator.WatchState(me);
                if (state == CrewState.Playing) return true;
                int myTeam = FleetShips.TeamOfActor(me);
                int theirTeam = FleetShips.TeamOfActor(speaker.ActorNumber);
                if (state == CrewState.Dead) return watched == CrewState.Dead;
                // For example, a waiting speaker on team 1 reaches a waiting listener on team 1
                // and any dead listener, but not a listener who is playing.
                return watched == CrewState.Dead || (watched == CrewState.Waiting && myTeam == theirTeam);
            }
            catch (System.Exception e)
            {
                Log.Failure("Checking who may read a chat message", e);
                return true; // failing towards a chat that is shown is the safer mistake
            }
        }
    }
}
