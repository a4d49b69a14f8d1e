/*
 * Keeps the host's build rules for a team match on the Photon room as one JSON custom property,
 * and gives every player a parsed, cached view of them. The host reads the room value once per
 * room and then trusts its own copy, which Change and PublishSaved write to the room; Change also
 * saves it to the settings. KeepRoomCopy, polled by the host, compares the room value with that
 * copy and rewrites it when RulesCopy agrees. Other players just read the room property. Both
 * writers send normalized rules, so equal rules give identical JSON and a plain string comparison
 * finds a real change.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace VoidCrewFleet
{
    /// <summary>
    /// All the rules for how your own team may build at the hub: which ship classes (tiers) you can pick
    /// from, which build categories and which parts the ship list leaves out, and how many alloys the
    /// ships you send out start with.
    ///
    /// Those rules live on the ROOM as a custom property. Only the host changes them, and it keeps its
    /// own copy of what it wrote; the host puts its own copy back if it ever sees the room copy differ.
    /// </summary>
    internal static class ShipRules
    {
        /// <summary>the one key the rules live under, on the room</summary>
        private const string Key = "VCF_Rules";
        // what we have already read off the room, so the rules are only parsed again when it really changes
        private static string _readJson;
        // the host's JSON, and the name of the room it was read for
        private static string _hostJson;
        private static string _hostRoom;

        /// <summary>what the room says is the rule (null if it never got any, say because someone without
        /// the mod is hosting)</summary>
        private static string RoomJson()
		{
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            object value;
            // Any non-string value under the key reads as null, the same as no property at all.
            return room != null && room.CustomProperties.TryGetValue(Key, out value) ? value as string : null;
        }

		/// <summary>
		/// What the room's rules are, JSON'd: the host's own copy (read once per room) or, for anyone
		/// else, the room property.
		/// </summary>
		private static string Json()
		{
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;

            // Players who are not the host keep no copy: clearing _hostRoom means that if this
            // client later becomes host, it rereads the room value once and adopts it.
            if (room == null || !PhotonNetwork.IsMasterClient)
            {
                _hostRoom = null;
                return RoomJson();
            }

			// On the first call as host in a given room, take over whatever the room holds
			// (possibly null), and reset _hostAt so a write time from an earlier room does not
			// count here.
			if (room.Name != _hostRoom)
            {
                _hostJson = RoomJson();
                _hostRoom = room.Name;
                _hostAt = -100f;
            }

            return _hostJson;
        }

        /// <summary>what the room's rules are to us right now</summary>
        public static Rules Current
		{
			get
			{
				string json = Json();
				// Parses again only when the JSON text changes; null JSON parses to default rules,
				// so a room with no rules gives a Rules that allows everything.
				if (json != _readJson)
				{
					_readJson = json;
					_read = Rules.FromJson(json);
				}
				return _read;
			}
		}

		/// <summary>the room's rules as JSON ('' if the room has none)</summary>
		public static string CurrentJson => Json() ?? "";

		/// <summary>
		/// The rules as we show them (what Photon has already told us, or ours, if we host)
		/// </summary>
		public static Rules Shown => Current;
		public static string ShownJson => CurrentJson;

		/// <summary>whether we may change the rules: only the host, while the hub is choosing in a team match</summary>
		public static bool CanEdit => PhotonNetwork.IsMasterClient && PvpTeams.HubChoosing && FleetApi.IsTeamMatch;

		/// <summary>
		/// Sets the host copy before sending, so Json() and Current return the new rules at once
		/// instead of waiting on the room; _hostAt records the write for RulesCopy.PutBack.
		/// </summary>
		private static void Write(string json)
		{
			Room room = PhotonNetwork.CurrentRoom;
			_hostJson = json;
            _hostRoom = room.Name;
            // my own write is, in general, what the room reads next (if it does not, another player wrote)
            _hostAt = Time.realtimeSinceStartup;
            room.SetCustomProperties(new Hashtable { { Key, json } });
        }

        /// <summary>
        /// Change them (only when we are the host and may edit), publish them on the room and save them.
        /// </summary>
        public static void Change(Action<Rules> change)
		{
			// Does nothing for non-hosts or outside the hub's choosing phase of a team match.
			if (!CanEdit || PhotonNetwork.CurrentRoom == null) return;
			// Copy first, because Shown may be the cached _read instance; editing it in place
			// would change Current with no new JSON string to mark the change.
			Rules next = Shown.Copy();
			change(next);
			// Normalized edits next in place, so duplicates, casing and tier order are fixed
			// before serializing; for example, Tiers "31" becomes "13".
			next.Normalized();
			string json = next.ToJson();

            Write(json);
            // Saved so PublishSaved can put the same rules on the next room this player hosts.
            Settings.PvpShipRules.Value = json;
            Log.Info("Ship rules: " + Describe(next) + ".");
        }

        /// <summary>the host putting last time's pvp rules back on the room, if the room has none yet</summary>
        public static void PublishSaved()
		{
			try
			{
				// A non-null Json() means the room already has rules, or this host has already set
				// some, and those are left alone.
				if (!PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null || Json() != null) return;
				Rules rules = Rules.FromJson(Settings.PvpShipRules.Value);
                // Saved rules that restrict nothing are not written, so a room with default rules
                // keeps no property at all.
                if (!rules.Restricts) return;
                Write(rules.ToJson());
                Log.Info("Ship rules from last time: " + Describe(rules) + ".");
            }
			catch (Exception ex)
			{
				Log.Failure("Restoring the last ship rules", ex);
			}
		}

		/// <summary>
		/// polled by the host: if the room's rules are not what ours say, from a moment after our own
		/// write, ours are put back
		/// </summary>
		public static void KeepRoomCopy()
		{
			try
			{
				Room room = PhotonNetwork.CurrentRoom;
				// Leaving the host role clears _hostRoom, so becoming host again rereads the room
				// first.
				if (!PhotonNetwork.InRoom || room == null || !PhotonNetwork.IsMasterClient) { _hostRoom = null; return; }
				string want = Json();
				// Passes whether the room differs from the host copy, the last write time, the
				// current time and whether the message queue is paused; RulesCopy decides whether
				// to rewrite.
				if (!RulesCopy.PutBack(RoomJson() != want, _hostAt, Time.realtimeSinceStartup, !PhotonNetwork.IsMessageQueueRunning)) return;
                // Counts the rewrite as a fresh write, so the next comparison is timed from now.
                _hostAt = Time.realtimeSinceStartup;
                room.SetCustomProperties(new Hashtable { { Key, want } });
                // Keyed by room name, so the warning is logged once per room however often the
                // rules are put back.
                Log.WarnOnce("room rules " + room.Name, "The room's ship rules differed from the host's (another player changed them?); the host put its own back.");
            }
			catch (Exception ex)
			{
				Log.Failure("Keeping the room's copy of the ship rules", ex);
			}
		}

		/// <summary>the rules last parsed from _readJson</summary>
		private static Rules _read = new Rules();

		/// <summary>when we wrote the room copy of the rules (or when the host last wrote someone else's)</summary>
		private static float _hostAt = -100f;

		// the pause-and-check rules for putting the room copy back
		private static readonly RoomCopyCheck RulesCopy = new RoomCopyCheck();
		// ==================== the rules ====================

		/// <summary>
		/// The rules: which ship classes (tiers) the room may pick, which build categories and which
		/// named parts the ship list hides, and how many alloys your ships start a fight with.
		/// </summary>
		[JsonObject(MemberSerialization.OptIn)]
		internal sealed class Rules
		{
			/// <summary>the tier numbers the room may pick, '1' '2' '3'; '' never gets written (see Normalized)</summary>
			[JsonProperty("t")] public string Tiers = "123";

			/// <summary>build categories hidden from the ship list, kept trimmed and upper case</summary>
			[JsonProperty("c")] public List<string> BlockedCategories = new List<string>();

			/// <summary>named parts hidden from the ship list, kept trimmed and lower case</summary>
			[JsonProperty("b")] public List<string> Banned = new List<string>();

			/// <summary>alloys your ships start an engagement with: int.MaxValue (the default) is no limit, -1 is the game's default, 0 and up is "up to this many"</summary>
			[JsonProperty("a")] public int MaxAlloys = int.MaxValue;

			/// <summary>
			/// Tiers outside 1 to 3 are never blocked; for 1 to 3 the digit must be in Tiers, so
			/// Tiers "13" rejects tier 2.
			/// </summary>
			public bool TierAllowed(int tier)
			{
				return tier <= 0 || tier > 3 || Tiers.IndexOf((char)('0' + tier)) >= 0;
			}

			public int HighestTier
			{
				get
				{
					// Scans from 3 down to 1, so Tiers "12" gives 2; returns 1 if none of the
					// three is listed.
					for (int t = 3; t >= 1; t--) if (TierAllowed(t)) return t;
					return 1;
				}
			}

			public bool CategoryAllowed(string category)
			{
				// The lookup is trimmed and upper-cased to match the form Normalized stores; a
				// null or empty category is always allowed.
				return string.IsNullOrEmpty(category) || !BlockedCategories.Contains(category.Trim().ToUpperInvariant());
			}

			public bool ItemAllowed(string code)
			{
				// Works like CategoryAllowed but in lower case, matching the form of Banned.
				return string.IsNullOrEmpty(code) || !Banned.Contains(code.Trim().ToLowerInvariant());
			}

			/// <summary>
			/// False only for the defaults (all three tiers, empty lists, no alloy cap); Describe
			/// and PublishSaved use it to do nothing.
			/// </summary>
			public bool Restricts => Tiers != "123" || BlockedCategories.Count > 0 || Banned.Count > 0 || MaxAlloys != int.MaxValue;

			public Rules Copy()
			{
				// New lists, so edits to the copy do not reach the original.
				return new Rules { Tiers = Tiers, BlockedCategories = new List<string>(BlockedCategories), Banned = new List<string>(Banned), MaxAlloys = MaxAlloys };
			}

			/// <summary>puts every value into the one form the writer and the readers agree on, and "1" if no tier survives it</summary>
			public Rules Normalized()
			{
				string tiers = "";
				// Keeps only the digits 1 to 3, in ascending order and without repeats: "3x11"
				// becomes "13".
				for (char t = '1'; t <= '3'; t++) if (Tiers != null && Tiers.IndexOf(t) >= 0) tiers += t;
				Tiers = tiers.Length > 0 ? tiers : "1";
				// Drops null and empty entries, then trims, removes duplicates and sorts by
				// ordinal order, so equal sets always serialize the same way; " hull" and "HULL "
				// both become one "HULL".
				BlockedCategories = (BlockedCategories ?? new List<string>())
					.Where(c => !string.IsNullOrEmpty(c)).Select(c => c.Trim().ToUpperInvariant()).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList();
				Banned = (Banned ?? new List<string>())
					.Where(c => !string.IsNullOrEmpty(c)).Select(c => c.Trim().ToLowerInvariant()).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList();
				// Values below -1 become -1, the game default, so -5 also means the game's number;
				// the no-limit value is left as it is.
				if (MaxAlloys != int.MaxValue) MaxAlloys = Math.Max(-1, MaxAlloys);
				return this;
			}

			public string ToJson()
			{
				return JsonConvert.SerializeObject(this);
			}

			public static Rules FromJson(string json)
			{
				// Missing JSON gives default rules, and so do JSON "null" and unreadable text, the
				// latter with a warning; rules that do parse are normalized as they arrive.
				if (string.IsNullOrEmpty(json)) return new Rules();
				try { return (JsonConvert.DeserializeObject<Rules>(json) ?? new Rules()).Normalized(); }
				catch (Exception ex) { Log.Warn("Ignoring unreadable ship rules (" + ex.Message + ")."); return new Rules(); }
			}
		}

		/// <summary>what the host may set the cap to: no limit, the game's own number, or a fixed count</summary>
		public static readonly int[] AlloyChoices = { int.MaxValue, -1, 100, 250, 500, 1000 };

		public static string TierName(int tier)
		{
			switch (tier)
			{
				case 1: return "MK I";
				case 2: return "MK II";
				case 3: return "MK III";
				default: return "-";
			}
		}

		public static string AlloysText(int maxAlloys)
		{
			if (maxAlloys == int.MaxValue) return "NO LIMIT";
			// Any negative value reads as the game default, not only -1.
			if (maxAlloys < 0) return "GAME DEFAULT";
			return "UP TO " + maxAlloys;
		}

		/// <summary>
		/// Example: Tiers "2", three blocked categories, one banned part and MaxAlloys 250 give "MK
		/// II only, 3 categories blocked, 1 item banned, starting alloys: up to 250".
		/// </summary>
		public static string Describe(Rules rules)
		{
			if (rules == null || !rules.Restricts) return "none";
			List<string> parts = new List<string>();
			if (rules.Tiers != "123")
			{
				string tiers = string.Join(" + ",
					rules.Tiers.Select(c => TierName(c - '0')).ToArray());
				parts.Add(tiers + (rules.Tiers.Length == 1 ? " only" : ""));
			}
			// One or two categories are named; more than two are only counted.
			if (rules.BlockedCategories.Count > 0)
				parts.Add(rules.BlockedCategories.Count <= 2
					? string.Join(", ", rules.BlockedCategories.ToArray()) + " blocked"
					: rules.BlockedCategories.Count + " categories blocked");
			if (rules.Banned.Count > 0)
				parts.Add(rules.Banned.Count + (rules.Banned.Count == 1 ? " item banned" : " items banned"));
			if (rules.MaxAlloys != int.MaxValue)
			{
				parts.Add("starting alloys: " + AlloysText(rules.MaxAlloys).ToLowerInvariant());
			}
			return string.Join(", ", parts.ToArray());
		}
	}
}
