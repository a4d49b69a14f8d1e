/*
 * Fades each player's voice in and out during a PvP match so that players hear only those the
 * rules allow, and puts everything back when the mode ends. Frame switches the mode on or off by
 * Active, works out Audibility again on a timer or when a new tap appears, then moves each tapped
 * voice's FMOD volume toward 1 or 0. UpdateAudibility maps cloud ids to Photon actors, judges
 * every tapped voice with Audible, then has GateUntapped turn down untapped participants in Vivox
 * itself. The speech and chat patches read the same Audibility table through Silenced, so a voice
 * that is not heard also does not show as speaking. Release undoes the Vivox changes and clears
 * the shared tables.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CG.Game;
using CG.Game.Player;
using CG.Space;
using FMOD.Studio;
using Photon.Pun;
using Photon.Realtime;
using Unity.Services.Vivox;
using UnityEngine;

namespace VoidCrewFleet;

internal static class PvpVoice
{
    /// <summary>
    /// The name every patch in this class is registered under.
    /// </summary>
    public const string Feature = "PvP proximity voice";

    /// <summary>
    /// In metres. Used only when neither player is inside a ship.
    /// </summary>
    private const float OpenSpaceRange = 50f;
    /// <summary>
    /// A full fade from 1 to 0 takes 1/5 = 0.2 s; at 60 fps each frame moves about 0.083.
    /// </summary>
    private const float FadePerSecond = 5f;
    /// <summary>
    /// Local Vivox volume given to untapped participants who should not be heard; 0 puts them back.
    /// </summary>
    private const int VivoxLow = -50;
    private const float AudibilitySeconds = 0.15f;

    /// <summary>
    /// Set on the first active frame and cleared by Release. KeepTapsPostfix and Silenced act only
    /// while it is true.
    /// </summary>
    private static bool _on;
    /// <summary>
    /// Last volume set for each cloud id, so the fade carries on from frame to frame.
    /// </summary>
    private static readonly Dictionary<string, float> Volumes = new();

    // Who can be heard, by cloud id. Worked out again every AudibilitySeconds, and at once when a
    // new voice appears.
    private static readonly Dictionary<string, bool> Audibility = new();
    /// <summary>
    /// Rebuilt from scratch on every audibility update; when two players give the same cloud id,
    /// the first in the player list keeps it.
    /// </summary>
    private static readonly Dictionary<string, int> ActorOfVoice = new();
    /// <summary>
    /// Unscaled time at which the next update is due. Reset to 0 by Release, so the next activation
    /// works out audibility on its first frame.
    /// </summary>
    private static float _nextAudibility;

    // Voices turned down in Vivox itself. Put back to where they were when the mode ends.
    private static readonly HashSet<string> LoweredInVivox = new();

    public static bool Active
    {
        get
        {
            try
            {
                // Any exception while reading these counts as not active, which turns the mode
                // off.
                return FleetSession.IsPvP && PhotonNetwork.InRoom && !GameSessionManager.InHub;
            }
            catch
            {
                return false;
            }
        }
    }

    // The taps are on while the mode runs, and otherwise only if the player chose immersive voice.
    public static void EnforceTaps()
    {
        try
        {
            var manager = VivoxTapManager.Instance;
            if (manager == null || !SettingsManager.IsRunning)
            {
                return;
            }
            // Setting value 1 is read as immersive voice being chosen.
            bool immersive = SettingsManager.CurrentSettings.AudioSettings.VivoxToFmod.Value == 1;
            bool wanted = _on || immersive;
            if (manager.enabled != wanted)
            {
                manager.enabled = wanted;
            }
        }
        catch (Exception error)
        {
            Log.Failure("Switching immersive voice chat", error);
        }
    }

    /// <summary>
    /// After the game applies volume settings or creates a tap, the tap manager is set back to what
    /// EnforceTaps wants. This happens only while the mode is on; otherwise the game's own setting
    /// stands.
    /// </summary>
    [GamePatch(Feature, type: nameof(VolumeSettings),
        method: "OnApplySettings", kind: PatchKind.Postfix)]
    [GamePatch(Feature, type: nameof(VolumeSettings),
        method: "ApplyVolumeSettings", kind: PatchKind.Postfix)]
    [GamePatch(Feature, type: nameof(VivoxTapManager),
        method: "CreateTap", kind: PatchKind.Postfix)]
    private static void KeepTapsPostfix()
    {
        if (_on)
        {
            EnforceTaps();
        }
    }

    public static void Frame()
    {
        if (!Active)
        {
            // Release runs only on the change from on to off, so an inactive session costs nothing
            // each frame.
            if (_on)
            {
                Release();
            }
            return;
        }

        if (!_on)
        {
            _on = true;
            EnforceTaps();
            Log.Info(
                "PvP: proximity voice is on (same ship, or within "
                + OpenSpaceRange.ToString() + " m in open space).");
        }

        var manager = VivoxTapManager.Instance;
        // With no tap manager, neither audibility nor the fade is updated this frame.
        if (manager == null)
        {
            return;
        }

        // A new voice is missing from Audibility, so it would count as unheard and fade from 1
        // down toward 0.25 over 0.15 s before coming back. Working it out at once avoids that dip.
        if (Time.unscaledTime >= _nextAudibility || HasNewVoice(manager))
        {
            // Scheduled from now, not from the previous due time, so a late frame does not cause
            // catch-up updates.
            _nextAudibility = Time.unscaledTime + AudibilitySeconds;
            UpdateAudibility(manager);
        }

        // Unscaled, so pausing or changing time scale does not stop the fade.
        var step = Time.unscaledDeltaTime * FadePerSecond;
        foreach (var pair in manager.FmodEvents)
        {
            var instance = pair.Value;
            if (!instance.isValid())
            {
                // An invalid instance keeps its stored volume untouched.
                continue;
            }

            // Who can be heard can change from one frame to the next, so the fade follows the
            // audibility rather than being driven until it gets there.
            bool hears;
            // A voice with no entry leaves hears false and fades out.
            Audibility.TryGetValue(pair.Key, out hears);
            float current;
            if (!Volumes.TryGetValue(pair.Key, out current))
            {
                // A voice seen for the first time starts at full volume.
                current = 1f;
            }
            float target = hears ? 1f : 0f;
            // MoveTowards stops at the target. For example, 0.4 toward 0 with a step of 0.083
            // gives 0.317, and the result never goes below 0.
            float volume = Mathf.MoveTowards(current, target, step);
            Volumes[pair.Key] = volume;
            instance.setVolume(volume);
        }
    }

    // Someone to hear who had no tap when the audibility was worked out.
    private static bool HasNewVoice(VivoxTapManager manager)
    {
        foreach (var cloudId in manager.FmodEvents.Keys)
        {
            if (!Audibility.ContainsKey(cloudId))
            {
                return true;
            }
        }
        return false;
    }

    private static void UpdateAudibility(VivoxTapManager manager)
    {
        ActorOfVoice.Clear();
        foreach (var player in PhotonNetwork.PlayerList)
        {
            string cloudId;
            // A player whose cloud id cannot be read is skipped, so any voice of theirs counts as
            // unheard once teams are locked.
            try { cloudId = VoipService.PlayerToCloudID(player); }
            catch { continue; }
            if (!string.IsNullOrEmpty(cloudId) && !ActorOfVoice.ContainsKey(cloudId))
            {
                ActorOfVoice[cloudId] = player.ActorNumber;
            }
        }

        var local = LocalPlayer.Instance;
        // Null when there is no local player, they are dead, or they stand in no ship interior.
        var localShip = local != null && !local.IsDead ? FleetShips.InteriorAt(local.transform.position) : null;
        // A negative team means no team; Hears relies on that.
        int myTeam = FleetShips.TeamOfActor(FleetShips.LocalActor);
        bool locked = PvpTeams.Locked;

        foreach (var cloudId in manager.FmodEvents.Keys)
        {
            // Entries for voices that have gone stay until Release; they are only ever overwritten
            // here.
            Audibility[cloudId] = Audible(cloudId, local, localShip, myTeam, locked);
        }

        GateUntapped(manager, local, localShip, myTeam, locked);
    }

    private static bool Audible(
        string cloudId, CG.Game.Player.Player listener, PlayerControlledShip listenerShip, int myTeam, bool locked)
    {
        int actor;
        if (!ActorOfVoice.TryGetValue(cloudId, out actor))
        {
            // A voice that cannot be matched to a player is never heard.
            return false;
        }
        if (!locked)
        {
            // Until teams are locked, everyone hears everyone.
            return true;
        }

        return Hears(actor, listener, listenerShip, myTeam);
    }

    private static bool Hears(int actor, CG.Game.Player.Player listener, PlayerControlledShip listenerShip, int myTeam)
    {
        int theirTeam = FleetShips.TeamOfActor(actor);
        // A listener without a team shares a team with nobody, even another player without one.
        bool sameTeam = myTeam >= 0 && theirTeam == myTeam;
        var theirState = Spectator.WatchState(actor);
        var myState = Spectator.WatchState(FleetShips.LocalActor);

        if (theirState == CrewState.Dead)
        {
            // The dead are heard only by the dead.
            return myState == CrewState.Dead;
        }
        if (theirState == CrewState.Waiting)
        {
            // A waiting speaker is heard by the dead, and by other waiting players on the same
            // team or where either side has no team.
            return myState == CrewState.Dead
                || (myState == CrewState.Waiting && (sameTeam || myTeam < 0 || theirTeam < 0));
        }
        if (myState != CrewState.Playing)
        {
            // A playing speaker is heard only by teammates when the listener is dead or waiting.
            return sameTeam;
        }

        var theirBody = FleetShips.CharacterOf(actor);
        if (theirBody == null || theirBody.IsDead || listener == null || listener.IsDead)
        {
            // Without two living bodies to compare, team decides.
            return sameTeam;
        }

        var theirShip = FleetShips.InteriorAt(theirBody.transform.position);
        if (theirShip != null || listenerShip != null)
        {
            // If either player is aboard, both must be in the same ship. One aboard and one
            // outside 10 m away do not hear each other.
            return theirShip == listenerShip;
        }

        return Vector3.Distance(theirBody.transform.position, listener.transform.position) <= OpenSpaceRange;
    }

    // Anyone in the voice channel with no tap of theirs is turned down in Vivox itself when they
    // should not be heard.
    private static void GateUntapped(
        VivoxTapManager manager, CG.Game.Player.Player listener, PlayerControlledShip listenerShip, int myTeam, bool locked)
    {
        try
        {
            if (!(VoipService.Instance is VivoxAdapter adapter)
                || string.IsNullOrEmpty(adapter.AudioChannel)
                || VivoxService.Instance == null)
            {
                // Without the Vivox adapter, an audio channel or the Vivox service, nothing is
                // gated.
                return;
            }
            ReadOnlyCollection<VivoxParticipant> participants;
            if (!VivoxService.Instance.ActiveChannels.TryGetValue(adapter.AudioChannel, out participants)
                || participants == null)
            {
                return;
            }

            string mine = VoipService.PlayerToCloudID(PhotonNetwork.LocalPlayer);
            foreach (var participant in participants)
            {
                string cloudId = participant.PlayerId;
                if (string.IsNullOrEmpty(cloudId) || cloudId == mine)
                {
                    continue;
                }

                // A voice counts as tapped only with the manager enabled, a non-null tap and an
                // FMOD event; such voices are left to the fade.
                bool tapped = manager.enabled
                    && manager.Taps.TryGetValue(cloudId, out var tap) && tap != null
                    && manager.FmodEvents.ContainsKey(cloudId);
                // A tapped voice is never unheard here, so a voice that gains a tap is raised back
                // in Vivox and the fade takes over.
                bool unheard = !tapped && !Audible(cloudId, listener, listenerShip, myTeam, locked);

                // A tapped voice's hearing is worked out by the fade; anyone else's is worked out here.
                if (!tapped)
                {
                    Audibility[cloudId] = !unheard;
                }

                // Add and Remove report whether the set changed, so SetLocalVolume is called only
                // when a participant switches between heard and unheard.
                if (unheard && LoweredInVivox.Add(cloudId))
                {
                    participant.SetLocalVolume(VivoxLow);
                }
                else if (!unheard && LoweredInVivox.Remove(cloudId))
                {
                    // Straight back to hearing them: 0 is what Vivox gives anyone it has not been
                    // told otherwise about.
                    participant.SetLocalVolume(0);
                }
            }
        }
        catch (Exception error)
        {
            Log.WarnOnce(
                "pvp vivox gate",
                "Could not adjust a voice chat participant's volume: " + error.Message);
        }
    }

    // Everything back to hearing the way it did before the mode began.
    private static void Release()
    {
        // Cleared first so that the EnforceTaps call at the end leaves the taps on only for
        // immersive voice.
        _on = false;
        try
        {
            var manager = VivoxTapManager.Instance;
            if (manager != null)
            {
                foreach (var pair in manager.FmodEvents)
                {
                    if (pair.Value.isValid())
                    {
                        pair.Value.setVolume(1f);
                    }
                }
            }

            // Only participants still in the channel are turned back up.
            if (LoweredInVivox.Count > 0
                && VoipService.Instance is VivoxAdapter adapter
                && !string.IsNullOrEmpty(adapter.AudioChannel)
                && VivoxService.Instance != null
                && VivoxService.Instance.ActiveChannels.TryGetValue(
                    adapter.AudioChannel, out var participants)
                && participants != null)
            {
                foreach (var participant in participants)
                {
                    if (LoweredInVivox.Contains(participant.PlayerId))
                    {
                        participant.SetLocalVolume(0);
                    }
                }
            }
        }
        catch (Exception error)
        {
            Log.Failure("Turning proximity voice off", error);
        }

        // Outside the try, so the state is reset even if restoring volumes failed.
        LoweredInVivox.Clear();
        Volumes.Clear();
        Audibility.Clear();
        ActorOfVoice.Clear();
        _nextAudibility = 0f;
        EnforceTaps();
        Log.Info("PvP: proximity voice is off.");
    }

    private static bool Silenced(string cloudId)
    {
        bool hears;
        // Unknown ids and voices never worked out are not silenced.
        return _on && cloudId != null && Audibility.TryGetValue(cloudId, out hears) && !hears;
    }

    [GamePatch(
        Feature,
        type: nameof(VivoxAdapter),
        method: "IsSpeaking",
        kind: PatchKind.Postfix)]
    private static void IsSpeakingPostfix(string player, ref bool __result)
    {
        // Only ever turns a true result into false, never the other way round.
        if (__result && Silenced(player))
        {
            __result = false;
        }
    }

    [GamePatch(
        Feature,
        type: nameof(VivoxAdapter),
        method: "SpeechDetected",
        kind: PatchKind.Prefix)]
    private static void SpeechDetectedPrefix(string player, ref bool state)
    {
        // Changing the argument before the game's method runs hides the speech start of a silenced
        // player.
        if (state && Silenced(player))
        {
            state = false;
        }
    }

    [GamePatch(
        Feature,
        type: nameof(VivoxAdapter),
        method: "ParticipantSpeechDetected",
        kind: PatchKind.Prefix)]
    private static bool ParticipantSpeechPrefix(VivoxParticipant participant)
    {
        // Returning false skips the game's handler for a silenced participant who is speaking;
        // every other call runs as normal.
        return participant == null || !participant.SpeechDetected || !Silenced(participant.PlayerId);
    }

    // Once teams are locked, messages from anyone not playing reach only those who may hear them.
    [GamePatch(
        Feature,
        type: "Gameplay.Chat.TextChat",
        method: "IncomingMessage",
        kind: PatchKind.Prefix)]
    private static bool ChatPrefix(string cloudID)
    {
        try
        {
            if (!Active || !PvpTeams.Locked)
            {
                // Outside the mode, or before teams lock, every message is delivered.
                return true;
            }

            var sender = VoipService.CloudIDToPlayer(cloudID);
            if (sender == null || sender.IsLocal)
            {
                // Unknown senders and the local player's own messages always go through.
                return true;
            }

            var theirs = Spectator.WatchState(sender.ActorNumber);
            var mine = Spectator.WatchState(FleetShips.LocalActor);
            if (theirs == CrewState.Playing)
            {
                // Messages from playing players reach everyone.
                return true;
            }

            int myTeam = FleetShips.TeamOfActor(FleetShips.LocalActor);
            int theirTeam = FleetShips.TeamOfActor(sender.ActorNumber);
            if (theirs == CrewState.Dead)
            {
                return mine == CrewState.Dead;
            }
            // The same rules Hears uses for dead and waiting speakers.
            return mine == CrewState.Dead
                || (mine == CrewState.Waiting && (myTeam == theirTeam || myTeam < 0 || theirTeam < 0));
        }
        catch (Exception error)
        {
            Log.Failure("Checking who may read a chat message", error);
            // On an error the message is delivered.
            return true;
        }
    }
}
