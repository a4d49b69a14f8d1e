/*
 * Decides once per mission whether it gives progression and makes every progression hook in the
 * game refuse its work while that answer is yes. `Paused` is the single source of truth. It adopts
 * the host's answer from the room properties first, otherwise applies the rules. It caches a yes
 * per session, and on the master client it writes the session ID into the room properties. Each
 * Harmony prefix goes through `Block`, which reads `Paused` and returns true when the game's own
 * method must be skipped. `Tick` keeps the list of seen players current and switches trackers off
 * if a mission turns paused midway. `Complete` reports which kinds of progression have no
 * installed patch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CG.Game;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;

namespace VoidCrewFleet
{
    // A mission gives no progression (Void Crew's modding rules) when it has:
    //   two or more ships;
    //   any PvP;
    //   or more than 6 players.
    // Any other run carries everything the game grants: rewards, achievements, daily and weekly
    // quests, and its codex entries.
    //
    // The game grants those when a mission is won, not when it starts, so they're refused as
    // they are granted. The answer is worked out once per mission and published to the room, so
    // players who join later get the same answer.
    internal static class ProgressionGuard
    {
        /// <summary>
        /// Also the key passed to `Patcher` and every `GamePatch` attribute, so all hooks below are
        /// installed and checked as one group.
        /// </summary>
        public const string Feature = "Progression pause";
        /// <summary>
        /// The value is a session ID, not a flag, so an answer left in the room from an earlier
        /// mission never matches a new session.
        /// </summary>
        private const string PausedKey = "VCF_NoProg"; // GameSession ID, in the room properties
        private const int MaxPlayersWithProgression = 6; // A mission with more gives no progression

        /// <summary>
        /// Holds only a yes. Once a session is stored here it stays paused even if players later
        /// leave; a no is never cached.
        /// </summary>
        private static GameSession _pausedSession;   // Cached answer
        private static GameSession _publishedSession; // Session whose answer is already in the room properties
        private static GameSession _trackedSession;  // Session whose trackers we last turned on
        /// <summary>
        /// True when `ActivateTrackersPrefix` refused activation or `StopTrackers` ran, so trackers
        /// need no further switching off.
        /// </summary>
        private static bool _trackersOff;            // The pause switched them off

        // Everyone the game has listed as a player in this room.
        private static readonly HashSet<int> Played = new HashSet<int>();
        /// <summary>
        /// Null while not in a room, which is also what `NotePlayers` compares against after
        /// leaving.
        /// </summary>
        private static string _playedRoom;

        /// <summary>Read by every gate and by the menu.</summary>
        public static bool Paused
        {
            get
            {
                try
                {
                    GameSession session = GameSessionManager.ActiveSession;
                    // Hub sessions and sessions without fleet use are never paused, and nothing is
                    // cached for them.
                    if (session == null || session.IsHub || !ModRegistration.SessionUsesFleet)
                    {
                        return false;
                    }

                    // The host's published answer counts first; otherwise the rules decide,
                    // once per mission.
                    if (session != _pausedSession)
                    {
                        // The published answer is checked first, so a late joiner follows the host
                        // even if its own count differs. A no is not cached, so each read
                        // re-decides: a seventh listed player joining midway flips the answer to
                        // yes.
                        if (!PublishedFor(session) && !ByTheRules())
                        {
                            return false;
                        }
                        _pausedSession = session;
                    }

                    // Runs on every read by the host, but `Publish` returns early once this
                    // session's answer is sent or already in the room.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        Publish(session); // Players who join later read it from the room
                    }
                    return true;
                }
                catch
                {
                    // Any failure reads as not paused, so every gate lets the game's own method
                    // run.
                    return false;
                }
            }
        }
        #region Deciding

        // Fleet Mode on (two or more ships, or PvP), or more than six players.
        // More than six players is judged by who is in the room and has been listed by the game
        // as a player.
        private static bool ByTheRules()
        {
            return FleetSession.Mode != FleetMode.OneShip || MoreThanSixPlay();
        }

        private static bool MoreThanSixPlay()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.Players == null)
            {
                return false;
            }

            NotePlayers();
            int count = 0;
            // Counts only players both in the room now and in `Played`. For example, 8 in the room
            // with 6 of them listed gives false; a seventh listed player gives true.
            foreach (Photon.Realtime.Player player in room.Players.Values)
            {
                if (player != null && Played.Contains(player.ActorNumber))
                {
                    // Returns as soon as the count reaches 7, without scanning the rest.
                    if (++count > MaxPlayersWithProgression)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static void NotePlayers()
        {
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            string name = room != null ? room.Name : null;
            // A different room name, or leaving a room (name null), clears the list before
            // anything is added.
            if (name != _playedRoom)
            {
                Played.Clear(); // A new room starts over
                _playedRoom = name;
            }

            if (room == null)
            {
                return;
            }
            ClientGame current = ClientGame.Current;
            // These IDs are compared with Photon actor numbers in `MoreThanSixPlay`.
            List<int> known = current != null ? current.PlayerID : null; // The game's own list of players
            if (known == null)
            {
                return;
            }
            for (int i = 0; i < known.Count; i++)
            {
                Played.Add(known[i]);
            }
        }

        // The host's answer, repeated where a late joiner can read it: properties survive the
        // host changing.
        private static bool PublishedFor(GameSession session)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.CustomProperties == null || string.IsNullOrEmpty(session.GameSessionID))
            {
                return false;
            }
            object value;
            // A value that is not a string becomes null and never equals the non-empty session ID
            // checked above.
            return room.CustomProperties.TryGetValue(PausedKey, out value) && value as string == session.GameSessionID;
        }

        private static void Publish(GameSession session)
        {
            // Skips the send when this client already sent it, the session has no ID, or the room
            // already carries this session.
            if (session == _publishedSession || string.IsNullOrEmpty(session.GameSessionID) || PublishedFor(session))
            {
                return;
            }
            // Set before sending, so a send that throws is not retried on every later read of
            // `Paused`.
            _publishedSession = session;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
                props.Add(PausedKey, session.GameSessionID);
                // No expected properties are given, so the value is written without a
                // compare-and-set check.
                room.SetCustomProperties(props, null, null);
                Log.Info("This mission gives no progression (two or more ships, PvP or more than six players; Void Crew's modding rules).");
            }
            catch (Exception exception)
            {
                Log.Failure("Telling the room this mission gives no progression", exception);
            }
        }

        /// <summary>
        /// Returns true when the caller should skip the game's method. Each kind of progression is
        /// logged only once, keyed by its text.
        /// </summary>
        private static bool Block(string what)
        {
            if (!Paused)
            {
                return false;
            }
            Log.InfoOnce("blocked " + what, "Skipped " + what + ": missions with two ships, PvP or more than six players give no progression (Void Crew's modding rules).");
            return true;
        }
        #endregion

        #region Readiness
        // A kind of progression is covered only by a patch that installed.
        public static bool Complete
        {
            get
            {
                // A null result means every kind has a hook installed.
                string missing = MissingKinds();
                if (missing == null)
                {
                    return true;
                }
                Log.WarnOnce("progression incomplete", "Not every kind of progression can be paused (the game may have changed; no patch for: " + missing + "), so fleet missions are off and rooms you host hold up to 6 players.");
                return false;
            }
        }

        private static string MissingKinds()
        {
            // If the feature as a whole is not ready, only this one kind is reported and the finer
            // hook checks are skipped.
            if (!Patcher.IsReady(Feature))
            {
                return "mission rewards and XP";
            }

            List<string> gaps = new List<string>();
            // The game records some kinds in several places; one installed hook among the
            // alternatives is taken as covering the kind.
            if (!AnyIn("BlockAchievementsPrefix", "BlockSteamAchievementsPrefix", "BlockCloudAchievementsPrefix"))
            {
                gaps.Add("achievements");
            }
            if (!AnyIn("BlockQuestProgressPrefix", "BlockCloudQuestProgressPrefix", "BlockPhotonQuestProgressPrefix"))
            {
                gaps.Add("quest progress");
            }
            if (!AnyIn("BlockMetaquestPrefix", "BlockCloudMetaquestPrefix"))
            {
                gaps.Add("daily and weekly quests");
            }
            if (!Patcher.HookIn(Feature, "BlockDataShardPrefix"))
            {
                gaps.Add("codex entries from data shards");
            }
            // Tracking needs both hooks: one keeps trackers from starting, and the other stops the
            // tracked progress being submitted.
            if (!Patcher.HookIn(Feature, "ActivateTrackersPrefix") || !Patcher.HookIn(Feature, "FinalizeTrackersPrefix"))
            {
                gaps.Add("quest and achievement tracking");
            }
            if (!Patcher.HookIn(Feature, "PreserveSessionPrefix"))
            {
                gaps.Add("saving fleet runs");
            }
            // Yields text such as "achievements, saving fleet runs", or null when nothing is
            // missing.
            return gaps.Count > 0 ? string.Join(", ", gaps.ToArray()) : null;
        }

        private static bool AnyIn(params string[] hooks)
        {
            foreach (string hook in hooks)
            {
                if (Patcher.HookIn(Feature, hook))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Logging

        // A mission is judged when its session data goes out; this notes when it gives
        // progression as usual.
        [GamePatch(Feature, "GameSessionManager", "DistributeSessionData", PatchKind.Prefix, Optional = true)]
        private static void SessionStartPrefix()
        {
            // Reading `Paused` here also makes the host publish its answer as the session data
            // goes out.
            try
            {
                GameSession session = GameSessionManager.ActiveSession;
                if (session != null && !session.IsHub && !Paused)
                {
                    Log.Verbose("This mission gives progression as usual.");
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Deciding whether the mission gives progression", exception);
            }
        }

        // Players can join a mission already under way, so the answer can change mid-mission;
        // once it does, the mission's tracking stops.
        public static void Tick()
        {
            try
            {
                // Nothing is hooked unless the feature installed, so there is nothing to stop.
                if (!Patcher.IsReady(Feature))
                {
                    return;
                }

                // Runs every tick even when not paused, so players listed mid-mission are counted
                // on the next read of `Paused`.
                NotePlayers();
                // The flag keeps trackers from being deactivated again on every tick.
                if (!Paused || _trackersOff)
                {
                    return;
                }
                GameSession session = _trackedSession;
                // Only the session that `ActivateTrackersPrefix` saw is acted on; if trackers were
                // never activated for the current session, nothing is stopped.
                if (session != null && session == GameSessionManager.ActiveSession)
                {
                    StopTrackers();
                }
            }
            catch (Exception exception)
            {
                Log.Failure("Checking whether the mission still gives progression", exception);
            }
        }
        #endregion

        // The mission's rewards and XP.
        [GamePatch(Feature, "CG.Profile.PlayerRewardsCollection", "AddItem", PatchKind.Prefix)]
        private static bool BlockRewardsPrefix()
        {
            // A Harmony prefix returning false skips the original method, so the reward item is
            // never added.
            return !Block("mission rewards and XP");
        }

        [GamePatch(Feature, "CG.Cloud.CloudRewardsProfileSync", "AddItem", PatchKind.Prefix, Optional = true)]
        private static bool BlockCloudRewardsPrefix()
        {
            return !Block("mission rewards and XP");
        }

        // Achievements, wherever they are recorded.
        [GamePatch(Feature, "CG.Profile.PlayerAchievements", "SetAchievementComplete", PatchKind.Prefix, Optional = true)]
        private static bool BlockAchievementsPrefix()
        {
            return !Block("achievements");
        }

        [GamePatch(Feature, "SteamPlayerAchievementsSync", "SetAchievementComplete", PatchKind.Prefix, Optional = true)]
        private static bool BlockSteamAchievementsPrefix()
        {
            return !Block("achievements");
        }

        [GamePatch(Feature, "CG.Cloud.CloudPlayerAchievementsSync", "SetAchievementComplete", PatchKind.Prefix, Optional = true)]
        private static bool BlockCloudAchievementsPrefix()
        {
            return !Block("achievements");
        }

        // Quest progress, wherever it is recorded.
        [GamePatch(Feature, "CG.Profile.PlayerProfileData", "AddQuestProgress", PatchKind.Prefix, Optional = true)]
        private static bool BlockQuestProgressPrefix()
        {
            return !Block("quest progress");
        }

        [GamePatch(Feature, "CG.Cloud.CloudPlayerProfileDataSync", "AddQuestProgress", PatchKind.Prefix, Optional = true)]
        private static bool BlockCloudQuestProgressPrefix()
        {
            return !Block("quest progress");
        }

        [GamePatch(Feature, "CG.Profile.PhotonPlayerDataSync", "AddQuestProgress", PatchKind.Prefix, Optional = true)]
        private static bool BlockPhotonQuestProgressPrefix()
        {
            return !Block("quest progress");
        }

        // Daily and weekly quests.
        [GamePatch(Feature, "CG.Profile.PlayerMetaquestData", "SetQuestComplete", PatchKind.Prefix, Optional = true)]
        private static bool BlockMetaquestPrefix(ref bool __result)
        {
            if (!Block("daily and weekly quests"))
            {
                return true;
            }
            // Callers see the quest as not completed rather than getting a default value.
            __result = false; // Not completed
            return false;
        }

        [GamePatch(Feature, "CG.Profile.CloudPlayerMetaquestSync", "SetQuestComplete", PatchKind.Prefix, Optional = true)]
        private static bool BlockCloudMetaquestPrefix(ref bool __result)
        {
            if (!Block("daily and weekly quests"))
            {
                return true;
            }
            __result = false;
            return false;
        }

        // Codex entries unlocked by data shards.
        [GamePatch(Feature, "RewardPoolItemUnlocker", "DataShardsSocketOnAcquireCarryable", PatchKind.Prefix, Optional = true)]
        private static bool BlockDataShardPrefix()
        {
            return !Block("codex entries from data shards");
        }

        // The same unlock, arriving as a note from the host.
        [GamePatch(Feature, "RewardPoolItemUnlocker", "OnHostUnlockedReward", PatchKind.Prefix, Optional = true)]
        private static bool BlockDataShardRewardPrefix()
        {
            return !Block("codex entries from data shards");
        }

        // The mission's quest and achievement trackers aren't switched on when it gives no
        // progression.
        [GamePatch(Feature, "PlayerMetricTracker", "ActivateTrackers", PatchKind.Prefix, Optional = true)]
        private static bool ActivateTrackersPrefix()
        {
            // Recorded whether or not the mission is paused, so `Tick` can later tell if these
            // trackers belong to the current session.
            _trackedSession = GameSessionManager.ActiveSession;
            // When blocked, the trackers never start, so the flag already means they are off.
            _trackersOff = Block("quest and achievement tracking");
            return !_trackersOff;
        }

        // The tracked progress is submitted here; for a mission without progression it is
        // skipped, and trackers still running are switched off first. The game's field is
        // reached by name.
        [GamePatch(Feature, "PlayerMetricTracker", "FinalizeTrackers", PatchKind.Prefix, Optional = true)]
        private static bool FinalizeTrackersPrefix(ref bool ___progressSubmitted)
        {
            try
            {
                // Already submitted: the original runs as usual and nothing more is done here.
                if (___progressSubmitted)
                {
                    return true;
                }
                // The original runs only when trackers are on, the mission is not paused now, and
                // the tracked session was not cached as paused. A session once paused stays
                // blocked even if `Paused` now reads false.
                if (!_trackersOff && !Paused && (_trackedSession == null || _trackedSession != _pausedSession))
                {
                    return true;
                }
                // Trackers started before the mission became paused are switched off before the
                // submission is skipped.
                if (!_trackersOff)
                {
                    StopTrackers();
                }
                // Marking the progress as submitted makes later calls take the early return above
                // instead of submitting.
                ___progressSubmitted = true;
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking whether to save the mission's quest and achievement progress", exception);
                // On failure the game submits as usual rather than losing progress by mistake.
                return true;
            }
        }

        private static void StopTrackers()
        {
            // Set first, so `Tick` and `FinalizeTrackersPrefix` treat tracking as off even if a
            // deactivation below throws.
            _trackersOff = true;
            foreach (MetaquestDef quest in MetaquestContainer.Instance.AssetDescriptions)
            {
                // Quests are deactivated only when active; metrics and achievements below are
                // deactivated unconditionally.
                if (quest.Asset != null && quest.Asset.IsActive)
                {
                    quest.Asset.Deactivate();
                }
            }
            foreach (TrackedMetricDef metric in TrackedMetricContainer.Instance.AssetDescriptions)
            {
                if (metric.Asset != null)
                {
                    metric.Asset.Deactivate();
                }
            }
            foreach (AchievementDef achievement in AchievementContainer.Instance.AssetDescriptions)
            {
                if (achievement.Asset != null)
                {
                    achievement.Asset.Deactivate();
                }
            }
            Log.Info("Quest and achievement tracking is off for the rest of this mission: it gives no progression.");
        }

        // A fleet run of two or more ships, or a run without progression, isn't saved: the
        // game's save holds only one ship.
        [GamePatch(Feature, "GameSessionManager", "PreserveSession", PatchKind.Prefix, Optional = true)]
        private static bool PreserveSessionPrefix()
        {
            try
            {
                // Only single-ship runs that give progression are saved. For example, `ShipCount`
                // 2 skips the save even when not paused.
                if (FleetSession.ShipCount < 2 && !Paused)
                {
                    return true;
                }

                // Logged once per game run, while the on-screen notice below is shown once per
                // session.
                Log.InfoOnce("no fleet saves", "Not saving this run: fleet runs (and runs without progression) can't be continued later.");
                GameSession session = GameSessionManager.ActiveSession;
                // Keeps repeated save attempts in the same run from showing the notice again.
                if (session != _saveNoticeSession)
                {
                    _saveNoticeSession = session;
                    Notice.ShowAll("Fleet runs aren't saved: the game's save holds only one ship.");
                }
                return false;
            }
            catch (Exception exception)
            {
                Log.Failure("Checking whether to save the run", exception);
                // On failure the game's save goes ahead.
                return true;
            }
        }
        /// <summary>
        /// Compared by reference with the active session, so a new session shows the notice again.
        /// </summary>
        private static GameSession _saveNoticeSession; // The run whose no-save notice is already out
    }
}
