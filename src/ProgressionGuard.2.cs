/*
 * Harmony prefixes, declared through GamePatch attributes, skip the game's reward, achievement,
 * quest, metric-tracker and run-save methods whenever Paused reports a blocked session. Paused
 * only considers active, non-hub sessions that use the fleet, and it latches per session by
 * caching the session object, so a session stays blocked for the rest of its run. Each kind of
 * skip is logged once through Log.InfoOnce, keyed on what was skipped. The tracker pair stays
 * matched because the result of the activation check is remembered for the finalize prefix. Run
 * saves are also refused whenever the fleet has two or more ships.
 */
using System;
using CG;
using CG.Game;
using Gameplay.Quests;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace VoidCrewFleet
{
	/// <summary>
	/// Withholds mission rewards, achievements, quest progress and run saves in sessions
	/// that use the fleet, once they have two ships, PvP or more than six players.
	/// </summary>
	internal static class ProgressionGuard
	{
		public const string Feature = "Progression pause";

		/// <summary>
		/// Compared by reference, so a new session object starts unpaused again without any
		/// explicit reset.
		/// </summary>
		private static GameSession _pausedSession;   // cached: the check runs on every reward/achievement call
		private static bool _trackersSkipped;        // to match a vanilla ActivateTrackers's FinalizeTrackers
		/// <summary>
		/// Set once and never cleared here, so the on-screen notice appears at most once while the
		/// game runs.
		/// </summary>
		private static bool _saveNoticeShown;

		/// <summary>True from when the session turns progression-blocked until the run ends
		/// (once paused, always paused).</summary>
		public static bool Paused
		{
			get
			{
				try
				{
					GameSession session = GameSessionManager.ActiveSession;
					// Hub sessions and sessions not using the fleet are never blocked and are
					// never cached.
					if (session == null || session.IsHub || !ModRegistration.SessionUsesFleet)
					{
						return false;
					}
					if (session == _pausedSession)
					{
						return true;
					}
					// Only a hangar-mode session with six or fewer players escapes. For example,
					// hangar mode with 6 players returns false, but with 7 players the session is
					// cached and stays paused even after someone leaves. Any other mode, such as
					// PvP, pauses at once.
					if (FleetSession.Mode == FleetMode.Hangar && PhotonNetwork.PlayerList.Length <= 6)
					{
						return false;
					}
					_pausedSession = session;
					return true;
				}
				catch
				{
					// Any exception in the check is treated as not paused.
					return false;   // never let the guard itself break the game's saving
				}
			}
		}

		/// <summary>
		/// Returns true when the call should be skipped. The prefixes return its negation because
		/// Harmony skips the original method when a prefix returns false.
		/// </summary>
		private static bool Block(string what)
		{
			if (!Paused)
			{
				return false;
			}
			Log.InfoOnce("blocked " + what,
				"Skipped " + what + ": missions with two ships, PvP or more than six players give no progression (Void Crew's modding rules).");
			return true;
		}

		// --- The usual reward paths -------------------------------------------------------
		[GamePatch(Feature, "CG.Profile.PlayerRewardsCollection", "AddItem", PatchKind.Prefix)]
		private static bool BlockRewardsPrefix() => !Block("mission rewards and XP");

		[GamePatch(Feature, "CG.Cloud.CloudRewardsProfileSync", "AddItem", PatchKind.Prefix, Optional = true)]
		private static bool BlockCloudRewardsPrefix() => !Block("mission rewards and XP");

		// --- Achievements ------------------------------------------------------------------
		[GamePatch(Feature, "CG.Profile.PlayerAchievements", "SetAchievementComplete", PatchKind.Prefix, Optional = true)]
		private static bool BlockAchievementsPrefix() => !Block("achievements");

		[GamePatch(Feature, "SteamPlayerAchievementsSync", "SetAchievementComplete", PatchKind.Prefix, Optional = true)]
		private static bool BlockSteamAchievementsPrefix() => !Block("achievements");

		[GamePatch(Feature, "CG.Cloud.CloudPlayerAchievementsSync", "SetAchievementComplete", PatchKind.Prefix, Optional = true)]
		private static bool BlockCloudAchievementsPrefix() => !Block("achievements");

		// --- Quests ------------------------------------------------------------------------
		[GamePatch(Feature, "CG.Profile.PlayerProfileData", "AddQuestProgress", PatchKind.Prefix, Optional = true)]
		private static bool BlockQuestProgressPrefix() => !Block("quest progress");

		[GamePatch(Feature, "CG.Cloud.CloudPlayerProfileDataSync", "AddQuestProgress", PatchKind.Prefix, Optional = true)]
		private static bool BlockCloudQuestProgressPrefix() => !Block("quest progress");

		[GamePatch(Feature, "CG.Profile.PhotonPlayerDataSync", "AddQuestProgress", PatchKind.Prefix, Optional = true)]
		private static bool BlockPhotonQuestProgressPrefix() => !Block("quest progress");

		// --- Daily/weekly quests -----------------------------------------------------------
		[GamePatch(Feature, "CG.Profile.PlayerMetaquestData", "SetQuestComplete", PatchKind.Prefix, Optional = true)]
		private static bool BlockMetaquestPrefix(ref bool __result)
		{
			if (!Block("daily and weekly quests"))
			{
				return true;
			}
			// Reports the quest as not completed to the caller, since the original method does not
			// run.
			__result = false;
			return false;
		}

		[GamePatch(Feature, "CG.Profile.CloudPlayerMetaquestSync", "SetQuestComplete", PatchKind.Prefix, Optional = true)]
		private static bool BlockCloudMetaquestPrefix(ref bool __result)
		{
			if (!Block("daily and weekly quests"))
			{
				return true;
			}
			// Reports the quest as not completed to the caller, since the original method does not
			// run.
			__result = false;
			return false;
		}

		// --- The trackers that feed all of the above ---------------------------------------
		[GamePatch(Feature, "PlayerMetricTracker", "ActivateTrackers", PatchKind.Prefix, Optional = true)]
		private static bool ActivateTrackersPrefix()
		{
			// The decision is stored so that FinalizeTrackers is skipped exactly when the
			// preceding activation was, even if Paused changes between the two calls.
			_trackersSkipped = Block("quest and achievement tracking");
			return !_trackersSkipped;
		}

		[GamePatch(Feature, "PlayerMetricTracker", "FinalizeTrackers", PatchKind.Prefix, Optional = true)]
		private static bool FinalizeTrackersPrefix() => !_trackersSkipped;

		// --- Saving ------------------------------------------------------------------------
		[GamePatch(Feature, "GameSessionManager", "PreserveSession", PatchKind.Prefix, Optional = true)]
		private static bool PreserveSessionPrefix()
		{
			try
			{
				// Saving is refused for multi-ship runs even when progression is not paused. For
				// example, ShipCount 1 and not paused lets the save run, while ShipCount 2 skips
				// it either way.
				if (FleetSession.ShipCount < 2 && !Paused)
				{
					return true;
				}
				Log.InfoOnce("no fleet saves",
					"Not saving this run: fleet runs (and runs without progression) can't be continued later.");
				if (!_saveNoticeShown)
				{
					_saveNoticeShown = true;
					Notice.ShowAll("Fleet runs aren't saved: the game's save holds only one ship.");
				}
				return false;
			}
			catch (Exception e)
			{
				Log.Failure("Checking whether to save the run", e);
				// If the check itself fails, the game's own save runs.
				return true;
			}
		}
	}
}
